using System;

namespace DeviceService.Device
{
    /// <summary>
    /// 设备项（控制器点位）
    /// </summary>
    public class Item
    {
        /// <summary>
        /// 名称
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public String ItemID { get; set; }
        /// <summary>
        /// 客户端句柄，握手时 1 Start、2 Request、3 Receive、4 Complete
        /// </summary>
        public int ClientHandle { get; set; }
        public int ServerHandle { get; set; }
        /// <summary>
        /// 类型：0 布尔，1 整数，其它 浮点
        /// </summary>
        public int Byte { get; set; }
        public int DecimalDigit { get; set; }
        /// <summary>
        /// 模拟量Int 值（整数值）
        /// </summary>
        public int DecimalValue { get; set; }
        /// <summary>
        /// object 值
        /// </summary>
        public Object Value { get; set; }
        /// <summary>
        /// 布尔值
        /// </summary>
        public Boolean BooleanValue { get; set; }
        /// <summary>
        /// 2进制数（字符数组）
        /// </summary>
        public Char[] BinaryValue { get; set; }
        public Boolean ResultID { get; set; }
        public String Quality { get; set; }
    }
}
