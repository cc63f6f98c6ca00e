namespace MELTANO.ComLibrary
{
  /// <summary>
  /// OLE reject and pending-message codes read by MessageFilter.
  /// </summary>
  internal enum SERVERCALL
  {
    SERVERCALL_ISHANDLED = 0,
    SERVERCALL_REJECTED = 1,
    SERVERCALL_RETRYLATER = 2
  }

  internal enum PENDINGMSG
  {
    PENDINGMSG_CANCELCALL = 0,
    PENDINGMSG_WAITNOPROCESS = 1,
    PENDINGMSG_WAITDEFPROCESS = 2
  }
}
