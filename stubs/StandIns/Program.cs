// Runs a stand-in from the command line until the process is stopped:
//   StandIns.exe s7 ADDRESS DB:SIZE [DB:SIZE ...]   the S7 controller stand-in on ADDRESS, port 102
using System;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args[0] != "s7")
            {
                Console.Error.WriteLine("usage: StandIns.exe s7 ADDRESS DB:SIZE [DB:SIZE ...]");
                return 2;
            }

            var controller = new S7ControllerStandIn(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                var block = args[i].Split(':');
                controller.AddBlock(Convert.ToInt32(block[0]), Convert.ToInt32(block[1]));
            }
            controller.Start();
            Console.WriteLine("S7 controller stand-in on " + args[1] + ":" + controller.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
