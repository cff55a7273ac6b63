/*
 * Holds plain data records for PLC archive and alarm settings, a mapping from alarm letters to
 * TypeAlarmMsg, a record pairing SQLTools with a list of connection parameters, and Zebra, which
 * sends raw bytes over TCP to a fixed address and port. Zebra's three Print overloads all end in
 * Print(byte[]): the file overload reads the bytes as they are, and the pattern overload first
 * substitutes binding values into the decoded text. Every send opens and closes its own
 * connection, so a Zebra instance keeps no socket state between calls.
 */
using Snap7;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace NetCommunicationLibrary
{
    public class PlcArchParams
    {
        public object Server;
        public string TagName;
        public string ParseName;
        public int id;
    }

    public class PlcAlarmD
    {
        public object Server;
        public string TagName;
        public string ParseName;
        public int id;
        public TypeAlarmMsg typeAlarm;
        public string Value;
        public string Msg;
    }

    public class AlarmConvert
    {
        /// <summary>
        /// Only the exact uppercase strings "A", "W" and "F" map to their own values. Any other
        /// input, including lowercase letters, an empty string or null, falls through to
        /// TypeAlarmMsg.S.
        /// </summary>
        public TypeAlarmMsg StrToTypeAlarmMsg(string s)
        {
            TypeAlarmMsg res;
            switch(s)
            {
                case "A":
                    res = TypeAlarmMsg.A;
                    break;
                case "W":
                    res = TypeAlarmMsg.W;
                    break;
                case "F":
                    res = TypeAlarmMsg.F;
                    break;
                default:
                    res = TypeAlarmMsg.S;
                    break;
            }

            return res;
        }
    }

    public class PlcAlarmA
    {
        public object Server;
        public string TagName;
        public string ParseName;
        public bool enLL;
        public bool enL;
        public bool enH;
        public bool enHH;
        public float LL;
        public float L;
        public float H;
        public float HH;
        public int LLid;
        public int Lid;
        public int Hid;
        public int HHid;
    }

    public class AlarmRecord
    {
        public SQLTools sql = new SQLTools();
        public List<SQLConnectionParams> db = new List<SQLConnectionParams>();
    }

    public class Zebra
    {
        public string Name;
        private System.Net.IPAddress ip;
        private int port;

        public string IP { get { return ip.ToString(); }}
        public int Port { get { return port; } }

        /// <summary>
        /// IPAddress.Parse accepts only a literal IPv4 or IPv6 address and does not resolve host
        /// names, so other text makes the constructor throw.
        /// </summary>
        public Zebra(string address, int port)
        {
            ip = System.Net.IPAddress.Parse(address);
            this.port = port;
        }

        public Zebra(string Name, string address, int port)
        {
            this.Name = Name;
            ip = System.Net.IPAddress.Parse(address);
            this.port = port;
        }



        /// <summary>
        /// Opens a fresh connection, writes the whole buffer and closes. A failed connect or write
        /// makes the result false.
        /// </summary>
        public bool Print(byte[] buffer)
        {
            bool result = true;
            var tcpClient = new System.Net.Sockets.TcpClient();

            try
            {
                // A refused or unreachable endpoint raises SocketException here, which the outer
                // catch turns into a false result.
                tcpClient.Connect(ip, port);

                if (tcpClient.Connected)
                {
                    tcpClient.SendBufferSize = 8192;
                    tcpClient.ReceiveBufferSize = 8192;
                    // Each blocking send or receive waits at most 1000 ms.
                    tcpClient.ReceiveTimeout = 1000;
                    tcpClient.SendTimeout = 1000;
                    tcpClient.NoDelay = true;
                    // opens a stream to writes the data to the sockets underlying stream

                    System.Net.Sockets.NetworkStream networkStream = tcpClient.GetStream();

                    // writes our data
                    try
                    {
                        // A write that fails or times out after a successful connect is caught
                        // here, so the method returns false rather than throwing.
                        networkStream.Write(buffer, 0, buffer.Length);
                    }
                    catch(Exception ex)
                    {
                        result = false;
                    }
                }
            }
            catch (System.Net.Sockets.SocketException se)
            {
                result = false;
            }
            finally
            {
                // closes the TCP connection
                tcpClient.Close();
            }

            return result;
        }

        /// <summary>
        /// Sends a ready print file unchanged. A missing file gives false; otherwise the result is
        /// that of the send.
        /// </summary>
        public bool Print(string prnfile)
        {
            bool result = true;

            if (!System.IO.File.Exists(prnfile)) return false;

            // Source file
            byte[] file;
            using (FileStream reader = File.OpenRead(prnfile))
            {
                file = new byte[reader.Length];
                reader.Read(file, 0, file.Length);
                reader.Close();
            }

            result = Print(file);

            return result;
        }

        /// <summary>
        /// Sends the pattern file with placeholders filled in. A missing file returns false without
        /// sending anything.
        /// </summary>
        public bool Print(string Pattern, List<BindingRecord> BList)
        {
            bool result = true;

            if (!System.IO.File.Exists(Pattern)) return false;
            
            // Source file
            byte[] file;
            using (FileStream reader = File.OpenRead(Pattern))
            {
                file = new byte[reader.Length];
                reader.Read(file, 0, file.Length);
                reader.Close();
            }

            // The bytes are decoded and re-encoded with the same Encoding.Default, so text outside
            // the placeholders keeps its bytes as long as that encoding can represent it.
            System.Text.Encoding enc = System.Text.Encoding.Default;
            string bfile = enc.GetString(file);

            // Replacements run in list order on the growing result, so a later ReplaceField can
            // also match text inserted by an earlier one. For example, with "#A#" mapped to "#B#"
            // and then "#B#" mapped to "7", "#A#" ends as "7".
            for(int i = 0; i < BList.Count; i++)
            {
                // string.Replace throws on an empty search string, so empty fields are skipped.
                if(BList[i].ReplaceField != "")
                {
                    bfile = bfile.Replace(BList[i].ReplaceField, BList[i].ReturnValue);
                }
            }

            file = enc.GetBytes(bfile);

            result = Print(file);

            return result;
        }
    }
}
