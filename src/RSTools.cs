/*
 * Stateless helpers: two frame checks over a buffer slice given by offset and length, a hex
 * formatter for such a slice, and a lookup of this machine's IPv4 addresses.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BelnoRel
{
    /// <summary>
    /// 通讯组件共用的工具函数
    /// </summary>
    public static class RSTools
    {
        /// <summary>
        /// DL/T 645 校验和：字节累加和，模256
        /// </summary>
        public static byte CalcCS(byte[] buf, int offset, int len)
        {
            byte cs = 0;
            // A zero length gives 0; offset and len must stay inside buf or indexing throws.
            for (int i = offset; i < offset + len; i++)
            {
                // Byte addition wraps, so no mask is needed: 0x80 + 0x90 leaves 0x10.
                cs += buf[i];
            }
            return cs;
        }

        /// <summary>
        /// 字节数组转换为16进制字符串，space为true时字节之间用空格分隔
        /// </summary>
        public static string ByteArrayToHexStr(byte[] buf, int offset, int len, bool space)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + len; i++)
            {
                // The separator goes before every byte but the first, so {0x68, 0x01} gives "68
                // 01" with no trailing space.
                if (space && i > offset)
                {
                    sb.Append(' ');
                }
                sb.Append(buf[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// IEC62056-46 HDLC帧校验序列(CRC-16/X.25)，发送时低字节在前
        /// </summary>
        public static UInt16 CalcFcs(byte[] buf, int offset, int len)
        {
            UInt16 fcs = 0xFFFF;
            for (int i = offset; i < offset + len; i++)
            {
                fcs ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Right-shifting form with 0x8408, the bit-reversed 0x1021; with the final
                    // inversion, ASCII "123456789" gives 0x906E.
                    fcs = (UInt16)((fcs & 1) != 0 ? (fcs >> 1) ^ 0x8408 : fcs >> 1);
                }
            }
            return (UInt16)~fcs;
        }

        /// <summary>
        /// 本机的IPv4地址列表
        /// </summary>
        public static string[] GetLocalIp()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ua => ua.Address.ToString())
                .ToArray();
        }
    }
}
