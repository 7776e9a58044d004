/// <summary>
/// Holds the caller's three callbacks as static delegate fields that station code invokes, forwards
/// log hook calls to the message callback, and filters diagnostic lines by level before writing
/// them to System.Diagnostics.Trace.
/// </summary>
public unsafe delegate void IptLogMsgFct(int type, uint subscriberNr, string msg);
public unsafe delegate void IptRecvDataFct(uint subscriberNr, uint length, sbyte* data);
public delegate void IptStationStatusFct(uint subscriberNr, byte linkStatus);

/// <summary>
/// The callbacks the caller hands in. A station makes them while holding its callBackSemaphore.
/// </summary>
public static class IPTCallBackFct
{
    public static IptLogMsgFct IptLogMsg;
    public static IptRecvDataFct IptRecvData;
    public static IptStationStatusFct IptStationStatus;

    public static class IptLogHook
    {
        public static void Trace(int type, uint subscriberNr, string msg)
        {
            IPTCallBackFct.IptLogMsg(type, subscriberNr, msg);
        }
    }
}

public static class IPTTrace
{
    public static IptDiagLvl DiagLevel = IptDiagLvl.N;

    public static void Trace(IptDiagLvl lvl, IptTL tl, uint subscriberNr, string format, object[] args)
    {
        // N is 0 and MI is 1, so with the default level N only N messages pass; Program raises the
        // level to MI.
        if (lvl <= IPTTrace.DiagLevel)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("IPT {0} 0x{1:X}: ", tl, subscriberNr) + string.Format(format, args));
        }
    }
}
