/*
 * The caller sets DeviceValue, for example from a data-change callback, and MonitorName labels the
 * watched point, such as "PC.Start".
 */
using System;
using DeviceService.NetWork.ReceiveEvent;

namespace DeviceService.Handshake
{
    /// <summary>
    /// 监控设备布尔值：ON 时 DeviceActionComplete("1")，OFF 时 ("0")
    /// </summary>
    public interface IMonitorDevice
    {
        event DeviceActionEventArgs DeviceActionComplete;
        String MonitorName { get; set; }
        Boolean DeviceValue { get; set; }
    }
}
