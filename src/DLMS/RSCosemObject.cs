/*
 * Holds one object's class id, dotted OBIS text, index and access fields, together with a 256-byte
 * data buffer; Clear resets most of them to fixed defaults.
 */
using System;
using System.Runtime.CompilerServices;

namespace BelnoRel.DLMS
{
    public class RSCosemObject
    {
        public ushort ClassID { get; set; }

        public int Index { get; set; }

        public string OBIS { get; set; }

        /// <summary>
        /// Converts the first six dot-separated parts to bytes, so "1.0.1.8.0.255" gives 01 00 01
        /// 08 00 FF; fewer than six parts throw IndexOutOfRangeException.
        /// </summary>
        public static byte[] GetOBISBytes(string obis)
        {
            string[] strsObis = obis.Split('.');
            byte[] bytesObis = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytesObis[i] = Convert.ToByte(strsObis[i]);
            }
            return bytesObis;
        }

        public byte[] DataRegion { get; set; }

        public int DataRegionLen { get; set; }

        public int AccessType { get; set; }

        public int AccessResult { get; set; }

        public RSCosemObject()
        {
            this.DataRegion = new byte[256];
            Clear();
        }

        /// <summary>
        /// DataRegionLen and AccessType are left unchanged; DataRegion keeps its 256 bytes and is
        /// only zeroed.
        /// </summary>
        public void Clear()
        {
            Array.Clear(this.DataRegion, 0, this.DataRegion.Length);
            this.OBIS = "0.0.0.0.0.0";
            this.ClassID = 3;
            this.Index = 1;
            this.AccessResult = 1;
        }
    }
}
