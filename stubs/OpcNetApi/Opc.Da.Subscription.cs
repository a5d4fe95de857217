// Stand-in for the OPC Foundation .NET API (namespace Opc.Da): a group of items on a simulated OPC DA server.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpcCom;

namespace Opc.Da
{
    public delegate void DataChangedEventHandler(object subscriptionHandle, object requestHandle, ItemValueResult[] values);
    public delegate void ReadCompleteEventHandler(object requestHandle, ItemValueResult[] results);
    public delegate void WriteCompleteEventHandler(object requestHandle, IdentifiedResult[] results);

    public class SubscriptionState
    {
        public string Name { get; set; }
        public object ServerHandle { get; set; }
        public object ClientHandle { get; set; }
        public bool Active { get; set; }
        /// <summary>Milliseconds between reports; the server's fastest rate is 10.</summary>
        public int UpdateRate { get; set; }
        /// <summary>
        /// Deadband is ignored here and every changed value is reported. An OPC DA server filters
        /// analog changes by percent deadband.
        /// </summary>
        public float Deadband { get; set; }
        public string Locale { get; set; }
    }

    public class Subscription : IDisposable
    {
        private readonly SimulatedServer m_server;
        private readonly SubscriptionState m_state;
        private readonly object m_reportLock = new object();
        private Item[] m_items = new Item[0];
        // the values of the last report; null before the first
        private object[] m_reported = new object[0];
        private volatile bool m_disposed;

        /// <summary>Reports, every UpdateRate milliseconds, the items changed since the last report.</summary>
        public event DataChangedEventHandler DataChanged;

        internal Subscription(SimulatedServer server, SubscriptionState state)
        {
            m_server = server;
            m_state = state;
            if (state.Active)
            {
                new Thread(Run) { IsBackground = true }.Start();
            }
        }

        public string Name
        {
            get { return m_state.Name; }
        }

        public Item[] Items
        {
            get { return m_items; }
        }

        /// <summary>Adds the items, creating on the server those it does not hold yet.</summary>
        public void AddItems(Item[] items)
        {
            lock (m_reportLock)
            {
                Item[] added = items.Select(item => new Item(item) { ServerHandle = m_server.AddItem(item.ItemName, item.DeviceByte) }).ToArray();
                m_items = m_items.Concat(added).ToArray();
                Array.Resize(ref m_reported, m_items.Length);
            }
        }

        public ItemValueResult[] Read(Item[] items)
        {
            return items.Select(item => new ItemValueResult(item)
            {
                Value = m_server.Read((int)item.ServerHandle),
                Quality = "good",
                ResultID = ResultID.S_OK
            }).ToArray();
        }

        public IdentifiedResult[] Read(Item[] items, object requestHandle, ReadCompleteEventHandler callback, out IRequest request)
        {
            // request is always null here, whereas the OPC .NET API hands back an IRequest for the
            // pending call.
            request = null;
            Task.Run(() => callback(requestHandle, Read(items)));
            return new IdentifiedResult[0];
        }

        /// <summary>A value that does not fit its item leaves the item as it was and fails with E_BADTYPE.</summary>
        public IdentifiedResult[] Write(ItemValue[] values)
        {
            return values.Select(value => new IdentifiedResult(value)
            {
                ResultID = m_server.Write((int)value.ServerHandle, value.Value) ? ResultID.S_OK : ResultID.E_BADTYPE
            }).ToArray();
        }

        public IdentifiedResult[] Write(ItemValue[] values, object requestHandle, WriteCompleteEventHandler callback, out IRequest request)
        {
            request = null;
            Task.Run(() => callback(requestHandle, Write(values)));
            return new IdentifiedResult[0];
        }

        /// <summary>Reports every item through DataChanged.</summary>
        public void Refresh()
        {
            IRequest request;
            Refresh(null, out request);
        }

        public void Refresh(object requestHandle, out IRequest request)
        {
            request = null;
            Task.Run(() => Report(true, requestHandle));
        }

        public void Dispose()
        {
            m_disposed = true;
        }

        private void Run()
        {
            while (!m_disposed)
            {
                Thread.Sleep(Math.Max(m_state.UpdateRate, 10));
                Report(false, null);
            }
        }

        private void Report(bool all, object requestHandle)
        {
            lock (m_reportLock)
            {
                DataChangedEventHandler handler = DataChanged;
                if (handler == null || m_disposed)
                {
                    return;
                }
                ItemValueResult[] values = Read(m_items);
                ItemValueResult[] changed = values.Where((value, i) => all || !Equals(value.Value, m_reported[i])).ToArray();
                for (int i = 0; i < values.Length; i++)
                {
                    m_reported[i] = values[i].Value;
                }
                if (changed.Length > 0)
                {
                    handler(m_state.ClientHandle, requestHandle, changed);
                }
            }
        }
    }
}
