/*
 * Contract for answering a PLC request. In the example, the host calls ReceiveON, GetRequestOFF,
 * ReceiveOFF and GetStartOFF in that order, and each step reports through its matching Complete
 * event.
 */
using DeviceService.NetWork.ReceiveEvent;

namespace DeviceService.Handshake
{
    /// <summary>
    /// PLC 请求握手
    /// </summary>
    public interface IPLCRepuestHandshake
    {
        event DeviceActionEventArgs DeviceActionComplete;
        event DeviceActionEventArgs RequestOFFComplete;
        event DeviceActionEventArgs StartOFFComplete;
        event DeviceActionEventArgs ReceiveONComplete;
        event DeviceActionEventArgs ReceiveOFFComplete;
        bool Start { get; set; }
        bool Request { get; set; }
        void ReceiveON();
        void ReceiveOFF();
        void GetRequestOFF();
        void GetStartOFF();
        void Refresh();
    }
}
