// The library's example: reads the energy register of a DLMS/COSEM meter over the TCP wrapper.
// Usage: mono ReadEnergy.exe HOST PORT   (under xvfb-run -a: the waits call Application.DoEvents)
using System;
using System.Linq;
using BelnoRel.DLMS;

namespace ReadEnergy
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ReadEnergy.exe HOST PORT");
                // Exit codes: 2 for wrong usage, 1 when the open or the read fails, 0 when the
                // value was read.
                return 2;
            }
            RSDLMS dlms = new RSDLMS();
            dlms.Media = RSMediaType.Net;
            dlms.Interface = RSInterfaceType.WRAPPER;
            dlms.UseGateway = false;
            dlms.Host = args[0];
            // int.Parse throws on a port that is not a number, before any connection is tried.
            dlms.Port = int.Parse(args[1]);
            if (!dlms.CosemOpen())
            {
                Console.WriteLine("open failed: " + dlms.LastErrorMsg);
                return 1;
            }
            RSCosemObject energy = new RSCosemObject();
            // Class 3 is the DLMS register class, whose attribute 2 is the value; OBIS
            // 1.0.1.8.0.255 is total imported active energy.
            energy.ClassID = 3;
            energy.OBIS = "1.0.1.8.0.255";
            energy.Index = 2;
            bool ok = dlms.CosemGet(energy);
            if (ok)
            {
                RSCosemData value = new RSCosemData();
                value.BufferToData(energy.DataRegion.Take(energy.DataRegionLen).ToArray());
                // No scaler or unit (register attribute 3) is read here, so the printed number is
                // the decoded value, unscaled.
                Console.WriteLine("energy: " + value.Value);
            }
            else
            {
                Console.WriteLine("get failed: " + dlms.LastErrorMsg);
            }
            // Reached on both outcomes of the read; a failed open has already returned.
            dlms.CosemRelese();
            return ok ? 0 : 1;
        }
    }
}
