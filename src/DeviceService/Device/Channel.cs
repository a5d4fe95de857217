/*
 * Named list of T, the outer level above groups and items.
 */
using System;
using System.Collections.Generic;

namespace DeviceService.Device
{
    /// <summary>
    /// 设备通道
    /// </summary>
    public class Channel<T>
    {
        public String Name { get; set; }
        public List<T> ListItems { get; set; }
    }
}
