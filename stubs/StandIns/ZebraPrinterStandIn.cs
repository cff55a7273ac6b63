// Stand-in for a Zebra label printer (a device these machines lack). It listens on a loopback
// address and port given to it and keeps the bytes of each connection, one print job a connection,
// so that a test or a run can read what was printed.
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace StandIns
{
    public class ZebraPrinterStandIn : TcpStandIn
    {
        readonly List<byte[]> jobs = new List<byte[]>();

        public ZebraPrinterStandIn(string address, int port) : base(address, port)
        {
        }

        /// <summary>The bytes of each connection that has ended, in the order they ended.</summary>
        public List<byte[]> Jobs
        {
            get { lock (jobs) return new List<byte[]>(jobs); }
        }

        protected override void Serve(NetworkStream stream)
        {
            var job = new MemoryStream();
            try
            {
                stream.CopyTo(job);
            }
            finally
            {
                // a broken connection keeps what arrived
                lock (jobs) jobs.Add(job.ToArray());
            }
        }
    }
}
