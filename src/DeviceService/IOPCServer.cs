/*
 * Plugin contract the host drives. It connects to a remote server, then creates groups, a monitor,
 * or PC- and PLC-request handshakes, each from one group or by naming a group inside a channel.
 * Changes arrive through the per-group DataChange delegate or GlobalDataChange, and ServerShutDown
 * passes the reason. The example connects first and disconnects last.
 */
using DeviceService.Device;
using DeviceService.Handshake;
using DeviceService.NetWork.ReceiveEvent;

namespace DeviceService
{
    /// <summary>
    /// OPC 服务器插件接口，由宿主调用
    /// </summary>
    public interface IOPCServer
    {
        event GlobalDataChangeEventHandler GlobalDataChange;
        event ServerShutDownArgs ServerShutDown;
        bool ConnectRemoteServer(DeviceServer DeviceServer);
        bool DisConnectRemoteServer();
        IOPCGroup CreateGroup(Group<Item> Group, DataChangeEventHandler DataChange);
        IOPCGroup CreateGroup(Channel<Group<Item>> Channel, string GroupName, DataChangeEventHandler DataChange);
        bool RemoveGroup(string GroupName);
        bool ExistGroup(string GroupName);
        IMonitorDevice CreateMonitor(string LogName);
        IPCRequestHandshake CreatePCRequestHandshake(Group<Item> Group);
        IPCRequestHandshake CreatePCRequestHandshake(Channel<Group<Item>> Channel, string GroupName);
        IPLCRepuestHandshake CreatePLCRepuestHandshake(Group<Item> Group);
        IPLCRepuestHandshake CreatePLCRepuestHandshake(Channel<Group<Item>> Channel, string GroupName);
        bool ConnectionStatus { get; set; }
    }
}
