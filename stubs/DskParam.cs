// Stand-in for JADE's DskParam, the parameter that JADE and this library pass each other:
// a format code and the value it carries. Not JADE's layout; only what this code uses.
using System;

public enum DskParamFormat
{
    Null,
    Boolean,
    Character,
    Byte,
    Integer,
    Integer64,
    Real,
    Decimal,
    TimeStamp,
    String,
    Binary,
    Oid,
    ParamList
}

unsafe public struct DskParam
{
    public DskParamFormat format;
    public Int64 intValue;      // Boolean, Character, Byte, Integer, Integer64; TimeStamp as ticks
    public Double realValue;
    public Decimal decimalValue;
    public ShortDskObjectId oid;
    public void* pValue;        // String: ANSI char*, Binary: byte*, ParamList: DskParam*
    public Int32 length;        // Binary, ParamList
}
