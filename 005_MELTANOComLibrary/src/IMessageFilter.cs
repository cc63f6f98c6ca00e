/*
 * Imports the standard OLE IMessageFilter COM interface, which lets this library decide how
 * incoming COM calls and calls rejected by a busy server are handled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComImport]
  [Guid("00000016-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IMessageFilter
  {
    /// <summary>
    /// PreserveSig hands back the raw HRESULT-style int rather than turning failure codes into
    /// exceptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int HandleInComingCall(int dwCallType, System.IntPtr hTaskCaller, int dwTickCount, System.IntPtr lpInterfaceInfo);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RetryRejectedCall(System.IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MessagePending(System.IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
  }
}
