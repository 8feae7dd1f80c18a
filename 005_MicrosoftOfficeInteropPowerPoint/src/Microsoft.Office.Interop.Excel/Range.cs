/*
 * Declares a dispatch interface for an Excel range with only a value indexer and a Count; because
 * it is IEnumerable, foreach can walk its items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Range : IEnumerable
    {
        /// <summary>
        /// IndexerName exposes this indexer as Value for callers that cannot use indexers. The
        /// argument is optional, and it and the value read or assigned are marshalled as VARIANTs.
        /// </summary>
        [IndexerName("Value")]
        object this[[In, Optional, MarshalAs(UnmanagedType.Struct)] object RangeValueDataType]
        {
            [DispId(6), MethodImpl(MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(6), MethodImpl(MethodImplOptions.PreserveSig)]
            [param: In, Optional, MarshalAs(UnmanagedType.Struct)]
            set;
        }

        int Count
        {
            [DispId(118), MethodImpl(MethodImplOptions.PreserveSig)]
            get;
        }
    }
}
