/*
 * Contract for the PC-side request over a group's four bits: DeviceAction starts it, and
 * DeviceActionComplete reports its outcome.
 */
using DeviceService.NetWork.ReceiveEvent;

namespace DeviceService.Handshake
{
    /// <summary>
    /// PC 请求握手
    /// </summary>
    public interface IPCRequestHandshake
    {
        event DeviceActionEventArgs DeviceActionComplete;
        bool Start { get; set; }
        bool Request { get; set; }
        bool Receive { get; set; }
        bool Complete { get; set; }
        void DeviceAction();
        void Refresh();
    }
}
