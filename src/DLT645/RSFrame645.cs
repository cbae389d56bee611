/*
 * Builds and parses DL/T 645 frames laid out as 0x68, six address bytes, 0x68, control byte,
 * length L, L data bytes, a checksum over everything from the first 0x68, and 0x16. ToFrame scans
 * a received byte range for the first frame that checks out and copies its address, control word
 * and data into the public fields. ToBuffer writes those same fields back out, after
 * PrefixCharCount copies of PrefixChar. When Handle33 is set, data bytes carry a 0x33 offset on
 * the wire: it is added on output and removed on input.
 */
using System;

namespace BelnoRel.DLT645
{
    public class RSFrame645
    {
        public byte CtrlWord;
        public int DLen;
        /// <summary>
        /// Fixed 1024-byte store; only the first DLen bytes belong to the frame.
        /// </summary>
        public byte[] Data;
        public int PrefixCharCount;
        public byte PrefixChar;
        public bool Handle33;

        private string m_address;
        public string Address
        {
            get
            {
                return m_address;
            }
            set
            {
                // PadLeft only pads and never truncates, e.g. "1234" becomes "000000001234".
                m_address = value.PadLeft(12, '0');
            }

        }

        public RSFrame645()
        {
            m_address = "000000000000";
            CtrlWord = 0;
            DLen = 0;
            Data = new byte[1024];
            PrefixCharCount = 0;
            PrefixChar = 0xFE;
            Handle33 = true;
        }
        public int ToFrame(byte[] srcBuf, int offest, int len)
        {
            int ret = -1;
            // Clamping to the buffer length keeps an oversized len from reading past srcBuf.
            int end = Math.Min(offest + len, srcBuf.Length);

            // The first valid frame in the range is taken; a candidate whose checksum does not
            // match is skipped.
            for (int idx = offest; idx < end && ret < 0; idx++)
            {
                if(srcBuf[idx] == 0x68)
                {
                    // idx + 9 must be inside the range so that the length byte L can be read.
                    if(idx + 9 < end && srcBuf[idx+7] == 0x68)
                    {
                        // The closing 0x16 sits at idx + L + 11, e.g. with L = 4 the checksum is
                        // at idx + 14 and 0x16 at idx + 15, 16 bytes in all.
                        if (idx + srcBuf[idx + 9] + 11 < end && srcBuf[idx + srcBuf[idx + 9] + 11] == 0x16)
                        {

                            if (RSTools.CalcCS(srcBuf, idx, srcBuf[idx + 9] + 10) != srcBuf[idx + srcBuf[idx + 9] + 10])
                            {
                                continue;
                            }
                            ret = idx;
                        }
                    }
                }
            }
            if (ret < 0)
            {
                return -1;
            }
            // Address bytes arrive low byte first and are reversed into text, e.g. 01 02 03 04 05
            // 06 becomes "060504030201".
            this.m_address = srcBuf[ret + 6].ToString("X2") + srcBuf[ret + 5].ToString("X2")
                           + srcBuf[ret + 4].ToString("X2") + srcBuf[ret + 3].ToString("X2")
                           + srcBuf[ret + 2].ToString("X2") + srcBuf[ret + 1].ToString("X2") ;
            this.CtrlWord = srcBuf[ret + 8];
            this.DLen = srcBuf[ret + 9];
            for (int idx = 0; idx < this.DLen; idx++)
            {
                if (this.Handle33)
                {
                    // The byte cast wraps, e.g. 0x12 - 0x33 gives 0xDF.
                    this.Data[idx] = (byte)(srcBuf[10 + idx + ret] - 0x33);
                }
                else
                {
                    this.Data[idx] = srcBuf[10 + idx + ret];
                }
            }
            return ret;

        }
        public int ToBuffer(byte[] destBuf, int offest)
        {
            // Two 0x68, six address bytes, control, length, checksum and 0x16 add 12 to DLen.
            int frmLen = this.DLen + 12;
            int preCount = offest + this.PrefixCharCount;
            for (int idx = offest; idx < preCount; idx++)
            {
                destBuf[idx] = PrefixChar;
            }
            destBuf[0 + preCount] = 0x68;
            // Address must be hex digits; Convert.ToByte with base 16 throws on anything else.
            destBuf[1 + preCount] = Convert.ToByte(this.Address.Substring(10, 2), 16);
            destBuf[2 + preCount] = Convert.ToByte(this.Address.Substring(8, 2), 16);
            destBuf[3 + preCount] = Convert.ToByte(this.Address.Substring(6, 2), 16);
            destBuf[4 + preCount] = Convert.ToByte(this.Address.Substring(4, 2), 16);
            destBuf[5 + preCount] = Convert.ToByte(this.Address.Substring(2, 2), 16);
            destBuf[6 + preCount] = Convert.ToByte(this.Address.Substring(0, 2), 16);
            destBuf[7 + preCount] = 0x68;
            destBuf[8 + preCount] = this.CtrlWord;
            destBuf[9 + preCount] = (byte)this.DLen;
            if (this.Handle33)
            {
                for (int idx = 0; idx < destBuf[9 + preCount]; idx++)
                {
                    destBuf[idx + 10 + preCount] = (byte)(this.Data[idx] + 0x33);
                }
            }
            else
            {
                for (int idx = 0; idx < destBuf[9 + preCount]; idx++)
                {
                    destBuf[idx + 10 + preCount] = this.Data[idx];
                }
            }
            // The checksum spans the same bytes that ToFrame checks: from the first 0x68 through
            // the last data byte.
            destBuf[10 + destBuf[9 + preCount] + preCount] = RSTools.CalcCS(destBuf, preCount, destBuf[preCount + 9] + 10);
            destBuf[11 + destBuf[9 + preCount] + preCount] = 0x16;
            // The count includes the prefix bytes.
            return frmLen + PrefixCharCount;
        }
        public string GetDataString()
        {
            return RSTools.ByteArrayToHexStr(this.Data,0,this.DLen,true);
        }
        public string GetFrameString()
        {
            byte[] aBuf = new byte[512];
            int len = this.ToBuffer(aBuf, 0);
            return RSTools.ByteArrayToHexStr(aBuf, 0, len, true);
        }
        public string GetFrameStringSub33()
        {
            byte[] aBuf = new byte[512];
            int len = this.ToBuffer(aBuf, 0);
            // Overwrites the shifted data with raw Data, so the text shows unshifted data next to
            // a checksum computed over the shifted bytes.
            for (int idx = 0; idx < aBuf[9 + PrefixCharCount]; idx++)
            {
                aBuf[idx + 10 + PrefixCharCount] = this.Data[idx];                
            }
            return RSTools.ByteArrayToHexStr(aBuf, 0, len, true);
        }
    }
}
