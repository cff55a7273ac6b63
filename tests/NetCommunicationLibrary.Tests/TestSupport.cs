using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using NetCommunicationLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetCommunicationLibrary.Tests
{
    static class TestSupport
    {
        public static string WriteFile(string text)
        {
            string name = Path.Combine(Path.GetTempPath(), "ncl-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(name, text);
            return name;
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "condition not reached in time");
                Thread.Sleep(10);
            }
        }

        /// <summary>A grid as the program's forms hold them: the user adds no rows.</summary>
        public static DataGridView Grid()
        {
            return new DataGridView { AllowUserToAddRows = false };
        }

        /// <summary>The texts of the messages a Log holds, pushed through its grid as the program does.</summary>
        public static List<string> LogMessages(Log log)
        {
            var dg = Grid();
            log.GreateTable(ref dg);
            int before;
            do
            {
                before = dg.Rows.Count;
                log.PushLogMessage(ref dg);
            } while (dg.Rows.Count > before);
            var result = new List<string>();
            foreach (DataGridViewRow row in dg.Rows)
                result.Add(row.Cells[4].Value.ToString());
            return result;
        }

        /// <summary>Runs CommServerTread on its own thread, as a caller does; Dispose stops it.</summary>
        public sealed class Polling : IDisposable
        {
            readonly CommunicationServer server;
            readonly Thread thread;
            int passes;

            public Polling(CommunicationServer server)
            {
                this.server = server;
                server.ThreadSleepTime = 10;
                server.alarmUpdate += tags => Interlocked.Increment(ref passes);
                thread = new Thread(server.CommServerTread) { IsBackground = true };
                thread.Start();
            }

            /// <summary>Waits until the polling thread has finished the given number of further passes.</summary>
            public void Passes(int count)
            {
                int target = Volatile.Read(ref passes) + count;
                WaitUntil(() => Volatile.Read(ref passes) >= target);
            }

            public void Dispose()
            {
                server.OnlineStop = true;
                Assert.True(thread.Join(5000));
            }
        }
    }
}
