/*
 * Runs a PC-initiated handshake with a PLC over OPC, using four boolean points keyed by client
 * handles 1 to 4 (Start, Request, Receive, Complete). DeviceAction writes Start and Request to "1"
 * through the main group, whose data-change handler then mirrors all four points into properties.
 * When Receive and Complete are both true, Request is written to "0" through a one-item group;
 * when both are false again, Start is written to "0" through another. Start dropping to false
 * during a run raises DeviceActionComplete("0"). A shared flag allows one write in flight, and
 * each write has a countdown that resends it on expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceCommon.Log;
using DeviceService;
using DeviceService.Device;
using DeviceService.Handshake;
using DeviceService.NetWork.ReceiveEvent;
using System.Collections;
using System.Threading.Tasks;
using System.Threading;

namespace DeviceOpcNet.Handshake
{
    /// <summary>
    /// Implements IPCRequestHandshake over three OPC groups built from one configured group. The
    /// main group carries every point and receives data changes, while the Start and Request groups
    /// each hold one copied item so that a single point can be written on its own.
    /// </summary>
    public class PCRequestHandshake : IPCRequestHandshake, IDisposable
    {
        #region 成员
        /// <summary>
        /// 线程是否运行
        /// </summary>
        public bool isRunning = false;

        /// <summary>
        /// 日志
        /// </summary>
        [ThreadStatic]
        static ArrayList arrLog;

        /// <summary>
        /// 是否可以启动
        /// </summary>
        private bool _Start=false;
        /// <summary>
        /// Local copies of the PLC-reported points with client handles 2, 3 and 4. Each property
        /// setter acts only when the value actually changes, and all of them start as false, so a
        /// first report of false triggers nothing.
        /// </summary>
        private bool _Request = false;
        private bool _Receive = false;
        private bool _Complete = false;

        /// <summary>
        /// Group is the configured group with all points. GroupStart and GroupRequest are built by
        /// the constructors and hold at most one item each: the first item with client handle 1 or
        /// 2, respectively.
        /// </summary>
        private Group<Item> Group;
        private Group<Item> GroupStart;
        private Group<Item> GroupRequest;
        /// <summary>
        /// OPC-side groups created from the three Group objects. Only OPCGroup gets a data-change
        /// handler, and each group has its own write-complete handler for the write kind sent
        /// through it.
        /// </summary>
        private IOPCGroup OPCGroup;
        private IOPCGroup OPCGroupStart;
        private IOPCGroup OPCGroupRequest;

        #region 启动停止
        /// <summary>
        /// Selects which of the three writes ItemWrite performs, and with it which countdown and
        /// which OPC group are used.
        /// </summary>
        private enum WriteEnum : int
        {
            StartRequestON = 0,
            StartOFF = 1,
            RequestOFF = 2,
        }
        /// <summary>
        /// One countdown per write kind. Each is started just before its write and stopped by the
        /// matching write-complete handler; if it fires first, its handler logs a probable timeout
        /// and resends the same write.
        /// </summary>
        Dountdown startRequestONdd;
        Dountdown startOFFdd;
        Dountdown RequestOFFdd;
        /// <summary>
        /// True when no write is in flight. ItemWrite atomically turns it from true to false before
        /// starting a write and refuses to write if it was already false. The write-complete
        /// handlers, the countdown handlers and the write task's catch set it back to true.
        /// </summary>
        bool isWriteComplete = true;
        /// <summary>
        /// 设备动作完成回调
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete;
        #endregion

        #endregion

        #region 属性
        /// <summary>
        /// 是否可以启动
        /// </summary>
        public bool Start
        {
            // Start mirrors the PLC value of client handle 1. PCStartPointChange runs only on a
            // real change, and a change to false is what ends a run.
            set
            {
              
                    if (value != _Start)
                    {
                        _Start = value;
                        PCStartPointChange("Start", value);
                    }
              
            }
            get
            {
                return _Start;
            }
        }


        /// <summary>
        /// 请求
        /// </summary>
        public bool Request
        {
            set
            {
               
                    if (value != _Request)
                    {
                        _Request = value;
                        PCRequestPointChange("Request", value);
                    }
               
            }
            get
            {
                return _Request;
            }
        }

        /// <summary>
        /// Receive and Complete both route to PLCPointChange, which looks at the two values
        /// together rather than only at the one that changed.
        /// </summary>
        public bool Receive
        {
            set
            {
                if (_Receive != value)
                {
                    _Receive = value;
                    //PLC已接受读数据
                    PLCPointChange("Receive", value);
                }
            }
            get
            {
                return _Receive;
            }
        }

        public bool Complete
        {
            set
            {
                if (_Complete != value)
                {
                    _Complete = value;
                    //PLC完成
                    PLCPointChange("Complete", value);
                }
            }
            get
            {
                return _Complete;
            }
        }
        #endregion

        #region 构造   

        /// <summary>
        /// Finds the named group in the channel. First throws if no group has that name; the catch
        /// then logs and rethrows, so construction fails.
        /// </summary>
        public PCRequestHandshake(IOPCServer OPCServer, Channel<Group<Item>> Channel, string GroupName)
        {
            try
            {
                this.Group = Channel.ListItems.Where(n => n.Name == GroupName).First();
                this.GroupStart = new Group<Item>();
                this.GroupStart.ListItems = new List<Item>();
                this.GroupStart.SubscriptionHandle = Guid.NewGuid().ToString();
                this.GroupStart.UpdateRate = this.Group.UpdateRate;
                this.GroupStart.DataChange = false;
                this.GroupStart.Name = this.Group.Name + "Start";
                Item tItemStart;
                // Copies only the first item with client handle 1 into the Start group, prefixing
                // its ItemID with the channel name; if there is no such item, the group stays
                // empty. The Request loop below does the same for handle 2.
                foreach (Item tItem in this.Group.ListItems)
                {
                    if (tItem.ClientHandle == 1)
                    {
                        tItemStart = new Item();
                        tItemStart.ItemID = Channel.Name + "." + tItem.ItemID;
                        tItemStart.ClientHandle = tItem.ClientHandle;
                        tItemStart.Name = tItem.Name;
                        this.GroupStart.ListItems.Add(tItemStart);
                        break;
                    }
                }

                this.GroupRequest = new Group<Item>();
                this.GroupRequest.ListItems = new List<Item>();
                this.GroupRequest.SubscriptionHandle = Guid.NewGuid().ToString();
                this.GroupRequest.UpdateRate = this.Group.UpdateRate;
                this.GroupRequest.DataChange = false;
                this.GroupRequest.Name = this.Group.Name + "Request";
                Item tItemRequest;
                foreach (Item tItem in this.Group.ListItems)
                {
                    if (tItem.ClientHandle == 2)
                    {
                        tItemRequest = new Item();
                        tItemRequest.ItemID = Channel.Name + "." + tItem.ItemID;
                        tItemRequest.ClientHandle = tItem.ClientHandle;
                        tItemRequest.Name = tItem.Name;
                        this.GroupRequest.ListItems.Add(tItemRequest);
                        break;
                    }
                }

                // The single-point groups get a null callback, so data changes arrive only through
                // the main group created from the channel and group name.
                this.OPCGroupStart = OPCServer.CreateGroup(this.GroupStart, null);
                this.OPCGroupRequest = OPCServer.CreateGroup(this.GroupRequest, null);
                this.OPCGroup = OPCServer.CreateGroup(Channel, GroupName, DataChangeEventHandler);

                // Each write-complete handler is attached only when its group was created. The
                // countdowns below are created either way.
                if (OPCGroup != null)
                {
                    OPCGroup.AsyncWriteComplete += OPCGroup_AsyncWriteComplete;
                }

                if (OPCGroupStart != null)
                {
                    OPCGroupStart.AsyncWriteComplete += OPCGroupStart_AsyncWriteComplete;
                }

                if (OPCGroupRequest != null)
                {
                    OPCGroupRequest.AsyncWriteComplete += OPCGroupRequest_AsyncWriteComplete;
                }

                // Every countdown is built with the same value of 90 and wired to the handler that
                // retries its own write kind.
                this.startRequestONdd = new Dountdown(90);
                this.startOFFdd = new Dountdown(90);
                this.RequestOFFdd = new Dountdown(90);
                this.startRequestONdd.TimeElapsedComplete += new DountdownEventArgs(startRequestONdd_TimeElapsedComplete);
                this.startOFFdd.TimeElapsedComplete += new DountdownEventArgs(startOFFdd_TimeElapsedComplete);
                this.RequestOFFdd.TimeElapsedComplete += new DountdownEventArgs(RequestOFFdd_TimeElapsedComplete); 
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.HandshakeErrorLog, GroupName);
                throw;
            }
        }
        #endregion

        #region 构造

        /// <summary>
        /// Builds the same structure from a group that is already resolved. Here ItemIDs are copied
        /// as they stand, without a channel prefix.
        /// </summary>
        public PCRequestHandshake(IOPCServer OPCServer, Group<Item> Group)
        {
            this.Group = Group;

            try
            {
                this.GroupStart = new Group<Item>();
                this.GroupStart.ListItems = new List<Item>();
                this.GroupStart.SubscriptionHandle = Guid.NewGuid().ToString();
                this.GroupStart.UpdateRate = Group.UpdateRate;
                this.GroupStart.DataChange = false;
                this.GroupStart.Name = Group.Name + "Start";
                Item tItemStart;
                foreach (Item tItem in Group.ListItems)
                {
                    if (tItem.ClientHandle == 1)
                    {
                        tItemStart = new Item();
                        tItemStart.ItemID = tItem.ItemID;
                        tItemStart.ClientHandle = tItem.ClientHandle;
                        tItemStart.Name = tItem.Name;
                        this.GroupStart.ListItems.Add(tItemStart);
                        break;
                    }
                }

                this.GroupRequest = new Group<Item>();
                this.GroupRequest.ListItems = new List<Item>();
                this.GroupRequest.SubscriptionHandle = Guid.NewGuid().ToString();
                this.GroupRequest.UpdateRate = Group.UpdateRate;
                this.GroupRequest.DataChange = false;
                this.GroupRequest.Name = Group.Name + "Request";
                Item tItemRequest;
                foreach (Item tItem in Group.ListItems)
                {
                    if (tItem.ClientHandle == 2)
                    {
                        tItemRequest = new Item();
                        tItemRequest.ItemID = tItem.ItemID;
                        tItemRequest.ClientHandle = tItem.ClientHandle;
                        tItemRequest.Name = tItem.Name;
                        this.GroupRequest.ListItems.Add(tItemRequest);
                        break;
                    }
                }

                this.OPCGroupStart = OPCServer.CreateGroup(this.GroupStart, null);
                this.OPCGroupRequest = OPCServer.CreateGroup(this.GroupRequest, null);
                this.OPCGroup = OPCServer.CreateGroup(Group, DataChangeEventHandler);

                if (OPCGroup != null)
                {
                    OPCGroup.AsyncWriteComplete += OPCGroup_AsyncWriteComplete;
                }

                if (OPCGroupStart != null)
                {
                    OPCGroupStart.AsyncWriteComplete += OPCGroupStart_AsyncWriteComplete;
                }

                if (OPCGroupRequest != null)
                {
                    OPCGroupRequest.AsyncWriteComplete += OPCGroupRequest_AsyncWriteComplete;
                }

                this.startRequestONdd = new Dountdown(90);
                this.startOFFdd = new Dountdown(90);
                this.RequestOFFdd = new Dountdown(90);
                this.startRequestONdd.TimeElapsedComplete += new DountdownEventArgs(startRequestONdd_TimeElapsedComplete);
                this.startOFFdd.TimeElapsedComplete += new DountdownEventArgs(startOFFdd_TimeElapsedComplete);
                this.RequestOFFdd.TimeElapsedComplete += new DountdownEventArgs(RequestOFFdd_TimeElapsedComplete);  
            }
            catch (Exception e)
            {
                // Unlike the channel-based constructor, this one logs the exception and does not
                // rethrow it, so the object can exist with some groups, handlers or countdowns
                // left null.
                Log.GetIns().WriteErrorLog(e, Log.LogType.HandshakeErrorLog);
            }
        }
        #endregion

        #region 设备启动

        /// <summary>
        /// 设备启动
        /// </summary>
        public void DeviceAction()
        {
            try
            {
                // The handshake uses client handles 1 to 4. A missing group, or one with fewer
                // than four items, ends the action at once with DeviceActionComplete("1") and no
                // write.
                if (this.Group != null && this.Group.ListItems != null && this.Group.ListItems.Count >= 4)
                {
                    // Start is the last value the PLC reported for handle 1. If it is already
                    // true, a run is taken to be in progress and only a log line is written.
                    if ( !Start )
                    {
                        // arrLog is thread-static, so each thread has its own list. Every log site
                        // assigns a fresh list before adding to it, so a thread never starts from
                        // null or stale entries.
                        arrLog = new ArrayList();
                        arrLog.Add(this.Group.Name + "=>Run");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                        // isRunning is set before the write so that the Start OFF and Request OFF
                        // failure handlers may retry, and so that a later drop of Start raises
                        // completion.
                        isRunning = true;

                        // Blocks the calling thread for 100 ms before the Start and Request ON
                        // write is issued.
                        Thread.Sleep(100);
                        ItemWrite(WriteEnum.StartRequestON);
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(this.Group.Name + "=>is Run........");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                    }
                }
                else
                {
                    DeviceActionComplete("1");
                }
            }
            catch ( Exception e )
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region startRequestONdd_TimeElapsedComplete
        /// <summary>
        /// Runs when the Start/Request ON countdown fires before the write-complete callback has
        /// stopped it. Setting isWriteComplete to true first is needed; otherwise ItemWrite would
        /// see a write still in flight and skip the retry.
        /// </summary>
        private void startRequestONdd_TimeElapsedComplete(object ActionEventArgs)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("Write Start、Request ON  发生错误，可能超时");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                this.isWriteComplete = true;

                ItemWrite(WriteEnum.StartRequestON);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }

        /// <summary>
        /// Follows the same retry pattern for Request OFF. Unlike the failure path in the
        /// write-complete handler, this retry does not check isRunning.
        /// </summary>
        private void RequestOFFdd_TimeElapsedComplete(object ActionEventArgs)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("Write RequestOFF  发生错误，可能超时");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                this.isWriteComplete = true;

                ItemWrite(WriteEnum.RequestOFF);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }

        /// <summary>
        /// Follows the same retry pattern for Start OFF, also without checking isRunning.
        /// </summary>
        private void startOFFdd_TimeElapsedComplete(object ActionEventArgs)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("Write startOFF  发生错误，可能超时");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                this.isWriteComplete = true;

                ItemWrite(WriteEnum.StartOFF);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region 异步回调

        #region OPCGroup_AsyncWriteComplete
        /// <summary>
        /// Handles completion of the Start/Request ON write sent through the main group. The
        /// countdown is stopped and the gate reopened before any retry, so ItemWrite accepts the
        /// new write.
        /// </summary>
        private void OPCGroup_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                this.startRequestONdd.Stop();
                this.isWriteComplete = true;

                // Success means no item reports ResultID false, so an empty result array also
                // counts as success. Any failed item repeats the whole Start/Request ON write,
                // with no isRunning check.
                if (ItemValues.Where(e => e.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Start、Request ON Complete");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Start、Request ON Failed");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                    ItemWrite(WriteEnum.StartRequestON);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region OPCGroupStart_AsyncWriteComplete
        /// <summary>
        /// Handles completion of the Start OFF write sent through the one-item Start group. It
        /// resets the gate the same way and retries a failure only while isRunning is still true.
        /// </summary>
        private void OPCGroupStart_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                this.startOFFdd.Stop();
                this.isWriteComplete = true;

                if (ItemValues.Where(e => e.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Start OFF Complete");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Start OFF Failed");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                    // Once Start has been seen dropping to false, PCStartPointChange has already
                    // cleared isRunning, so a failed Start OFF write is not repeated from here.
                    if (isRunning)
                    {
                        ItemWrite(WriteEnum.StartOFF);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region OPCGroupRequest_AsyncWriteComplete
        /// <summary>
        /// Handles completion of the Request OFF write sent through the one-item Request group,
        /// with the same gate reset and the same isRunning-guarded retry as the Start OFF handler.
        /// </summary>
        private void OPCGroupRequest_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                this.RequestOFFdd.Stop();
                this.isWriteComplete = true;

                if (ItemValues.Where(e => e.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Request OFF Complete");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>Write Request OFF Failed");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                    if (isRunning)
                    {
                        ItemWrite(WriteEnum.RequestOFF);
                    }
                }

            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion
        #endregion

        #region 数据更改

        /// <summary>
        /// Data-change callback of the main group. Each value is dispatched by client handle to the
        /// matching property, whose setter triggers the handshake logic only on a change. A log
        /// line is written for every good report, whether or not it changed.
        /// </summary>
        private void DataChangeEventHandler(object subscriptionHandle, object requestHandle, Item[] values)
        {
            try
            {

                for (int i = 0; i < values.Length; i++)
                {
                    // A value with ResultID false is not applied: only its client handle is
                    // logged, and the loop moves on to the next value.
                    if (values[i].ResultID)
                    {
                        switch (values[i].ClientHandle)
                        {
                            case 1:
                                Start = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(string.Format("{0}=>Start 值改变为：{1}", this.Group.Name, values[i].BooleanValue));
                                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                                
                                break;
                            case 2:
                                Request = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(string.Format("{0}=>Request 值改变为：{1}", this.Group.Name, values[i].BooleanValue));
                                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                                break;
                            case 3:
                                Receive = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(string.Format("{0}=>Receive 值改变为：{1}", this.Group.Name, values[i].BooleanValue));
                                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                                break;
                            case 4:
                                Complete = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(string.Format("{0}=>Complete 值改变为：{1}", this.Group.Name, values[i].BooleanValue));
                                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                                break;
                            // Client handles other than 1 to 4 are ignored.
                            default:
                                break;
                        }

                    }
                    else
                    {

                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}值改变时有异常", values[i].ClientHandle));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region 写入点

        /// <summary>
        /// Sends one of the three writes on a new task, so callers do not wait for it. Those
        /// callers include OPC callbacks, countdown handlers and property setters.
        /// </summary>
        private void ItemWrite(WriteEnum writeEnum)
        {
            try
            {
                // CompareExchange returns the old value. True means the gate was open and is now
                // closed for this write; false means another write is pending, and this request is
                // dropped, not queued. For example, if Receive and Complete both turn true while
                // Start/Request ON is still unconfirmed, the Request OFF write is skipped.
                if (!Interlocked.CompareExchange(ref isWriteComplete, false, true))
                {
                    return;
                }
                Task t = new Task(() =>
                {
                    try
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(this.Group.Name + string.Format("=>Write {0} 开始", writeEnum.ToString()));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                        // Repeats the closed state already set by CompareExchange. The gate
                        // reopens only in a completion handler, a countdown handler, the default
                        // branch or the catch below.
                        this.isWriteComplete = false;
                        switch (writeEnum)
                        {
                            case WriteEnum.StartRequestON:
                                // The countdown starts before AsyncWrite, so a write whose
                                // completion never arrives is still resent when the countdown
                                // fires.
                                this.startRequestONdd.Start();

                                // Selects handles 1 and 2 from the main OPC group's item list and
                                // sets their Value to the string "1" in place. They are then
                                // written with the configured group's TransactionID.
                                Item[] StartRequestONItem = OPCGroup.DeviceGroup.ListItems.Where(c => c.ClientHandle == 1 || c.ClientHandle == 2).ToArray();
                                StartRequestONItem.ToList().ForEach(v => v.Value = "1");
                                OPCGroup.AsyncWrite(StartRequestONItem, this.Group.TransactionID);
                                break;
                            case WriteEnum.StartOFF:
                                this.startOFFdd.Start();
                                // Sets the single Start item to "0" before writing it. The Request
                                // OFF branch below does the same with the Request group.
                                OPCGroupStart.DeviceGroup.ListItems.ForEach(v => v.Value = "0");
                                OPCGroupStart.AsyncWrite(OPCGroupStart.DeviceGroup.ListItems.ToArray(), this.GroupStart.TransactionID);
                                break;
                            case WriteEnum.RequestOFF:
                                this.RequestOFFdd.Start();
                                OPCGroupRequest.DeviceGroup.ListItems.ForEach(v => v.Value = "0");
                                OPCGroupRequest.AsyncWrite(OPCGroupRequest.DeviceGroup.ListItems.ToArray(), this.GroupRequest.TransactionID);
                                break;
                            default:
                                this.isWriteComplete = true;
                                break;

                        }

                        // This log marks that AsyncWrite was issued, not that it completed.
                        // Completion arrives through the write-complete handlers.
                        arrLog = new ArrayList();
                        arrLog.Add(this.Group.Name + string.Format("=>Write {0} 结束", writeEnum.ToString()));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                    }
                    catch (System.Exception ex)
                    {
                        // If building or sending the write throws, the gate is reopened so a later
                        // ItemWrite can proceed. A countdown started before the throw is not
                        // stopped here, so its handler can still resend.
                        arrLog = new ArrayList();
                        arrLog.Add(this.Group.Name + string.Format("=>Write {0} 发生错误，可能超时", writeEnum.ToString()));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                        this.isWriteComplete = true;
                        Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog);
                    }
                });
                // The task is started and not awaited; exceptions inside it are handled by its own
                // catch.
                t.Start();
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region 属性值改变
        /// <summary>
        /// 启动
        /// </summary>
        private void PCStartPointChange(string ItemName, bool value)
        {
            // Called from the Start setter only on a change. A change to true is only logged. A
            // change to false ends the active run once: isRunning is cleared before
            // DeviceActionComplete("0") is raised, so a drop while no run is active raises
            // nothing.
            try
            {

                arrLog = new ArrayList();
                arrLog.Add(this.Group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                if (value == false)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + string.Format("=>is Run {0}", isRunning));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                    if (isRunning)
                    {
                        isRunning = false;
                        DeviceActionComplete("0");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }

        /// <summary>
        /// 请求
        /// </summary>
        private void PCRequestPointChange(string ItemName, bool value)
        {
            // Called from the Request setter on a change. It only logs and drives no handshake
            // step.
            try
            {

                arrLog = new ArrayList();
                arrLog.Add(this.Group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }

        /// <summary>
        /// 接受 完成
        /// </summary>
        private void PLCPointChange(string ItemName, bool value)
        {
            try
            {
                // Decides the next step from both PLC points. Both true means Request is written
                // low after a 100 ms pause; both false leads to Start being written low; a mixed
                // pair is only logged. For example, Receive turning true and then Complete turning
                // true triggers Request OFF on the second change. Complete then Receive returning
                // to false triggers Start OFF on the second change.
                if (Receive && Complete)
                {
                    Thread.Sleep(100);
                    ItemWrite(WriteEnum.RequestOFF);
                }
                else if (!Receive && !Complete)
                {
                    RequestOFFJudge();
                }

                arrLog = new ArrayList();
                arrLog.Add(this.Group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                arrLog = new ArrayList();
                arrLog.Add(this.Group.Name + string.Format("=>Start{0}, Request:{1}, Receive:{2}, Complete:{3}", Start, this.Request, this.Receive, this.Complete));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        /// <summary>
        /// 当 Receive 和 Complete 为 0 时 写入StartOFF
        /// </summary>
        private void RequestOFFJudge()
        {
            // Re-tests that Receive and Complete are both false before asking for the Start OFF
            // write. When called from PLCPointChange, that condition has just been checked.
            try
            {
                //判断结束条件
                if (!Receive && !Complete)
                {
                    ItemWrite(WriteEnum.StartOFF);
                }
            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }

        }

        #region 刷新
        /// <summary>
        /// Asks only the main OPC group to refresh; the Start and Request groups are not refreshed.
        /// Nothing is refreshed if the main group was never created.
        /// </summary>
        public void Refresh()
        {
            try
            {

                if (OPCGroup != null)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>刷新");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);

                    OPCGroup.Refresh();
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(this.Group.Name + "=>OPCGroup 为空 不刷新");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.ReadmeHandshakeLog, this.Group.Name);
                }

            }
            catch (System.Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.HandshakeErrorLog, this.Group.Name);
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            // Opens the write gate and clears Start before isRunning. Because the Start setter
            // runs PCStartPointChange, disposing during an active run with Start true raises
            // DeviceActionComplete("0").
            this.isWriteComplete = true;
            this.Start = false;
            this.Request = false;
            this.isRunning = false;
            // The countdowns are stopped, and their handlers and the write-complete handlers are
            // detached, so these sources no longer start retries after disposal.
            this.startRequestONdd?.Stop();
            this.startOFFdd?.Stop();
            this.RequestOFFdd?.Stop();
            this.startRequestONdd?.TimeElapsedComplete -= startRequestONdd_TimeElapsedComplete;
            this.startOFFdd?.TimeElapsedComplete -= startOFFdd_TimeElapsedComplete;
            this.RequestOFFdd?.TimeElapsedComplete -= RequestOFFdd_TimeElapsedComplete;
            OPCGroup?.AsyncWriteComplete -= OPCGroup_AsyncWriteComplete;
            OPCGroupStart?.AsyncWriteComplete -= OPCGroupStart_AsyncWriteComplete;
            OPCGroupRequest?.AsyncWriteComplete -= OPCGroupRequest_AsyncWriteComplete;

        }
        #endregion
    }
}
