/*
 * Connection states for the adapter, where several names share each of the values 0, 1 and 2, so
 * ToString on a value may return any of its aliases.
 */
namespace Plugin.Selbetia.Ble.Abstractions
{
    public enum AdapterConnectStatus
    {
        None = 0,
        Connecting = 1,        
        Connected = 2,
        Disconnect = None,
        STATE_DISCONNECTED = Disconnect,
        Idle = Connecting,
        Connect = Connected,
        STATE_CONNECTED = Connected,
        OnServiceConnected = Connected,
        Opened = Connected
    }
}

/// <summary>
/// Declared in the global namespace; the drawNNms names alias 0 to 2.
/// </summary>
public enum SampleRateDraw
{
    fifty = 0,
    hundred = 1,
    twohundred = 2,
    draw50ms = fifty,
    draw100ms = hundred,
    draw200ms = twohundred,
    Ecg_Ppg_400Hz = 3
}
