// Example: loads the controllers, tags and parses of the files beside it, polls each controller on a
// thread, writes the value given on the command line, then prints every item and the link state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NetCommunicationLibrary;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three arguments are needed (tag, item, value); with fewer, the program ends with
            // exit code 2 before any file is read.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe TAG ITEM VALUE   (for example: Motor1 speed 1500)");
                return 2;
            }

            // The three list files are looked up beside the executable, so the working directory
            // does not matter.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var tools = new S7Tools();
            List<S7Server> plcs = tools.GreatePlcListFromFile(Path.Combine(dir, "plc.txt"));
            tools.LoadTagListFromFile(ref plcs, Path.Combine(dir, "tags.txt"));
            // Parses are loaded after tags because each parse line is given to the tags whose
            // structure name it names.
            tools.LoadParseListFromFile(ref plcs, Path.Combine(dir, "parse.txt"));

            var threads = new List<Thread>();
            foreach (var plc in plcs)
            {
                var thread = new Thread(plc.CommServerTread);
                thread.Start();
                threads.Add(thread);
            }
            // The pause gives each polling thread a second to connect and read before the write is
            // queued.
            Thread.Sleep(1000);

            // If no controller holds a cyclic tag with that name, owner is null and the write
            // counts as refused without calling SetValue.
            S7Server owner = plcs.Find(p => p.CyclicTag.Exists(t => t.Name == args[0]));
            bool queued = owner != null && owner.SetValue(args[0], args[1], args[2], 0);
            Console.WriteLine("SetValue " + args[0] + "." + args[1] + " = " + args[2] + " : " + (queued ? "queued" : "refused"));
            Thread.Sleep(1000);

            foreach (var plc in plcs)
            {
                Console.WriteLine(plc.Name + " " + plc.S7Comm.IpAddr + " : " + plc.ConnectionState + (plc.ConnectionError ? " (link error)" : " (link up)"));
                foreach (var tag in plc.CyclicTag)
                    foreach (var item in tag.Parse)
                        Console.WriteLine("  " + tag.Name + "." + item.Name + " = " + plc.GetValue(tag.Name, item.Name, 0, "").TrimEnd('\0'));
                // Each controller gets OnlineStop set once its items are printed; the joins below
                // then wait for every polling thread to return.
                plc.OnlineStop = true;
            }
            foreach (var thread in threads)
                thread.Join();
            return 0;
        }
    }
}
