// Stand-in for a Zebra label printer (a device these machines lack). It listens on a loopback
// address and port given to it and keeps the bytes of each connection, one print job a connection,
// so that a test or a run can read what was printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    public class ZebraPrinterStandIn : IDisposable
    {
        readonly List<byte[]> jobs = new List<byte[]>();
        readonly TcpListener listener;

        public ZebraPrinterStandIn(string address, int port)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
        }

        /// <summary>The port listened on; useful when 0 was given.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>The bytes of each connection that has ended, in the order they ended.</summary>
        public List<byte[]> Jobs
        {
            get { lock (jobs) return new List<byte[]>(jobs); }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        void Receive(TcpClient client)
        {
            var job = new MemoryStream();
            try
            {
                client.GetStream().CopyTo(job);
            }
            catch (Exception)
            {
                // the connection broke: keep what arrived
            }
            client.Close();
            lock (jobs) jobs.Add(job.ToArray());
        }
    }
}
