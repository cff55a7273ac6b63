/*
 * Tests of label printing through Zebra and of print triggers. A ZebraPrinterStandIn on a free
 * loopback port collects each job's bytes, and Job waits for a given job count. The trigger file
 * defines Box on PLC1 and Pallet on PLCX. Each has a stored procedure, a printer, bindings from
 * result columns to template fields, a field naming the column with the template path, and a
 * default file. In J20 the trigger thread reads the PLC input, calls dbo.Label with it, fills the
 * chosen template and prints it on Zebra1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class PrintTests : IDisposable
    {
        readonly ZebraPrinterStandIn printer = new ZebraPrinterStandIn("127.0.0.1", 0);
        readonly SQLTools tools = new SQLTools { logTools = new Log() };
        /// <summary>
        /// A template with two replaceable fields and a fallback label with one, written to
        /// temporary files.
        /// </summary>
        readonly string template = TestSupport.WriteFile("^XA^FD@ART@^FS^FD@W@^FS^XZ");
        readonly string fallback = TestSupport.WriteFile("^XA^FDdefault @ART@^FS^XZ");

        public PrintTests()
        {
            printer.Start();
        }

        public void Dispose()
        {
            printer.Stop();
        }

        string Job(int count)
        {
            TestSupport.WaitUntil(() => printer.Jobs.Count >= count);
            // Returns the count-th job, counting from 1, as UTF-8 text.
            return Encoding.UTF8.GetString(printer.Jobs[count - 1]);
        }

        string PrintTriggers()
        {
            // Each trigger line starts a block, and the lines up to the next trigger belong to it.
            // article, weight and pattern become bindings, and field_file points at the pattern
            // binding. Pallet's controller PLCX matches no server.
            return TestSupport.WriteFile(
                "-- trigger;name;plc;tag;parse;supervisor\n" +
                "trigger;Box;PLC1;In;a;PLC1\n" +
                "a;PLC1;In;a\n" +
                "stored_procedure;main;dbo.Label\n" +
                "printer;Zebra1\n" +
                "article;@ART@\nweight;@W@\npattern;\n" +
                "field_file;pattern\n" +
                "default_file;" + fallback + "\n" +
                "trigger;Pallet;PLCX;In;b;PLC1\n" +
                "b;PLCX;In;b\n" +
                "stored_procedure;main;dbo.Pallet\n" +
                "printer;Zebra2\n" +
                "code;@C@\n" +
                "field_file;code\n" +
                "default_file;none.prn\n");
        }

        // J21
        [Fact]
        public void ZebraPrintsBytesFilesAndFilledTemplates()
        {
            var zebra = new Zebra("Zebra1", "127.0.0.1", printer.Port);
            var bindings = new List<BindingRecord> {
                new BindingRecord { ReturnField = "article", ReplaceField = "@ART@", ReturnValue = "A-17" },
                new BindingRecord { ReturnField = "weight", ReplaceField = "@W@", ReturnValue = "2.5 kg" },
                new BindingRecord { ReturnField = "pattern", ReplaceField = "", ReturnValue = "x" } };

            // Raw bytes, a file's contents and a filled template each give one job and return
            // true.
            Assert.True(zebra.Print(new byte[] { 1, 2, 3 }));
            Job(1);
            Assert.Equal(new byte[] { 1, 2, 3 }, printer.Jobs[0]);
            Assert.True(zebra.Print(fallback));
            Assert.Equal("^XA^FDdefault @ART@^FS^XZ", Job(2));
            // pattern's empty ReplaceField changes nothing, so only @ART@ and @W@ are filled.
            Assert.True(zebra.Print(template, bindings));
            Assert.Equal("^XA^FDA-17^FS^FD2.5 kg^FS^XZ", Job(3));

            // A missing file returns false and sends no job.
            Assert.False(zebra.Print(template + ".missing"));
            Assert.False(zebra.Print(template + ".missing", bindings));
            // With the printer stopped every print returns false, and the job count stays at 3.
            printer.Stop();
            Assert.False(zebra.Print(new byte[] { 1 }));
            Assert.False(zebra.Print(fallback));
            Assert.False(zebra.Print(template, bindings));
            Assert.Equal(3, printer.Jobs.Count);

            // a printer that resets the connection while a long label is being sent
            var resetting = new TcpListener(IPAddress.Loopback, 0);
            resetting.Start();
            // A zero linger time makes Close reset the connection instead of closing it
            // gracefully.
            var reset = new Thread(() => { var client = resetting.AcceptTcpClient(); client.Client.LingerState = new LingerOption(true, 0); client.Close(); });
            reset.Start();
            // 8 << 20 is 8,388,608 bytes, too much to send before the reset arrives, so Print must
            // report false.
            Assert.False(new Zebra("127.0.0.1", ((IPEndPoint)resetting.LocalEndpoint).Port).Print(new byte[8 << 20]));
            reset.Join();
            resetting.Stop();
        }

        // J18
        [Fact]
        public void PrintTriggerListAndItsGrids()
        {
            var list = tools.LoadPrintTriggerList(PrintTriggers());
            var srv = new S7Server("PLC1", "127.0.0.61", 0, 2);
            srv.AddRawTag("In", "S", 11, 4, 2, true);
            srv.AddParse("In", "a", 0, TagType.typeInt, 0, "1;0");
            var dg = TestSupport.Grid();
            var bindingGrid = TestSupport.Grid();
            var empty1 = TestSupport.Grid();
            var empty2 = TestSupport.Grid();

            // The trigger grid looks up each trigger's input tag on the listed servers.
            tools.GreateTriggerListTable(ref dg, ref list, new List<S7Server> { srv });
            var bindings = list[0].BindingList;
            tools.GreateTableBindingList(ref bindingGrid, ref bindings);
            // These two builders are checked only for their column headers.
            tools.GreateBindingTable(ref empty1);
            tools.GreateSignalListTableFromDB(ref empty2);

            Assert.Equal(new[] { "Box", "Pallet" }, list.ConvertAll(x => x.Name));
            var box = list[0];
            Assert.Equal("a", box.input[0].Name);
            Assert.Equal("main", box.DataBase);
            Assert.Equal("dbo.Label", box.StoredProcedure);
            Assert.Equal("Zebra1", box.Printer);
            Assert.Equal(new[] { "article", "weight", "pattern" }, box.BindingList.ConvertAll(x => x.ReturnField));
            Assert.Equal("@W@", box.BindingList[1].ReplaceField);
            Assert.Equal("pattern", box.FieldFile);
            Assert.Equal(fallback, box.DefaultFile);
            Assert.Equal("Zebra2", list[1].Printer);
            Assert.Single(list[1].BindingList);
            Assert.Equal("none.prn", list[1].DefaultFile);

            // Box's tag In gives block 11 and offset 4 as text; Pallet's server is not in the
            // list, so its cells show -1 and typeByte.
            Assert.Equal("11", dg.Rows[0].Cells[5].Value);
            Assert.Equal("4", dg.Rows[0].Cells[6].Value);
            Assert.Equal("-1", dg.Rows[1].Cells[5].Value);
            Assert.Equal("typeByte", dg.Rows[1].Cells[7].Value);
            Assert.Equal(3, bindingGrid.Rows.Count);
            Assert.Equal("@ART@", bindingGrid.Rows[0].Cells[2].Value);
            Assert.Equal("Подменяемое поле в шаблоне", empty1.Columns[2].HeaderText);
            Assert.Equal("Имя списка", empty2.Columns[1].HeaderText);
        }

        // J20
        [Fact]
        public void QueuedPrintTriggerPrintsTheFilledLabel()
        {
            using (var plc = new S7ControllerStandIn("127.0.0.61"))
            using (var sql = new SqlServerStandIn("127.0.0.1", 0))
            {
                plc.AddBlock(11, 8);
                // 0x002A is 42, the value of input a that dbo.Label receives as @a.
                plc.Write(11, 4, new byte[] { 0x00, 0x2A });
                plc.Start();
                sql.Start();
                string chosen = template;
                // The row gives weight, article A-42 and pattern, the path of the template to use;
                // chosen can change between jobs.
                sql.Register("dbo.Label", p => new SqlServerStandIn.ResultSet("weight", "article", "pattern").Row("1.25", "A-" + p["@a"], chosen));
                var srv = new S7Server("PLC1", "127.0.0.61", 0, 2);
                srv.AddRawTag("In", "S", 11, 4, 2, true);
                srv.AddParse("In", "a", 0, TagType.typeInt, 0, "1;0");
                var handler = new StreamTriggerHandler("print") { ThreadSleepTime = 10 };
                handler.Servers = new List<S7Server> { srv };
                handler.DBConnections = new List<SQLConnectionParams> {
                    new SQLConnectionParams { Name = "main", ServerName = "127.0.0.1," + sql.Port, DataBase = "plant", Login = "hmi", Password = "secret" } };
                handler.PrinterList = new List<Zebra> { new Zebra("Zebra1", "127.0.0.1", printer.Port) };
                var box = tools.LoadPrintTriggerList(PrintTriggers())[0];
                var thread = new Thread(handler.EventPrintTriggerTread) { IsBackground = true };

                using (var polling = new TestSupport.Polling(srv))
                {
                    // One pass first, so the input tag holds 42 before the trigger thread runs.
                    polling.Passes(1);
                    thread.Start();
                    handler.QueuePrintTrig.Enqueue(box);
                    // Article and weight fill the template's two fields.
                    Assert.Equal("^XA^FDA-42^FS^FD1.25^FS^XZ", Job(1));

                    // A pattern path that does not exist makes the handler print the default file,
                    // with @ART@ still filled.
                    chosen = template + ".missing";
                    handler.QueuePrintTrig.Enqueue(box);
                    Assert.Equal("^XA^FDdefault A-42^FS^XZ", Job(2));
                    // Pallet names PLCX, which is not among handler.Servers.
                    Assert.Equal(RunTriggerState.errorServerNotFound, handler.TriggerRun(tools.LoadPrintTriggerList(PrintTriggers())[1]));
                }
                handler.OnlineStop = true;
                Assert.True(thread.Join(5000));
                Assert.False(handler.OnlineRun);
            }
        }
    }
}
