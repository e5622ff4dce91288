/*
 * Declares the IUnknown-based COM interface IKsControl, whose KsProperty takes a KSIDENTIFIER,
 * passes instance and property data as raw pointers with lengths, and returns its HRESULT
 * unthrown.
 */
using System;

using System.Runtime.InteropServices;

namespace BrabeZa
{
    [ComImport]
    [Guid("28F54685-06FD-11D2-B27A-00A0C9223196")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IKsControl
    {
        [PreserveSig]
        int KsProperty
            ([In] ref KSIDENTIFIER propSet, [In, Out] IntPtr instanceData, [In] uint instanceLength,
                [In, Out] IntPtr propertyData, [In] uint dataLength, out uint bytesReturned);
    }
}
