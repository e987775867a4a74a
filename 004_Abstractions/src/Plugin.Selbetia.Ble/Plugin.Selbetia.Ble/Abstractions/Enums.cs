namespace Plugin.Selbetia.Ble.Abstractions
{
    public enum AdapterConnectStatus
    {
        None = 0,
        Connecting = 1,        
        Connected = 2
    }
}

public enum SampleRateDraw
{
    fifty = 0,
    hundred = 1,
    twohundred = 2
}
