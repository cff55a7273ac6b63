using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class GridTests : IDisposable
    {
        readonly S7ControllerStandIn plc = new S7ControllerStandIn("127.0.0.71");
        readonly S7Tools tools = new S7Tools();
        readonly S7Server srv = new S7Server("PLC1", "127.0.0.71", 0, 2);

        public GridTests()
        {
            // Block 20 covers tag T at bytes 8..15 and the configuration bytes at 20..23 used by
            // the J10 tests.
            plc.AddBlock(20, 32);
            plc.Start();
            srv.AddRawTag("T", "Motor", 20, 8, 8, true);
            // Parse offsets count from the tag's start, so speed sits at block byte 8, mode at 10,
            // code at 12 and level at 14.
            srv.AddParse("T", "speed", 0, TagType.typeInt, 0, "1;0");
            srv.AddParse("T", "mode", 2, TagType.typeWord, 0, "1;0");
            srv.AddParse("T", "code", 4, TagType.typeChar, 0, "0");
            srv.AddParse("T", "level", 6, TagType.typeInt, 0, "1;0");
        }

        public void Dispose()
        {
            plc.Stop();
        }

        static List<S7Column> VatColumns()
        {
            var columns = new List<S7Column>();
            foreach (VATColumnType type in new[] { VATColumnType.number, VATColumnType.name, VATColumnType.offset, VATColumnType.type,
                VATColumnType.view, VATColumnType.value, VATColumnType.newvalue, VATColumnType.select })
                columns.Add(new S7Column { ColType = type, HeaderName = type.ToString(), ReadOnly = type != VATColumnType.view && type != VATColumnType.newvalue && type != VATColumnType.select });
            return columns;
        }

        // J1
        [Fact]
        public void ControllerGridShowsTheLinkOfEachController()
        {
            var offline = new S7Server("PLC2", "127.0.0.72", 0, 1);
            offline.AddRawTag("T", "", 20, 0, 2, true);
            var list = new List<S7Server> { srv, offline };
            var dg = TestSupport.Grid();
            var online = new Label();
            var lost = new Label();

            tools.GreatePlcTableFromList(ref dg, ref list);
            using (var a = new TestSupport.Polling(srv))
            using (var b = new TestSupport.Polling(offline))
            {
                a.Passes(1);
                b.Passes(1);
            }
            tools.UpdatePlcTableStateConnection(ref dg, ref list);
            var server = srv;
            tools.UpdatePlcLabelStateConnection(ref online, ref server);
            tools.UpdatePlcLabelStateConnection(ref lost, ref offline);

            // The first five cells are the row number, name, address and the two numbers passed to
            // the S7Server constructor, all as text.
            Assert.Equal(new object[] { "1", "PLC1", "127.0.0.71", "0", "2" }, Row(dg, 0, 5));
            Assert.Equal("PLC2", dg.Rows[1].Cells[1].Value);
            Assert.Equal("Соединение установлено", dg.Rows[0].Cells[5].Value);
            Assert.Equal(TagState.ReadOk, dg.Rows[0].Cells[6].Value);
            Assert.Equal("Есть сбой", dg.Rows[1].Cells[5].Value);
            Assert.Equal(TagState.ConnectionError, dg.Rows[1].Cells[6].Value);
            // The connected server paints its label YellowGreen, the failed one Red.
            Assert.Equal(Color.YellowGreen, online.BackColor);
            Assert.Equal(Color.Red, lost.BackColor);
        }

        // J8
        [Fact]
        public void VatGridShowsValuesAndWritesTheSelectedRows()
        {
            // Writes all eight bytes of tag T: speed 0x000C, mode 0x1234, code 'Q' and a zero
            // byte, then level 0x0009.
            plc.Write(20, 8, new byte[] { 0x00, 0x0C, 0x12, 0x34, (byte)'Q', 0x00, 0x00, 0x09 });
            var columns = VatColumns();
            var dg = new DataGridView();
            var server = srv;

            tools.GreateVATTable(ref dg, srv.CyclicTag[0], columns);
            // Rows 1 and 2 switch to hex view before the first update, so mode shows 1234 rather
            // than its decimal value; the char row still shows Q.
            dg.Rows[1].Cells[4].Value = "hex";
            dg.Rows[2].Cells[4].Value = "hex";
            using (var polling = new TestSupport.Polling(srv))
            {
                polling.Passes(1);
                tools.UpdateVATTable(ref dg, ref server, "T", columns);
                // Rows 0 and 3 get new values and are selected; row 1 gets a value but no select
                // flag, so it is not written and keeps 0x12 0x34.
                dg.Rows[0].Cells[6].Value = "-5";
                dg.Rows[0].Cells[7].Value = true;
                dg.Rows[3].Cells[6].Value = "300";
                dg.Rows[3].Cells[7].Value = true;
                dg.Rows[1].Cells[6].Value = "7";
                // Queues the selected writes; the two further passes give the polling thread time
                // to send them.
                tools.VATTableApplyNewValue(ref dg, ref server, "T", columns);
                polling.Passes(2);
            }

            Assert.Equal(4, dg.Rows.Count);
            // The offset cell shows 10: the tag offset 8 plus the parse offset 2.
            Assert.Equal(new object[] { 2, "mode", "10", "typeWord" }, Row(dg, 1, 4));
            Assert.Equal(new object[] { "12", "1234", "Q", "9" }, new[] { dg.Rows[0].Cells[5].Value, dg.Rows[1].Cells[5].Value, dg.Rows[2].Cells[5].Value, dg.Rows[3].Cells[5].Value });
            // -5 as a 16-bit int is 0xFFFB and 300 is 0x012C, landing on the speed and level
            // bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFB, 0x12, 0x34, (byte)'Q', 0x00, 0x01, 0x2C }, plc.Read(20, 8, 8));
        }

        // J9
        [Fact]
        public void TagStatusGridShowsTheTag()
        {
            var dg = new DataGridView();
            tools.GreateTagStatusTable(ref dg);
            using (var polling = new TestSupport.Polling(srv))
                polling.Passes(1);

            // Runs after one pass, so the state is ReadOk and lastReadDateTime is set.
            tools.UpdateTagStatusTable(ref dg, srv.CyclicTag[0]);

            Assert.Equal(8, dg.Rows.Count);
            Assert.Equal(new object[] { 1, "имя тэга", "T" }, Row(dg, 0, 3));
            var values = new List<object>();
            foreach (DataGridViewRow row in dg.Rows)
                values.Add(row.Cells[2].Value);
            // Column 2 holds the values in row order: name, description, block, offset, length, a
            // flag, then the last read state.
            Assert.Equal(new object[] { "T", "Motor", "20", "8", "8", false, TagState.ReadOk }, values.GetRange(0, 7));
            // The eighth value is lastReadDateTime written in this format.
            Assert.Equal(srv.CyclicTag[0].lastReadDateTime.ToString("dd.MM.yyyy | HH:mm:ss.fff "), values[7]);
        }

        // J10
        [Fact]
        public void SignalListsGroupByControllerAndUploadTheirConfiguration()
        {
            srv.AddRawTag("Cfg", "Limits", 20, 20, 4, false);
            srv.AddParse("Cfg", "max", 0, TagType.typeInt, 0, "1;0");
            plc.Write(20, 20, new byte[] { 0x01, 0x02, 0x03, 0x04 });
            // Lines are grouped by controller in order of first appearance, and every list takes
            // the given name. The repeated PLC1;Pump line is dropped, so the first one keeps its
            // tags. PLC1;Short has too few fields and is skipped.
            var lists = tools.GreateSignalListFromFile(TestSupport.WriteFile(
                "-- plc;signal;state;cfg\nPLC1;Pump;T;Cfg\nPLC2;Fan;S2;C2\nPLC1;Ghost;T;Missing\nPLC1;Pump;X;Y\nPLC1;Short\n"), "Main");
            var dg = TestSupport.Grid();
            var sig = lists[0];
            var server = srv;

            // Ghost's configuration tag Missing does not exist on the server, so only Pump gets a
            // row.
            tools.GreateTableFromSignalList(ref dg, ref sig, ref server);
            // Reads the list's configuration tags without waiting for a polling pass;
            // ThreadBlocking must be false again afterwards.
            var uploaded = tools.UploadTagList(ref server, sig);

            Assert.Equal(new[] { "PLC1", "PLC2" }, lists.ConvertAll(x => x.ServerName));
            Assert.Equal("Main", lists[1].Name);
            Assert.Equal(new[] { "Pump", "Ghost" }, sig.SignalRecord.ConvertAll(x => x.Name));
            Assert.Equal("T", sig.SignalRecord[0].NameState);
            Assert.Equal(1, dg.Rows.Count);
            // Number, name, then block and offset of state tag T (20, 8) and of configuration tag
            // Cfg (20, 20).
            Assert.Equal(new object[] { 1, "Pump", 20, 8, 20, 20 }, Row(dg, 0, 6));
            Assert.Single(uploaded);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, uploaded[0].ReadRawData);
            Assert.False(server.ThreadBlocking);
        }

        // J10: an upload does not cross the polling thread's reads
        [Fact]
        public void UploadsWhilePollingGiveTheConfigurationTagsOwnBytes()
        {
            srv.AddRawTag("Cfg", "Limits", 20, 20, 4, false);
            srv.AddParse("Cfg", "max", 0, TagType.typeInt, 0, "1;0");
            plc.Write(20, 20, new byte[] { 0x01, 0x02, 0x03, 0x04 });
            var sig = tools.GreateSignalListFromFile(TestSupport.WriteFile("PLC1;Pump;T;Cfg\n"), "Main")[0];
            var server = srv;

            using (var polling = new TestSupport.Polling(srv))
            {
                polling.Passes(1);
                // A zero sleep keeps the polling thread reading tag T back to back, so each of the
                // 100 uploads overlaps its reads.
                srv.ThreadSleepTime = 0;
                for (int i = 0; i < 100; i++)
                {
                    var uploaded = tools.UploadTagList(ref server, sig);
                    // Every upload must still return Cfg's bytes and ReadOk, never tag T's data.
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, uploaded[0].ReadRawData);
                    Assert.Equal(TagState.ReadOk, uploaded[0].lastReadState);
                    Thread.Sleep(1);
                }
            }
        }

        // J12
        [Fact]
        public void DiagnosticListFillsAGridOfTwoColumns()
        {
            // PLC1;100 is kept, PLC2;x is dropped for its non-numeric block, the one-field line is
            // dropped, and PLC2;101;extra is kept with the extra field ignored.
            var list = tools.GreateDiagListFromFile(TestSupport.WriteFile("-- plc;db\nPLC1;100\nPLC2;x\nPLC2\nPLC2;101;extra\n"));
            var dg = TestSupport.Grid();
            // The grid gets its two columns here before the rows are filled.
            dg.Columns.Add("plc", "plc");
            dg.Columns.Add("db", "db");

            tools.GreateDiagListTable(ref dg, list);

            Assert.Equal(2, dg.Rows.Count);
            Assert.Equal(new object[] { "PLC1", "100" }, Row(dg, 0, 2));
            Assert.Equal(new object[] { "PLC2", "101" }, Row(dg, 1, 2));
        }

        // J13
        [Fact]
        public void LogGoesToTheGridAndToARotatedFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A 100-byte limit with a 101-byte file already present forces a rotation on the next
            // write.
            var log = new Log { LogFileName = Path.Combine(dir, "log.txt"), LogFullSize = 100 };
            File.WriteAllText(log.LogFileName, new string('x', 101));
            tools.logTools = log;
            var dg = TestSupport.Grid();
            log.GreateTable(ref dg);

            // The message is added from another thread; it waits in the log until PushLogMessage
            // moves it into the grid.
            var writer = new Thread(() => log.AddLogMessage("first", "Obj", "Proc"));
            writer.Start();
            writer.Join();
            // LogWrite records S7Tools as the object name.
            tools.LogWrite("second", "Check");
            // Pushing repeats until both messages have reached the grid.
            while (dg.Rows.Count < 2)
                log.PushLogMessage(ref dg);

            Assert.Equal("0", dg.Rows[0].Cells[0].Value);
            Assert.Equal(new object[] { "Obj", "Proc", "first" }, Row(dg, 0, 5).Skip(2));
            Assert.Equal(new object[] { "S7Tools", "Check", "second" }, Row(dg, 1, 5).Skip(2));
            string[] lines = File.ReadAllLines(log.LogFileName);
            // After rotation the old 101 bytes sit in one .bak file beside log.txt, and the new
            // file holds just the two messages.
            Assert.Equal(2, lines.Length);
            // Each file line ends with object, procedure and message joined by " -- ".
            Assert.EndsWith(" -- Obj -- Proc -- first", lines[0]);
            string[] backups = Directory.GetFiles(dir, "log*.bak");
            Assert.Single(backups);
            Assert.Equal(101, new FileInfo(backups[0]).Length);

            // a log file named without a folder is rotated beside itself
            string bare = "ncl-" + Guid.NewGuid().ToString("N");
            var local = new Log { LogFileName = bare + ".txt", LogFullSize = 100 };
            File.WriteAllText(local.LogFileName, new string('x', 101));
            local.AddLogMessage("third", "Obj", "Proc");
            local.PushLogMessage(ref dg);
            backups = Directory.GetFiles(Environment.CurrentDirectory, bare + "*.bak");
            // The files are deleted before the assertion, so a failure leaves nothing in the
            // working directory.
            Array.ForEach(Directory.GetFiles(Environment.CurrentDirectory, bare + "*"), File.Delete);
            Assert.Single(backups);
        }

        /// <summary>
        /// Returns the values of the first count cells of one row, for comparison with an expected
        /// array.
        /// </summary>
        static object[] Row(DataGridView dg, int row, int count)
        {
            var cells = new object[count];
            for (int i = 0; i < count; i++)
                cells[i] = dg.Rows[row].Cells[i].Value;
            return cells;
        }
    }
}
