// Stand-in for Snap7's S7Client (outside code that no registry here serves). It keeps only the
// members the library calls and speaks a plain protocol of its own, over TCP port 102, with the
// controller stand-in of stubs/StandIns (S7ControllerStandIn):
//   request: byte op (1 read, 2 write), int area, int dbNumber, int start, int amount, int wordLen,
//            then, for a write, amount bytes;
//   reply:   int code (0 = done), then, for a done read, amount bytes.
// All integers are little-endian. Every method returns 0 on success and a non-zero code otherwise.
using System;
using System.IO;
using System.Net.Sockets;

namespace Snap7
{
    public class S7Client
    {
        public const int S7AreaDB = 0x84;
        public const int S7WLByte = 0x02;

        const int IsoPort = 102;
        const int errConnect = 1;
        const int errNotConnected = 2;
        const int errExchange = 3;
        const int Timeout = 2000;

        TcpClient tcp;

        public int ConnectTo(string Address, int Rack, int Slot)
        {
            Disconnect();
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(Address, IsoPort).Wait(Timeout) || !client.Connected)
                {
                    client.Close();
                    return errConnect;
                }
            }
            catch (Exception)
            {
                client.Close();
                return errConnect;
            }
            client.NoDelay = true;
            client.ReceiveTimeout = Timeout;
            client.SendTimeout = Timeout;
            tcp = client;
            return 0;
        }

        public bool Connected()
        {
            return tcp != null && tcp.Connected;
        }

        public int Disconnect()
        {
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }
            return 0;
        }

        public int ReadArea(int Area, int DBNumber, int Start, int Amount, int WordLen, byte[] Buffer)
        {
            return Exchange(1, Area, DBNumber, Start, Amount, WordLen, Buffer);
        }

        public int WriteArea(int Area, int DBNumber, int Start, int Amount, int WordLen, byte[] Buffer)
        {
            return Exchange(2, Area, DBNumber, Start, Amount, WordLen, Buffer);
        }

        int Exchange(byte op, int Area, int DBNumber, int Start, int Amount, int WordLen, byte[] Buffer)
        {
            if (!Connected())
                return errNotConnected;
            try
            {
                var stream = tcp.GetStream();
                var request = new MemoryStream();
                var writer = new BinaryWriter(request);
                writer.Write(op);
                writer.Write(Area);
                writer.Write(DBNumber);
                writer.Write(Start);
                writer.Write(Amount);
                writer.Write(WordLen);
                if (op == 2)
                    writer.Write(Buffer, 0, Amount);
                writer.Flush();
                stream.Write(request.GetBuffer(), 0, (int)request.Length);

                var reader = new BinaryReader(stream);
                int code = reader.ReadInt32();
                if (code == 0 && op == 1)
                {
                    byte[] data = reader.ReadBytes(Amount);
                    if (data.Length != Amount)
                        return errExchange;
                    Array.Copy(data, Buffer, Amount);
                }
                return code;
            }
            catch (Exception)
            {
                return errExchange;
            }
        }
    }
}
