/*
 * Round-trips one DL/T 645 frame through ToBuffer and ToFrame. It checks both text forms, writing
 * at an offset, and rejection of a bad checksum. The assembly attribute turns off xUnit's parallel
 * runs, so test classes that share ports and pty pairs run one after another.
 */
using System.Linq;
using BelnoRel.DLT645;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoRel.Tests
{
    public class Frame645Tests
    {
        [Fact]
        public void ToBufferThenToFrameGivesTheSameFrame()
        {
            RSFrame645 tx = new RSFrame645();
            tx.Address = "123456789012";
            tx.CtrlWord = 0x11;
            tx.DLen = 4;
            tx.Data[0] = 0x00; tx.Data[1] = 0x01; tx.Data[2] = 0x02; tx.Data[3] = 0xF0;
            // The two FE prefix bytes count toward the 18-byte length.
            tx.PrefixCharCount = 2;
            byte[] buf = new byte[64];
            int len = tx.ToBuffer(buf, 0);

            Assert.Equal(18, len);
            Assert.Equal("FE FE 68 12 90 78 56 34 12 68 11 04 33 34 35 23 5A 16", tx.GetFrameString());
            // GetFrameString shows the data with 0x33 added to each byte, wrapping at 8 bits:
            // 00→33, 01→34, 02→35, F0→23. GetFrameStringSub33 shows the raw bytes.
            Assert.Equal("FE FE 68 12 90 78 56 34 12 68 11 04 00 01 02 F0 5A 16", tx.GetFrameStringSub33());

            RSFrame645 rx = new RSFrame645();
            // ToFrame returns where the frame starts: 2 after the two prefix bytes, and 3 + 2 = 5
            // when the buffer was written at offset 3.
            Assert.Equal(2, rx.ToFrame(buf, 0, len));
            Assert.Equal("123456789012", rx.Address);
            Assert.Equal(0x11, rx.CtrlWord);
            Assert.Equal("00 01 02 F0", rx.GetDataString());

            byte[] at = new byte[64];
            Assert.Equal(len, tx.ToBuffer(at, 3));
            Assert.Equal(buf.Take(len), at.Skip(3).Take(len));
            Assert.Equal(5, rx.ToFrame(at, 3, len));

            buf[len - 2]++;
            // A changed checksum byte makes ToFrame return -1.
            Assert.Equal(-1, new RSFrame645().ToFrame(buf, 0, len));
        }
    }
}
