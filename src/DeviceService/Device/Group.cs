/*
 * Named list of items with subscription settings. The host example sets UpdateRate 50, DataChange
 * true, and the group name as SubscriptionHandle.
 */
using System;
using System.Collections.Generic;

namespace DeviceService.Device
{
    /// <summary>
    /// 设备组
    /// </summary>
    public class Group<T>
    {
        public String Name { get; set; }
        public String SubscriptionHandle { get; set; }
        /// <summary>
        /// 刷新周期（毫秒）
        /// </summary>
        public int UpdateRate { get; set; }
        public int TransactionID { get; set; }
        /// <summary>
        /// 是否订阅值改变
        /// </summary>
        public Boolean DataChange { get; set; }
        public List<T> ListItems { get; set; }
    }
}
