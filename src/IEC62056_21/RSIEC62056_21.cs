/*
 * Runs an IEC 62056-21 session with a meter over RSSerial. The session opens the port at 7E1 and
 * the start baud, sends the "/?address!" sign-on, and switches speed from the meter's
 * identification. It then does either a one-shot data readout or a programming session of
 * password, read, write and execute commands, each framed with SOH/STX, ETX/EOT and an XOR BCC.
 * sendmsg clears the receive buffer and writes; waitmsg gathers input into m_rxbuf until pickmsg
 * can cut one complete message, checks its BCC and reports traffic through docomm to OnComm or
 * OnDataGroup. Each public call holds m_working and throws if another call is running. ProgBegin
 * must succeed before ProgRead, ProgWrite, ProgWriteBlock or ProgExec, which reuse the open port,
 * and ProgEnd sends the break and closes it.
 */
using System;
using System.Text;
using BelnoRel.Serial;
using System.Threading;
using System.ComponentModel;

namespace BelnoRel.IEC62056_21
{
    /// <summary>
    /// 实现IEC62056_21协议的部分功能，主要用于本公司射频チP卡能表的通讯
    /// </summary>
    public class RSIEC62056_21 : System.ComponentModel.Component
    {
        /// <summary>
        /// One message: type holds the RS_MSGTYPE_ value set by pickmsg, and value holds its text;
        /// after waitmsg, a framed message's value has its BCC removed.
        /// </summary>
        private class TCommMsg
        {
            public int type;
            public string value = "";
        }


        /// <summary>
        /// Default receive limit for waitmsg and progread; DataReadout raises it to MsgMaxLen for a
        /// readout and restores it afterwards.
        /// </summary>
        private const int RS_FRAME_MAX = 256;

        public RSSerial Serial = new RSSerial();

        /// <summary>
        /// ProtocolCtrl and ModeCtrl are the first and third characters of the programming-mode
        /// acknowledgement; the constructor sets them to 0 and 1.
        /// </summary>
        public int ProtocolCtrl;
        public int ModeCtrl;

        //----------------------------------------------------------
        //以下是重要功能相关参数设置
        private int m_framemax = RS_FRAME_MAX;
        /// <summary>
        /// 设备的出厂编号
        /// </summary>
        [Category("General")]
        [Description("设备的出厂编号")]
        public string DeviceAddress { get; set; }
        /// <summary>
        /// 编程密码
        /// </summary>
        [Category("General")]
        [Description("编程密码")]
        public string Password { get; set; }
        /// <summary>
        /// 起始通讯波特率
        /// </summary>
        [Category("General")]	 
        [Description("起始通讯波特率,默认是300")]
        public int StartBaudrate { get; set; }
        /// <summary>
        /// 波特率切换后等待串口切换的延时(ms)
        /// </summary>
        [Category("General")]	 
        [Description("切换波特率时等待串口的延迟时间,一般系统自动计算")]
        public int SwitchBaudDelay { get; set; }
        [Category("General")]
        [Description("唤醒字符的数量")]
        public int WakeupCharCount { get; set; }
        //---------------------------------------------------------
        //以下是基本协议功能
        private int m_fmtp;
        /// <summary>
        /// Each of these holds the digit sent after a command letter: m_fmtp after P, m_fmtw after
        /// W, m_fmtr after R, m_fmte after E and m_fmtb after B.
        /// </summary>
        private int m_fmtw;
        private int m_fmtr;
        private int m_fmte;
        private int m_fmtb;
        [Category("Format")]	 
        public int Format_P
        {
            get
            {
                return m_fmtp;
            }
            set
            {
                // Out-of-range values fall back to a default instead of throwing, e.g. Format_P =
                // 12 stores 1; Format_W, Format_R and Format_E fall back to 2, and Format_B falls
                // back to 0.
                if (value < 0 || value > 9) value = 1;
                m_fmtp = value;
            }
        }
        [Category("Format")]	 
        public int Format_W
        {
            get
            {
                return m_fmtw;
            }
            set
            {
                if (value < 0 || value > 9) value = 2;
                m_fmtw = value;
            }
        }
        [Category("Format")]	 
        public int Format_R
        {
            get
            {
                return m_fmtr;
            }
            set
            {
                if (value < 0 || value > 9) value = 2;
                m_fmtr = value;
            }
        }
        [Category("Format")]	 
        public int Format_E
        {
            get
            {
                return m_fmte;
            }
            set
            {
                if (value < 0 || value > 9) value = 2;
                m_fmte = value;
            }
        }
        [Category("Format")]	 
        public int Format_B
        {
            get
            {
                return m_fmtb;
            }
            set
            {
                if (value < 0 || value > 9) value = 0;
                m_fmtb = value;
            }
        }
        //---------------------------------------------------------
        //以下是一些调试开关和数据
        [Category("Message")]
        [Description("最大消息的长度，用以退出非法的长数据消息,用于读出模式")]
        public  int MsgMaxLen  { get; set; }      //最大消息的长度，用以退出非法的长数据消息
        [Category("Message")]
        [Description("通讯消息间的延迟")]
        public int MsgDelay  { get; set; }     //通讯消息间的延迟
        [Category("Message")]
        [Description("是否使用通讯中的事件通知")]
        public bool MsgNotify { get; set; }
        [Category("Message")]
        [Description("是否使用数据行触发通讯事件通知，而不是等到完整帧别")]
        public bool MsgDisplayGroup { get; set; }  //是否使用数据行触发通讯事件通知，而不是等到完整帧别
        /// <summary>
        /// 消息显示的格式，RSEventMsgFormat.Ascii_Format为显示可见的Ascii字符串,对于不可见的字符，以控制字符串显示，如[SOH],[ACK]
        ///                 RSEventMsgFormat.Hex_Format为16进制显示
        /// </summary>
        [Category("Message")]
        [Description("消息显示时使用的格式")]
        public RSEventMsgFormat MsgDisplayFormat { get; set; }  //消息显示的格式，RSEventMsgFormat.Ascii_Format为显示可见的Ascii字符串,对于不可见的字符，以控制字符串显示，如[SOH],[ACK]
                                                                //RSEventMsgFormat.Hex_Format为16进制显示
       
        [Category("Message")]
        [Description("通讯等待超时时间 毫秒级别")]
        public int MsgTimeout { get; set; } //通讯等待超时时间 毫秒级别
        /// <summary>
        /// 是否收到数据就显示，不验证合法性
        /// </summary>
        [Category("Message")]
        [Description("是否收到数据就显示，不验证合法性")]
        public bool MsgImmediate { get; set; }
        /// <summary>
        /// 通讯事件
        /// </summary>
        [Browsable(true)]
        [Description("每次通讯时触发")]
        public event RSIEC62056_21_CommHandler OnComm;
        [Browsable(true)]
        [Description("每次消息中有数据组时触发")]
        public event RSIEC62056_21_DataGroupHandler OnDataGroup;

        private const int RS_ASCII_SOH = 0x01;
        private const int RS_ASCII_STX = 0x02;
        private const int RS_ASCII_ETX = 0x03;
        private const int RS_ASCII_EOT = 0x04;
        private const int RS_ASCII_ACK = 0x06;
        private const int RS_ASCII_NAK = 0x15;
        private const int RS_ASCII_CR = 0x0D;
        private const int RS_ASCII_LF = 0x0A;
        //波特率指示字符
        private const char RS_MODE_A = 'A';
        private const char RS_MODE_B = 'B';
        private const char RS_MODE_C = 'C';
        //消息组成结构 标识符'/'开头,
        //帧格式
        //标识符'/'开始，结合识别码结尾
        private const int RS_MSGTYPE_IDENT = 1;
        //数据开始字符STX,数据结束字符ETX或EOT开始,最后跟BBC效验字符
        private const int RS_MSGTYPE_DATA = 2;
        private const int RS_MSGTYPE_ACK = 3;
        private const int RS_MSGTYPE_NAK = 4;
        private const int RS_MSGTYPE_PROGCMD = 5;
        //断开命令'SOH''B''0''ETX''01'
        private const int RS_MSGTYPE_BREAK = 6;
        private const int RS_MSGTYPE_ERROR = 7;
        //分块数据结构
        private const int RS_MSGTYPE_DATABLOCK = 8;

        //通讯错误
        private const int RS_ERROR_TIMEOUT = 1;
        private const int RS_ERROR_PROTOCOL = 2;
        private const int RS_ERROR_MSGTOOLONG = 3;
        private const int RS_ERROR_BREAK = 4;
        private const int RS_ERROR_BCC = 5;
        private const int RS_ERROR_NAK = 6;
        private const int RS_ERROR_EXCEPTION = 7;

        /// <summary>
        /// Number of times a command is sent while the meter keeps answering NAK, before the call
        /// gives up with RS_ERROR_NAK.
        /// </summary>
        private const int RS_NAK_REPEAT = 3;

        /// <summary>
        /// Set on failure paths and not cleared by a successful call, so LastErrorMsg describes the
        /// most recent failure.
        /// </summary>
        private int m_error;
        private string m_exception;

        [Browsable(false)]
        public string LastErrorMsg
        {
            get
            {
                // RS_ERROR_EXCEPTION gives the caught exception's message instead of a code name;
                // a value of 0, never set, gives "Unknow error".
                switch (m_error)
                {
                    case RS_ERROR_TIMEOUT:
                        return "RS_ERROR_TIMEOUT";
                    case RS_ERROR_PROTOCOL:
                        return "RS_ERROR_PROTOCOL";
                    case RS_ERROR_MSGTOOLONG:
                        return "RS_ERROR_MSGTOOLONG";
                    case RS_ERROR_BREAK:
                        return "RS_ERROR_BREAK";
                    case RS_ERROR_BCC:
                        return "RS_ERROR_BCC";
                    case RS_ERROR_NAK:
                        return "RS_ERROR_NAK";
                    case RS_ERROR_EXCEPTION:
                        return m_exception;
                    default:
                        return "Unknow error";
                }
            }
        }

        private bool m_working;
        /// <summary>
        /// Received text not yet cut into messages; sendmsg empties it, and pickmsg removes each
        /// message it returns from the front.
        /// </summary>
        private string m_rxbuf;

        /// <summary>
        /// XOR of count characters starting at startIndex, each cut to a byte. For the break SOH
        /// 'B' '0' ETX, the BCC over 'B', '0' and ETX is 0x42 ^ 0x30 ^ 0x03 = 0x71, the character
        /// 'q'.
        /// </summary>
        private char bcc(string source, int startIndex, int count)
        {
            int i;
            char result = ' ';

            byte dataByte = (byte)source[startIndex];

            for (i = 1 + startIndex; i < count + startIndex; i++)
            {
                dataByte ^= (byte)source[i];
            }

            result = (char)dataByte;

            return result;
        }
        /// <summary>
        /// 计算波特率切换后，必须要等待的时间。
        /// </summary>
        private int delaybaud()
        {
            int charbits = 0;
            charbits += Serial.DataBits;
            charbits += (int)Serial.StopBits + 1;
            if ((int)Serial.Parity > 0) charbits += 1;
            // Time for about six characters at StartBaudrate, plus 10 ms. With 7 data bits,
            // StopBits.One (value 1, plus 1 gives 2) and even parity (+1), this is 10 bits × 6 ×
            // 1000 / 300 = 200, so 210 ms.
            charbits = charbits * 6 * 1000;
            return charbits / StartBaudrate + 10;
        }

        public RSIEC62056_21()
        {
            Format_P = 1;
            Format_W = 2;
            Format_R = 2;
            Format_E = 2;
            Format_B = 0;
            StartBaudrate = 300;
            WakeupCharCount = 0;
            Password = "00000000";
            MsgTimeout = 2 * 1000; //2S超时等待
            MsgMaxLen = 64 * 1024;  //最大允许超长消息为65536字节
            MsgDelay = 50;  //通讯消息间的延迟
            MsgNotify = true;   //通知
            MsgDisplayFormat = RSEventMsgFormat.Ascii_Format;
            MsgImmediate = false;
            // delaybaud reads Serial's settings as they are at construction, not the 7E1 that
            // initcomm applies later.
            SwitchBaudDelay = delaybaud();
            ProtocolCtrl = 0;
            ModeCtrl = 1;
        }
 
        /// <summary>
        /// Clearing m_working makes waitmsg's receive loop stop after its current wait returns.
        /// </summary>
        public void Stop()
        {
            Serial.Stop();
            m_working = false;

        }


        /// <summary>
        /// Closing first means each session starts again at StartBaudrate with 7 data bits, even
        /// parity and one stop bit, whatever speed an earlier switchbaud left.
        /// </summary>
        private void initcomm()
        {
            Serial.Close();
            Serial.BaudRate = StartBaudrate;
            Serial.DataBits = 7;
            Serial.StopBits = System.IO.Ports.StopBits.One;
            Serial.Parity = System.IO.Ports.Parity.Even;
            Serial.DtrEnable = true;
            Serial.RtsEnable = true;
            Serial.Open();
        }
        private void closecomm()
        {
            Serial.Close();
        }
        private void switchbaud(int baud)
        {
            // Changes speed on the open port; shakehands waits SwitchBaudDelay before calling it.
            Serial.BaudRate = baud;
        }
        private void docomm(string msg, int mtype)
        {
            int len = msg.Length;
            byte ch;
            string ansi;
            bool hasbcc;
            // Single data lines from waitmsg's grouped display go to OnDataGroup unformatted.
            // Everything else goes to OnComm with a flag that is true for a nonzero mtype: sendmsg
            // passes RS_MSGTYPE_BREAK for outgoing text, and waitmsg passes 0 for received text.
            if (mtype == RS_MSGTYPE_DATA)
            {
                OnDataGroup?.Invoke(this, msg);
                return;
            }
            // In the Ascii format the text is passed on unchanged.
            if (MsgDisplayFormat == RSEventMsgFormat.Ascii)
            {
                OnComm?.Invoke(this, msg, Convert.ToBoolean(mtype));
                return;
            }
            ansi = "";
            hasbcc = false;
            // A message whose next-to-last character is ETX or EOT is taken to end with a BCC,
            // which the text form shows as [BCC=xx] instead of as a character.
            if (len > 2)
            {
                if (msg[len - 2] == RS_ASCII_ETX || msg[len - 2] == RS_ASCII_EOT)
                {
                    hasbcc = true;
                }
            }

            for (int idx = 0; idx < len; idx++)
            {
                ch = (byte)msg[idx];
                // Hex display writes every character, BCC included, as two hex digits and a space,
                // e.g. "06 " for ACK.
                if (MsgDisplayFormat == RSEventMsgFormat.Hex_Format)
                {
                    ansi = ansi + string.Format("{0:X2} ", ch);
                    continue;
                }
                if ((idx == len - 1) && hasbcc)
                {
                    ansi = ansi + string.Format("[BCC={0:X2}]", ch);
                    continue;

                }
                switch (ch)
                {
                    case RS_ASCII_SOH:
                        ansi = ansi + "[SOH]";
                        break;
                    case RS_ASCII_STX:
                        ansi = ansi + "[STX]";
                        break;
                    case RS_ASCII_ETX:
                        ansi = ansi + "[ETX]";
                        break;
                    case RS_ASCII_EOT:
                        ansi = ansi + "[EOT]";
                        break;
                    case RS_ASCII_ACK:
                        ansi = ansi + "[ACK]";
                        break;
                    default:
                        // NAK, CR and LF are tested inside the default branch; continue there
                        // moves on to the next character just as break does.
                        if (ch == RS_ASCII_NAK)
                        {
                            ansi = ansi + "[NAK]";
                            continue;
                        }
                        if (ch == RS_ASCII_CR)
                        {
                            ansi = ansi + "[CR]";
                            continue;
                        }
                        if (ch == RS_ASCII_LF)
                        {
                            ansi = ansi + "[LF]";
                            continue;
                        }
                        ansi = ansi + ((char)ch).ToString();
                        break;

                }
            }
            OnComm?.Invoke(this, ansi, Convert.ToBoolean(mtype));
        }

        private void sendmsg(TCommMsg msg)
        {
            // Outgoing text is reported before it is written.
            if (MsgNotify)
            {
                docomm(msg.value, RS_MSGTYPE_BREAK);
            }

            if (MsgDelay > 0)
            {
                Thread.Sleep(MsgDelay);
            }
            // Any unread input is dropped here, so the next waitmsg only sees what arrives after
            // this message.
            m_rxbuf = "";
            Serial.Write(msg.value);
        }
        private bool hasdata(string str)
        {
            int l, r;
            l = str.IndexOf('(');
            if (l < 0)
            {
                return false;
            }
            r = str.IndexOf(')');
            if (r < 0)
            {
                return false;
            }
            // True only when some '(' comes before the first ')', e.g. "1.8.0(5)" is true and ")("
            // is false.
            if (l > r)
            {
                return false;
            }
            return true;
        }
        private bool pickmsg(TCommMsg msg)
        {
            int i, j;
            int index, count;
            byte sof, eof;
            index = 0;
            count = m_rxbuf.Length;
            if (count <= 0)
            {
                return false;
            }

            // The first buffered character alone decides the message kind; any other leading
            // character leaves index at 0, so nothing is cut.
            sof = (byte)m_rxbuf[0];
            if (sof == '/')
            {
                j = m_rxbuf.IndexOf('\n');
                // An identification is complete once a CR LF pair is present and the buffer holds
                // more than 7 characters; the message runs through the LF.
                if ((j >= 0 && m_rxbuf[j - 1] == '\r') && count > 7)
                {
                    index = (j + 1);
                    msg.type = RS_MSGTYPE_IDENT;
                }
            }
            if (sof == RS_ASCII_STX || sof == RS_ASCII_SOH)
            {
                i = 0;
                while (i < count)
                {
                    eof = (byte)m_rxbuf[i];
                    // A framed message ends at the first ETX or EOT that has one more character,
                    // the BCC, after it; index then points just past that BCC. SOH with EOT
                    // matches none of the kinds and leaves index at 0.
                    if ((eof == RS_ASCII_ETX || eof == RS_ASCII_EOT) && (count >= i + 2))
                    {
                        if (sof == RS_ASCII_STX && eof == RS_ASCII_ETX)
                        {
                            msg.type = RS_MSGTYPE_DATA;
                        }
                        else if (sof == RS_ASCII_STX && eof == RS_ASCII_EOT)
                        {
                            msg.type = RS_MSGTYPE_DATABLOCK;
                        }
                        else if (sof == RS_ASCII_SOH && eof == RS_ASCII_ETX)
                        {
                            msg.type = RS_MSGTYPE_PROGCMD;
                        }
                        else
                        {
                            break;
                        }
                        index = i + 2;
                        break;

                    }
                    i++;
                }

                // A programming command is the meter's break only as SOH B{Format_B} ETX BCC
                // filling a 5-character buffer. Any other SOH frame must start "SOH P x STX", the
                // password operand, or it is not accepted. Both checks look at the whole buffer,
                // not only the frame found.
                if (index != 0 && msg.type == RS_MSGTYPE_PROGCMD)
                {
                    string tmp = string.Format("B{0:d}",Format_B);
                    if (m_rxbuf.IndexOf(tmp) >= 0)
                    {
                        if (count == 5)          //STX+串口参数('B00')+BCC
                        {
                            msg.type = RS_MSGTYPE_BREAK;
                        }
                        else
                        {
                            index = 0;
                        }
                    }
                    else
                    {
                        if (m_rxbuf[3] != RS_ASCII_STX)      //串口参数('P00')
                        {
                            index = 0;
                        }
                        else if (m_rxbuf[1] != 'P')
                        {
                            index = 0;
                        }
                    }
                }
                // A data message containing "Err" or "ERR", or with no "(...)" pair, is retyped
                // RS_MSGTYPE_ERROR; waitmsg still checks its BCC.
                if ((index != 0) && (msg.type == RS_MSGTYPE_DATA) && (m_rxbuf.IndexOf("Err") >= 0 || m_rxbuf.IndexOf("ERR") >= 0 || !hasdata(m_rxbuf)))
                {
                    msg.type = RS_MSGTYPE_ERROR;
                }
            }
            else if (sof == RS_ASCII_ACK || sof == RS_ASCII_NAK)
            {
                // ACK or NAK is accepted only when it is the whole buffer; a single character
                // followed by more input stays unpicked.
                if (count == 1)
                {
                    index = 1;
                    if (sof == RS_ASCII_ACK)
                    {
                        msg.type = RS_MSGTYPE_ACK;
                    }
                    else
                    {
                        msg.type = RS_MSGTYPE_NAK;
                    }
                }
            }

            if (index == 0)
            {
                return false;
            }
            // The message is cut from the front, and the rest stays buffered for the next call.
            msg.value = m_rxbuf.Substring(0, index);
            m_rxbuf = m_rxbuf.Substring(index);
            return true;
        }
        private bool waitmsg(TCommMsg msg)
        {
            char sep;
            int i, len;
            int found;
            string rxstr;
            string blkstr;

            i = 0;
            found = 0;
            blkstr = "";

            // Input left over from an earlier read is tried first, so a second message already
            // buffered returns without waiting.
            if (pickmsg(msg)) 
            {
                found = 1;
            }
            else
            {
                while (m_working)
                {
                    // Each wait lasts up to MsgTimeout; a result of zero or less ends the call
                    // with RS_ERROR_TIMEOUT.
                    if (Serial.WaitForData(MsgTimeout) <= 0)
                    {
                        m_error = RS_ERROR_TIMEOUT;
                        break;
                    }
                    rxstr = Serial.ReadExisting();
                    m_rxbuf = m_rxbuf + rxstr;
                    if (MsgNotify && MsgImmediate)
                    {
                        docomm(rxstr, 0);
                    }

                    //强同型接收
                    if (MsgNotify && MsgDisplayGroup && m_rxbuf[0] == RS_ASCII_STX)
                    {
                        len = m_rxbuf.Length;
                        while (i < len)
                        {
                            sep = m_rxbuf[i];
                            i++;
                            switch ((int)sep)
                            {
                                case RS_ASCII_STX:
                                    break;
                                case '!':
                                    break;
                                case RS_ASCII_CR:
                                    break;
                                case RS_ASCII_LF:
                                case RS_ASCII_ETX:
                                case RS_ASCII_EOT:
                                    if (blkstr.Length > 0)
                                    {
                                        docomm(blkstr, RS_MSGTYPE_DATA);
                                    }
                                    blkstr = "";
                                    if (sep == RS_ASCII_ETX || sep == RS_ASCII_EOT)
                                    {
                                        i++;
                                    }
                                    break;
                                default:
                                    blkstr += sep.ToString();
                                    break;
                            }
                        }
                    }

                    if (pickmsg(msg))
                    {
                        found = 1;
                        break;
                    }
                    // Checked only after pickmsg fails, so a complete message is accepted whatever
                    // its length; only an unfinished buffer that reaches m_framemax stops with
                    // RS_ERROR_MSGTOOLONG.
                    if (m_rxbuf.Length >= m_framemax)
                    {
                        m_error = RS_ERROR_MSGTOOLONG;
                        break;
                    }
                }
            }

            if (found == 0)
            {
                return false;
            }
            if (MsgNotify)
            {
                docomm(msg.value, 0);
            }
            if (msg.type == RS_MSGTYPE_DATA || msg.type == RS_MSGTYPE_PROGCMD || msg.type == RS_MSGTYPE_BREAK || msg.type == RS_MSGTYPE_ERROR || msg.type == RS_MSGTYPE_DATABLOCK)
            {
                // The BCC covers the second character through the ETX or EOT. On a match the BCC
                // is dropped, e.g. SOH "B0" ETX 'q' becomes SOH "B0" ETX.
                if (bcc(msg.value, 1, msg.value.Length - 2) == msg.value[msg.value.Length - 1])
                {
                    msg.value = msg.value.Substring(0, msg.value.Length - 1);
                    return true;
                }
                
                m_error = RS_ERROR_BCC;
                return false;
            }
            // Identification, ACK and NAK messages carry no BCC.
            return true;
        }
        private bool shakehands(bool bprog)
        {
            TCommMsg req = new TCommMsg();
            TCommMsg rep = new TCommMsg();
            char c;
            int baud;
            // Optional wake-up: WakeupCharCount NUL characters, then a 1.5 s pause before the
            // sign-on.
            if (WakeupCharCount > 0)
            {
                for (int i = 0; i < WakeupCharCount; i++)
                    req.value += "\x00";
                sendmsg(req);
                Thread.Sleep(1500);
            }
            // With an empty DeviceAddress the request is "/?!" CR LF.
            req.value = string.Format("/?{0}!\r\n", DeviceAddress);

            sendmsg(req);
            if (!waitmsg(rep))
            {
                return false;
            }

            if (rep.type != RS_MSGTYPE_IDENT)
            {
                m_error = RS_ERROR_PROTOCOL;
                return false;
            }
            // The fifth character of the identification, after '/' and three more characters, is
            // the baud code, e.g. "/XXX5..." gives '5'.
            c = rep.value[4];
            baud = 300;
            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'I'))
            {
                if (c >= 'A' && c <= 'I')
                {
                    switch (c)
                    {
                        case 'A':
                            baud = 600;
                            break;
                        case 'B':
                            baud = 1200;
                            break;
                        case 'C':
                            baud = 2400;
                            break;
                        case 'D':
                            baud = 4800;
                            break;
                        case 'E':
                            baud = 9600;
                            break;
                        case 'F':
                            baud = 19200;
                            break;
                        default:
                            baud = 300;
                            break;
                    }
                    switchbaud(baud);
                    return true;
                }
                //非扩展模式
                switch (c)
                {
                    case '0':
                        baud = 300;
                        break;
                    case '1':
                        baud = 600;
                        break;
                    case '2':
                        baud = 1200;
                        break;
                    case '3':
                        baud = 2400;
                        break;
                    case '4':
                        baud = 4800;
                        break;
                    case '5':
                        baud = 9600;
                        break;
                    case '6':
                        baud = 19200;
                        break;
                    default:
                        baud = 300;
                        break;
                }
                // Digits 0–6 map to 300 to 19200, and 7–9 map to 300. The acknowledgement is ACK,
                // ProtocolCtrl, code, ModeCtrl for programming, or ACK "0", code, "0" for readout;
                // e.g. code '5' in readout sends ACK "050" CR LF and then switches to 9600.
                if (bprog)
                {
                    req.value = string.Format("{0}{1}{2}{3}\r\n", (char)RS_ASCII_ACK, ProtocolCtrl, c, ModeCtrl);
                    sendmsg(req);
                    // Sleeping SwitchBaudDelay before switching lets the acknowledgement go out at
                    // the old speed; the meter's reply is read at the new speed.
                    Thread.Sleep(SwitchBaudDelay);
                    switchbaud(baud);

                    if (!waitmsg(rep))
                    {
                        return false;
                    }

                    // pickmsg only accepts an SOH reply here in the "SOH P x STX" form; with an
                    // empty Password, sign-on ends without sending one.
                    if (rep.type != RS_MSGTYPE_PROGCMD)
                    {
                        m_error = RS_ERROR_PROTOCOL;
                        return false;
                    }
                    if (Password == "")
                    {
                        return true;
                    }

                    // SOH P{Format_P} STX (Password) ETX, followed by a BCC over everything after
                    // the SOH.
                    req.value = string.Format("{0}P{1}{2}({3}){4}", (char)RS_ASCII_SOH, m_fmtp, (char)RS_ASCII_STX, Password, (char)RS_ASCII_ETX);
                    c = bcc(req.value, 1, req.value.Length - 1);
                    req.value += c;

                    // Sent up to four times while the meter answers NAK; ACK succeeds, while the
                    // break or any other reply fails at once.
                    for (int i = 0; i <= 3; i++)
                    {
                        sendmsg(req);
                        if (!waitmsg(rep))
                        {
                            return false;
                        }
                        if (rep.type == RS_MSGTYPE_ACK)
                        {
                            return true;
                        }
                        if (rep.type == RS_MSGTYPE_BREAK)
                        {
                            m_error = RS_ERROR_BREAK;
                            return false;
                        }
                        if (rep.type != RS_MSGTYPE_NAK)
                        {
                            m_error = RS_ERROR_PROTOCOL;
                            return false;
                        }
                    }
                    m_error = RS_ERROR_PROTOCOL;
                    return false;
                }
                else
                {
                    req.value = string.Format("{0}0{1}0\r\n", (char)RS_ASCII_ACK, c);
                    sendmsg(req);
                    Thread.Sleep(SwitchBaudDelay);
                    switchbaud(baud);
                    return true;
                }
            }
            return true;
        }
        private void progexit()
        {
            char c;
            TCommMsg req = new TCommMsg();
            // Break command SOH B{Format_B} ETX with its BCC, followed by a 100 ms pause.
            req.value = string.Format("{0}B{1}{2}", (char)RS_ASCII_SOH, m_fmtb, (char)RS_ASCII_ETX);
            c = bcc(req.value, 1, req.value.Length - 1);
            req.value += c;
            sendmsg(req);
            Thread.Sleep(100);
        }
        private bool progabort()
        {
            // No break is sent after a timeout or after the meter has sent its own break; the
            // false result lets callers write return progabort().
            if (m_error != RS_ERROR_TIMEOUT && m_error != RS_ERROR_BREAK)
            {
                progexit();
            }
            return false;
        }
        public bool DataReadout(ref string datamsg)
        {
            bool ret = false;
            datamsg = "";
            
            TCommMsg rep = new TCommMsg();
            // Guard shared by every public call: a second call while one runs throws instead of
            // sharing the port and buffer.
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                initcomm();
                // In readout mode the meter sends its data after the acknowledgement with no
                // further request, so one waitmsg collects it, with the limit raised to MsgMaxLen.
                if (shakehands(false))
                {
                    m_framemax = MsgMaxLen;
                    if (waitmsg(rep))
                    {
                        // A readout containing "Err" or lacking any "(...)" counts as a protocol
                        // error.
                        if (rep.type == RS_MSGTYPE_ERROR)
                        {
                            m_error = RS_ERROR_PROTOCOL;
                        }
                        else
                        {
                            datamsg = rep.value;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                datamsg = "";
                m_error = RS_ERROR_EXCEPTION;               	
                m_exception = ex.Message;
            }

            // Reached after success, failure or a caught exception, so the port is always closed
            // and the limit restored.
            m_working = false;
            m_framemax = RS_FRAME_MAX;
            closecomm();
            return ret;
        }
        /// <summary>
        /// 在窗口中修改配置参数
        /// </summary>
        public void ShowConfig()
        {
            // Shows a modal FormConfig with this component as pg.SelectedObject, then disposes the
            // form.
            FormConfig form = new FormConfig();
            form.Text = "RSIEC62056-21 Config";
            form.pg.SelectedObject = this;
            form.ShowDialog();
            form.Dispose();
        }
        public bool ProgBegin()
        {
            bool ret = false;
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                initcomm();
                ret = shakehands(true);
            }
            catch (Exception e)
            {
                m_error = RS_ERROR_EXCEPTION;
                m_exception = e.Message;
            }
            m_working = false;
            // On success the port stays open at the negotiated speed for the Prog calls that
            // follow; on failure it is closed.
            if (!ret)
            {
                closecomm();
            }
            return ret;
        }
        public void ProgEnd()
        {
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            // With the port already closed, nothing is sent and the call returns quietly.
            if (!Serial.IsOpen)
            {
                return;
            }
            m_working = true;
            try
            {
                progexit();
            }
            catch (Exception e)
            {
                m_error = RS_ERROR_EXCEPTION;
                m_exception = e.Message;

            }
            m_working = false;
            closecomm();
        }
        private bool progread(ref string pstr)
        {
            char c;
            TCommMsg req = new TCommMsg();
            TCommMsg rep = new TCommMsg();

            // Keeps the identifier up to the first '(' and asks with empty brackets, e.g.
            // "1.8.0(00012.5*kWh)" becomes "1.8.0()". Without a '(' the Substring call throws, and
            // ProgRead records RS_ERROR_EXCEPTION.
            pstr = pstr.Substring(0, pstr.IndexOf('('));
            pstr = pstr + "()";
            pstr = pstr.Trim();
            req.value = string.Format("{0}R{1}{2}{3}{4}", (char)RS_ASCII_SOH, m_fmtr, (char)RS_ASCII_STX, pstr, (char)RS_ASCII_ETX);
            c = bcc(req.value, 1, req.value.Length - 1);
            req.value += c;
            pstr = "";
            // Resent on each NAK up to RS_NAK_REPEAT times, then fails with RS_ERROR_NAK.
            for(int i=0;i<RS_NAK_REPEAT;i++)
            {
                sendmsg(req);
                if (!waitmsg(rep))
                {
                    return progabort();
                }
                if (rep.type == RS_MSGTYPE_BREAK)
                {
                    m_error = RS_ERROR_BREAK;
                    return progabort();
                }
                if (rep.type != RS_MSGTYPE_NAK)
                {
                    if (rep.type == RS_MSGTYPE_DATA)
                    {
                        pstr = rep.value;
                        return true;
                    }
                    if (rep.type == RS_MSGTYPE_DATABLOCK)
                    {
                        // STX…EOT blocks are appended with their framing, and each is answered
                        // with a bare ACK. The final STX…ETX message is appended too and ends the
                        // read. A total of m_framemax or more stops with RS_ERROR_MSGTOOLONG; here
                        // m_framemax is RS_FRAME_MAX, since only DataReadout raises it.
                        do
                        {
                            pstr = pstr + rep.value;
                            if (rep.type == RS_MSGTYPE_DATA)
                            {
                                return true;
                            }
                            if (pstr.Length >= m_framemax)
                            {
                                m_error = RS_ERROR_MSGTOOLONG;
                                return progabort();
                            }
                            req.value = ((char)RS_ASCII_ACK).ToString();
                            sendmsg(req);
                            if (!waitmsg(rep))
                            {
                                return progabort();
                            }

                        } while (rep.type == RS_MSGTYPE_DATABLOCK || rep.type == RS_MSGTYPE_DATA);

                        if (rep.type == RS_MSGTYPE_BREAK)
                        {
                        	m_error = RS_ERROR_BREAK;                        	
                        	return progabort();
                        }

                        m_error = RS_ERROR_PROTOCOL;                        
                        return progabort();
                    }
                    m_error = RS_ERROR_PROTOCOL;                    
                    return progabort();
                }
            }
            m_error = RS_ERROR_NAK;
            return progabort();
        }
        public bool ProgRead(string di, ref string datamsg)
        {
            bool ret = false;
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                ret = progread(ref di);
                // On success datamsg gets the whole reply (STX through ETX, BCC removed); after a
                // failed exchange it becomes empty.
                datamsg = di;
            }
            catch (Exception e)
            {
                m_exception = e.Message;
                m_error = RS_ERROR_EXCEPTION;
            }
            m_working = false;
            // A failure closes the port, so ProgBegin is needed again before the next Prog call.
            if (!ret)
            {
                closecomm();
            }
            return ret;
        }
        public RSDataMsg PickDataMsg(string datamsg)
        {
            RSDataMsg dm = new RSDataMsg();
            int len,cur;
            char c;
            string s;
            len = datamsg.Length;
            cur = 0;
            s = "";
            // The text needs at least 5 characters framed by STX and by ETX or EOT; otherwise the
            // result is null.
            if(len < 5)
            {
                return null;
            }
            if(datamsg[0] != RS_ASCII_STX)
            {
                return null;
            }
            if (datamsg[len - 1] != RS_ASCII_ETX && datamsg[len - 1] != RS_ASCII_EOT)
            {
                return null;
            }
            // Splits on LF, ETX and EOT, drops STX, '!' and CR, and passes each non-empty line to
            // Fill. E.g. STX "1.8.0(5*kWh)" CR LF "!" CR LF ETX yields one item with identifier
            // "1.8.0", value "5" and unit "kWh".
            while(cur <= len)
            {
                c = datamsg[cur];
                cur++;
                switch ((int)c)
                {
                    case RS_ASCII_STX:
                        break;
                    case '!':
                        break;
                    case RS_ASCII_CR:
                        break;
                    case RS_ASCII_LF:
                    case RS_ASCII_ETX:
                    case RS_ASCII_EOT:
                        if (s.Length > 0)
                        {
                            dm.Fill(s);
                        }
                        s = "";
                        if (c == RS_ASCII_ETX || c == RS_ASCII_EOT)
                        {
                            cur++;
                        }
                        break;
                    default:
                        s += c.ToString();
                        break;
                }

            }
            return dm;
        }
        private bool progwrite(string pstr, bool block)
        {
            char c;
            TCommMsg req = new TCommMsg();
            TCommMsg rep = new TCommMsg();
            

            // Keeps the text through the first ')', e.g. "96.1.0(123456) x" becomes
            // "96.1.0(123456)"; with no ')' IndexOf gives -1 and the text becomes empty.
            pstr = pstr.Substring(0, pstr.IndexOf(')') + 1);
            pstr = pstr.Trim();
            // A block write ends with EOT instead of ETX, and the BCC covers it either way.
            if (!block)
            {
                req.value = string.Format("{0}W{1}{2}{3}{4}", (char)RS_ASCII_SOH, m_fmtw, (char)RS_ASCII_STX, pstr, (char)RS_ASCII_ETX);
            }
            else
            {
                req.value = string.Format("{0}W{1}{2}{3}{4}", (char)RS_ASCII_SOH, m_fmtw, (char)RS_ASCII_STX, pstr, (char)RS_ASCII_EOT);
            }
            c = bcc(req.value, 1, req.value.Length - 1);
            req.value += c;
            pstr = "";
            // Success is an ACK. A NAK resends up to RS_NAK_REPEAT times, and the break or any
            // other reply aborts with the break command.
            for (int i = 0; i < RS_NAK_REPEAT;i++)
            {
                sendmsg(req);
                if (!waitmsg(rep))
                {
                    return progabort();
                }
                if (rep.type == RS_MSGTYPE_ACK)
                {
                    return true;
                }
                if (rep.type == RS_MSGTYPE_BREAK)
                {
                    m_error = RS_ERROR_BREAK;
                    return progabort();
                }
                if (rep.type != RS_MSGTYPE_NAK)
                {
                    m_error = RS_ERROR_PROTOCOL;
                    return progabort();
                }
            }
            m_error = RS_ERROR_NAK;
            return progabort();
        }
        public bool ProgWrite(string data)
        {
            bool ret = false;
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                ret = progwrite(data,false);
            }
            catch (Exception e)
            {
                m_exception = e.Message;
                m_error = RS_ERROR_EXCEPTION;
            }
            m_working = false;
            // A failed write closes the port, ending the programming session.
            if (!ret)
            {
                closecomm();
            }
            return ret;
        }
        public bool ProgWriteBlock(string data)
        {
            bool ret = false;
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                ret = progwrite(data, true);
            }
            catch (Exception e)
            {
                m_exception = e.Message;
                m_error = RS_ERROR_EXCEPTION;
            }
            m_working = false;
            if (!ret)
            {
                closecomm();
            }
            return ret;
        }
        private bool progexec(string pstr)
        {
            char c;
            TCommMsg req = new TCommMsg();
            TCommMsg rep = new TCommMsg();


            pstr = pstr.Substring(0, pstr.IndexOf(')') + 1);
            pstr = pstr.Trim();
            // Same exchange as progwrite, using command letter E and Format_E, always ending with
            // ETX.
            req.value = string.Format("{0}E{1}{2}{3}{4}", (char)RS_ASCII_SOH, m_fmte, (char)RS_ASCII_STX, pstr, (char)RS_ASCII_ETX);
            c = bcc(req.value, 1, req.value.Length - 1);
            req.value += c;
            pstr = "";
            for (int i = 0; i < RS_NAK_REPEAT; i++)
            {
                sendmsg(req);
                if (!waitmsg(rep))
                {
                    return progabort();
                }
                if (rep.type == RS_MSGTYPE_ACK)
                {
                    return true;
                }
                if (rep.type == RS_MSGTYPE_BREAK)
                {
                    m_error = RS_ERROR_BREAK;
                    return progabort();
                }
                if (rep.type != RS_MSGTYPE_NAK)
                {
                    m_error = RS_ERROR_PROTOCOL;
                    return progabort();
                }
            }
            m_error = RS_ERROR_NAK;
            return progabort();
        }
        public bool ProgExec(string data)
        {
            bool ret = false;
            if (m_working)
            {
                throw new Exception("Device is communicating......");
            }
            m_working = true;
            try
            {
                ret = progexec(data);
            }
            catch (Exception e)
            {
                m_exception = e.Message;
                m_error = RS_ERROR_EXCEPTION;
            }
            m_working = false;
            // A failed execute closes the port, so ProgBegin must run again.
            if (!ret)
            {
                closecomm();
            }
            return ret;
        }
    }
}
