using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
