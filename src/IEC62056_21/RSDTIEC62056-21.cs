/*
 * Declares the event-log formatting choice and two delegates that report traffic text with its
 * direction and received data groups.
 */
namespace BelnoRel.IEC62056_21
{
    /// <summary>
    /// 事件日志记录格式
    /// </summary>
    public enum RSEventMsgFormat
    {
        Ascii = 1,          //ASCII格式，不带（）
        Ascii_Format = 2,   //ASCII格式，带（）
        Hex_Format = 3      //HEX格式，带（）
    }

    public delegate void RSIEC62056_21_CommHandler(object sender, string msg, bool tx);

    public delegate void RSIEC62056_21_DataGroupHandler(object sender, string group);

}
