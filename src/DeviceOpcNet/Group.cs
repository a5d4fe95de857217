/*
 * Wraps an OPC DA subscription as a device group. Callers pass Device.Item arrays, and each entry
 * is matched to a subscription item by its integer client handle. The matched items are read or
 * written synchronously or asynchronously, and the server results are mapped back into new
 * Device.Item objects. For asynchronous calls, the OPC library is handed a callback in this class;
 * that callback converts the results and raises AsyncReadComplete or AsyncWriteComplete with the
 * caller's request handle. Each public operation checks the subscription first, logs debug
 * progress, and turns exceptions into an error log plus a null or false result instead of
 * throwing.
 */
using System;
using DeviceService;
using System.Linq;
using Opc.Da;
using Opc;
using System.Collections;
using DeviceCommon.Log;
using Device = DeviceService.Device;
using NetWork = DeviceService.NetWork;

namespace DeviceOpcNet
{
    public class Group : IOPCGroup, IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread, including OPC callback threads, its own list. It starts
        /// out null on every thread, which is why each method assigns a new list before adding a
        /// message.
        /// </summary>
        [ThreadStatic]
        private static ArrayList arrLog;
        /// <summary>
        /// Assigned from within this assembly. While it is null, every read, write and refresh only
        /// logs and returns null or nothing, without reaching the server.
        /// </summary>
        internal Opc.Da.Subscription subscription { get; set; }
        /// <summary>
        /// 组名称
        /// </summary>
        public String GroupName { get; set; }

        /// <summary>
        /// Backing field for DeviceGroup. ResetDeviceGroupValue clears its items, and
        /// OnReadComplete uses its Name to label some log entries.
        /// </summary>
        Device.Group<Device.Item> _DeviceGroup;
        /// <summary>
        /// 设备插件公共组对象
        /// 组名，
        /// </summary>
        public Device.Group<Device.Item> DeviceGroup { get { return _DeviceGroup; } set { _DeviceGroup = value; } }

        /// <summary>
        /// 异步读取时
        /// </summary>
        private event NetWork.ReceiveEvent.AsyncReadCompleteEventHandler asyncReadComplete;
        /// <summary>
        /// Raised from OnReadComplete with the converted values and the requestHandle that was
        /// passed to AsyncRead.
        /// </summary>
        public event NetWork.ReceiveEvent.AsyncReadCompleteEventHandler AsyncReadComplete
        {
            add
            {
                // Delegate.Combine appends the handler to the private invocation list, so adding
                // the same handler twice makes it run twice per completion.
                asyncReadComplete = (NetWork.ReceiveEvent.AsyncReadCompleteEventHandler)Delegate.Combine(asyncReadComplete, value);
            }
            remove
            {
                // Delegate.Remove drops the last matching occurrence. Removing a handler that was
                // never added leaves the list unchanged.
                asyncReadComplete = (NetWork.ReceiveEvent.AsyncReadCompleteEventHandler)Delegate.Remove(asyncReadComplete, value);
            }
        }

        /// <summary>
        /// 异步写完成事件
        /// </summary>
        private event NetWork.ReceiveEvent.AsyncWriteCompleteEventHandler asyncWriteComplete;
        /// <summary>
        /// Raised from OnWriteComplete with the converted write results and the requestHandle that
        /// was passed to AsyncWrite.
        /// </summary>
        public event NetWork.ReceiveEvent.AsyncWriteCompleteEventHandler AsyncWriteComplete
        {
            add
            {
                // Same Combine behaviour as the read event: duplicates are kept and each one is
                // invoked.
                asyncWriteComplete = (NetWork.ReceiveEvent.AsyncWriteCompleteEventHandler)Delegate.Combine(asyncWriteComplete, value);
            }
            remove
            {
                // Same Remove behaviour as the read event: the last matching occurrence is
                // removed, or nothing if there is none.
                asyncWriteComplete = (NetWork.ReceiveEvent.AsyncWriteCompleteEventHandler)Delegate.Remove(asyncWriteComplete, value);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// 写 OPC （同步写） 需要区分线程
        /// </summary>
        /// <param name="ItemValues"></param>
        /// <returns></returns>
        public Device.Item[] SyncWrite(Device.Item[] ItemValues)
        {
            try
            {
                // Start and end markers are logged at DEBUG under GroupName, or under an empty
                // name when GroupName is null.
                arrLog = new ArrayList();
                arrLog.Add(String.Format("同步写开始"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                if (subscription != null)
                {
                    // values keeps the caller's order. Slot i is filled from the first
                    // subscription item whose client handle, parsed as an int, equals
                    // ItemValues[i].ClientHandle. For example, input handles {7, 3} put item 7 in
                    // values[0] and item 3 in values[1], whatever their order in the subscription.
                    // An input handle with no match leaves its slot null.
                    ItemValue[] values = new ItemValue[ItemValues.Count()];
                    for (int i = 0; i < values.Length; i++)
                    {
                        foreach (Opc.Da.Item item in subscription.Items)
                        {
                            if (ItemValues.Count() > i)
                            {
                                // A subscription handle whose text is not an integer makes
                                // int.Parse throw. The catch then logs the error and the whole
                                // call returns null.
                                if (ItemValues[i].ClientHandle == int.Parse(item.ClientHandle.ToString()))
                                {
                                    // The write entry is built from the subscribed item; only
                                    // Value comes from the caller.
                                    values[i] = new ItemValue(item);
                                    values[i].Value = ItemValues[i].Value;
                                    break;
                                }
                            }
                        }
                    }

                    Device.Item[] retitems = null;
                    if (subscription != null)
                    {
                        // Synchronous server call. retitems is then sized from the returned result
                        // array, not from the input array.
                        IdentifiedResult[] result = subscription.Write(values);
                        if (result != null)
                        {
                            retitems = new Device.Item[result.Count()];

                            for (int i = 0; i < retitems.Length; i++)
                            {
                                retitems[i] = new Device.Item();
                                if (result.Length > i)
                                {
                                    // ResultID becomes a bool from Succeeded(), and a missing
                                    // client or server handle maps to 0.
                                    retitems[i].ResultID = result[i].ResultID.Succeeded();
                                    retitems[i].ClientHandle = result[i].ClientHandle != null ? int.Parse(result[i].ClientHandle.ToString()) : 0;
                                    retitems[i].ServerHandle = result[i].ServerHandle != null ? int.Parse(result[i].ServerHandle.ToString()) : 0;
                                }
                            }
                        }
                    }
                    // Null when Write returned null; otherwise one Device.Item per server result.
                    return retitems;
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("写 subscription 为空 {0}");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed handle parse, is logged as a SERVICE error and
                // the caller gets null.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
                return null;
            }
            finally
            {
                // finally runs on every path, so the end marker is logged after a normal return,
                // after the null-subscription return and after an exception.
                arrLog = new ArrayList();
                arrLog.Add(String.Format("同步写结束"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
            }
        }
        /// <summary>
        /// OPC异步写处理 ，写入控制器
        /// </summary>
        /// <param name="ItemValues"></param>
        /// <param name="requestHandle"></param>
        public void AsyncWrite(Device.Item[] ItemValues, object requestHandle)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步写开始"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                if (subscription != null)
                {
                    // Builds the write entries the same way SyncWrite does: matched by client
                    // handle, in caller order, with unmatched slots left null.
                    Opc.Da.ItemValue[] values = new Opc.Da.ItemValue[ItemValues.Count()];

                    for (int i = 0; i < values.Length; i++)
                    {

                        foreach (Opc.Da.Item item in subscription.Items)
                        {
                            if (ItemValues.Count() > i)
                            {
                                if (ItemValues[i].ClientHandle == int.Parse(item.ClientHandle.ToString()))
                                {
                                    values[i] = new Opc.Da.ItemValue(item);
                                    values[i].Value = ItemValues[i].Value;
                                    break;
                                }
                            }
                        }
                    }

                    IRequest request = null;
                    // Returns at once. The server's results arrive later in OnWriteComplete, which
                    // receives this same requestHandle so a subscriber can pair the completion
                    // with this call. The IRequest out value is not kept.
                    subscription.Write(values, requestHandle, new Opc.Da.WriteCompleteEventHandler(OnWriteComplete), out request);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("subscription 为空 {0}", requestHandle == null ? "0" : requestHandle));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }
                // The end marker is inside try, so it is not logged when an exception is caught.
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步写结束"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
            }
            catch (Exception ex)
            {
                // Errors are only logged, and no completion event is raised for a call that failed
                // here.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }
        /// <summary>
        /// Callback handed to the OPC library by AsyncWrite. It converts the results the same way
        /// SyncWrite does and forwards them with requestHandle.
        /// </summary>
        private void OnWriteComplete(object requestHandle, Opc.IdentifiedResult[] values)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步写返回值"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                Device.Item[] retitems = null;

                // When the server passes null, retitems stays null, but the event below still
                // fires with that null array.
                if (values != null)
                {
                    retitems = new Device.Item[values.Count()];
                    for (int i = 0; i < retitems.Length; i++)
                    {
                        retitems[i] = new Device.Item();
                        if (values.Length > i)
                        {

                            retitems[i].ResultID = values[i].ResultID.Succeeded();
                            retitems[i].ClientHandle = values[i].ClientHandle != null ? int.Parse(values[i].ClientHandle.ToString()) : 0;
                            retitems[i].ServerHandle = values[i].ServerHandle != null ? int.Parse(values[i].ServerHandle.ToString()) : 0;
                        }
                    }
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("写返回的values 为空 "));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }

                // With no subscriber, the converted results are dropped after a debug log entry.
                if (asyncWriteComplete != null)
                {
                    asyncWriteComplete(retitems, requestHandle);

                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("写的AsyncWriteComplete为空"));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }
            }
            catch (Exception ex)
            {
                // A failed handle parse ends the callback here, so subscribers get no event for
                // that request.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }

        /// <summary>
        /// 读 OPC（同步读） 
        /// </summary>
        /// <param name="ItemValues">读取的Item 数组</param>
        /// <returns>item对象</returns>
        public Device.Item[] SyncRead(Device.Item[] ItemValues)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("同步读开始"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                if (subscription != null)
                {
                    ItemValueResult[] result = null;

                    // A null ItemValues reads every item in the subscription. Otherwise the items
                    // follow the caller's order and are matched by client handle, as in SyncWrite.
                    if (ItemValues != null)
                    {
                        Opc.Da.Item[] items = new Opc.Da.Item[ItemValues.Count()];
                        for (int i = 0; i < items.Length; i++)
                        {
                            foreach (Opc.Da.Item item in subscription.Items)
                            {
                                if (ItemValues.Count() > i)
                                {
                                    if (ItemValues[i].ClientHandle == int.Parse(item.ClientHandle.ToString()))
                                    {
                                        items[i] = item;
                                        break;
                                    }
                                }
                            }
                        }

                        result = subscription.Read(items);
                    }
                    else
                    {
                        result = subscription.Read(subscription.Items);
                    }

                    Device.Item[] retitems = null;
                    if (result != null)
                    {
                        // Each result is converted with its quality text, success flag, handles
                        // and DecimalDigit. Which value field gets filled depends on DeviceByte.
                        retitems = new Device.Item[result.Count()];

                        for (int i = 0; i < retitems.Length; i++)
                        {
                            retitems[i] = new Device.Item();
                            if (result.Length > i)
                            {
                                retitems[i].Quality = result[i].Quality.ToString();
                                retitems[i].ResultID = result[i].ResultID.Succeeded();
                                retitems[i].ClientHandle = result[i].ClientHandle != null ? int.Parse(result[i].ClientHandle.ToString()) : 0;
                                retitems[i].ServerHandle = result[i].ServerHandle != null ? int.Parse(result[i].ServerHandle.ToString()) : 0;
                                retitems[i].DecimalDigit = result[i].DecimalDigit;
                                // DeviceByte 0: the value is cast to bool, and null gives false. A
                                // value of any other type throws InvalidCastException, and the
                                // catch then makes the whole read return null.
                                if (result[i].DeviceByte == 0)
                                {
                                    retitems[i].BooleanValue = result[i].Value != null ? (bool)result[i].Value : false;
                                }
                                else if (result[i].DeviceByte == 1)
                                {
                                    // DeviceByte 1: Value holds the text and DecimalValue holds
                                    // its integer parse, so 42 gives "42" and 42, and null gives
                                    // "0" and 0. Text such as "3.5" makes int.Parse throw, and the
                                    // read returns null.
                                    retitems[i].Value = result[i].Value != null ? result[i].Value.ToString() : "0";
                                    retitems[i].DecimalValue = int.Parse(retitems[i].Value.ToString());
                                }
                                else
                                {
                                    // Any other DeviceByte keeps only the text form and leaves
                                    // numeric parsing to the caller.
                                    retitems[i].Value = result[i].Value != null ? result[i].Value.ToString() : "0";
                                }
                            }
                        }
                    }
                    return retitems;
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("读 subscription 为空 {0}");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
                // A single bad entry discards the results for all items in this read.
                return null;
            }
            finally
            {
                // Runs on every exit path, so the end marker follows each start marker.
                arrLog = new ArrayList();
                arrLog.Add(String.Format("同步读结束"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
            }
        }
        /// <summary>
        /// 异步读变量
        /// </summary>
        /// <param name="ItemValues">读取地址集合</param>
        /// <param name="requestHandle">读取请求句柄</param>
        public void AsyncRead(Device.Item[] ItemValues, Object requestHandle)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步读开始"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                if (subscription != null)
                {
                    IRequest request = null;
                    // Same item selection as SyncRead: null means all subscription items;
                    // otherwise items are matched by client handle in caller order.
                    if (ItemValues != null)
                    {
                        Opc.Da.Item[] items = new Opc.Da.Item[ItemValues.Count()];
                        for (int i = 0; i < items.Length; i++)
                        {
                            foreach (Opc.Da.Item item in subscription.Items)
                            {
                                if (ItemValues.Count() > i)
                                {
                                    if (ItemValues[i].ClientHandle == int.Parse(item.ClientHandle.ToString()))
                                    {
                                        items[i] = item;
                                        break;
                                    }
                                }
                            }
                        }

                        // Returns immediately. OnReadComplete later receives the results together
                        // with this requestHandle.
                        subscription.Read(items, requestHandle, new Opc.Da.ReadCompleteEventHandler(OnReadComplete), out request);
                    }
                    else
                    {
                        subscription.Read(subscription.Items, requestHandle, new Opc.Da.ReadCompleteEventHandler(OnReadComplete), out request);
                    }

                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("subscription 为空 {0}", requestHandle == null ? "0" : requestHandle));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }
                // Inside try, so an exception skips this end marker and only the error log is
                // written.
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步读结束"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }

        /// <summary>
        /// Callback handed to the OPC library by AsyncRead. It converts each ItemValueResult with
        /// the same DeviceByte rules as SyncRead and raises AsyncReadComplete.
        /// </summary>
        private void OnReadComplete(object requestHandle, Opc.Da.ItemValueResult[] results)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("异步读返回值"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                Device.Item[] retitems = null;

                if (results != null)
                {
                    retitems = new Device.Item[results.Count()];

                    for (int i = 0; i < results.Length; i++)
                    {
                        retitems[i] = new Device.Item();
                        if (results.Length > i)
                        {
                            retitems[i].Quality = results[i].Quality.ToString();
                            retitems[i].ResultID = results[i].ResultID.Succeeded();
                            retitems[i].ClientHandle = results[i].ClientHandle != null ? int.Parse(results[i].ClientHandle.ToString()) : 0;
                            retitems[i].ServerHandle = results[i].ServerHandle != null ? int.Parse(results[i].ServerHandle.ToString()) : 0;
                            retitems[i].DecimalDigit = results[i].DecimalDigit;
                            // A conversion failure on any one result, such as a non-bool value
                            // with DeviceByte 0 or non-integer text with DeviceByte 1, aborts the
                            // whole callback, so no event is raised for that request.
                            if (results[i].DeviceByte == 0)
                            {
                                retitems[i].BooleanValue = results[i].Value != null ? (bool)results[i].Value : false;
                            }
                            else if (results[i].DeviceByte == 1)
                            {
                                retitems[i].Value = results[i].Value != null ? results[i].Value.ToString() : "0";
                                // For example, a value of 15 gives Value "15" and DecimalValue 15.
                                retitems[i].DecimalValue = int.Parse(retitems[i].Value.ToString());
                            }
                            else//浮点整型，解析交给上层去处理
                            {
                                retitems[i].Value = results[i].Value != null ? results[i].Value.ToString() : "0";
                            }
                        }
                    }
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("读返回的values 为空 "));
                    // This log entry and the one below are named "Group" plus DeviceGroup.Name
                    // instead of GroupName, and use an empty name when DeviceGroup is null.
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, DeviceGroup != null ? "Group" + DeviceGroup.Name : "");
                }
                // Null results still reach subscribers here as a null array paired with the
                // request handle.
                if (asyncReadComplete != null)
                {
                    asyncReadComplete(retitems, requestHandle);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("读AsyncReadComplete 为空 "));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, DeviceGroup != null ? "Group" + DeviceGroup.Name : "");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }
        /// <summary>
        /// 刷新OPC Subscription   
        /// </summary>
        public void Refresh()
        {
            try
            {
                // Synchronous refresh of the whole subscription. A failure is logged twice, as a
                // DEBUG marker and as a SERVICE error, and is never rethrown.
                if (subscription != null)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("刷新 subscription"));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                    subscription.Refresh();
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("写 subscription 为空 {0}");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }
            }
            catch (Exception ex)
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("刷新 subscription 失败"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }
        /// <summary>
        /// 刷新OPC Subscription 异步刷新可以做 断线监控
        /// </summary>
        /// <param name="requestHandle"></param>
        public void Refresh(Object requestHandle)
        {
            try
            {
                if (subscription != null)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(String.Format("刷新 subscription"));
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                    IRequest request;
                    // Asynchronous refresh tagged with requestHandle. The IRequest out value is
                    // discarded.
                    subscription.Refresh(requestHandle, out request);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("写 subscription 为空 {0}");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                }
            }
            catch (Exception ex)
            {
                arrLog = new ArrayList();
                arrLog.Add(String.Format("刷新 subscription 失败"));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.DEBUG, GroupName != null ? GroupName : "");
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE, GroupName);
            }
        }

        /// <summary>
        /// Sets every item in DeviceGroup.ListItems to a zero state without contacting the server.
        /// Returns true after clearing. Returns false when DeviceGroup is null or when an exception
        /// occurs, for example because ListItems is null.
        /// </summary>
        public Boolean ResetDeviceGroupValue()
        {
            try
            {
                if (DeviceGroup != null)
                {
                    DeviceGroup.ListItems.ForEach(v =>
                    {
                        v.Value = 0;//（object  值）
                        v.BinaryValue = null;//2进制数（字符数组） 浮点型数（2个  整数为1个）
                        v.BooleanValue = false;//模拟量的String值（布尔值）
                        v.DecimalValue = 0;  //模拟量Int 值（整数值）
                    });
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.SERVICE);
                return false;
            }
        }
    }
}
