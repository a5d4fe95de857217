// Stand-in for the OPC Foundation .NET API (namespace Opc.Da): a client's connection to a simulated OPC DA server.
using System;
using System.Collections.Generic;
using OpcCom;

namespace Opc.Da
{
    public class Server : Opc.Server
    {
        private readonly SimulatedServer m_server;

        public event ServerShutdownEventHandler ServerShutdown;

        public List<Subscription> Subscriptions { get; private set; }

        internal Server(SimulatedServer server, string name)
        {
            m_server = server;
            Name = name;
            Subscriptions = new List<Subscription>();
        }

        /// <summary>Fails on a server that was shut down.</summary>
        public void Connect()
        {
            m_server.Attach(this);
        }

        public void Disconnect()
        {
            foreach (Subscription subscription in Subscriptions)
            {
                subscription.Dispose();
            }
            Subscriptions.Clear();
            m_server.Detach(this);
        }

        public Subscription CreateSubscription(SubscriptionState state)
        {
            Subscription subscription = new Subscription(m_server, state);
            Subscriptions.Add(subscription);
            return subscription;
        }

        /// <summary>
        /// In this stub the subscription is only disposed and stays in Subscriptions; the OPC .NET
        /// API's CancelSubscription also removes it from that list.
        /// </summary>
        public void CancelSubscription(Subscription subscription)
        {
            subscription.Dispose();
        }

        internal void OnShutdown(string reason)
        {
            ServerShutdownEventHandler handler = ServerShutdown;
            if (handler != null)
            {
                handler(reason);
            }
        }
    }
}
