/*
 * Parses and writes a tagged binary encoding of one data value: the first byte is an
 * RSDLMSDataType tag, and arrays and structures nest further values recursively. BufferToData
 * fills one instance from bytes and returns how many bytes it consumed, or 0 on short input or an
 * unknown tag. GetDataBufferLen computes the encoded size from the current fields, and
 * DataToBuffer writes that many bytes. The two switch statements must give the same byte count for
 * each type, because DataToBuffer sizes each child's scratch buffer with GetDataBufferLen.
 */
using System;
using System.Collections.Generic;

namespace BelnoRel.DLMS
{
    /// <summary>
    /// Which member carries the payload depends on DataType: StructValue or ArrayValue for
    /// structure and array, Value for every other type.
    /// </summary>
    public class RSCosemData
    {
        /// <summary>
        /// The tag byte; parsing an unknown tag sets it to FDLMS_DATA_TYPE_NONE.
        /// </summary>
        public RSDLMSDataType DataType;
        /// <summary>
        /// Its meaning depends on DataType: the element count for array and structure, the number
        /// of bits for a bit string, the byte length for strings, and the fixed payload width (1,
        /// 2, 4, 5 or 12) for scalars and date/time values; NONE uses 0.
        /// </summary>
        public int TypeLen;
        /// <summary>
        /// Holds a byte[] for string, bit-string and date/time types, a boxed byte for one-byte
        /// types, a boxed short or int for 16-bit types and a boxed int for 32-bit types.
        /// </summary>
        public object Value;
        public List<RSCosemData> StructValue;
        public List<RSCosemData> ArrayValue;

        /// <summary>
        /// Both lists are created here, so the parse and encode loops never meet a null list.
        /// </summary>
        public RSCosemData()
        {
            StructValue = new List<RSCosemData>();
            ArrayValue = new List<RSCosemData>();
        }

        /// <summary>
        /// Decodes one value starting at buf[0] and returns the bytes consumed, which lets a parent
        /// step past this child; 0 means too few bytes or an unknown tag, and fields or lists may
        /// already be partly filled then. Example: a structure header with count 2 followed by two
        /// UINT16 items consumes 2 + 3 + 3 = 8 bytes.
        /// </summary>
        public int BufferToData(byte[] buf)
        {
            if (buf.Length < 1)
            {
                return 0;
            }

            RSDLMSDataType dataType = (RSDLMSDataType)buf[0];
            int count = 0;
            int len = 0;
            int i = 0;
            int retlen = 0;

            // Cleared first so that parsing again into the same instance does not append to
            // children left from an earlier call.
            StructValue.Clear();
            ArrayValue.Clear();

            switch (dataType)
            {
                case RSDLMSDataType.FDLMS_DATA_TYPE_ARRAY:
                    if (buf.Length < 2)
                    {
                        return 0;
                    }
                    DataType = dataType;
                    // The second byte is an element count, not a byte length, so at most 255
                    // elements can be declared.
                    TypeLen = buf[1];
                    len = buf[1];
                    count = 2;
                    for (i = 0; i < len; i++)
                    {
                        // If elements are still declared but no bytes are left, the whole parse
                        // fails.
                        if (count >= buf.Length)
                        {
                            return 0;
                        }

                        RSCosemData RValue = new RSCosemData();
                        ArrayValue.Add(RValue);

                        // The child parser always reads from index 0, so the unread tail is copied
                        // into a fresh array for each element; the child ignores bytes past its
                        // own encoding, and retlen reports only what it used.
                        byte[] sbuf = new byte[buf.Length - count];
                        Buffer.BlockCopy(buf, count, sbuf, 0, buf.Length - count);

                        retlen = RValue.BufferToData(sbuf);

                        if (retlen == 0)
                        {
                            // One failing element fails the whole array, and the elements already
                            // added stay in ArrayValue.
                            return 0;
                        }

                        count += retlen;
                    }
                    // count covers the two header bytes plus every element, including that
                    // element's own nested content.
                    return count;
                // Handled the same way as the array case, except that children go into
                // StructValue.
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRUCTURE:
                    if (buf.Length < 2)
                    {
                        return 0;
                    }
                    DataType = dataType;
                    TypeLen = buf[1];
                    len = buf[1];
                    count = 2;

                    for (i = 0; i < len; i++)
                    {
                        if (count >= buf.Length)
                        {
                            return 0;
                        }

                        RSCosemData SValue = new RSCosemData();
                        StructValue.Add(SValue);

                        byte[] sbuf = new byte[buf.Length - count];
                        Buffer.BlockCopy(buf, count, sbuf, 0, buf.Length - count);

                        retlen = SValue.BufferToData(sbuf);

                        if (retlen == 0)
                        {
                            return 0;
                        }

                        count += retlen;
                    }
                    return count;
                case RSDLMSDataType.FDLMS_DATA_TYPE_BIT_STRING:
                    {
                        if (buf.Length < 2)
                        {
                            return 0;
                        }
                        DataType = dataType;
                        TypeLen = buf[1];
                        // The length byte counts bits, and the byte count is rounded up: 12 bits
                        // give 12 / 8 = 1 plus one more, so 2 bytes are read and 4 is returned.
                        if (buf[1] % 8 == 0)
                        {
                            len = buf[1] / 8;
                        }
                        else
                        {
                            len = buf[1] / 8 + 1;
                        }

                        if (buf.Length - 2 < len)
                        {
                            return 0;
                        }

                        byte[] bsbuf = new byte[len];
                        Buffer.BlockCopy(buf, 2, bsbuf, 0, len);
                        Value = bsbuf;

                        return len + 2;
                    }
                case RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING_UTF8:
                    {
                        if (buf.Length < 2)
                        {
                            return 0;
                        }
                        DataType = dataType;
                        TypeLen = buf[1];
                        // Here TypeLen is a byte count, so a string payload is at most 255 bytes
                        // and is kept as raw bytes without text decoding.
                        if (buf.Length - 2 < TypeLen)
                        {
                            return 0;
                        }
                        byte[] psbuf = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 2, psbuf, 0, TypeLen);
                        Value = psbuf;
                        return TypeLen + 2;
                    }
                case RSDLMSDataType.FDLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_ENUM:
                    if (buf.Length < 2)
                    {
                        return 0;
                    }
                    DataType = dataType;
                    TypeLen = 1;
                    // Stored as a boxed byte, which is the type DataToBuffer unboxes for these
                    // tags.
                    Value = buf[1];
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT16:
                    if (buf.Length < 3)
                    {
                        return 0;
                    }
                    DataType = dataType;
                    TypeLen = 2;
                    // Big-endian: bytes 0x01 0x2C give 1 * 256 + 44 = 300; a signed 16-bit value
                    // keeps its sign, so 0xFE 0xD4 gives -300.
                    Value = dataType == RSDLMSDataType.FDLMS_DATA_TYPE_INT16 ? (short)(buf[1] * 256 + buf[2]) : buf[1] * 256 + buf[2];
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT32:
                    if (buf.Length < 5)
                    {
                        return 0;
                    }
                    DataType = dataType;
                    TypeLen = 4;
                    // Big-endian: bytes 0x00 0x01 0x00 0x00 give 65536.
                    Value = buf[1] * 16777216 + buf[2] * 65536 + buf[3] * 256 + buf[4];
                    return TypeLen + 1;
                // Date and time values have no length byte; their width is fixed, so the payload
                // starts right after the tag.
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATETIME:
                    {
                        if (buf.Length < 13)
                        {
                            return 0;
                        }
                        DataType = dataType;
                        TypeLen = 12;
                        byte[] psbuf = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, psbuf, 0, TypeLen);
                        Value = psbuf;
                        return TypeLen + 1;
                    }
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATE:
                    {
                        if (buf.Length < 6)
                        {
                            return 0;
                        }
                        DataType = dataType;
                        TypeLen = 5;
                        byte[] psbuf = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, psbuf, 0, TypeLen);
                        Value = psbuf;
                        return TypeLen + 1;
                    }
                case RSDLMSDataType.FDLMS_DATA_TYPE_TIME:
                    {
                        if (buf.Length < 5)
                        {
                            return 0;
                        }
                        DataType = dataType;
                        TypeLen = 4;
                        byte[] psbuf = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, psbuf, 0, TypeLen);
                        Value = psbuf;
                        return TypeLen + 1;
                    }
                // NONE has no payload and needs only the tag byte, so a one-byte buffer is enough
                // for it to succeed.
                case RSDLMSDataType.FDLMS_DATA_TYPE_NONE:
                    DataType = dataType;
                    TypeLen = 0;
                    Value = 0;
                    return 1;
                // An unknown tag returns 0, which makes any enclosing array or structure parse
                // fail as well.
                default:
                    DataType = RSDLMSDataType.FDLMS_DATA_TYPE_NONE;
                    TypeLen = 0;
                    Value = 0;
                    return 0;
            }
        }

        /// <summary>
        /// Writes the encoding starting at buf[0] and returns the number of bytes written. buf must
        /// hold at least GetDataBufferLen() bytes, because the method indexes into it directly and
        /// a shorter array throws IndexOutOfRangeException.
        /// </summary>
        public int DataToBuffer(byte[] buf)
        {
            RSDLMSDataType dataType = DataType;
            int count = 0;
            int retlen = 0;

            switch (dataType)
            {
                case RSDLMSDataType.FDLMS_DATA_TYPE_ARRAY:
                    buf[0] = (byte)dataType;
                    // The count byte comes from TypeLen, not from the size of ArrayValue, so the
                    // written count equals the number of children only when TypeLen matches
                    // ArrayValue.Count.
                    buf[1] = (byte)TypeLen;
                    count = 2;
                    foreach (RSCosemData RValue in ArrayValue)
                    {
                        // Each child is encoded into its own scratch buffer, sized by
                        // GetDataBufferLen.
                        byte[] pbuf = new byte[RValue.GetDataBufferLen()];
                        retlen = RValue.DataToBuffer(pbuf);
                        if (retlen == 0)
                        {
                            return 0;
                        }
                        // Only retlen bytes are copied, so any unused tail of the child's scratch
                        // buffer is ignored.
                        Buffer.BlockCopy(pbuf, 0, buf, count, retlen);
                        count += retlen;
                    }
                    return count;
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRUCTURE:
                    // Same as the array case, using StructValue and its own TypeLen as the count
                    // byte.
                    buf[0] = (byte)dataType;
                    buf[1] = (byte)TypeLen;
                    count = 2;
                    foreach (RSCosemData SValue in StructValue)
                    {
                        byte[] pbuf = new byte[SValue.GetDataBufferLen()];
                        retlen = SValue.DataToBuffer(pbuf);
                        if (retlen == 0)
                        {
                            return 0;
                        }
                        Buffer.BlockCopy(pbuf, 0, buf, count, retlen);
                        count += retlen;
                    }
                    return count;
                case RSDLMSDataType.FDLMS_DATA_TYPE_BIT_STRING:
                    buf[0] = (byte)dataType;
                    buf[1] = (byte)TypeLen;
                    // Uses the same rounding as BufferToData: TypeLen is a bit count and whole
                    // bytes are written, so 9 bits write 2 bytes.
                    if (TypeLen % 8 == 0)
                    {
                        count = TypeLen / 8;
                    }
                    else
                    {
                        count = TypeLen / 8 + 1;
                    }
                    // Value must be a byte[] of at least count bytes, or BlockCopy throws
                    // ArgumentException.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 2, count);
                    return count + 2;
                case RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING_UTF8:
                    buf[0] = (byte)dataType;
                    buf[1] = (byte)TypeLen;
                    // Value must be a byte[] of at least TypeLen bytes; the second byte written is
                    // that length.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 2, TypeLen);
                    return TypeLen + 2;
                case RSDLMSDataType.FDLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_ENUM:
                    buf[0] = (byte)dataType;
                    // Unboxing needs Value to be a boxed byte, as BufferToData stores it; a boxed
                    // int here throws InvalidCastException.
                    buf[1] = (byte)Value;
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT16:
                    buf[0] = (byte)dataType;
                    // Value must be a boxed int. 300 is written as 0x01 0x2C, -300 as 0xFE 0xD4.
                    buf[1] = (byte)((int)Value >> 8);
                    buf[2] = (byte)((int)Value % 256);
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT32:
                    buf[0] = (byte)dataType;
                    buf[1] = (byte)((int)Value >> 24);
                    // The cast to byte keeps only the low 8 bits of each shift, giving big-endian
                    // bytes, e.g. 65536 yields 0x00 0x01 0x00 0x00 and -1 yields 0xFF 0xFF 0xFF 0xFF.
                    buf[2] = (byte)((int)Value >> 16);
                    buf[3] = (byte)((int)Value >> 8);
                    buf[4] = (byte)((int)Value % 256);
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATETIME:
                    buf[0] = (byte)dataType;
                    // Value must be a byte[] of at least TypeLen bytes; no length byte is written,
                    // which matches the fixed widths BufferToData expects.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATE:
                    buf[0] = (byte)dataType;
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_TIME:
                    buf[0] = (byte)dataType;
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_NONE:
                    buf[0] = (byte)dataType;
                    return 1;
                default:
                    // An unknown type writes only its tag and reports one byte, the same size
                    // GetDataBufferLen gives it.
                    buf[0] = (byte)dataType;
                    return 1;
            }
        }

        /// <summary>
        /// Computes the encoded size from DataType, TypeLen and the children alone, without reading
        /// Value. Example: a structure holding one UINT8 and one 5-byte string gives 2 + 2 + 7 =
        /// 11.
        /// </summary>
        public int GetDataBufferLen()
        {
            RSDLMSDataType dataType = DataType;
            int count = 0;
            int retlen = 0;

            switch (dataType)
            {
                case RSDLMSDataType.FDLMS_DATA_TYPE_ARRAY:
                    count = 2;
                    foreach (RSCosemData RValue in ArrayValue)
                    {
                        retlen = RValue.GetDataBufferLen();
                        // A zero from any child is passed up as the size of the whole array.
                        if (retlen == 0)
                        {
                            return 0;
                        }
                        count += retlen;
                    }
                    return count;
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRUCTURE:
                    count = 2;
                    foreach (RSCosemData SValue in StructValue)
                    {
                        retlen = SValue.GetDataBufferLen();
                        if (retlen == 0)
                        {
                            return 0;
                        }

                        count += retlen;
                    }
                    return count;
                case RSDLMSDataType.FDLMS_DATA_TYPE_BIT_STRING:
                    // Rounds the bit count up to whole bytes, as BufferToData does, then adds the
                    // tag and length bytes.
                    if (TypeLen % 8 == 0)
                    {
                        count = TypeLen / 8;
                    }
                    else
                    {
                        count = TypeLen / 8 + 1;
                    }
                    return count + 2;
                case RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.FDLMS_DATA_TYPE_STRING_UTF8:
                    return TypeLen + 2;
                case RSDLMSDataType.FDLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.FDLMS_DATA_TYPE_ENUM:
                    // One payload byte plus the tag byte; after parsing these types TypeLen is 1.
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT16:
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.FDLMS_DATA_TYPE_UINT32:
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATETIME:
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_DATE:
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_TIME:
                    return TypeLen + 1;
                case RSDLMSDataType.FDLMS_DATA_TYPE_NONE:
                    // NONE is sized as the tag byte alone, as are unknown tags below.
                    return 1;
                default:
                    return 1;
            }
        }
    }
}
