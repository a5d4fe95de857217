/*
 * Turns a stream of boolean device readings into edge events. DeviceValue stores the last value,
 * and only when a new value differs from it does it log the change under the constructor's
 * LogName. It then raises DeviceActionComplete with "1" for a rise to true or "0" for a fall to
 * false. Dispose resets the stored value to false without raising an event.
 */
using System;
using System.Collections.Generic;
using DeviceService.Handshake;
using System.Collections;
using DeviceCommon.Log;
using DeviceService.NetWork.ReceiveEvent;

namespace DeviceOpcNet.Handshake
{
    /// <summary>
    /// 需要监控的运动枚举对象
    /// </summary>
    public class MonitorDevice : IMonitorDevice, IDisposable
    {
        /// <summary>
        /// Replaced by a new list before each log entry, so it only ever holds the latest message.
        /// </summary>
        ArrayList arrLog = new ArrayList();
        string LogName = "";
        public MonitorDevice(string LogName)
        {
            this.LogName = LogName;
        }

        private event DeviceActionEventArgs deviceActionComplete;
        /// <summary>
        /// Handlers are combined onto the private event, and each state change calls all of them
        /// with "1" or "0".
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete
        {
            add
            {
                deviceActionComplete = (DeviceActionEventArgs)Delegate.Combine(deviceActionComplete, value);
            }
            remove
            {
                deviceActionComplete = (DeviceActionEventArgs)Delegate.Remove(deviceActionComplete, value);
            }
        }

        private String _monitorName;
        public String MonitorName { get { return _monitorName; } set { _monitorName = value; } }
        /// <summary>
        /// 释放时复位监控值
        /// </summary>
        public void Dispose()
        {
            // Writes the field, not the property, so no OFF event fires. A later assignment of
            // true is then seen as a change and raises "1" again.
            _DeviceValue = false;
        }
        /// <summary>
        /// 控制器对象布尔值temp ,监控值根据temp 改变状态
        /// </summary>
        private Boolean _DeviceValue = false;
        public Boolean DeviceValue
        {
            get { return _DeviceValue; }
            set
            {
                // Example: starting from false, writing true, true, false raises "1", then
                // nothing, then "0". A first write of false raises nothing, because the initial
                // value is already false.
                if (_DeviceValue != value)
                {
                    //1 如果不相等 ，标签监控值 temp 值被赋值
                    _DeviceValue = value;
                    //2 判断如果_DeviceValue 的值被改变，并且是启动标记动作
                    if (value)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>DeviceValue ON", MonitorName));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, LogName);
                        //3 抛出事件
                        if (deviceActionComplete != null)
                        {
                            // The event carries only the new state as text, not MonitorName;
                            // subscribers that need the source must bind it themselves.
                            deviceActionComplete("1");
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>DeviceValue OFF", MonitorName));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, LogName);
                        if (deviceActionComplete != null)
                        {
                            deviceActionComplete("0");
                        }
                    }
                }
            }
        }
    }

}
