// Stand-in for Microsoft SQL Server (a server that no registry here serves). It speaks enough TDS 7.4
// for System.Data.SqlClient to log in without encryption and to call stored procedures by RPC. The
// bodies of the procedures are registered by the caller (a test, a run) as code that computes the
// result rows from the parameters received; every column is sent as NVARCHAR. A procedure that is not
// registered, or whose body throws, is answered with an error, as SQL Server answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    public class SqlServerStandIn : TcpStandIn
    {
        /// <summary>Columns and rows a procedure returns; a procedure may return null for no rows.</summary>
        public class ResultSet
        {
            public readonly string[] Columns;
            public readonly List<object[]> Rows = new List<object[]>();

            public ResultSet(params string[] columns)
            {
                Columns = columns;
            }

            public ResultSet Row(params object[] values)
            {
                Rows.Add(values);
                return this;
            }
        }

        const byte PacketReply = 0x04, PacketRpc = 0x03, PacketAttention = 0x06, PacketLogin = 0x10, PacketPrelogin = 0x12;
        /// <summary>
        /// Every reply is split at this fixed size. The packet size a client asks for at login is
        /// neither used nor acknowledged, unlike SQL Server.
        /// </summary>
        const int PacketSize = 4096;

        readonly Dictionary<string, Func<IDictionary<string, object>, ResultSet>> procedures =
            new Dictionary<string, Func<IDictionary<string, object>, ResultSet>>(StringComparer.OrdinalIgnoreCase);

        public SqlServerStandIn(string address, int port) : base(address, port)
        {
        }

        public void Register(string name, Func<IDictionary<string, object>, ResultSet> body)
        {
            lock (procedures) procedures[name] = body;
        }

        protected override void Serve(NetworkStream stream)
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                switch (type)
                {
                    case PacketPrelogin:
                        Send(stream, PreloginReply());
                        break;
                    case PacketLogin:
                        // Any login is accepted, because the login packet is not read, so user
                        // name and password are never checked, whereas SQL Server refuses a wrong
                        // login.
                        Send(stream, LoginReply());
                        break;
                    case PacketRpc:
                        Send(stream, RunProcedure(message));
                        break;
                    case PacketAttention:
                        Send(stream, Done(0xFD, 0x0020, 0));
                        break;
                    default:
                        // A SQL batch also lands here and gets an empty DONE with nothing run,
                        // where SQL Server would run the text.
                        Send(stream, Done(0xFD, 0, 0));
                        break;
                }
            }
        }

        // ---- packets: 8-byte header (type, status, big-endian length, spid, packet id, window)

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }

        static void Send(Stream stream, byte[] message)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + size == message.Length;
                var packet = new byte[size + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = id++;
                Array.Copy(message, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < message.Length);
            stream.Flush();
        }

        // ---- replies

        static byte[] PreloginReply()
        {
            // option table: token, big-endian offset, big-endian length; then 0xFF and the data
            byte[][] options = {
                new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, // VERSION
                new byte[] { 0x02 },                               // ENCRYPTION: not supported
                new byte[] { 0x00 },                               // INSTOPT
                new byte[0],                                       // THREADID
                new byte[] { 0x00 } };                             // MARS: off
            var reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.WriteByte((byte)i);
                reply.WriteByte((byte)(offset >> 8));
                reply.WriteByte((byte)offset);
                reply.WriteByte((byte)(options[i].Length >> 8));
                reply.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in options)
                reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        static byte[] LoginReply()
        {
            var ack = new MemoryStream();
            var w = new BinaryWriter(ack);
            w.Write((byte)0x01);                              // interface: SQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });   // TDS 7.4
            WriteBVarChar(w, "SqlServerStandIn");
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });   // program version

            var reply = new MemoryStream();
            var r = new BinaryWriter(reply);
            r.Write((byte)0xE3);                              // ENVCHANGE: SQL collation
            r.Write((ushort)8);
            r.Write(new byte[] { 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            r.Write((byte)0xAD);                              // LOGINACK
            r.Write((ushort)ack.Length);
            r.Write(ack.ToArray());
            r.Write(Done(0xFD, 0, 0));
            return reply.ToArray();
        }

        static byte[] Done(byte token, ushort status, long rows)
        {
            var done = new MemoryStream();
            var w = new BinaryWriter(done);
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
            return done.ToArray();
        }

        byte[] RunProcedure(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadUInt32();           // skip ALL_HEADERS
            int nameLength = r.ReadUInt16();
            // A procedure sent by number is looked up among the registered bodies under '#' and
            // the number, for example '#10', where SQL Server runs its built-in procedure for that
            // number.
            string name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : ReadChars(r, nameLength);
            r.ReadUInt16();                                    // option flags
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = ReadChars(r, r.ReadByte());
                r.ReadByte();                                  // status
                parameters[parameter] = ReadValue(r);
            }

            Func<IDictionary<string, object>, ResultSet> body;
            lock (procedures) procedures.TryGetValue(name, out body);
            if (body == null)
                return Error(2812, "Could not find stored procedure '" + name + "'.", name);
            ResultSet result;
            try
            {
                result = body(parameters);
            }
            catch (Exception e)
            {
                return Error(50000, e.Message, name);
            }

            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (result != null && result.Columns.Length > 0)
            {
                w.Write((byte)0x81);                          // COLMETADATA
                w.Write((ushort)result.Columns.Length);
                foreach (var column in result.Columns)
                {
                    w.Write((uint)0);                         // user type
                    w.Write((ushort)0x0001);                  // flags: nullable
                    w.Write((byte)0xE7);                      // NVARCHAR(4000)
                    w.Write((ushort)8000);
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    WriteBVarChar(w, column);
                }
                foreach (var row in result.Rows)
                {
                    w.Write((byte)0xD1);                      // ROW
                    foreach (var value in row)
                    {
                        if (value == null || value is DBNull)
                        {
                            w.Write((ushort)0xFFFF);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            // Only rows and DONEPROC follow. No return status token is sent, though SQL Server
            // sends one after each procedure, and output parameters are not returned.
            w.Write(Done(0xFE, 0x0010, result == null ? 0 : result.Rows.Count)); // DONEPROC with a count
            return reply.ToArray();
        }

        static byte[] Error(int number, string text, string procedure)
        {
            var error = new MemoryStream();
            var w = new BinaryWriter(error);
            w.Write(number);
            w.Write((byte)1);                                 // state
            w.Write((byte)16);                                // class: an error the user can fix
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarChar(w, "SqlServerStandIn");
            WriteBVarChar(w, procedure);
            w.Write(1);                                       // line number

            var reply = new MemoryStream();
            var r = new BinaryWriter(reply);
            r.Write((byte)0xAA);                              // ERROR
            r.Write((ushort)error.Length);
            r.Write(error.ToArray());
            r.Write(Done(0xFE, 0x0002, 0));                   // DONEPROC with the error bit
            return reply.ToArray();
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    {
                        r.ReadByte();                         // max length
                        int length = r.ReadByte();
                        if (length == 0) return null;
                        byte[] data = r.ReadBytes(length);
                        if (type == 0x68) return data[0] != 0;
                        if (type == 0x6D) return length == 4 ? (object)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                        switch (length)
                        {
                            case 1: return data[0];
                            case 2: return BitConverter.ToInt16(data, 0);
                            case 4: return BitConverter.ToInt32(data, 0);
                            default: return BitConverter.ToInt64(data, 0);
                        }
                    }
                case 0xE7: // NVARCHAR
                    {
                        int max = r.ReadUInt16();
                        r.ReadBytes(5);                        // collation
                        if (max != 0xFFFF)
                        {
                            int length = r.ReadUInt16();
                            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                        }
                        // nvarchar(max): total length, then chunks ended by a zero-length one
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        var text = new MemoryStream();
                        uint chunk;
                        while ((chunk = r.ReadUInt32()) != 0)
                            text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                        return Encoding.Unicode.GetString(text.ToArray());
                    }
                default:
                    // A parameter of any other type throws here, which ends the connection instead
                    // of giving the client an error as SQL Server would.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        static string ReadChars(BinaryReader r, int count)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(count * 2));
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
