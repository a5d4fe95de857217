/*
 * Contract for one OPC group: the sync calls return Item arrays, while async reads and writes
 * report through AsyncReadComplete or AsyncWriteComplete with the caller's requestHandle. The
 * example writes items carrying only ClientHandle and Value.
 */
using System;
using DeviceService.NetWork.ReceiveEvent;
using Device = DeviceService.Device;

namespace DeviceService
{
    /// <summary>
    /// OPC 组接口：读写组内的项
    /// </summary>
    public interface IOPCGroup
    {
        String GroupName { get; set; }
        Device.Group<Device.Item> DeviceGroup { get; set; }
        event AsyncReadCompleteEventHandler AsyncReadComplete;
        event AsyncWriteCompleteEventHandler AsyncWriteComplete;
        Device.Item[] SyncWrite(Device.Item[] ItemValues);
        void AsyncWrite(Device.Item[] ItemValues, object requestHandle);
        Device.Item[] SyncRead(Device.Item[] ItemValues);
        void AsyncRead(Device.Item[] ItemValues, Object requestHandle);
        void Refresh();
        void Refresh(Object requestHandle);
        Boolean ResetDeviceGroupValue();
    }
}
