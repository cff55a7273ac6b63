/*
 * Declares shared tag types: three callback delegates taking a List<RawTag>, a record of data
 * block number, offset and size, and enums for tag data type, read/write state, trigger run result
 * and alarm message kind.
 */
using System.Collections.Generic;

namespace NetCommunicationLibrary
{
    /// <summary>
    /// These three share one signature yet are distinct delegate types: one method can be bound to
    /// each, but an instance of one does not convert to another.
    /// </summary>
    public delegate void formUpdate(List<RawTag> CyclicTag);
    public delegate void alarmUpdate(List<RawTag> CyclicTag);
    public delegate void archUpdate(List<RawTag> CyclicTag);

    public enum TagType
    {
        typeBool, typeByte, typeChar, typeWord, typeInt, typeDword, typeDint, typeReal, typeString, typeDouble
    }

    public struct S7TagProperties
    {
        public int DataBlockNumber;
        public int Offset;
        public int size;
    }

    public enum TagState
    {
        InitState, ReadOk, ReadError, ConnectionError, SocketNotFound, ConnectionLost, WriteOk, WriteError
    }

    public enum RunTriggerState
    {
        done, errorDbConnect, errorInputTagValue, errorOutputTagValue, errorStoredProcedureExecute,
        errorInputTagNotFound, errorOutputTagNotFound, errorServerNotFound
    }

    public enum TypeAlarmMsg
    {
        A, W, F, S
    }
}
