/*
 * Holds the remote IP and server name that ConnectRemoteServer takes.
 */
using System;

namespace DeviceService.Device
{
    /// <summary>
    /// OPC 服务器地址与名称
    /// </summary>
    public class DeviceServer
    {
        public String RemoteIP { get; set; }
        public String ServerName { get; set; }
    }
}
