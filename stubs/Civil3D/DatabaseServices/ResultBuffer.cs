// Stand-in for AutoCAD's ResultBuffer, TypedValue and DxfCode: written from LanraLor's callers only.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Start = 0,
        Text = 1,
        BinaryChunk = 310,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public readonly partial struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }

    public sealed partial class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = (TypedValue[])values.Clone();
        }

        public TypedValue[] AsArray() => (TypedValue[])values.Clone();

        public IEnumerator<TypedValue> GetEnumerator() => ((IEnumerable<TypedValue>)values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's ResultBuffer frees the unmanaged data it
        /// holds when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
