// DLMS/COSEM meter stand-in: a device stand-in, not a real meter. It serves a small object table
// (a clock, an energy register, a serial number and two load profiles) that GET reads, SET changes
// and ACTION acts on, over the TCP wrapper (with or without a gateway header) or HDLC.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Meters
{
    public class DlmsMeter : Meter
    {
        public const string Clock = "0.0.1.0.0.255", Energy = "1.0.1.8.0.255", SerialNumber = "0.0.96.1.0.255",
            LongProfile = "1.0.99.1.0.255", ShortProfile = "1.0.99.2.0.255", Association = "0.0.40.0.0.255";
        private const int MaxPdu = 200, BlockSize = 100, MaxInfo = 128;

        public string Password = "12345678";
        /// <summary>"class/logical name/attribute" to the attribute's encoded data.</summary>
        public readonly Dictionary<string, byte[]> Table = new Dictionary<string, byte[]>();
        private readonly bool m_wrapper;
        private byte[] m_long;            // the value being sent by datablocks
        private readonly Queue<byte[]> m_segments = new Queue<byte[]>();
        private byte[] m_address;         // HDLC: the client's address byte, then the server's as received
        private int m_ns, m_nr;

        public DlmsMeter(bool wrapper)
        {
            m_wrapper = wrapper;
            DateTime start = new DateTime(2026, 12, 1);
            Table[Key(8, Clock, 2)] = Octets(DateTimeBytes(start.AddDays(13).AddHours(8)));
            Table[Key(3, Energy, 2)] = new byte[] { 0x06, 0x00, 0x01, 0xE2, 0x40 };             // 123456 Wh
            Table[Key(3, Energy, 3)] = new byte[] { 0x02, 0x02, 0x0F, 0x00, 0x16, 0x1E };       // scaler 0, unit Wh
            Table[Key(1, SerialNumber, 2)] = Octets(Encoding.ASCII.GetBytes("SN000001"));
            Table[Key(7, LongProfile, 2)] = Profile(start, 12);
            Table[Key(7, ShortProfile, 2)] = Profile(start, 7);
        }

        public static string Key(int classId, string obis, int attribute)
        {
            return classId + "/" + obis + "/" + attribute;
        }

        private static string Key(byte[] pdu, int at)
        {
            return Key(pdu[at] * 256 + pdu[at + 1], string.Join(".", pdu.Skip(at + 2).Take(6)), pdu[at + 8]);
        }

        private static byte[] Octets(byte[] value)
        {
            return new byte[] { 0x09, (byte)value.Length }.Concat(value).ToArray();
        }

        private static byte[] DateTimeBytes(DateTime t)
        {
            return new byte[] { (byte)(t.Year >> 8), (byte)t.Year, (byte)t.Month, (byte)t.Day, (byte)((int)t.DayOfWeek == 0 ? 7 : (int)t.DayOfWeek),
                (byte)t.Hour, (byte)t.Minute, (byte)t.Second, 0x00, 0x80, 0x00, 0x00 };
        }

        /// <summary>A buffer of quarter-hour entries: array of structure { date-time, double-long-unsigned }.</summary>
        private static byte[] Profile(DateTime start, int entries)
        {
            List<byte> buf = new List<byte> { 0x01, (byte)entries };
            for (int i = 0; i < entries; i++)
            {
                buf.AddRange(new byte[] { 0x02, 0x02 });
                buf.AddRange(Octets(DateTimeBytes(start.AddMinutes(15 * i))));
                buf.AddRange(new byte[] { 0x06, 0x00, 0x00, 0x00, (byte)(10 * i) });
            }
            return buf.ToArray();
        }

        public override void Reset()
        {
            base.Reset();
            m_segments.Clear();
            m_long = null;
        }

        protected override void Process()
        {
            if (m_wrapper)
                ProcessWrapper();
            else
                ProcessHdlc();
        }

        private void ProcessWrapper()
        {
            while (Rx.Count >= 8 && Rx.Count >= 8 + Rx[6] * 256 + Rx[7])
            {
                byte[] head = Rx.GetRange(0, 8).ToArray();
                byte[] payload = Rx.GetRange(8, head[6] * 256 + head[7]).ToArray();
                Rx.RemoveRange(0, 8 + payload.Length);
                byte[] gateway = new byte[0];
                if (payload.Length > 3 && payload[0] == 0xE6)
                {
                    gateway = payload.Take(3 + payload[2]).ToArray();
                    gateway[0] = 0xE7;
                }
                byte[] reply = Apdu(payload.Skip(gateway.Length).ToArray());
                if (reply == null)
                    continue;
                int len = gateway.Length + reply.Length;
                Send(new byte[] { 0x00, 0x01, head[4], head[5], head[2], head[3], (byte)(len >> 8), (byte)len }
                    .Concat(gateway).Concat(reply).ToArray());
            }
        }

        /// <summary>CRC-16/X.25 as HDLC frames carry it.</summary>
        private static ushort Fcs(IList<byte> buf, int offset, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) == 1 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return (ushort)~crc;
        }

        private void ProcessHdlc()
        {
            while (true)
            {
                int start = Rx.IndexOf(0x7E);
                if (start < 0)
                {
                    Rx.Clear();
                    return;
                }
                Rx.RemoveRange(0, start);
                if (Rx.Count < 3)
                    return;
                int len = ((Rx[1] & 0x07) << 8 | Rx[2]) + 2;
                if (Rx[1] == 0x7E || len < 9)
                {
                    Rx.RemoveAt(0);
                    continue;
                }
                if (Rx.Count < len)
                    return;
                byte[] frame = Rx.GetRange(0, len).ToArray();
                Rx.RemoveRange(0, len);
                ushort fcs = Fcs(frame, 1, len - 4);
                if (frame[len - 1] == 0x7E && frame[len - 3] == (byte)fcs && frame[len - 2] == (byte)(fcs >> 8))
                    Frame(frame);
            }
        }

        private void Frame(byte[] frame)
        {
            int at = 3;
            while ((frame[at] & 1) == 0)
                at++;
            byte[] server = frame.Skip(3).Take(at - 2).ToArray();
            // Any server address is answered: the reply only swaps the addresses as received,
            // while a meter answers just its own.
            m_address = new byte[] { frame[at + 1] }.Concat(server).ToArray();
            byte cw = frame[at + 2];
            if ((cw & 0xEF) == 0x83 || (cw & 0xEF) == 0x43)  // SNRM or DISC
            {
                m_ns = m_nr = 0;
                m_segments.Clear();
                SendHdlc(0x73, null, false);                  // UA
            }
            else if ((cw & 0x01) == 0)                        // I
            {
                // The frame's N(S) is taken as given with no sequence check, so repeated or lost
                // frames go unnoticed, unlike a meter.
                m_nr = ((cw >> 1) + 1) & 7;
                byte[] info = frame.Skip(at + 5).Take(frame.Length - at - 8).ToArray();
                if (info.Length < 3 || info[0] != 0xE6 || info[1] != 0xE6)
                    return;
                byte[] reply = Apdu(info.Skip(3).ToArray());
                if (reply == null)
                    return;
                byte[] all = new byte[] { 0xE6, 0xE7, 0x00 }.Concat(reply).ToArray();
                for (int i = 0; i < all.Length; i += MaxInfo)
                    m_segments.Enqueue(all.Skip(i).Take(MaxInfo).ToArray());
                SendSegment();
            }
            else if ((cw & 0x0F) == 0x01 && m_segments.Count > 0)  // RR: the next segment
            {
                SendSegment();
            }
        }

        private void SendSegment()
        {
            byte[] info = m_segments.Dequeue();
            SendHdlc((byte)(m_nr << 5 | 0x10 | m_ns << 1), info, m_segments.Count > 0);
            m_ns = (m_ns + 1) & 7;
        }

        private void SendHdlc(byte cw, byte[] info, bool segmented)
        {
            List<byte> frame = new List<byte> { 0x7E, 0, 0 };
            frame.AddRange(m_address);
            frame.Add(cw);
            int len = frame.Count + 1 + (info == null ? 0 : info.Length + 2);
            frame[1] = (byte)(0xA0 | (segmented ? 0x08 : 0) | len >> 8);
            frame[2] = (byte)len;
            ushort hcs = Fcs(frame, 1, frame.Count - 1);
            frame.Add((byte)hcs);
            frame.Add((byte)(hcs >> 8));
            if (info != null)
            {
                frame.AddRange(info);
                ushort fcs = Fcs(frame, 1, frame.Count - 1);
                frame.Add((byte)fcs);
                frame.Add((byte)(fcs >> 8));
            }
            frame.Add(0x7E);
            Send(frame.ToArray());
        }

        /// <summary>The answer to one request APDU, or null for none.</summary>
        private byte[] Apdu(byte[] req)
        {
            if (req.Length < 2)
                return null;
            switch (req[0])
            {
                case 0x60:
                    return Aare(req);
                case 0xC0:
                    return Get(req);
                case 0xC1:
                    return Set(req);
                case 0xC3:
                    return Action(req);
            }
            return null;
        }

        private byte[] Aare(byte[] aarq)
        {
            byte result = 0, diagnostic = 0;
            // Only the calling-authentication value is compared; context name and mechanism are
            // not checked, and an AARQ with no password is accepted, unlike a meter whose
            // association requires one.
            for (int i = 2; i + 1 < aarq.Length && i < 2 + aarq[1]; i += 2 + aarq[i + 1])
            {
                if (aarq[i] == 0xAC && Encoding.ASCII.GetString(aarq, i + 4, aarq[i + 3]) != Password)
                {
                    result = 1;
                    diagnostic = 13;   // authentication failure
                }
            }
            return new byte[] { 0x61, 0x29, 0xA1, 0x09, 0x06, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x01, 0x01,
                0xA2, 0x03, 0x02, 0x01, result, 0xA3, 0x05, 0xA1, 0x03, 0x02, 0x01, diagnostic,
                0xBE, 0x10, 0x04, 0x0E, 0x08, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x1E, 0x1D, 0x04, 0x00, 0x00, 0x07 };
        }

        private byte[] Get(byte[] req)
        {
            byte id = req[2];
            byte[] data;
            switch (req[1])
            {
                case 1:
                    // Selective access in the request is ignored, so a profile read with a range
                    // or entry selector still returns the whole buffer.
                    if (!Table.TryGetValue(Key(req, 3), out data))
                        return new byte[] { 0xC4, 0x01, id, 0x01, 0x04 };   // object undefined
                    if (data.Length <= MaxPdu)
                        return new byte[] { 0xC4, 0x01, id, 0x00 }.Concat(data).ToArray();
                    m_long = data;
                    return Block(id, 1);
                case 2:
                    // The block number is taken from the request without checking it against the
                    // last block sent.
                    return m_long == null ? null : Block(id, (req[3] << 24 | req[4] << 16 | req[5] << 8 | req[6]) + 1);
                case 3:
                    List<byte> reply = new List<byte> { 0xC4, 0x03, id, req[3] };
                    for (int i = 0; i < req[3]; i++)
                    {
                        if (Table.TryGetValue(Key(req, 4 + 10 * i), out data))
                        {
                            reply.Add(0x00);
                            reply.AddRange(data);
                        }
                        else
                        {
                            reply.AddRange(new byte[] { 0x01, 0x04 });
                        }
                    }
                    return reply.ToArray();
            }
            return null;
        }

        /// <summary>Datablock n (from 1) of the long value: last flag, block number, raw data.</summary>
        private byte[] Block(byte id, int n)
        {
            int offset = (n - 1) * BlockSize;
            byte[] raw = m_long.Skip(offset).Take(BlockSize).ToArray();
            byte last = (byte)(offset + raw.Length >= m_long.Length ? 1 : 0);
            return new byte[] { 0xC4, 0x02, id, last, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n, 0x00, (byte)raw.Length }
                .Concat(raw).ToArray();
        }

        private byte[] Set(byte[] req)
        {
            string key = Key(req, 3);
            if (!Table.ContainsKey(key))
                return new byte[] { 0xC5, 0x01, req[2], 0x04 };
            // The new data is stored with no type or access-right check, so even a value a meter
            // keeps read-only, such as the serial number, can be changed.
            Table[key] = req.Skip(13).ToArray();
            return new byte[] { 0xC5, 0x01, req[2], 0x00 };
        }

        private byte[] Action(byte[] req)
        {
            byte id = req[2];
            int classId = req[3] * 256 + req[4];
            string obis = string.Join(".", req.Skip(5).Take(6));
            byte[] parameter = req[12] == 1 ? req.Skip(13).ToArray() : new byte[0];
            string register = Key(3, obis, 2);
            if (classId == 3 && req[11] == 1 && Table.ContainsKey(register))
            {
                byte[] zero = new byte[Table[register].Length];   // reset: the same type, value 0
                zero[0] = Table[register][0];
                Table[register] = zero;
                return new byte[] { 0xC7, 0x01, id, 0x00, 0x00 };
            }
            if (classId == 15 && req[11] == 1)
            {
                // This stand-in's f() for HLS: the client's octet-string, when it is the password,
                // comes back as the server's answer.
                if (parameter.Length > 2 && parameter[0] == 0x09 && Encoding.ASCII.GetString(parameter, 2, parameter[1]) == Password)
                    return new byte[] { 0xC7, 0x01, id, 0x00, 0x01, 0x00 }.Concat(parameter).ToArray();
                return new byte[] { 0xC7, 0x01, id, 0x03 };
            }
            return new byte[] { 0xC7, 0x01, id, 0x04 };
        }
    }
}
