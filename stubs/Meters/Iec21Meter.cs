// IEC 62056-21 mode C meter stand-in: a device stand-in, not a real meter. It has a serial number,
// a password and a small table of identifiers and values that reads return and writes change.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Meters
{
    public class Iec21Meter : Meter
    {
        private const char SOH = '\x01', STX = '\x02', ETX = '\x03', EOT = '\x04', ACK = '\x06', NAK = '\x15';
        private const int BlockSize = 32;

        public string SerialNumber = "12345678";
        public string Password = "00000000";
        /// <summary>Identifier to value; a unit follows the value after '*'.</summary>
        public readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "0.0.0", "12345678" },
            { "1.8.0", "012345.6*kWh" },
            { "32.7.0", "229.8*V" },
            { "C.90.1", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghij" },
        };
        private readonly Queue<string> m_blocks = new Queue<string>();

        private static char Bcc(string s)
        {
            byte bcc = 0;
            foreach (char c in s)
                bcc ^= (byte)c;
            return (char)bcc;
        }

        private void SendText(string s)
        {
            Send(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>A framed message: STX, text, ETX or EOT, BCC.</summary>
        private void SendFrame(char start, string body, char end)
        {
            SendText(start + body + end + Bcc(body + end));
        }

        protected override void Process()
        {
            while (Rx.Count > 0)
            {
                string text = Encoding.ASCII.GetString(Rx.ToArray());
                int used = Handle(text);
                if (used == 0)
                    return;
                Rx.RemoveRange(0, used);
            }
        }

        /// <summary>Answers the message at the front of text; returns its length, 0 while incomplete.</summary>
        private int Handle(string text)
        {
            int end;
            switch (text[0])
            {
                case '/':
                    end = text.IndexOf("\r\n");
                    if (end < 0)
                        return 0;
                    string address = text.Substring(2, end - 3);   // "/?" address "!"
                    if (address == "" || address == SerialNumber)
                        SendText("/XYZ5EMETER" + SerialNumber + "\r\n");
                    return end + 2;
                case ACK:
                    if (m_blocks.Count > 0)
                    {
                        SendFrame(STX, m_blocks.Dequeue(), m_blocks.Count > 0 ? EOT : ETX);
                        return 1;
                    }
                    end = text.IndexOf("\r\n");
                    if (end < 0)
                        return 0;
                    // The baud-rate character text[2] is ignored and the line keeps its speed,
                    // while a mode C meter switches to the offered rate after this
                    // acknowledgement.
                    if (end == 4 && text[3] == '0')
                        SendFrame(STX, string.Concat(Table.Select(kv => kv.Key + "(" + kv.Value + ")\r\n")) + "!\r\n", ETX);
                    else if (end == 4 && text[3] == '1')
                        SendFrame(SOH, "P0" + STX + "(" + SerialNumber + ")", ETX);
                    return end + 2;
                case SOH:
                    end = text.IndexOfAny(new char[] { ETX, EOT });
                    if (end < 0 || end + 1 >= text.Length)
                        return 0;
                    if (Bcc(text.Substring(1, end)) != text[end + 1])
                        SendText(NAK.ToString());
                    else
                        Command(text.Substring(1, 2), text.Substring(4, System.Math.Max(end - 4, 0)));
                    return end + 2;
                default:
                    return 1;
            }
        }

        private void Command(string cmd, string data)
        {
            int open = data.IndexOf('(');
            string id = open < 0 ? data : data.Substring(0, open);
            // No sign-on or password state is kept, so reads and writes are answered even without
            // identification or an accepted password, unlike a meter.
            switch (cmd[0])
            {
                case 'P':
                    SendText((data == "(" + Password + ")" ? ACK : NAK).ToString());
                    break;
                case 'R':
                    string value;
                    if (!Table.TryGetValue(id, out value))
                    {
                        SendFrame(STX, "(ERROR)", ETX);
                        break;
                    }
                    m_blocks.Clear();
                    int i = 0;
                    do
                    {
                        m_blocks.Enqueue((i == 0 ? id : "") + "(" + value.Substring(i, System.Math.Min(BlockSize, value.Length - i)) + ")");
                        i += BlockSize;
                    } while (i < value.Length);
                    SendFrame(STX, m_blocks.Dequeue(), m_blocks.Count > 0 ? EOT : ETX);
                    break;
                case 'W':
                    if (open < 0)
                    {
                        SendText(NAK.ToString());
                        break;
                    }
                    Table[id] = data.Substring(open + 1, data.LastIndexOf(')') - open - 1);
                    SendText(ACK.ToString());
                    break;
                case 'E':
                    SendText(ACK.ToString());
                    break;
                case 'B':
                    // Break only drops pending blocks; a meter ends the session and waits for a
                    // new sign-on.
                    m_blocks.Clear();
                    break;
            }
        }
    }
}
