// Stand-in support: the device list that the driver and radio stand-ins share. It stands in for
// the hardware a real driver would enumerate; it is not part of the product.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace StandIns
{
    /// <summary>
    /// One device of the STANDIN_DEVICES setting: NAME@MAC=HOST:PORT.
    /// </summary>
    public class StandInDevice
    {
        public string Name { get; set; }
        public long Mac { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Opens the TCP link that carries this device's bytes.
        /// </summary>
        public TcpClient Connect()
        {
            TcpClient client = new TcpClient();
            client.NoDelay = true;
            client.Connect(Host, Port);
            return client;
        }
    }

    /// <summary>
    /// Reads the devices named by the environment variable STANDIN_DEVICES, a comma-separated list
    /// of NAME@MAC=HOST:PORT with MAC as 12 hex digits. Unset, there are no devices.
    /// </summary>
    public static class StandInDevices
    {
        public const string Setting = "STANDIN_DEVICES";

        /// <summary>
        /// True when the setting is present, i.e. this machine has the stand-in hardware at all.
        /// </summary>
        public static bool IsPresent
        {
            get { return Environment.GetEnvironmentVariable(Setting) != null; }
        }

        public static List<StandInDevice> All()
        {
            List<StandInDevice> devices = new List<StandInDevice>();
            string setting = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrWhiteSpace(setting))
                return devices;
            foreach (string entry in setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = entry.LastIndexOf('@');
                int eq = entry.IndexOf('=', at + 1);
                int colon = entry.LastIndexOf(':');
                if (at < 0 || eq < 0 || colon < eq)
                    throw new FormatException(Setting + ": expected NAME@MAC=HOST:PORT, got " + entry);
                devices.Add(new StandInDevice
                {
                    Name = entry.Substring(0, at).Trim(),
                    Mac = Convert.ToInt64(entry.Substring(at + 1, eq - at - 1).Trim(), 16),
                    Host = entry.Substring(eq + 1, colon - eq - 1).Trim(),
                    Port = int.Parse(entry.Substring(colon + 1).Trim())
                });
            }
            return devices;
        }

        public static StandInDevice ByName(string name)
        {
            return All().Find(d => d.Name == name);
        }

        public static StandInDevice ByMac(long mac)
        {
            return All().Find(d => d.Mac == mac);
        }
    }
}
