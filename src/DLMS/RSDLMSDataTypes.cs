/*
 * Holds the shared DLMS enumerations for medium, interface, authentication level and data-type
 * tag, plus a delegate for reporting raw traffic. The data-type enum mixes hex and decimal
 * literals and is not declared in numeric order. Check gaps and ordering against the values, not
 * the layout.
 */
namespace BelnoRel.DLMS
{
    /// <summary>
    /// IEC62056-62 介质类型
    /// </summary>
    public enum RSMediaType
    {
        Local = 0,
        Net = 1
    }

    /// <summary>
    /// IEC62056-47 接口类型
    /// </summary>
    public enum RSInterfaceType
    {
        HDLC = 0,
        WRAPPER = 1
    }

    /// <summary>
    /// DLMS认证等级
    /// </summary>
    public enum RSAuthenLevel
    {
        None = 0,
        Low = 1,
        High = 2,
    }

    /// <summary>
    /// DLMS数据类型
    /// </summary>
    public enum RSDLMSDataType
    {
        FDLMS_DATA_TYPE_NONE = 0x0,
        FDLMS_DATA_TYPE_ARRAY = 0x1,
        FDLMS_DATA_TYPE_STRUCTURE = 0x2,
        FDLMS_DATA_TYPE_BOOLEAN = 0x3,
        FDLMS_DATA_TYPE_BIT_STRING = 0x4,
        FDLMS_DATA_TYPE_INT32 = 0x5,
        FDLMS_DATA_TYPE_UINT32 = 0x6,
        FDLMS_DATA_TYPE_OCTET_STRING = 0x9,
        FDLMS_DATA_TYPE_STRING = 0x0A,

        /// <summary>
        /// BCD类型 0,1,2,3,4,5,6,7,8,9
        /// 采用压缩BCD（8421码 一个字节存储两个BCD码）
        /// 有效值由PCB指示
        /// </summary>
        FDLMS_DATA_TYPE_BINARY_CODED_DESIMAL = 0x0D,

        /// <summary>
        /// Declared after the 0x0D member yet numerically lower; 0x0B and 0x0E are left unassigned
        /// around it.
        /// </summary>
        FDLMS_DATA_TYPE_STRING_UTF8 = 0x0C,
        FDLMS_DATA_TYPE_INT8 = 0x0F,
        FDLMS_DATA_TYPE_INT16 = 0x10,
        FDLMS_DATA_TYPE_UINT8 = 0x11,
        FDLMS_DATA_TYPE_UINT16 = 0x12,

        /// <summary>
        /// Values switch to decimal here: 20 is 0x14, so 0x13 has no member.
        /// </summary>
        FDLMS_DATA_TYPE_INT64 = 20,
        FDLMS_DATA_TYPE_UINT64 = 21,
        FDLMS_DATA_TYPE_ENUM = 22,
        FDLMS_DATA_TYPE_FLOAT32 = 23,
        FDLMS_DATA_TYPE_FLOAT64 = 24,
        FDLMS_DATA_TYPE_DATETIME = 25,
        FDLMS_DATA_TYPE_DATE = 26,
        FDLMS_DATA_TYPE_TIME = 27
    }

    public delegate void RSDLMS_CommHandler(object sender, bool tx, byte[] buf, int len);
}
