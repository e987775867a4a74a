/*
 * Internal wrapper for one GATT characteristic identified by Uuid, offering write, read and
 * notification, with notified payloads delivered as byte arrays through NotifyEvent.
 */
using System;
using System.Threading.Tasks;

namespace Plugin.Selbetia.Ble.Abstractions
{
    internal interface IGattCharacteristic
    {
        string Uuid { get; }

        event EventHandler<byte[]> NotifyEvent;

        bool isNotify { get; }

        void Write(byte[] bytes);
        void Notify();
        void StopNotify();
        void Dispose();
        bool CanRead();
        bool CanWrite();
        bool CanNotify();
        Task<byte[]> ReadCallBack();
    }
}
