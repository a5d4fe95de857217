// Stand-in for the OPC Foundation .NET API (namespace Opc): only the members that DeviceOpcNet calls.
using System;

namespace Opc
{
    public delegate void ServerShutdownEventHandler(string reason);

    /// <summary>A server found by discovery.</summary>
    public class Server
    {
        public string Name { get; set; }
    }

    public interface IDiscovery
    {
        Server[] GetAvailableServers(Specification specification, string host, ConnectData connectData);
    }

    /// <summary>An OPC specification; the simulated servers all speak DA 2.0.</summary>
    public sealed class Specification
    {
        public static readonly Specification COM_DA_20 = new Specification();
    }

    /// <summary>Credentials for a remote host; the simulated servers need none.</summary>
    public class ConnectData
    {
    }

    /// <summary>A request still running on the server; the simulated server hands out none.</summary>
    public interface IRequest
    {
    }

    /// <summary>The outcome of an operation on one item.</summary>
    public struct ResultID
    {
        public static readonly ResultID S_OK = new ResultID("S_OK", true);
        public static readonly ResultID E_BADTYPE = new ResultID("E_BADTYPE", false);

        private readonly string m_name;
        private readonly bool m_succeeded;

        private ResultID(string name, bool succeeded)
        {
            m_name = name;
            m_succeeded = succeeded;
        }

        public bool Succeeded()
        {
            return m_succeeded;
        }

        public override string ToString()
        {
            return m_name;
        }
    }

    /// <summary>What names an item: its name, handles, and how the device stores it.</summary>
    public class ItemIdentifier
    {
        public string ItemName { get; set; }
        public object ClientHandle { get; set; }
        public object ServerHandle { get; set; }
        /// <summary>0 bool, 1 int, others double.</summary>
        public int DeviceByte { get; set; }
        public int DecimalDigit { get; set; }

        public ItemIdentifier()
        {
        }

        public ItemIdentifier(ItemIdentifier item)
        {
            ItemName = item.ItemName;
            ClientHandle = item.ClientHandle;
            ServerHandle = item.ServerHandle;
            DeviceByte = item.DeviceByte;
            DecimalDigit = item.DecimalDigit;
        }
    }

    public class IdentifiedResult : ItemIdentifier
    {
        public ResultID ResultID { get; set; }

        public IdentifiedResult(ItemIdentifier item) : base(item)
        {
        }
    }
}
