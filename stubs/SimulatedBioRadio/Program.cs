// Stand-in for the BioRadio hardware: starts one simulated device (see SimulatedBioRadio.cs), or a
// simulated base station paired with one (see SimulatedBaseStation.cs).
using System;
using System.Threading;

namespace StandIns
{
    static class Program
    {
        /// <summary>
        /// SimulatedBioRadio --port PORT [--id ID] [--paired HOST:PORT]: listens on 127.0.0.1:PORT
        /// until stopped; with --paired, as a base station paired with the BioRadio at HOST:PORT.
        /// </summary>
        static int Main(string[] args)
        {
            int port = -1;
            string id = "SIM1";
            string paired = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--id") id = args[i + 1];
                else if (args[i] == "--paired") paired = args[i + 1];
            }
            if (port < 0)
            {
                Console.Error.WriteLine("usage: SimulatedBioRadio --port PORT [--id ID] [--paired HOST:PORT]");
                return 2;
            }
            int colon = paired == null ? -1 : paired.LastIndexOf(':');
            using (SimulatedDevice device = paired == null ? new SimulatedBioRadio(id)
                : new SimulatedBaseStation(id, paired.Substring(0, colon), int.Parse(paired.Substring(colon + 1))))
            {
                Console.WriteLine("Simulated {0} {1} listening on 127.0.0.1:{2}", paired == null ? "BioRadio" : "base station", id, device.Start(port));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
