// Stand-in for JADE's ShortDskObjectId: a JADE object id, its class number and instance number.
using System;

public struct ShortDskObjectId
{
    public UInt32 classNo;
    public UInt64 instId;
}
