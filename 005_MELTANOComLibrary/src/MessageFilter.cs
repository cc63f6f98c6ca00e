/*
 * Installs a COM message filter on the calling thread so that outgoing calls a busy server asks to
 * retry are retried instead of failing at once. Register replaces the thread's current filter with
 * a MessageFilter and Revoke removes it; both discard the return code and the previous filter. The
 * filter accepts every incoming call, retries calls the callee asks to retry later, and cancels
 * calls that are rejected outright.
 */
using NLog;
using System;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
    /// <summary>
    /// Managed declaration of the standard OLE IMessageFilter interface. PreserveSig keeps the
    /// integer results as raw return values instead of turning them into exceptions.
    /// </summary>
    [ComImport, GuidAttribute("00000016-0000-0000-C000-000000000046"), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(
            [In] int dwCallType,
            [In] IntPtr hTaskCaller,
            [In] int dwTickCount,
            [In] IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(
            [In] IntPtr hTaskCallee,
            [In] int dwTickCount,
            [In] int dwRejectType);

        [PreserveSig]
        int MessagePending(
            [In] IntPtr hTaskCallee,
            [In] int dwTickCount,
            [In] int dwPendingType);
    }

    internal class MessageFilter : IMessageFilter
    {
        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IMessageFilter newFilter, out IMessageFilter oldFilter);

        public static void Register()
        {
            IMessageFilter newFilter = new MessageFilter();
            IMessageFilter oldFilter = null;
            // CoRegisterMessageFilter only takes effect on a single-threaded apartment thread, so
            // Register must be called from one.
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        public static void Revoke()
        {
            IMessageFilter oldFilter = null;
            CoRegisterMessageFilter(null, out oldFilter);
        }

        #region Functions of IMessageFilter

        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Returning 0 lets every incoming call be handled normally.
            return 0;
        }

        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Only a retry-later rejection is retried; -1 cancels the call, which then fails in
            // the caller.
            if (dwRejectType == (int)SERVERCALL.SERVERCALL_RETRYLATER)
            {
                return 99;   // Retry after 99ms
            }
            // Too busy. Cancel call.
            return -1;
        }

        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Lets default processing of pending messages continue while the outgoing call waits.
            return (int)PENDINGMSG.PENDINGMSG_WAITDEFPROCESS;
        }

        #endregion
    }
}
