// DL/T 645 meter stand-in: a device stand-in, not a real meter. It has its own 12-digit address
// and a small table of data identifiers and values that read frames return and write frames change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meters
{
    public class Dlt645Meter : Meter
    {
        public readonly string Address;
        /// <summary>Data identifier to value, both as sent: lowest byte first.</summary>
        public readonly Dictionary<uint, byte[]> Table = new Dictionary<uint, byte[]>();

        public Dlt645Meter(string address)
        {
            Address = address;
            Table[0x00010000] = new byte[] { 0x56, 0x34, 0x12, 0x00 };  // forward active energy, 1234.56 kWh
            Table[0x02010100] = new byte[] { 0x05, 0x22 };              // phase A voltage, 220.5 V
        }

        private static byte Sum(IList<byte> buf, int offset, int len)
        {
            int cs = 0;
            for (int i = offset; i < offset + len; i++)
                cs += buf[i];
            return (byte)cs;
        }

        protected override void Process()
        {
            while (true)
            {
                int start = Rx.IndexOf(0x68);
                if (start < 0)
                {
                    Rx.Clear();
                    return;
                }
                Rx.RemoveRange(0, start);
                if (Rx.Count < 10)
                    return;
                int len = Rx[9];
                if (Rx[7] == 0x68 && Rx.Count < len + 12)
                    return;
                if (Rx[7] != 0x68 || Sum(Rx, 0, len + 10) != Rx[len + 10] || Rx[len + 11] != 0x16)
                {
                    Rx.RemoveAt(0);
                    continue;
                }
                byte[] frame = Rx.GetRange(0, len + 12).ToArray();
                Rx.RemoveRange(0, len + 12);
                Answer(frame);
            }
        }

        private void Answer(byte[] frame)
        {
            string address = string.Concat(frame.Skip(1).Take(6).Reverse().Select(b => b.ToString("X2")));
            if (address != Address && address != "AAAAAAAAAAAA")
                return;
            byte[] data = frame.Skip(10).Take(frame[9]).Select(b => (byte)(b - 0x33)).ToArray();
            if (data.Length < 4)
                return;
            uint di = BitConverter.ToUInt32(data, 0);
            byte[] value;
            switch (frame[8])
            {
                case 0x11:
                    if (Table.TryGetValue(di, out value))
                        Reply(0x91, data.Take(4).Concat(value).ToArray());
                    else
                        Reply(0xD1, new byte[] { 0x02 });  // no such data
                    break;
                case 0x14:
                    if (data.Length < 12)
                        return;
                    // The password and operator code are skipped unchecked, and any identifier,
                    // even a new one, is stored; a meter answers a wrong password with an error
                    // frame instead.
                    Table[di] = data.Skip(12).ToArray();   // after the password and operator code
                    Reply(0x94, new byte[0]);
                    break;
            }
        }

        private void Reply(byte ctrl, byte[] data)
        {
            List<byte> frame = new List<byte> { 0x68 };
            for (int i = 10; i >= 0; i -= 2)
                frame.Add(Convert.ToByte(Address.Substring(i, 2), 16));
            frame.Add(0x68);
            frame.Add(ctrl);
            frame.Add((byte)data.Length);
            frame.AddRange(data.Select(b => (byte)(b + 0x33)));
            frame.Add(Sum(frame, 0, frame.Count));
            frame.Add(0x16);
            Send(new byte[] { 0xFE, 0xFE, 0xFE, 0xFE }.Concat(frame).ToArray());
        }
    }
}
