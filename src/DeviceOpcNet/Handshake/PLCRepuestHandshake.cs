/*
 * Runs one channel's handshake with a PLC over OPC. It watches two incoming boolean items (client
 * handles 1 and 2, stored as Start and Request) and writes acknowledgement values to the items
 * with client handles 3 and 4. Data-change callbacks feed the Start and Request setters, which
 * raise DeviceActionComplete when both are on, and raise StartOFFComplete or RequestOFFComplete
 * when a caller has asked to hear of the next OFF. ReceiveON and ReceiveOFF write 1 or 0 on a
 * task, guarded by a flag and a countdown. The write-completion callback tells the two writes
 * apart by request handle, then either raises the matching event or retries.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DeviceCommon.Log;
using DeviceService;
using DeviceService.Device;
using DeviceService.Handshake;
using DeviceService.NetWork.ReceiveEvent;
using LogType = DeviceCommon.Log.Log.LogType;

namespace DeviceOpcNet.Handshake
{
    public class PLCRepuestHandshake : IPLCRepuestHandshake, IDisposable
    {
        /// <summary>
        /// Countdown for the ON write: ReceiveON starts it before writing, the write completion
        /// stops it, and if it elapses first its handler reissues ReceiveON.
        /// </summary>
        private Dountdown ReceiveONdd;
        /// <summary>
        /// Countdown for the OFF write, used by ReceiveOFF in the same way ReceiveONdd is used by
        /// ReceiveON.
        /// </summary>
        private Dountdown ReceiveOFFdd;
        /// <summary>
        /// Device-side group whose Name labels every log entry and whose TransactionID sets the
        /// request handles that tell ON writes from OFF writes.
        /// </summary>
        private Group<Item> Group;
        /// <summary>
        /// OPC group created from Group; it delivers data changes to DataChangeEventHandler and
        /// write results to OPCGroup_AsyncWriteComplete.
        /// </summary>
        private IOPCGroup OPCGroup;
        /// <summary>
        /// Raised on a background worker each time Start and Request become on together, always
        /// with the argument "0".
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete;
        /// <summary>
        /// Raised with "0" once Request is off after GetRequestOFF, either at once or when the
        /// Request setter next sees OFF.
        /// </summary>
        public event DeviceActionEventArgs RequestOFFComplete;
        /// <summary>
        /// Raised with "0" once Start is off after GetStartOFF, either at once or when the Start
        /// setter next sees OFF.
        /// </summary>
        public event DeviceActionEventArgs StartOFFComplete;
        /// <summary>
        /// Raised with "0" when a ReceiveON write completes with every item succeeding.
        /// </summary>
        public event DeviceActionEventArgs ReceiveONComplete;
        /// <summary>
        /// Raised with "0" when a write whose request handle is not TransactionID + 1 completes
        /// with every item succeeding; ReceiveOFF issues such writes.
        /// </summary>
        public event DeviceActionEventArgs ReceiveOFFComplete;
        /// <summary>
        /// 一个通道一个实例化对象
        /// </summary>
        /// <param name="OPCServer">IOPCServer</param>
        /// <param name="Channel">DeviceChannel</param>
        /// <param name="GroupName">产线方Group名称</param>
        public PLCRepuestHandshake(IOPCServer OPCServer, Channel<Group<Item>> Channel, string GroupName)
        {
            try
            {
                // First throws if the channel has no group with this name; the catch below logs it
                // and rethrows, so no instance is produced.
                this.Group = Channel.ListItems.Where(n => n.Name == GroupName).First();
                // DataChangeEventHandler is passed in here so that value changes from the PLC
                // reach the Start and Request setters.
                OPCGroup = OPCServer.CreateGroup(Channel, GroupName, DataChangeEventHandler);
                // When no OPC group comes back, write completions are never subscribed, so the
                // ReceiveON and ReceiveOFF flags are reopened only by their countdowns or by an
                // exception in their tasks.
                if (OPCGroup != null)
                {
                    OPCGroup.AsyncWriteComplete += OPCGroup_AsyncWriteComplete;
                }
                // Both countdowns get 90 and are wired to handlers that reopen the matching flag
                // and write again.
                ReceiveONdd = new Dountdown(90);
                ReceiveONdd.TimeElapsedComplete += ReceiveONdd_TimeElapsedComplete;

                ReceiveOFFdd = new Dountdown(90);
                ReceiveOFFdd.TimeElapsedComplete += ReceiveOFFdd_TimeElapsedComplete;
            }
            catch (Exception ex)
            {
                // Logged under the requested group name, because Group may not have been found.
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, GroupName);
                throw;
            }
        }
        /// <summary>
        /// ThreadStatic gives each thread that runs these methods its own list; every use assigns a
        /// fresh ArrayList before adding, so no entry carries over from an earlier log call.
        /// </summary>
        [ThreadStatic]
        static ArrayList arrLog;
        /// <summary>
        /// 一个通道一个实例化对象
        /// </summary>
        /// <param name="OPCServer">IOPCServer</param>
        /// <param name="Group">产线方Group</param>
        public PLCRepuestHandshake(IOPCServer OPCServer, Group<Item> Group)
        {
            // Assigned before the try so the catch below can log under Group.Name.
            this.Group = Group;
            try
            {
                OPCGroup = OPCServer.CreateGroup(Group, DataChangeEventHandler);
                if (OPCGroup != null)
                {
                    OPCGroup.AsyncWriteComplete += OPCGroup_AsyncWriteComplete;
                }
                ReceiveONdd = new Dountdown(90);
                ReceiveONdd.TimeElapsedComplete += ReceiveONdd_TimeElapsedComplete;

                ReceiveOFFdd = new Dountdown(90);
                ReceiveOFFdd.TimeElapsedComplete += ReceiveOFFdd_TimeElapsedComplete;
            }
            catch (Exception ex)
            {
                // This constructor logs the error and does not rethrow, so the object is still
                // built, keeping any fields assigned before the failure.
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// Gate for ReceiveON: true means no ON write is pending. It is cleared on entry and set
        /// again on write completion, on countdown expiry, on an exception in the write task, and
        /// in Dispose.
        /// </summary>
        bool isReceiveON = true;
        public void ReceiveON()
        {
            Task task;
            try
            {
                // A second call while an ON write is pending returns without writing, so only one
                // ON write is pending at a time.
                if (!isReceiveON)
                {
                    return;
                }
                // Cleared here, before the task starts, so a call that arrives before the task
                // runs is also turned away.
                isReceiveON = false;
                task = new Task(() =>
                {
                    try
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 开始", "Receive Complete ON"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        isReceiveON = false;
                        // The countdown starts before the write, so a completion that never
                        // arrives still leads to a retry once it elapses.
                        ReceiveONdd.Start();
                        // Only the items with client handles 3 and 4 are written; if the group has
                        // neither, an empty array is passed to AsyncWrite.
                        var arr = OPCGroup.DeviceGroup.ListItems.Where(c => c.ClientHandle == 3 || c.ClientHandle == 4).ToArray<Item>();
                        arr.ToList().ForEach(v => v.Value = "1");
                        // The request handle TransactionID + 1 marks this as an ON write;
                        // OPCGroup_AsyncWriteComplete compares against that value to choose the ON
                        // branch.
                        OPCGroup.AsyncWrite(arr, Group.TransactionID + 1);
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 结束", "Receive Complete ON"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    catch (Exception ex)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 发生错误，可能超时", "Receive Complete ON"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        // Reopening the gate on failure lets the next ReceiveON call, or the
                        // countdown, try again.
                        isReceiveON = true;
                        Log.GetIns().WriteErrorLog(ex, LogType.ERROR);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// Gate for ReceiveOFF, kept in the same way as isReceiveON.
        /// </summary>
        bool isReceiveOFF = true;

        public void ReceiveOFF()
        {
            Task task;
            try
            {
                if (!isReceiveOFF)
                {
                    return;
                }
                isReceiveOFF = false;
                task = new Task(() =>
                {
                    try
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 开始", "Receive Complete OFF"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        isReceiveOFF = false;
                        ReceiveOFFdd.Start();
                        // Same target items as ReceiveON, written with "0" instead of "1".
                        var arr = OPCGroup.DeviceGroup.ListItems.Where(c => c.ClientHandle == 3 || c.ClientHandle == 4).ToArray<Item>();
                        arr.ToList().ForEach(v => v.Value = "0");
                        // TransactionID itself marks an OFF write; the completion handler treats
                        // any non-null handle other than TransactionID + 1 as OFF.
                        OPCGroup.AsyncWrite(arr, Group.TransactionID);
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 结束", "Receive Complete OFF"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    catch (Exception ex)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(Group.Name + string.Format("=>Write {0} 发生错误，可能超时", "Receive Complete OFF"));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        isReceiveOFF = true;
                        Log.GetIns().WriteErrorLog(ex, LogType.ERROR);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// 异步写入完成事件
        /// </summary>
        /// <param name="ItemValues"></param>
        /// <param name="requestHandle"></param>
        private void OPCGroup_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                // The write counts as successful only when no item has ResultID false; an empty
                // array also counts as successful.
                if (ItemValues.Where(e => e.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(Group.Name + "=>Write Receive、Complete Complete");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    if (requestHandle != null)
                    {
                        // Handles are compared as strings. For example, with TransactionID 10 an
                        // ON write carries 11 and takes this branch, while an OFF write carries 10
                        // and takes the else branch.
                        if (requestHandle.ToString() == (Group.TransactionID + 1).ToString())
                        {
                            // Stopping the countdown stops its handler from reissuing a write that
                            // has already succeeded.
                            ReceiveONdd.Stop();
                            isReceiveON = true;
                            if (ReceiveONComplete != null)
                            {
                                ReceiveONComplete("0");
                            }
                        }
                        else
                        {
                            ReceiveOFFdd.Stop();
                            isReceiveOFF = true;
                            if (ReceiveOFFComplete != null)
                            {
                                ReceiveOFFComplete("0");
                            }
                        }
                    }
                    else
                    {
                        // With no request handle the write cannot be matched to ON or OFF, so both
                        // gates are reopened and no event is raised.
                        isReceiveON = true;
                        isReceiveOFF = true;
                    }
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(Group.Name + "=>Write Receive、Complete  Failed");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    if (requestHandle != null)
                    {
                        if (requestHandle.ToString() == (Group.TransactionID + 1).ToString())
                        {
                            // On failure the countdown is stopped and the gate reopened first,
                            // because ReceiveON returns at once while isReceiveON is false; the
                            // write is then retried right away.
                            ReceiveONdd.Stop();
                            isReceiveON = true;
                            ReceiveON();
                        }
                        else
                        {
                            ReceiveOFFdd.Stop();
                            isReceiveOFF = true;
                            ReceiveOFF();
                        }
                    }
                    else
                    {
                        isReceiveON = true;
                        isReceiveOFF = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// 倒数触发事件090秒 重发包
        /// </summary>
        /// <param name="ActionEventArgs"></param>
        private void ReceiveOFFdd_TimeElapsedComplete(object ActionEventArgs)
        {
            try
            {
                // The gate is forced open because the pending write never completed; without this,
                // ReceiveOFF would return without writing.
                isReceiveOFF = true;
                ReceiveOFF();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// 倒数触发事件090秒 重发包
        /// </summary>
        /// <param name="ActionEventArgs"></param>
        private void ReceiveONdd_TimeElapsedComplete(Object ActionEventArgs)
        {
            try
            {
                // Forces the ON gate open so that ReceiveON actually rewrites after the countdown
                // has elapsed.
                isReceiveON = true;
                ReceiveON();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// .NET OPC DataChange回调事件
        /// </summary>
        /// <param name="subscriptionHandle"></param>
        /// <param name="requestHandle"></param>
        /// <param name="values"></param>
        private void DataChangeEventHandler(object subscriptionHandle, object requestHandle, Item[] values)
        {
            try
            {
                // Each changed item is handled on its own; an item whose ResultID is false is
                // logged by client handle and leaves Start and Request unchanged.
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i].ResultID)
                    {
                        switch (values[i].ClientHandle)
                        {
                            // Client handle 1 drives Start; the setter ignores values equal to the
                            // current one.
                            case 1:
                                Start = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(String.Format("{0}=>Start 值改变为：{1}", Group.Name, values[i].BooleanValue.ToString()));
                                Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                                break;
                            // Client handle 2 drives Request.
                            case 2:
                                Request = values[i].BooleanValue;
                                arrLog = new ArrayList();
                                arrLog.Add(String.Format("{0}=>Request 值改变为：{1}", Group.Name, values[i].BooleanValue.ToString()));
                                Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                                break;
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}值改变时有异常", values[i].ClientHandle));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        /// <summary>
        /// Last Start value seen; HandshakeChange reads this field directly, so it must be updated
        /// before HandshakeChange is set.
        /// </summary>
        bool _Start = false;
        public bool Start
        {
            get
            {
                return _Start;
            }
            set
            {
                if (_Start != value)
                {
                    if (value)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Start ON", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Start OFF", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    // A pending GetStartOFF request is settled on the first change to OFF; the
                    // flag is cleared even when no handler is subscribed.
                    if (StartOFFBack && !value)
                    {
                        StartOFFBack = false;
                        if (StartOFFComplete != null)
                        {
                            StartOFFComplete("0");
                            arrLog = new ArrayList();
                            arrLog.Add(String.Format("{0}=>Start OFF Complete", Group.Name));
                            Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        }
                    }
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("{0}=>Start 值改变为：{1}", Group.Name, value));
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    // The stored value must change before HandshakeChange is set, because that
                    // setter checks _Start and _Request rather than the value it receives.
                    _Start = value;
                    HandshakeChange = value;
                }
            }
        }
        bool _Request = false;
        public bool Request
        {
            get
            {
                return _Request;
            }
            set
            {
                if (_Request != value)
                {
                    if (value)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Request ON", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Request OFF", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    // Settles a pending GetRequestOFF on the first change of Request to OFF, in
                    // the same way as StartOFFBack in the Start setter.
                    if (RequestOFFBack && !value)
                    {
                        RequestOFFBack = false;
                        if (RequestOFFComplete != null)
                        {
                            RequestOFFComplete("0");
                            arrLog = new ArrayList();
                            arrLog.Add(String.Format("{0}=>Request OFF Complete", Group.Name));
                            Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                        }
                    }
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("{0}=>Request 值改变为：{1}", Group.Name, value));
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    // Updated before HandshakeChange is set, for the same reason as in the Start
                    // setter.
                    _Request = value;
                    HandshakeChange = value;
                }
            }
        }
        /// <summary>
        /// Start、Request 同时为ON时，才会激发DeviceActionComplete
        /// </summary>
        bool _HandshakeChange = false;
        /// <summary>
        /// bool 当Start, Request 同时 TRUE 时
        /// 激发 DeviceActionComplete事件
        /// </summary>
        bool HandshakeChange
        {
            get
            {
                return _HandshakeChange;
            }
            set
            {
                if (_HandshakeChange != value)
                {
                    // Setting the flag to true here keeps the event from firing again until one of
                    // the two signals has gone off.
                    if (_Start && _Request)
                    {
                        _HandshakeChange = true;
                        if (DeviceActionComplete != null)
                        {
                            // The handler runs on a BackgroundWorker, so the data-change callback
                            // does not wait for it, and any exception the handler throws is logged
                            // there.
                            using (BackgroundWorker b = new BackgroundWorker())
                            {
                                b.DoWork += (object send, DoWorkEventArgs args) =>
                                {
                                    try
                                    {
                                        DeviceActionComplete("0");
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.GetIns().WriteErrorLog(ex, LogType.ERROR);
                                    }
                                };
                                b.RunWorkerCompleted += (object send, RunWorkerCompletedEventArgs args) =>
                                {
                                    b.Dispose();
                                };
                                b.RunWorkerAsync();
                            }
                        }
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Start Request 同时 ON Complete", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    else if (!_Start && !_Request)
                    {
                        _HandshakeChange = false;
                        arrLog = new ArrayList();
                        arrLog.Add(String.Format("{0}=>Start Request 同时 OFF Complete", Group.Name));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    }
                    else
                    {
                        // Exactly one of the two is on, so the flag is stored false without
                        // logging, ready for the next time both are on.
                        _HandshakeChange = false;
                    }
                }
            }
        }
        /// <summary>
        /// Set by GetRequestOFF while Request is on; the Request setter clears it and raises
        /// RequestOFFComplete on the next change to OFF.
        /// </summary>
        bool RequestOFFBack = false;
        /// <summary>
        /// Reports the next Request OFF: if Request is already off the event is raised at once,
        /// otherwise the report waits for the setter.
        /// </summary>
        public void GetRequestOFF()
        {
            if (Request)
            {
                RequestOFFBack = true;
            }
            else
            {
                RequestOFFBack = false;
                if (RequestOFFComplete != null)
                {
                    RequestOFFComplete("0");
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("{0}=>Request OFF Complete", Group.Name));
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                }
            }
        }
        /// <summary>
        /// Set by GetStartOFF while Start is on; cleared by the Start setter on the next change to
        /// OFF.
        /// </summary>
        bool StartOFFBack = false;
        /// <summary>
        /// Mirrors GetRequestOFF for the Start signal.
        /// </summary>
        public void GetStartOFF()
        {
            if (Start)
            {
                StartOFFBack = true;
            }
            else
            {
                StartOFFBack = false;
                if (StartOFFComplete != null)
                {
                    StartOFFComplete("0");
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("{0}=>Start OFF Complete", Group.Name));
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                }
            }
        }
        /// <summary>
        /// Asks the OPC group to refresh and logs the attempt; when no group was created it only
        /// logs.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (OPCGroup != null)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(Group.Name + "=>刷新");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                    OPCGroup.Refresh();
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(Group.Name + "=>OPCGroup 为空 不刷新");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.DEBUG, Group.Name);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ERROR, Group.Name);
            }
        }
        public void Dispose()
        {
            // Clears the stored signals and pending-OFF flags directly, without the setters, so no
            // events or log entries result.
            _Start = false;
            _Request = false;
            _HandshakeChange = false;
            RequestOFFBack = false;
            StartOFFBack = false;
            // Both gates are reopened, so calls made after Dispose are not turned away by a write
            // that was pending.
            isReceiveON = true;
            isReceiveOFF = true;
            // Detaching these handlers stops countdown expiries and write completions from calling
            // back into this instance.
            ReceiveONdd?.TimeElapsedComplete -= ReceiveONdd_TimeElapsedComplete;
            ReceiveOFFdd?.TimeElapsedComplete -= ReceiveOFFdd_TimeElapsedComplete;
            OPCGroup?.AsyncWriteComplete -= OPCGroup_AsyncWriteComplete;
        }
    }
}
