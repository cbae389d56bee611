/*
 * Enumerates HDLC frame kinds; UNKNOWN sits at zero, so a default-initialized value of this enum
 * reads as unknown.
 */
namespace BelnoRel.DLMS
{
    /// <summary>
    /// HDLC 帧类型
    /// </summary>
    public enum RSHDLC_TYPE
    {
        FDLMS_HDLC_TYPE_I       = 0x1,
        FDLMS_HDLC_TYPE_RR      = 0x2,
        FDLMS_HDLC_TYPE_RNR     = 0x3,
        FDLMS_HDLC_TYPE_SNRM    = 0x4,
        FDLMS_HDLC_TYPE_DISC    = 0x5,
        FDLMS_HDLC_TYPE_UA      = 0x6,
        FDLMS_HDLC_TYPE_DM      = 0x7,
        FDLMS_HDLC_TYPE_FRMR    = 0x8,
        FDLMS_HDLC_TYPE_UI      = 0x9,

        FDLMS_HDLC_TYPE_UNKNOWN = 0x00
    }
}
