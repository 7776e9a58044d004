using System;

public enum IptDiagLvl
{
    N,
    MI
}

public enum IptTL
{
    IL,
    IH,
    ER,
    CR
}

/// <summary>
/// Why a connection ends. 0 is "no shutdown", as Startup sets shutdownType.
/// </summary>
public enum IPTLogoutType
{
    LogoutResponse = 1,
    CloseConnection,
    SocketError,
    RemoveStation,
    UnexpectedMessage,
    MasterResetSlaveStationWithoutMessageToTCM
}

public class IptStatisticData_S
{
    public uint lIP_RX;
    public uint lIP_TX;
}

public class IptNetworkStatus_S
{
    public uint devType;
    public uint status1;
    public uint status2;
    public uint status3;
    public uint status4;
    public uint status5;
    public string status6;
    public string status7;
}

public unsafe class IPTMsg_S
{
    public uint Length;
    public sbyte* Data;
}

public unsafe class IPTMsgQData
{
    public uint SubscriberNr;
    public uint Length;
    public sbyte* Data;

    public void SetValues(uint inSubscriberNr, uint inLength, sbyte* inData)
    {
        this.SubscriberNr = inSubscriberNr;
        this.Length = inLength;
        this.Data = inData;
    }
}

public class IPTDataBlock_M
{
}

public class IPTLoginData
{
}

public class IPTStationListData
{
}

/// <summary>
/// One HC-128 keystream: a GCHandle (as IntPtr) to a BouncyCastle HC128Engine.
/// </summary>
public struct HC128_State_S
{
    public IntPtr Engine;
}
