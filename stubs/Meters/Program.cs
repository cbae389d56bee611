// Meter stand-ins: device stand-ins for the meters that the library talks to, not real meters.
// Run with mono:  Meters.exe dlt645 PORT | iec21 PORT | dlms-tcp PORT [wrapper|hdlc] | dlms-serial PORT
using System;

namespace Meters
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Meters.exe dlt645 PORT | iec21 PORT | dlms-tcp PORT [wrapper|hdlc] | dlms-serial PORT");
                return 2;
            }
            MeterHost host;
            switch (args[0])
            {
                case "dlt645":
                    host = MeterHost.Serial(args[1], new Dlt645Meter("000000001234"));
                    break;
                case "iec21":
                    host = MeterHost.Serial(args[1], new Iec21Meter());
                    break;
                case "dlms-tcp":
                    host = MeterHost.Tcp(int.Parse(args[1]), new DlmsMeter(args.Length < 3 || args[2] == "wrapper"));
                    break;
                case "dlms-serial":
                    host = MeterHost.Serial(args[1], new DlmsMeter(false));
                    break;
                default:
                    Console.Error.WriteLine("unknown meter: " + args[0]);
                    return 2;
            }
            Console.WriteLine(args[0] + " meter on " + (host.Port > 0 ? "127.0.0.1:" + host.Port : args[1]));
            host.Join();
            return 0;
        }
    }
}
