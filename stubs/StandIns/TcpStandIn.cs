// Base of the stand-ins in this folder: a TCP listener on the address and port given to it that serves
// each connection on a thread of its own until the connection ends or the stand-in is stopped.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    public abstract class TcpStandIn : IDisposable
    {
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly TcpListener listener;

        protected TcpStandIn(string address, int port)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        /// <summary>The port listened on; useful when 0 was given.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (var client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Serves one connection; returning or throwing ends it.</summary>
        protected abstract void Serve(NetworkStream stream);

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(() => Run(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        void Run(TcpClient client)
        {
            try
            {
                Serve(client.GetStream());
            }
            catch (Exception)
            {
                // the client went away, sent what the stand-in does not speak, or it was stopped
            }
            finally
            {
                client.Close();
                lock (clients) clients.Remove(client);
            }
        }
    }
}
