/*
 * Maps .NET values to DskParam and back. ToDskParam picks a format from the value's TypeCode. It
 * sends 32-bit-safe integers as Integer, wider or unsigned 32-bit ones as Integer64, byte[] as
 * Binary, and any other object as the oid the object mapper holds. ArrayToDskParam builds Binary
 * blocks and ParamLists, calling ToDskParam for each element. FromDskParam reverses each format,
 * recursing through lists and resolving oids back to objects. Binaries and lists are allocated
 * with AllocCoTaskMem and referenced from pValue.
 */
using System;
using System.Runtime.InteropServices;

namespace JadeDotNet
{
    /// <summary>
    /// Converts values between .NET and DskParam. Values cross as themselves, byte[] as binary,
    /// any other object as the JADE oid that the object mapper holds for it.
    /// </summary>
    public class Convert
    {
        unsafe public Convert(void* pProcessAgent)
        {
        }

        unsafe public void ToDskParam(Object obj, DskParam* dp)
        {
            // GetTypeCode gives Empty for null, so null becomes a Null param; class instances
            // other than String report Object and reach the default branch.
            switch (System.Convert.GetTypeCode(obj))
            {
                case TypeCode.Empty:
                    dp->format = DskParamFormat.Null;
                    break;
                case TypeCode.Boolean:
                    SetInteger(DskParamFormat.Boolean, obj, dp);
                    break;
                case TypeCode.Char:
                    SetInteger(DskParamFormat.Character, obj, dp);
                    break;
                case TypeCode.Byte:
                    SetInteger(DskParamFormat.Byte, obj, dp);
                    break;
                // All of these fit in 32 bits and decode as Int32, so a short 5 comes back as
                // Int32 5.
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    SetInteger(DskParamFormat.Integer, obj, dp);
                    break;
                // UInt32 goes to Integer64 because values above Int32.MaxValue would not fit
                // Integer. All three decode as Int64, and ToInt64 throws OverflowException for a
                // UInt64 above Int64.MaxValue.
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    SetInteger(DskParamFormat.Integer64, obj, dp);
                    break;
                // Single widens to Double, so a float comes back as a Double.
                case TypeCode.Single:
                case TypeCode.Double:
                    dp->format = DskParamFormat.Real;
                    dp->realValue = System.Convert.ToDouble(obj);
                    break;
                case TypeCode.Decimal:
                    dp->format = DskParamFormat.Decimal;
                    dp->decimalValue = (Decimal)obj;
                    break;
                case TypeCode.DateTime:
                    dp->format = DskParamFormat.TimeStamp;
                    // Only the ticks cross; decoding with new DateTime(ticks) yields Kind
                    // Unspecified.
                    dp->intValue = ((DateTime)obj).Ticks;
                    break;
                case TypeCode.String:
                    dp->format = DskParamFormat.String;
                    dp->pValue = new StringConverter((String)obj).AsCharacter();
                    break;
                default:
                    // byte[] reports TypeCode.Object, so it is picked out here before the oid
                    // case.
                    if (obj is byte[])
                    {
                        ArrayToDskParam(obj, dp);
                    }
                    else
                    {
                        dp->format = DskParamFormat.Oid;
                        // Any other object crosses by identity, as the oid the object mapper holds
                        // for it.
                        dp->oid = Global.GetGlobals().g_ObjectMapper.Get(obj).ToShortDskObjectId();
                    }
                    break;
            }
        }

        /// <summary>
        /// byte[] as a binary, any other array as a parameter list of its elements
        /// </summary>
        unsafe public void ArrayToDskParam(Object obj, DskParam* dp)
        {
            // A non-array argument fails this cast with InvalidCastException.
            Array array = (Array)obj;
            // For both forms, length is the element count.
            dp->length = array.Length;
            byte[] bytes = obj as byte[];
            if (bytes != null)
            {
                dp->format = DskParamFormat.Binary;
                dp->pValue = (void*)Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, (IntPtr)dp->pValue, bytes.Length);
            }
            else
            {
                // One contiguous block of DskParams, each filled in place. Nested arrays recurse,
                // so {"Append", 'c'} gives a two-entry list holding a String then a Character.
                DskParam* list = (DskParam*)Marshal.AllocCoTaskMem(array.Length * sizeof(DskParam));
                for (Int32 i = 0; i < array.Length; ++i)
                    ToDskParam(array.GetValue(i), list + i);

                dp->format = DskParamFormat.ParamList;
                dp->pValue = list;
            }
        }

        unsafe public Object FromDskParam(DskParam* dp)
        {
            switch (dp->format)
            {
                case DskParamFormat.Null:
                    return null;
                case DskParamFormat.Boolean:
                    // Any non-zero value reads as true.
                    return dp->intValue != 0;
                case DskParamFormat.Character:
                    return (Char)dp->intValue;
                case DskParamFormat.Byte:
                    return (Byte)dp->intValue;
                case DskParamFormat.Integer:
                    // Keeps only the low 32 bits of intValue.
                    return (Int32)dp->intValue;
                case DskParamFormat.Integer64:
                    return dp->intValue;
                case DskParamFormat.Real:
                    return dp->realValue;
                case DskParamFormat.Decimal:
                    return dp->decimalValue;
                case DskParamFormat.TimeStamp:
                    return new DateTime(dp->intValue);
                case DskParamFormat.String:
                    return StringConverter.CharacterToString((sbyte*)dp->pValue);
                case DskParamFormat.Binary:
                {
                    // Copies out of unmanaged memory, so the returned array does not share pValue.
                    byte[] bytes = new byte[dp->length];
                    Marshal.Copy((IntPtr)dp->pValue, bytes, 0, dp->length);
                    return bytes;
                }
                case DskParamFormat.Oid:
                {
                    // Only an oid that IsNullOid accepts decodes to null. Any other oid with no
                    // mapped object throws, so an argument whose classNo was set to 99 makes
                    // Invoke return DNE_CONVERT_FAILED.
                    ManagedShortOid oid = new ManagedShortOid(dp->oid);
                    Object obj = Global.GetGlobals().g_ObjectMapper.Get(oid);
                    if (obj == null && !oid.IsNullOid())
                        throw new DataConversionException("No .NET object for the JADE oid");
                    return obj;
                }
                case DskParamFormat.ParamList:
                {
                    Object[] values = new Object[dp->length];
                    for (Int32 i = 0; i < dp->length; ++i)
                        values[i] = FromDskParam((DskParam*)dp->pValue + i);
                    return values;
                }
            }
            // Reached for any format value outside the cases above.
            throw new DataConversionException(String.Format("Unknown DskParam format {0}", dp->format));
        }

        /// <summary>
        /// System.Convert widens every integral type, Boolean and Char to Int64, so true becomes 1
        /// and 'A' becomes 65.
        /// </summary>
        unsafe void SetInteger(DskParamFormat format, Object obj, DskParam* dp)
        {
            dp->format = format;
            dp->intValue = System.Convert.ToInt64(obj);
        }
    };
}
