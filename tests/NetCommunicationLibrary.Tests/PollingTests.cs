/*
 * Tests of CommServerTread, the polling loop of S7Server. Cyclic tags are read each pass, with a
 * read error kept per tag. A blocked server skips reads but still sends queued writes and calls
 * its update delegates. A server with no controller reports an exchange error only after several
 * failed passes. Every loop is ended by setting OnlineStop and joining the thread.
 */
using System.Collections.Generic;
using System.Threading;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class PollingTests
    {
        // J3
        [Fact]
        public void PollingReadsCyclicTagsAndStops()
        {
            using (var plc = new S7ControllerStandIn("127.0.0.31"))
            {
                plc.AddBlock(5, 16);
                plc.Write(5, 2, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                plc.Start();
                var srv = new S7Server("PLC1", "127.0.0.31", 0, 2);
                srv.AddRawTag("Good", "", 5, 2, 8, true);
                // Bytes 12 to 19 run past the 16-byte block, so this tag ends in ReadError while
                // Good reads fine.
                srv.AddRawTag("Outside", "", 5, 12, 8, true);
                // Not cyclic, so polling never reads it and it stays InitState.
                srv.AddRawTag("Idle", "", 5, 0, 2, false);
                int updates = 0;
                srv.formUpdate = tags => Interlocked.Increment(ref updates);

                var thread = new Thread(srv.CommServerTread);
                srv.ThreadSleepTime = 10;
                thread.Start();
                // Waits for the failed read and at least two form updates before stopping.
                TestSupport.WaitUntil(() => srv.CyclicTag[1].lastReadState == TagState.ReadError && updates > 1);
                srv.OnlineStop = true;

                Assert.True(thread.Join(5000));
                Assert.False(srv.OnlineRun);
                Assert.Equal(TagState.ReadOk, srv.CyclicTag[0].lastReadState);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, srv.CyclicTag[0].ReadRawData);
                Assert.Equal(TagState.InitState, srv.CyclicTag[2].lastReadState);
            }
        }

        // J3: a blocked thread reads nothing but still drains the queue and updates the forms
        [Fact]
        public void BlockedPollingSkipsReadsButStillWrites()
        {
            using (var plc = new S7ControllerStandIn("127.0.0.33"))
            {
                plc.AddBlock(5, 4);
                plc.Start();
                var srv = new S7Server("PLC1", "127.0.0.33", 0, 2);
                srv.AddRawTag("T", "", 5, 0, 4, true);
                srv.AddParse("T", "i", 2, TagType.typeInt, 0, "1;0");
                srv.ThreadBlocking = true;
                int updates = 0;
                srv.formUpdate = tags => updates++;

                // 258 is 0x0102, so the write sets block bytes 2 and 3 to 1 and 2.
                Assert.True(srv.SetValue("T", "i", "258", 0));
                using (var polling = new TestSupport.Polling(srv))
                    polling.Passes(2);

                // Form updates still come each pass while reads are blocked.
                Assert.True(updates >= 2);
                Assert.Equal(new byte[] { 0, 0, 1, 2 }, plc.Read(5, 0, 4));
                Assert.Equal(TagState.WriteOk, srv.CyclicTag[0].lastReadState);
            }
        }

        // J3: the link state when no controller answers
        [Fact]
        public void MissingControllerRaisesExchangeErrorAfterFourFailedPasses()
        {
            var srv = new S7Server("PLC1", "127.0.0.32", 0, 2);
            srv.AddRawTag("T", "", 5, 0, 2, true);
            var seen = new List<bool>();
            var perPass = new List<bool>();
            srv.ConnectionStateOnChanged += (sender, e) => seen.Add(((S7Server)sender).ExchangeError);
            srv.alarmUpdate = tags => perPass.Add(srv.ExchangeError);

            using (var polling = new TestSupport.Polling(srv))
                polling.Passes(5);

            // ExchangeError stays false for three failed passes and turns true on the fourth.
            Assert.Equal(new[] { false, false, false, true, true }, perPass.GetRange(0, 5));
            Assert.Equal(TagState.ConnectionError, srv.ConnectionState);
            Assert.True(srv.ConnectionError);
            // The change event fires twice, first with ExchangeError still false and then with it
            // true.
            Assert.Equal(new[] { false, true }, seen);
        }
    }
}
