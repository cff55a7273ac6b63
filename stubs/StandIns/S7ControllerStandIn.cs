// Stand-in for a Siemens S7 controller (a device these machines lack). It listens on port 102 of the
// address it is given, holds data blocks in memory as byte arrays and answers the reads and writes of
// the Snap7 replacement in stubs/Snap7/S7Client.cs, in the plain protocol described there. A read or
// write of another area, of a block it does not hold or past the end of a block is answered with an
// error code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace StandIns
{
    public class S7ControllerStandIn : TcpStandIn
    {
        const int AreaDB = 0x84;
        const int ErrorAddressOutOfRange = 5;

        readonly Dictionary<int, byte[]> blocks = new Dictionary<int, byte[]>();

        public S7ControllerStandIn(string address) : base(address, 102)
        {
        }

        public void AddBlock(int number, int size)
        {
            lock (blocks) blocks[number] = new byte[size];
        }

        public byte[] Read(int number, int start, int count)
        {
            lock (blocks)
            {
                var result = new byte[count];
                Array.Copy(blocks[number], start, result, 0, count);
                return result;
            }
        }

        public void Write(int number, int start, byte[] data)
        {
            lock (blocks) Array.Copy(data, 0, blocks[number], start, data.Length);
        }

        public void Clear()
        {
            lock (blocks)
                foreach (var block in blocks.Values)
                    Array.Clear(block, 0, block.Length);
        }

        protected override void Serve(NetworkStream stream)
        {
            var reader = new BinaryReader(stream);
            var writer = new BinaryWriter(stream);
            while (true)
            {
                byte op = reader.ReadByte();
                int area = reader.ReadInt32();
                int number = reader.ReadInt32();
                int start = reader.ReadInt32();
                int amount = reader.ReadInt32();
                reader.ReadInt32(); // word length: the client counts in bytes
                byte[] data = op == 2 ? reader.ReadBytes(amount) : null;

                var reply = new MemoryStream();
                var replyWriter = new BinaryWriter(reply);
                lock (blocks)
                {
                    byte[] block;
                    if (area != AreaDB || !blocks.TryGetValue(number, out block) || start < 0 || amount < 0
                        || start + amount > block.Length || (op != 1 && op != 2))
                    {
                        replyWriter.Write(ErrorAddressOutOfRange);
                    }
                    else if (op == 1)
                    {
                        replyWriter.Write(0);
                        replyWriter.Write(block, start, amount);
                    }
                    else
                    {
                        Array.Copy(data, 0, block, start, amount);
                        replyWriter.Write(0);
                    }
                }
                writer.Write(reply.ToArray());
                writer.Flush();
            }
        }
    }
}
