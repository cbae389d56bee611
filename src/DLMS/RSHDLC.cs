/*
 * Builds and parses HDLC frames through the nested RSHDLC class and declares the buffers and flags
 * that RSDLMS shares. RSDLMS keeps one RSHDLC instance. It sets the addresses, CW and Data before
 * calling build, then reads FType, DataLen and Data after pick succeeds. Because pick writes CW,
 * DataLen and Data from the reply, each outgoing frame must be built before the exchange that
 * overwrites them. The sequence counters are only stored here; RSDLMS advances and resets them.
 */
namespace BelnoRel.DLMS {
    using System;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Windows.Forms;

    /// <summary>
    /// COSEM通讯组件，实现了DLMS/COSEM协议的通讯接口。
    /// </summary>
    public partial class RSDLMS : System.ComponentModel.Component
    {
        /// <summary>
        /// 内部数据结构，实现HDLC协议的所有功能
        /// </summary>
        private class RSHDLC
        {
            /// <summary>
            /// 构造函数。
            /// </summary>
            public RSHDLC()
            {
                // Data caps a frame's payload at 512 bytes in both directions: pick rejects longer
                // replies, and callers of build must stay within it.
                this.Data = new byte[512];
            }
            /// <summary>
            /// 属性
            /// </summary>
            public UInt16 PhysicalAddr { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public UInt16 LogicalAddr { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte ClientAddr { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte CW { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte FType { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte SeqR { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte SeqS { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public int DataLen { get; set; }
            /// <summary>
            /// 属性
            /// </summary>
            public byte[] Data { get; private set; }

            /// <summary>
            /// Writes the server address followed by the client byte and returns the number of
            /// bytes written: 2, 3 or 5. With logical address 1, physical address 1 and client 0x10
            /// it writes 0x02 0x03 0x21 and returns 3.
            /// </summary>
            private int getAddr(byte[] addr)
            {
                UInt16 uLogic = 0;
                UInt16 uPhysic = 0;
                byte bTemp;
                int retLen = 0;

                // Each address is split into 7-bit halves, and each half is shifted left one bit.
                // For example, 300 becomes the high byte 0x04 and the low byte 0x58.
                uLogic = (UInt16)(LogicalAddr << 1);
                bTemp = (byte)uLogic;
                uLogic = (UInt16)((byte)(uLogic / 256 << 1) * 256 + bTemp);

                uPhysic = (UInt16)(PhysicalAddr << 1);
                // Adding 1 sets bit 0 on the final byte of the server address, so 300 ends as 0x04
                // 0x59. pick uses that bit to find where the server address ends.
                bTemp = (byte)(uPhysic + 1);
                uPhysic = (UInt16)((byte)(uPhysic / 256 << 1) * 256 + bTemp);

                // With logical address 0, only the physical address is sent: one byte up to 127,
                // two bytes above that.
                if (this.LogicalAddr == 0x0000)
                {
                    if (uPhysic > 255)
                    {
                        addr[0] = (byte)(uPhysic / 256);
                        addr[1] = (byte)(uPhysic % 256);
                        retLen = 3;
                    }
                    else
                    {
                        addr[0] = (byte)(uPhysic % 256);
                        retLen = 2;
                    }
                }
                else if (this.LogicalAddr > 127 || this.PhysicalAddr > 127)
                {
                    addr[0] = (byte)(uLogic / 256);
                    addr[1] = (byte)(uLogic % 256);
                    addr[2] = (byte)(uPhysic / 256);
                    addr[3] = (byte)(uPhysic % 256);
                    retLen = 5;
                }
                else
                {
                    addr[0] = (byte)(uLogic % 256);
                    addr[1] = (byte)(uPhysic % 256);
                    retLen = 3;
                }
                // The client byte always goes last, as (ClientAddr << 1) + 1.
                addr[retLen - 1] = (byte)((this.ClientAddr << 1) + 1);
                return retLen;
            }

            /// <summary>
            /// 函数，创建一帧报文
            /// </summary>
            /// <param name="tx"></param>
            /// <returns></returns>
            public int build(byte[] tx)
            {
                // Returns the total frame length including both 0x7E flags.
                byte[] addr = new byte[5];
                UInt16 uLen;
                UInt16 fcs;
                int addrLen = 0;

                addrLen = this.getAddr(addr);
                int idx = addrLen + 3;

                if (DataLen > 0)
                {
                    // The length field counts every byte between the flags. With data that is
                    // format (2), address, control, header check (2), data and frame check (2).
                    // With a 3-byte address and 16 data bytes it is 26, and the frame is 28 bytes.
                    uLen = (UInt16)(DataLen + idx + 4);
                }
                else
                {
                    // A frame with no data has no second check: a 3-byte address gives a length of
                    // 8 and a 10-byte frame.
                    uLen = (UInt16)(idx + 2);
                }
                // The length goes in the low bits of the 0xA000 format word, so 8 becomes 0xA0
                // 0x08.
                uLen = (UInt16)(0xA000 + uLen);//HDLC Framestart
                tx[0] = 0x7E;
                tx[1] = (byte)(uLen / 256);
                tx[2] = (byte)(uLen % 256);
                Buffer.BlockCopy(addr, 0, tx, 3, addrLen);
                tx[addrLen + 3] = this.CW;//ControlWord

                //calc fcs of head
                fcs = RSTools.CalcFcs(tx, 1, idx);
                // The header check is computed by RSTools.CalcFcs starting after the opening flag
                // and is stored low byte first.
                tx[idx + 1] = (byte)(fcs % 256);
                tx[idx + 2] = (byte)(fcs / 256);
                if (DataLen == 0)
                {
                    tx[idx + 3] = 0x7E;
                    return (addrLen + 7);
                }
                Buffer.BlockCopy(this.Data, 0, tx, idx + 3, DataLen);
                // The second check also starts at index 1 and covers the header, its check and the
                // data.
                fcs = RSTools.CalcFcs(tx, 1, idx + 2 + DataLen);
                tx[idx + 2 + DataLen + 1] = (byte)(fcs % 256);
                tx[idx + 2 + DataLen + 2] = (byte)(fcs / 256);
                tx[idx + 2 + DataLen + 3] = 0x7E;
                return (addrLen + 9 + DataLen);
            }

            /// <summary>
            /// 函数，解析报文
            /// </summary>
            /// <param name="rx"></param>
            /// <param name="len"></param>
            /// <returns></returns>
            public bool pick(byte[] rx, int len)
            {
                RSHDLC_TYPE hdlc_gettype(byte cw)
                {
                    // A clear bit 0 means an I-frame. A low nibble of 1 means RR, and low bits 101
                    // mean RNR. Each unnumbered type matches two values, with bit 4 set or clear;
                    // UA, for example, is 0x73 or 0x63.
                    if ((cw & 1) == 0)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_I;
                    }
                    else if ((cw & 0x0F) == 0x01)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_RR;
                    }
                    else if ((cw & 0x07) == 0x05)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_RNR;
                    }
                    else if (cw == 0X93 || cw == 0x83)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_SNRM;
                    }
                    else if (cw == 0x53 || cw == 0x43)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_DISC;
                    }           
                    else if (cw == 0x73 || cw == 0x63)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA;
                    }
                    else if (cw == 0x1F || cw == 0x0F)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_DM;
                    }
                    else if (cw == 0x97 || cw == 0x87)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_FRMR;
                    }
                    else if (cw == 0x13 || cw == 0x03)
                    {
                        return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UI;
                    }
                    return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UNKNOWN;
                }

                UInt16 fcs;
                int addrLen = 0;
                // Returns false while the bytes do not yet form a frame, so callers keep reading.
                // It throws on a bad check, an address that does not match, or a bad length. It
                // returns true after storing CW, DataLen, Data and FType.
                if (rx[0] != 0x7E)//FrameFormat
                {
                    return false;
                }
                // The low 11 bits of the format word, plus the 2 flags, must equal the bytes
                // received, and the last byte must be 0x7E.
                if ((((rx[1] * 256) + rx[2]) & 0x07FF) + 2 != len || rx[len - 1] != 0x7E)
                {
                    return false;
                }
                else
                {
                    // Both check bytes sit just before the closing flag, low byte first.
                    fcs = RSTools.CalcFcs(rx, 1, len - 4);
                    if (rx[len - 2] != fcs / 256 || rx[len - 3] != fcs % 256)
                    {
                        throw new Exception("HDLC_ERROR_FCS!");
                    }
                    else
                    {
                        DataLen = 0;
                        // The byte at index 3 is the reply's destination address and is not
                        // compared. The server address starts at index 4 and ends at the first
                        // byte with bit 0 set, and addrLen counts the server bytes plus that
                        // destination byte.
                        if ((rx[4] & 1) == 1)
                        {
                            if (this.PhysicalAddr != (rx[4] >> 1))
                            {
                                throw new Exception("HDLC_ERROR_ADDRESS!");
                            }
                            addrLen = 2;
                        }
                        else if ((rx[5] & 1) == 1)
                        {
                            if (this.LogicalAddr == 0x0000)
                            {
                                // The two 7-bit halves are rejoined: 0x04 0x59 gives ((2 * 256) +
                                // 0x59) >> 1 = 300.
                                if (this.PhysicalAddr == (((rx[4] >> 1) * 256 + rx[5]) >> 1))
                                {
                                    addrLen = 3;
                                }
                                else
                                {
                                    throw new Exception("HDLC_ERROR_ADDRESS!");
                                }
                            }
                            else if (this.LogicalAddr == (rx[4] >> 1) && this.PhysicalAddr == (rx[5] >> 1))
                            {
                                addrLen = 3;
                            }
                            else
                            {
                                throw new Exception("HDLC_ERROR_ADDRESS!");
                            }
                        }
                        else if (this.LogicalAddr == (((rx[4] >> 1) * 256 + rx[5]) >> 1) && this.PhysicalAddr == (((rx[6] >> 1) * 256 + rx[7]) >> 1))
                        {
                            addrLen = 5;
                        }
                        else
                        {
                            throw new Exception("HDLC_ERROR_ADDRESS!");
                        }
                        // The control byte follows the address. It replaces the CW that was sent.
                        this.CW = rx[addrLen + 3];
                        if (len == addrLen + 7)
                        {
                            this.DataLen = 0;
                        }
                        else
                        {
                            // The bytes other than data total addrLen + 9: two flags, two format
                            // bytes, the address, the control byte and two 2-byte checks. A
                            // 30-byte frame with addrLen 3 therefore carries 18 data bytes.
                            this.DataLen = len - addrLen - 7 - 2;
                        }
                        if (this.DataLen < 0 || this.DataLen > this.Data.Length)
                        {
                            throw new Exception("HDLC_ERROR_LENGTH!");
                        }
                        // The data starts after the control byte and the 2-byte header check.
                        Buffer.BlockCopy(rx, addrLen + 6, this.Data, 0, this.DataLen);
                        this.FType = (byte)hdlc_gettype(this.CW);
                        return true;
                    }
                }
            }

        }
    }
}
namespace BelnoRel.DLMS
{
    using System;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Windows.Forms;
    /// <summary>
    /// COSEM通讯组件，实现了DLMS/COSEM协议的通讯接口。
    /// </summary>
    public partial class RSDLMS : System.ComponentModel.Component
    {
        /// <summary>
        /// Sets the size of the four APDU and link buffers, and also the limit on a reassembled
        /// segmented HDLC reply.
        /// </summary>
        private static int MAXSIZE_BUFFER = 2048;
        //APDU的发送
        private bool m_working;
        /// <summary>
        /// Set only when CosemOpen succeeds and cleared by CosemRelese. CosemOpen refuses to run
        /// while it is set, and link_disconnect skips the HDLC disconnect while it is clear.
        /// </summary>
        private bool m_connected;
        /// <summary>
        /// Holds the message of the most recent exception caught by a public request method, and is
        /// returned by LastErrorMsg.
        /// </summary>
        private string m_lastError;
        /// <summary>
        /// Request and reply APDUs without link framing; every request method clears both before
        /// use.
        /// </summary>
        private byte[] m_apduTX;
        private byte[] m_apduRX;

        /// <summary>
        /// Whole link-level frames. They are passed to OnComm handlers directly, without copying.
        /// </summary>
        private byte[] m_linkTX;
        private byte[] m_linkRX;
        /// <summary>
        /// The single HDLC state that carries the addresses and the sequence counters from one
        /// exchange to the next.
        /// </summary>
        private RSDLMS.RSHDLC m_hdlc;
    }
}
