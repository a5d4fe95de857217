/*
 * Delegate shapes the interfaces share: data changes carry subscription and request handles with
 * the items, async completions return the caller's requestHandle, and action events pass one
 * object.
 */
using DeviceService.Device;

namespace DeviceService.NetWork.ReceiveEvent
{
    public delegate void DataChangeEventHandler(object subscriptionHandle, object requestHandle, Item[] values);
    public delegate void GlobalDataChangeEventHandler(object subscriptionHandle, object requestHandle, Item[] values);
    public delegate void AsyncReadCompleteEventHandler(Item[] ItemValues, object requestHandle);
    public delegate void AsyncWriteCompleteEventHandler(Item[] ItemValues, object requestHandle);
    public delegate void ServerShutDownArgs(string reason);
    public delegate void DeviceActionEventArgs(object ActionEventArgs);
}
