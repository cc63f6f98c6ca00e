/* Stand-in for Windows' ole32.dll, which Mono off Windows cannot load: only the call the COM library
   makes (MessageFilter.Register/Revoke). There is no COM message loop here, so no filter is kept and
   no previous filter is handed back. */
int CoRegisterMessageFilter(void *newFilter, void **oldFilter)
{
    if (oldFilter)
    {
        *oldFilter = 0;
    }
    return 0;
}
