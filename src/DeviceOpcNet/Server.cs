/*
 * Wraps an OPC DA 2.0 client connection behind the IOPCServer interface. ConnectRemoteServer lists
 * the servers on a host, picks the one whose name matches, connects to it and forwards its
 * shutdown notice through ServerShutDown. CreateGroup turns a device group into an OPC
 * subscription, building each item name from the channel name and item ID. When the group asks for
 * it, CreateGroup also converts raw DataChanged results into device Items before calling the
 * caller's handler. Group creation, lookup and removal all go through m_server.Subscriptions, so
 * without a successful connect, creating a group returns null. Each public method logs any
 * exception and returns false or null instead of throwing.
 */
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
    using System.Linq;
    using Item = DeviceService.Device.Item;

    public class Server : IOPCServer, IDisposable
    {
        /// <summary>
        /// Lists the available OPC servers on a host; one instance serves every connect attempt.
        /// </summary>
        private IDiscovery m_discovery = new ServerEnumerator();
        /// <summary>
        /// Stays null until a server with a matching name is found, and is cleared at the start of
        /// each connect attempt.
        /// </summary>
        private Opc.Da.Server m_server = null;
        /// <summary>
        /// Only changed through ConnectionStatus; the connect and disconnect methods in this class
        /// don't update it.
        /// </summary>
        private bool m_status;

        public event GlobalDataChangeEventHandler GlobalDataChange;

        /// <summary>
        /// Raised from m_server_ServerShutdown with the reason string the OPC server supplies.
        /// </summary>
        public event ServerShutDownArgs ServerShutDown;

        public bool ConnectRemoteServer(DeviceServer DeviceServer)
        {
            try
            {
                // Clearing first means that if no name matches, m_server stays null, and the later
                // group methods find no server.
                this.m_server = null;
                Opc.Server[] availableServers = this.m_discovery.GetAvailableServers(Specification.COM_DA_20, DeviceServer.RemoteIP, null);
                if (availableServers != null)
                {
                    foreach (Opc.Da.Server server in availableServers)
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
                    // If Connect throws, the shutdown handler isn't attached and the catch below
                    // returns false.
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

        /// <summary>
        /// Relays the OPC server's shutdown to this class's subscribers; anything they throw is
        /// logged rather than passed back into the OPC library.
        /// </summary>
        private void m_server_ServerShutdown(string reason)
        {
            try
            {
                if (this.ServerShutDown != null)
                {
                    this.ServerShutDown(reason);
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
                    // Each subscription is disposed before the server is disconnected; returns
                    // false if no server was ever matched.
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

        public IOPCGroup CreateGroup(Group<Item> Group, DataChangeEventHandler DataChange)
        {
            try
            {
                // With an empty channel name, the subscription is named after the group alone and
                // item names are the raw ItemIDs.
                return this.CreateGroup(Group, "", DataChange);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        public IOPCGroup CreateGroup(Channel<Group<Item>> Channel, string GroupName, DataChangeEventHandler DataChange)
        {
            try
            {
                // Takes the first group in the channel whose Name equals GroupName; with no match,
                // nothing is created and null is returned.
                Group<Item> group = Channel.ListItems.Where(n => n.Name == GroupName).FirstOrDefault();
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

        /// <summary>
        /// Returns null if a subscription with the same combined name already exists (which is
        /// logged), or if anything throws, such as when no server is connected.
        /// </summary>
        private Group CreateGroup(Group<Item> Group, string ChannelName, DataChangeEventHandler DataChange)
        {
            try
            {
                // Name example: channel "Line1" and group "Status" give "Line1_Status"; a null or
                // empty channel gives "Status". Deadband is 0 and the subscription starts active
                // with the group's UpdateRate.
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
                // Uniqueness is by subscription name only, so two groups with the same name in the
                // same channel can't both be subscribed.
                if (!this.ExistGroup(state.Name))
                {
                    Opc.Da.Subscription opcSubscription = (Opc.Da.Subscription) this.m_server.CreateSubscription(state);
                    // A null or empty item list still creates a subscription, just without items.
                    if ((Group.ListItems != null) && (Group.ListItems.Count > 0))
                    {
                        Opc.Da.Item[] items = new Opc.Da.Item[Group.ListItems.Count];
                        for (int i = 0; i < Group.ListItems.Count; i++)
                        {
                            items[i] = new Opc.Da.Item();
                            items[i].ClientHandle = Group.ListItems[i].ClientHandle;
                            // With channel "Line1" and ItemID "Motor.Speed", the item name becomes
                            // "Line1.Motor.Speed". DeviceByte and DecimalDigit are copied here
                            // because the DataChanged handler reads them back from each result to
                            // choose a conversion.
                            items[i].ItemName = (((ChannelName == null) || (ChannelName == "")) ? Group.ListItems[i].ItemID : (ChannelName + "." + Group.ListItems[i].ItemID));
                            items[i].DeviceByte = Group.ListItems[i].Byte;
                            items[i].DecimalDigit = Group.ListItems[i].DecimalDigit;
                        }
                        opcSubscription.AddItems(items);
                    }
                    DeviceOpcNet.Group opcGroup = new DeviceOpcNet.Group {
                        GroupName = state.Name,
                        DeviceGroup = Group
                    };
                    // The handler is attached only when the group sets DataChange; otherwise the
                    // subscription exists but no changes reach the caller.
                    if (Group.DataChange == true)
                    {
                        // The closure captures the caller's DataChange delegate, so that same
                        // delegate receives every later update for this subscription.
                        opcSubscription.DataChanged += delegate (object subscriptionHandle, object requestHandle, ItemValueResult[] values) {
                            try
                            {
                                if (DataChange != null)
                                {
                                    // Builds one device Item per result, in the same order as the
                                    // results.
                                    Item[] changedItems = new Item[values.Length];
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        changedItems[i] = new Item();
                                        changedItems[i].ClientHandle = (int) values[i].ClientHandle;
                                        // ResultID holds only whether the read succeeded, not the
                                        // error code.
                                        changedItems[i].ResultID = values[i].ResultID.Succeeded();
                                        changedItems[i].Quality = values[i].Quality.ToString();
                                        changedItems[i].DecimalDigit = values[i].DecimalDigit;
                                        changedItems[i].Byte = values[i].DeviceByte;
                                        // DeviceByte selects the conversion: 0 means boolean, and
                                        // a null value becomes false. If any value fails to
                                        // convert, the exception is logged and the handler isn't
                                        // called for that batch.
                                        if (values[i].DeviceByte == 0)
                                        {
                                            changedItems[i].BooleanValue = ((values[i].Value != null) && ((bool) values[i].Value));
                                        }
                                        else if (values[i].DeviceByte == 1)
                                        {
                                            // Byte 1 keeps the text and also parses it as an int:
                                            // a value of 42 gives "42" and then 42, and a null
                                            // value gives "0" and then 0. Text that isn't a whole
                                            // number, such as "3.5", makes int.Parse throw.
                                            changedItems[i].Value = (values[i].Value != null) ? values[i].Value.ToString() : "0";
                                            changedItems[i].DecimalValue = int.Parse(changedItems[i].Value.ToString());
                                        }
                                        else
                                        {
                                            // Any other DeviceByte keeps only the text form, with
                                            // null shown as "0".
                                            changedItems[i].Value = (values[i].Value != null) ? values[i].Value.ToString() : "0";
                                        }
                                    }
                                    DataChange(subscriptionHandle, requestHandle, changedItems);
                                }
                            }
                            catch (Exception exception)
                            {
                                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                            }
                        };
                    }
                    opcGroup.subscription = opcSubscription;
                    return opcGroup;
                }
                // Reached when the name is already taken; the duplicate name is written to the
                // readme log.
                ArrayList messageList = new ArrayList {
                    string.Format("已存在组{0}", state.Name)
                };
                Log.GetIns().WriteReadmeLog(messageList, Log.LogType.UserLog);
                return null;
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        /// <summary>
        /// GroupName must be the full subscription name, including any channel prefix such as
        /// "Line1_Status".
        /// </summary>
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
                            // The subscription is cancelled on the server, disposed and then
                            // removed from the local collection. The loop stops right after
                            // Remove, so the enumerator never moves over the changed collection.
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

        /// <summary>
        /// Exact, case-sensitive match on subscription names; returns false when no server is
        /// connected.
        /// </summary>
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

        /// <summary>
        /// Only disconnects; unlike DisConnectRemoteServer, it doesn't dispose the subscriptions
        /// first.
        /// </summary>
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
                // LogName is passed straight to the monitor; nothing else in this class uses it.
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
                // Passes this server instance to the handshake along with the group.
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
                // The channel overload passes GroupName so the handshake can select the group
                // within the channel itself.
                return new Handshake.PLCRepuestHandshake(this, Channel, GroupName);
            }
            catch (Exception exception)
            {
                Log.GetIns().WriteErrorLog(exception, Log.LogType.UserLog);
                return null;
            }
        }

        /// <summary>
        /// Plain read and write of m_status, with no connection check behind it.
        /// </summary>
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
