// Stand-in for the OPC Foundation .NET API (namespace OpcCom) and for an OPC DA server program:
// servers are simulated in this process, each with one item space that all its clients share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Opc;

namespace OpcCom
{
    /// <summary>Finds the simulated servers started on a host.</summary>
    public class ServerEnumerator : IDiscovery
    {
        /// <summary>Names a server "name" on 127.0.0.1 and localhost, "host.name" elsewhere.</summary>
        public Opc.Server[] GetAvailableServers(Specification specification, string host, ConnectData connectData)
        {
            string prefix = (host == "127.0.0.1" || host == "localhost") ? "" : host + ".";
            return SimulatedServer.Find(host).Select(server => new Opc.Da.Server(server, prefix + server.Name)).ToArray<Opc.Server>();
        }
    }

    /// <summary>A simulated OPC DA server: a named item space on a host.</summary>
    public class SimulatedServer
    {
        private static readonly List<SimulatedServer> m_running = new List<SimulatedServer>();

        private readonly object m_lock = new object();
        private readonly Dictionary<string, int> m_handles = new Dictionary<string, int>();
        // the value of each item, by server handle; its type is the item's type
        private readonly List<object> m_values = new List<object>();
        private readonly List<Opc.Da.Server> m_clients = new List<Opc.Da.Server>();
        private bool m_shutdown;

        public string Host { get; private set; }
        public string Name { get; private set; }

        public static SimulatedServer Start(string host, string name)
        {
            SimulatedServer server = new SimulatedServer { Host = host, Name = name };
            lock (m_running)
            {
                m_running.Add(server);
            }
            return server;
        }

        internal static SimulatedServer[] Find(string host)
        {
            lock (m_running)
            {
                return m_running.Where(server => string.Equals(server.Host, host, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
        }

        /// <summary>Stops the server and tells every connected client why.</summary>
        public void Shutdown(string reason)
        {
            Opc.Da.Server[] clients;
            lock (m_running)
            {
                m_running.Remove(this);
            }
            lock (m_lock)
            {
                m_shutdown = true;
                clients = m_clients.ToArray();
                m_clients.Clear();
            }
            foreach (Opc.Da.Server client in clients)
            {
                client.OnShutdown(reason);
            }
        }

        internal void Attach(Opc.Da.Server client)
        {
            lock (m_lock)
            {
                if (m_shutdown)
                {
                    throw new InvalidOperationException(string.Format("Server {0} on {1} is shut down.", Name, Host));
                }
                m_clients.Add(client);
            }
        }

        internal void Detach(Opc.Da.Server client)
        {
            lock (m_lock)
            {
                m_clients.Remove(client);
            }
        }

        /// <summary>Returns the item's server handle; a new item is typed by deviceByte (0 bool, 1 int, others double) and starts at false / 0.</summary>
        internal int AddItem(string itemName, int deviceByte)
        {
            lock (m_lock)
            {
                int handle;
                if (!m_handles.TryGetValue(itemName, out handle))
                {
                    handle = m_values.Count;
                    m_handles.Add(itemName, handle);
                    m_values.Add(deviceByte == 0 ? (object)false : deviceByte == 1 ? (object)0 : (object)0d);
                }
                return handle;
            }
        }

        internal object Read(int handle)
        {
            lock (m_lock)
            {
                return m_values[handle];
            }
        }

        /// <summary>Converts the value to the item's type ("1" and "0" fit a bool); false, item unchanged, where it does not fit.</summary>
        internal bool Write(int handle, object value)
        {
            lock (m_lock)
            {
                Type type = m_values[handle].GetType();
                string text = value as string;
                try
                {
                    m_values[handle] = (type == typeof(bool) && (text == "1" || text == "0")) ? text == "1" : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return false;
                }
            }
        }
    }
}
