namespace DeviceOpcNet
{
    using DeviceCommon.Log;
    using DeviceService;
    using DeviceService.Device;
    using DeviceService.Handshake;
    using DeviceService.NetWork.ReceiveEvent;
    using Opc;
    using Opc.Da;
    using OpcCom;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Item = DeviceService.Device.Item;

    public class Server : IOPCServer, IDisposable
    {
        private GlobalDataChangeEventHandler m_GlobalDataChange;
        private IDiscovery m_discovery = new ServerEnumerator();
        private DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs m_ShutDown;
        private Opc.Da.Server m_server = null;
        private bool m_status;

        public event DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler GlobalDataChange
        {
            add
            {
                DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler handler2;
                DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler globalDataChange = this.m_GlobalDataChange;
                do
                {
                    handler2 = globalDataChange;
                    DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler handler3 = (DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler) Delegate.Combine(handler2, value);
                    globalDataChange = Interlocked.CompareExchange<DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler>(ref this.m_GlobalDataChange, handler3, handler2);
                }
                while (globalDataChange != handler2);
            }
            remove
            {
                DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler handler2;
                DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler globalDataChange = this.m_GlobalDataChange;
                do
                {
                    handler2 = globalDataChange;
                    DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler handler3 = (DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler) Delegate.Remove(handler2, value);
                    globalDataChange = Interlocked.CompareExchange<DeviceService.NetWork.ReceiveEvent.GlobalDataChangeEventHandler>(ref this.m_GlobalDataChange, handler3, handler2);
                }
                while (globalDataChange != handler2);
            }
        }

        public event DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs ServerShutDown
        {
            add
            {
                DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs args2;
                DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs m_ShutDown = this.m_ShutDown;
                do
                {
                    args2 = m_ShutDown;
                    DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs args3 = (DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs) Delegate.Combine(args2, value);
                    m_ShutDown = Interlocked.CompareExchange<DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs>(ref this.m_ShutDown, args3, args2);
                }
                while (m_ShutDown != args2);
            }
            remove
            {
                DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs args2;
                DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs m_ShutDown = this.m_ShutDown;
                do
                {
                    args2 = m_ShutDown;
                    DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs args3 = (DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs) Delegate.Remove(args2, value);
                    m_ShutDown = Interlocked.CompareExchange<DeviceService.NetWork.ReceiveEvent.ServerShutDownArgs>(ref this.m_ShutDown, args3, args2);
                }
                while (m_ShutDown != args2);
            }
        }

        public bool ConnectRemoteServer(DeviceServer DeviceServer)
        {
            try
            {
                Opc.Server[] availableServers = this.m_discovery.GetAvailableServers(Specification.COM_DA_20, DeviceServer.RemoteIP, null);
                if (availableServers != null)
                {
                    foreach (Opc.Da.Server server in from n in availableServers
                        select (Opc.Da.Server) n)
                    {
                        if (string.Compare(server.Name, string.Format("{0}{1}", ((DeviceServer.RemoteIP == "127.0.0.1") || (DeviceServer.RemoteIP == "localhost")) ? "" : string.Format("{0}.", DeviceServer.RemoteIP), DeviceServer.ServerName), true) == 0)
                        {
                            this.m_server = server;
                            break;
                        }
                    }
                }
                if (this.m_server != null)
                {
                    this.m_server.Connect();
                    this.m_server.ServerShutdown += new ServerShutdownEventHandler(this.m_server_ServerShutdown);
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return false;
            }
        }

        private void m_server_ServerShutdown(string reason)
        {
            try
            {
                if (this.m_ShutDown != null)
                {
                    this.m_ShutDown(reason);
                }
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
            }
        }

        public bool DisConnectRemoteServer()
        {
            try
            {
                if (this.m_server != null)
                {
                    foreach (Opc.Da.Subscription subscription in this.m_server.Subscriptions)
                    {
                        subscription.Dispose();
                    }
                    this.m_server.Disconnect();
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return false;
            }
        }

        public DeviceService.IOPCGroup CreateGroup(Group<Item> Group, DataChangeEventHandler DataChange)
        {
            try
            {
                return this.CreateGroup(Group, "", DataChange);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public DeviceService.IOPCGroup CreateGroup(Channel<Group<Item>> Channel, string GroupName, DataChangeEventHandler DataChange)
        {
            try
            {
                Group<Item> group = (from n in Channel.ListItems
                    where n.Name == GroupName
                    select n).FirstOrDefault<Group<Item>>();
                if (group != null)
                {
                    return this.CreateGroup(group, Channel.Name, DataChange);
                }
                return null;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        private Group CreateGroup(Group<Item> Group, string ChannelName, DataChangeEventHandler DataChange)
        {
            try
            {
                SubscriptionState state = new SubscriptionState
                {
                    Name = (((ChannelName == null) || (ChannelName == "")) ? Group.Name : (ChannelName + "_" + Group.Name)),
                    ServerHandle = null,
                    ClientHandle = Group.SubscriptionHandle,
                    Active = true,
                    UpdateRate = Group.UpdateRate,
                    Deadband = 0f,
                    Locale = null
                };
                if (!this.ExistGroup(state.Name))
                {
                    int num;
                    Opc.Da.Subscription opcSubscription = (Opc.Da.Subscription) this.m_server.CreateSubscription(state);
                    if ((Group.ListItems != null) && (Group.ListItems.Count > 0))
                    {
                        Opc.Da.Item[] items = new Opc.Da.Item[Group.ListItems.Count];
                        for (num = 0; num < Group.ListItems.Count; num++)
                        {
                            items[num] = new Opc.Da.Item();
                            items[num].ClientHandle = Group.ListItems[num].ClientHandle;
                            items[num].ItemName = (((ChannelName == null) || (ChannelName == "")) ? Group.ListItems[num].ItemID : (ChannelName + "." + Group.ListItems[num].ItemID));
                            items[num].DeviceByte = Group.ListItems[num].Byte;
                            items[num].DecimalDigit = Group.ListItems[num].DecimalDigit;
                        }
                        opcSubscription.AddItems(items);
                    }
                    DeviceOpcNet.Group group2 = new DeviceOpcNet.Group {
                        GroupName = state.Name,
                        DeviceGroup = Group
                    };
                    if (Group.DataChange == true)
                    {
                        opcSubscription.DataChanged += delegate (object subscriptionHandle, object requestHandle, ItemValueResult[] values) {
                            try
                            {
                                if (DataChange != null)
                                {
                                    DeviceService.Device.Item[] source = new DeviceService.Device.Item[values.Length];
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        source[i] = new DeviceService.Device.Item();
                                        source[i].ClientHandle = (int) values[i].ClientHandle;
                                        source[i].ResultID = values[i].ResultID.Succeeded();
                                        source[i].Quality = values[i].Quality.ToString();
                                        source[i].DecimalDigit = values[i].DecimalDigit;
                                        source[i].Byte = values[i].DeviceByte;
                                        if (values[i].DeviceByte == 0)
                                        {
                                            source[i].BooleanValue = ((values[i].Value != null) && ((bool) values[i].Value));
                                        }
                                        else if (values[i].DeviceByte == 1)
                                        {
                                            source[i].Value = (values[i].Value != null) ? values[i].Value.ToString() : "0";
                                            source[i].DecimalValue = int.Parse(source[i].Value.ToString());
                                        }
                                        else
                                        {
                                            source[i].Value = (values[i].Value != null) ? values[i].Value.ToString() : "0";
                                        }
                                    }
                                    DataChange(subscriptionHandle, requestHandle, source);
                                }
                            }
                            catch (Exception exception)
                            {
                                DeviceCommon.Log.Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                            }
                        };
                    }
                    group2.subscription = opcSubscription;
                    return group2;
                }
                ArrayList messageList = new ArrayList {
                    string.Format("已存在组{0}", state.Name)
                };
                Log.GetIns().WriteReadmeLog(messageList, Log.LogType.UserLog);
                return null;
            }
            catch (Exception exception2)
            {
                Log.GetIns().WriteErrorLog(exception2, Log.LogType.UserLog);
                return null;
            }
        }

        public bool RemoveGroup(string GroupName)
        {
            try
            {
                bool flag = false;
                if (this.m_server != null)
                {
                    foreach (Opc.Da.Subscription subscription in this.m_server.Subscriptions)
                    {
                        if (subscription.Name == GroupName)
                        {
                            this.m_server.CancelSubscription(subscription);
                            subscription.Dispose();
                            this.m_server.Subscriptions.Remove(subscription);
                            flag = true;
                            break;
                        }
                    }
                }
                return flag;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return false;
            }
        }

        public bool ExistGroup(string GroupName)
        {
            try
            {
                if (this.m_server != null)
                {
                    foreach (Opc.Da.Subscription subscription in this.m_server.Subscriptions)
                    {
                        if (subscription.Name == GroupName)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                return false;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                if (this.m_server != null)
                {
                    this.m_server.Disconnect();
                }
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
            }
        }

        public IMonitorDevice CreateMonitor(string LogName)
        {
            try
            {
                return new Handshake.MonitorDevice(LogName);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public IPCRequestHandshake CreatePCRequestHandshake(Group<Item> Group)
        {
            try
            {
                return new Handshake.PCRequestHandshake(this, Group);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public IPCRequestHandshake CreatePCRequestHandshake(Channel<Group<Item>> Channel, string GroupName)
        {
            try
            {
                return new Handshake.PCRequestHandshake(this, Channel, GroupName);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public IPLCRepuestHandshake CreatePLCRepuestHandshake(Group<Item> Group)
        {
            try
            {
                return new Handshake.PLCRepuestHandshake(this, Group);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public IPLCRepuestHandshake CreatePLCRepuestHandshake(Channel<Group<Item>> Channel, string GroupName)
        {
            try
            {
                return new Handshake.PLCRepuestHandshake(this, Channel, GroupName);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public bool ConnectionStatus
        {
            get
            {
                return this.m_status;
            }
            set
            {
                this.m_status = value;
            }
        }
    }
}
