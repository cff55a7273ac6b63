using System;
using System.Collections.Generic;
using System.Threading;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class TriggerTests : IDisposable
    {
        /// <summary>
        /// Two triggers are defined. Calc reads inputs a, b and k from In and l from Out's label,
        /// calls dbo.Calc on connection main, and writes sum and label. Lost takes its source and
        /// input a from PLCX, which no configured server carries. The assertions show that lines
        /// before stored_procedure become inputs and lines after it become outputs.
        /// </summary>
        const string Triggers =
            "-- trigger;name;plc;tag;parse;supervisor\n" +
            "trigger;Calc;PLC1;In;a;PLC1\n" +
            "a;PLC1;In;a\nb;PLC1;In;b\nk;PLC1;In;k\nl;PLC1;Out;label\n" +
            "stored_procedure;main;dbo.Calc\n" +
            "sum;PLC1;Out;sum\nlabel;PLC1;Out;label\n" +
            "trigger;Lost;PLCX;In;a;PLC1\n" +
            "a;PLCX;In;a\n" +
            "stored_procedure;main;dbo.Calc\n" +
            "sum;PLC1;Out;sum\n";

        readonly S7ControllerStandIn plc = new S7ControllerStandIn("127.0.0.51");
        /// <summary>
        /// The port is 0 here; Handler builds its connection string from sql.Port after Start.
        /// </summary>
        readonly SqlServerStandIn sql = new SqlServerStandIn("127.0.0.1", 0);
        /// <summary>
        /// The trigger lines use the name PLC1 to find this server.
        /// </summary>
        readonly S7Server srv = new S7Server("PLC1", "127.0.0.51", 0, 2);
        readonly SQLTools tools = new SQLTools { logTools = new Log() };
        readonly List<EventTrigger> triggers;

        public TriggerTests()
        {
            // DB 10 of 32 bytes holds both tags: In covers bytes 2 to 11 and Out covers bytes 16
            // to 23.
            plc.AddBlock(10, 32);
            plc.Start();
            sql.Start();
            // a is bytes 2-3, b is bytes 4-7 and k is bytes 8-11, each read with the byte order
            // given.
            srv.AddRawTag("In", "S", 10, 2, 10, true);
            srv.AddParse("In", "a", 0, TagType.typeInt, 0, "1;0");
            srv.AddParse("In", "b", 2, TagType.typeDint, 0, "3;2;1;0");
            srv.AddParse("In", "k", 6, TagType.typeReal, 0, "3;2;1;0");
            // sum starts at absolute byte 16 and label, a 4-character string, at byte 20.
            srv.AddRawTag("Out", "S", 10, 16, 8, true);
            srv.AddParse("Out", "sum", 0, TagType.typeDint, 0, "3;2;1;0");
            srv.AddParse("Out", "label", 4, TagType.typeString, 4, "");
            triggers = tools.LoadTriggerList(TestSupport.WriteFile(Triggers));
        }

        public void Dispose()
        {
            plc.Stop();
            sql.Stop();
        }

        /// <summary>
        /// Builds a handler whose only server is srv and whose only connection is named main,
        /// matching the trigger's DataBase column, so a server named PLCX is never found. A fresh
        /// Log lets a test read the messages back afterwards.
        /// </summary>
        StreamTriggerHandler Handler()
        {
            var handler = new StreamTriggerHandler("sql") { ThreadSleepTime = 10 };
            handler.Servers = new List<S7Server> { srv };
            handler.DBConnections = new List<SQLConnectionParams> {
                new SQLConnectionParams { Name = "main", ServerName = "127.0.0.1," + sql.Port, DataBase = "plant", Login = "hmi", Password = "secret" } };
            handler.sqlTools.logTools = new Log();
            return handler;
        }

        // J17
        [Fact]
        public void TriggerListAndItsGrids()
        {
            var dg = TestSupport.Grid();
            var io = TestSupport.Grid();
            var servers = new List<S7Server> { srv };
            var items = triggers;

            // Fills dg with one row per trigger, resolving each trigger source against servers.
            tools.GreateTriggerListTable(ref dg, ref items, servers);
            var outputs = triggers[0].output;
            tools.GreateTableInputOutput(ref io, ref outputs, servers);

            Assert.Equal(new[] { "Calc", "Lost" }, triggers.ConvertAll(x => x.Name));
            var calc = triggers[0];
            Assert.Equal("PLC1", calc.Supervisor);
            Assert.Equal("In", calc.TriggerSource.Tag);
            Assert.Equal(new[] { "a", "b", "k", "l" }, calc.input.ConvertAll(x => x.Name));
            Assert.Equal("main", calc.DataBase);
            Assert.Equal("dbo.Calc", calc.StoredProcedure);
            Assert.Equal(new[] { "sum", "label" }, calc.output.ConvertAll(x => x.Name));
            Assert.Equal("Out", calc.output[1].Tag);
            Assert.Single(triggers[1].output);

            // The address cells are DB 10 and byte 2, which is In's start 2 plus a's offset 0.
            Assert.Equal(new object[] { "1", "Calc", "PLC1", "In", "a", "10", "2", "typeInt" }, Cells(dg, 0));
            // Lost's server PLCX is absent, so its address cells hold -1 and its type shows
            // typeByte.
            Assert.Equal(new object[] { "-1", "-1", "typeByte" }, new[] { dg.Rows[1].Cells[5].Value, dg.Rows[1].Cells[6].Value, dg.Rows[1].Cells[7].Value });
            // label resolves to byte 20, which is Out's start 16 plus offset 4.
            Assert.Equal(new object[] { "2", "label", "PLC1", "Out", "label", "10", "20" }, Cells(io, 1));
            // An unknown parse name on a known tag still gives -1 as the byte address.
            outputs = new List<ParamsDefinition> { new ParamsDefinition { Name = "x", PlcName = "PLC1", Tag = "Out", Parse = "nope" } };
            tools.GreateTableInputOutput(ref io, ref outputs, servers);
            Assert.Equal("-1", io.Rows[0].Cells[6].Value);
        }

        /// <summary>
        /// Copies one grid row's cell values, one per column, so a whole row can be compared in a
        /// single Assert.Equal.
        /// </summary>
        static object[] Cells(System.Windows.Forms.DataGridView dg, int row)
        {
            var cells = new object[dg.Columns.Count];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = dg.Rows[row].Cells[i].Value;
            return cells;
        }

        // J19
        [Fact]
        public void QueuedTriggerCallsTheProcedureAndWritesItsOutputs()
        {
            // Captures the parameters the handler passes, keyed by their @ names.
            IDictionary<string, object> received = null;
            sql.Register("dbo.Calc", p =>
            {
                received = p;
                // The leading extra column does not disturb the outputs: the bytes checked later
                // show sum received 7 + 256 = 263 rather than "x".
                return new SqlServerStandIn.ResultSet("extra", "sum", "label").Row("x", (short)p["@a"] + (int)p["@b"], "done");
            });
            // Bytes 2-11 give a = 0x0007 = 7, b = 0x00000100 = 256 and k = 0x3FC00000 = 1.5f.
            plc.Write(10, 2, new byte[] { 0x00, 0x07, 0x00, 0x00, 0x01, 0x00, 0x3F, 0xC0, 0x00, 0x00 });
            // These are label's bytes 20-23, which the trigger reads as input l.
            plc.Write(10, 20, new byte[] { (byte)'w', (byte)'x', (byte)'y', (byte)'z' });
            var handler = Handler();
            // The thread is a background thread, so a worker that never stops cannot keep the test
            // process alive.
            var thread = new Thread(handler.EventTriggerTread) { IsBackground = true };

            using (var polling = new TestSupport.Polling(srv))
            {
                // One pass before the trigger runs, so srv already holds the input values.
                polling.Passes(1);
                thread.Start();
                handler.QueueTrig.Enqueue(triggers[0]);
                // Byte 19 is the low byte of sum; 263 = 0x107 turns it into 0x07 once the write
                // lands.
                TestSupport.WaitUntil(() => plc.Read(10, 19, 1)[0] == 0x07);
                // More passes give any remaining output writes time to reach the controller before
                // the bytes are checked.
                polling.Passes(2);
            }
            // OnlineStop asks the worker loop to end; OnlineRun must read false once the thread
            // has returned.
            handler.OnlineStop = true;
            Assert.True(thread.Join(5000));

            Assert.False(handler.OnlineRun);
            Assert.Equal((short)7, received["@a"]);
            Assert.Equal(256, received["@b"]);
            Assert.Equal(1.5f, received["@k"]);
            Assert.Equal("wxyz", received["@l"]);
            // sum is 263 as 00 00 01 07, and "done" has replaced "wxyz".
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0x07, (byte)'d', (byte)'o', (byte)'n', (byte)'e' }, plc.Read(10, 16, 8));
        }

        // J19: triggers queued from other threads while the worker dequeues
        [Fact]
        public void TriggersQueuedWhileTheWorkerRunsAreAllTaken()
        {
            var handler = Handler();
            // With zero sleep the worker dequeues as fast as it can while the producers enqueue.
            handler.ThreadSleepTime = 0;
            var worker = new Thread(handler.EventTriggerTread) { IsBackground = true };
            worker.Start();
            // Waits until the worker loop is running, so the queue is drained while it is being
            // filled.
            TestSupport.WaitUntil(() => handler.OnlineRun);
            var producers = new List<Thread>();
            for (int p = 0; p < 2; p++)
                producers.Add(new Thread(() => { for (int i = 0; i < 200000; i++) handler.QueueTrig.Enqueue(new EventTrigger()); }));
            producers.ForEach(x => x.Start());
            producers.ForEach(x => x.Join());

            // Any item left behind keeps Count above zero.
            TestSupport.WaitUntil(() => handler.QueueTrig.Count == 0);
            handler.OnlineStop = true;
            Assert.True(worker.Join(5000));
            Assert.False(handler.OnlineRun);
        }

        // J19: what a trigger does when its sources or its procedure fail
        [Fact]
        public void FailingTriggersWriteNothing()
        {
            // Calc's procedure returns only a sum column and no label column.
            sql.Register("dbo.Calc", p => new SqlServerStandIn.ResultSet("sum").Row(99));
            // Throws, so the handler sees the procedure fail.
            sql.Register("dbo.Broken", p => { throw new InvalidOperationException("broken"); });
            var handler = Handler();
            // The same Calc trigger, now calling dbo.Broken. The replaced text occurs only in
            // Calc's block, and [0] takes that trigger.
            var broken = tools.LoadTriggerList(TestSupport.WriteFile(Triggers.Replace("main;dbo.Calc\nsum;PLC1;Out;sum\nlabel", "main;dbo.Broken\nsum;PLC1;Out;sum\nlabel")))[0];
            // The Calc trigger with its sum output moved to the unknown PLCX.
            var lostOutput = tools.LoadTriggerList(TestSupport.WriteFile(Triggers.Replace("main;dbo.Calc\nsum;PLC1;Out;sum\nlabel", "main;dbo.Calc\nsum;PLCX;Out;sum\nlabel")))[0];
            var connection = handler.DBConnections[0];

            using (var polling = new TestSupport.Polling(srv))
            {
                polling.Passes(1);
                // Lost fails on its PLCX source.
                Assert.Equal(RunTriggerState.errorServerNotFound, handler.TriggerRun(triggers[1]));
                // Fails even though the source and inputs are on PLC1, because an output server is
                // missing.
                Assert.Equal(RunTriggerState.errorServerNotFound, handler.TriggerRun(lostOutput));
                // Neither server error leaves the connection open.
                Assert.Equal(System.Data.ConnectionState.Closed, connection.SQLConn.State);
                polling.Passes(2);
                // After the passes Out is still all zeros, so the failed runs wrote nothing.
                Assert.Equal(new byte[8], plc.Read(10, 16, 8));

                // The procedure's exception is reported as errorDbConnect, and the connection is
                // closed again afterwards.
                Assert.Equal(RunTriggerState.errorDbConnect, handler.TriggerRun(broken));
                Assert.Equal(System.Data.ConnectionState.Closed, connection.SQLConn.State);
                // A good run succeeds right after a failed one, even though label is missing from
                // the result set.
                Assert.Equal(RunTriggerState.done, handler.TriggerRun(triggers[0]));
                // A failure that follows a success is still reported.
                Assert.Equal(RunTriggerState.errorDbConnect, handler.TriggerRun(broken));
            }

            var log = TestSupport.LogMessages(handler.sqlTools.logTools);
            // The missing input server of Lost is logged with PLCX in the message, and the
            // exception text is logged as well.
            Assert.Contains(log, m => m.StartsWith("Сервер входного параметра не найден :: PLCX"));
            Assert.Contains(log, m => m.Contains("broken"));
        }
    }
}
