// Stand-in for the BioRadio hardware: starts one simulated device (see SimulatedBioRadio.cs).
using System;
using System.Threading;

namespace StandIns
{
    static class Program
    {
        /// <summary>
        /// SimulatedBioRadio --port PORT [--id ID]: listens on 127.0.0.1:PORT until stopped.
        /// </summary>
        static int Main(string[] args)
        {
            int port = -1;
            string id = "SIM1";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--id") id = args[i + 1];
            }
            if (port < 0)
            {
                Console.Error.WriteLine("usage: SimulatedBioRadio --port PORT [--id ID]");
                return 2;
            }
            using (var device = new SimulatedBioRadio(id))
            {
                Console.WriteLine("Simulated BioRadio {0} listening on 127.0.0.1:{1}", id, device.Start(port));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
