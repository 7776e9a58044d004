/*
 * Keeps the link state for one subscriber station: credentials, watchdog and idle timing, sequence
 * numbers, the socket handle, statistics and key material for secure links. Startup begins a
 * connection: it resets per-link state, creates the timers once, and for DevType 2 starts a send
 * thread fed by AddToQueue through myQueue. StartReceive then starts the receive thread. DevType 2
 * stations send their own watchdog requests and expect an answer within TimeoutTime. DevType 1
 * stations close the link when ResetWatchdogTimer is not called within the idle time plus the
 * watchdog time. ShutDown only flags the link as closing and wakes waiters; CloseSocket releases
 * the socket, and Dispose releases the timers and native buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

public unsafe partial class IPTStation : IDisposable
{
    private uint SubscriberNr;
    private string LoginName;
    private string Password;
    /// <summary>
    /// Both values are held in milliseconds. The setters and Update take minutes and multiply by
    /// 60000, so 5 minutes is stored as 300000.
    /// </summary>
    private uint WatchdogTime;
    private uint TimeoutTime;
    private byte TCPStatus;
    private byte LinkStatus;
    private uint DevType;
    private byte StationInform;
    private byte ConnectionType;
    private readonly IptNetworkStatus_S NetState;
    private readonly IptStatisticData_S Statistics;
    /// <summary>
    /// ulong.MaxValue means no socket; CloseStation and CloseSocket test for it.
    /// </summary>
    private ulong Socket;
    /// <summary>
    /// A 32-byte native buffer from IptModule.HeapAlloc, freed in Dispose.
    /// </summary>
    private sbyte* ScrambleKey;
    private string sQueueName;
    /// <summary>
    /// Created only for DevType 2, on the first Startup. AddToQueue and ShutDown lock on it.
    /// </summary>
    private Queue<IPTMsg_S> myQueue;
    /// <summary>
    /// These start at 1 in the constructor and at 0 after each Startup. Increments then run from 1
    /// to 254 and wrap back to 1.
    /// </summary>
    private byte sendSequenceNr;
    private byte recvSequenceNr;
    private byte LastSeqNr;
    private uint WaitForPacket;
    private byte AktSeqNr;
    private uint PackLen;
    private readonly Dictionary<int, IPTDataBlock_M> PacketList;
    private System.Threading.Thread newSendThread;
    private System.Threading.Thread newReceiveThread;
    private System.Threading.Thread newShutDownThread;
    /// <summary>
    /// Set to 1 when the matching thread is started. They are cleared by ShutDown and by the
    /// failure paths of Startup and StartReceive. A nonzero value prevents a second thread from
    /// being started.
    /// </summary>
    private uint sendThreadIsAlive;
    private uint recvThreadIsAlive;
    private bool removeStationAfterShutdown;
    private bool resetStationWithoutMessageToTCM;
    private bool startsOneTime;
    private bool closeConnection;
    private bool shutdownAlreadyRunning;
    private uint shutdownType;
    /// <summary>
    /// Lock objects; each one is its own one-character string instance.
    /// </summary>
    private string sendJobIsRunning;
    private string myShutdown;
    private System.Timers.Timer watchdogTimer;
    private System.Timers.Timer TimeoutTimer;
    private System.Timers.Timer ConLifeTime_Timer;
    /// <summary>
    /// Watchdog handshake flags. TimoutEvent clears the sent and received flags after a successful
    /// round trip.
    /// </summary>
    private bool watchdogRequestSend;
    private bool wachtdogResponseReceived;
    private bool watchdogRequestReceived;
    private uint firstTraceStation;
    private string reloginSemaphore;
    private string receiveSema;
    private string callBackSemaphore;
    private bool reloginIsRunning;
    private uint connectionLifeTime;
    private byte[] nonce1;
    private byte[] nonce2;
    private byte[] MAC1;
    private byte[] encKey;
    private byte[] loginKey;
    private byte[] MAC2;
    private byte[] MAC3;
    private byte[] MAC4;
    private bool secureConnection;
    /// <summary>
    /// Native HC-128 states, null until created; Dispose frees them.
    /// </summary>
    private HC128_State_S* HCSendState;
    private HC128_State_S* HCReceiveState;
    private bool slaveStationConnectionStart;
    private sbyte* serverIPAdress;
    private uint serverPort;

    public uint getSubscriberNr()
    {
        return this.SubscriberNr;
    }

    public string getLoginName()
    {
        return this.LoginName;
    }

    public string getPassword()
    {
        return this.Password;
    }

    /// <summary>
    /// 0 disables the watchdog. Otherwise minutes become milliseconds, so 2 is stored as 120000.
    /// </summary>
    public void setWatchdogTime(int inWDTime)
    {
        if (inWDTime != 0)
        {
            this.WatchdogTime = (uint) (inWDTime*0xea60);
        }
        else
        {
            this.WatchdogTime = 0;
        }
    }

    public int getWatchdogTime()
    {
        return (int) this.WatchdogTime;
    }

    /// <summary>
    /// Milliseconds to seconds: 120000 gives 120.
    /// </summary>
    public int getWatchdogTimeInSek()
    {
        return (int) (this.WatchdogTime/0x3e8);
    }

    /// <summary>
    /// Milliseconds to whole minutes, dividing by 60 and then by 1000: 90000 gives 1.
    /// </summary>
    public int getWatchdogTimeInMin()
    {
        return (int) (this.WatchdogTime/60/0x3e8);
    }

    public uint getTimeoutTime()
    {
        return this.TimeoutTime;
    }

    public void setLinkStatus(sbyte value)
    {
        this.LinkStatus = (byte) value;
    }

    public byte getLinkStatus()
    {
        return this.LinkStatus;
    }

    public void setTCPStatus(sbyte value)
    {
        this.TCPStatus = (byte) value;
    }

    public byte getTCPStatus()
    {
        return this.TCPStatus;
    }

    public void setDeviceType(sbyte value)
    {
        this.DevType = (uint) value;
    }

    public uint getDeviceType()
    {
        return this.DevType;
    }

    public void setStationInform(sbyte value)
    {
        this.StationInform = (byte) value;
    }

    public byte getStationInform()
    {
        return this.StationInform;
    }

    public void setSocket(ulong value)
    {
        this.Socket = value;
    }

    public ulong getSocket()
    {
        return this.Socket;
    }

    public byte getConnectionType()
    {
        return this.ConnectionType;
    }

    public sbyte* getScrambleKey()
    {
        return this.ScrambleKey;
    }

    /// <summary>
    /// Wraps before 255: from 254 the sum is 255, which is replaced by 1. So this never produces
    /// 255 or 0; a 0 comes only from Startup.
    /// </summary>
    public void increaseSendSeqenceNr()
    {
        byte stateNr = (byte) (this.sendSequenceNr + 1);
        this.sendSequenceNr = stateNr;
        if (stateNr >= 0xff)
        {
            this.sendSequenceNr = 1;
        }
        IPTTrace.Trace(IptDiagLvl.MI, IptTL.IL, 0, "increaseSendSeqenceNr to {0:X} : ", new object[] { this.sendSequenceNr });
    }

    public byte getSendSeqenceNr()
    {
        return this.sendSequenceNr;
    }

    /// <summary>
    /// Same wrap as the send number: 254 is followed by 1.
    /// </summary>
    public void increaseRecvSeqenceNr()
    {
        byte stateNr = (byte) (this.recvSequenceNr + 1);
        this.recvSequenceNr = stateNr;
        if (stateNr >= 0xff)
        {
            this.recvSequenceNr = 1;
        }
    }

    public byte getRecvSeqenceNr()
    {
        return this.recvSequenceNr;
    }

    public void incrementStatisticRX(uint len)
    {
        this.Statistics.lIP_RX += len;
    }

    public void incrementStatisticTX(uint len)
    {
        this.Statistics.lIP_TX += len;
    }

    public void setCloseConnection([MarshalAs(UnmanagedType.U1)] bool state)
    {
        this.closeConnection = state;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool getCloseConnection()
    {
        return this.closeConnection;
    }

    public string getReloginSema()
    {
        return this.reloginSemaphore;
    }

    public string getCallBackSema()
    {
        return this.callBackSemaphore;
    }

    /// <summary>
    /// Minutes in, milliseconds stored: 10 becomes 600000. getConnectionLifeTime converts back to
    /// whole minutes.
    /// </summary>
    public void setConnectionLifeTime(int lifeTime)
    {
        this.connectionLifeTime = (uint) (lifeTime*0xea60);
    }

    public int getConnectionLifeTime()
    {
        return (int) (this.connectionLifeTime/60/0x3e8);
    }

    public void setNonce1(byte[] nonce)
    {
        this.nonce1 = nonce;
    }

    public byte[] getNonce1()
    {
        return this.nonce1;
    }

    public void setNonce2(byte[] nonce)
    {
        this.nonce2 = nonce;
    }

    public byte[] getNonce2()
    {
        return this.nonce2;
    }

    public void setMAC1(byte[] mac)
    {
        this.MAC1 = mac;
    }

    public byte[] getMAC1()
    {
        return this.MAC1;
    }

    public void setMAC2(byte[] mac)
    {
        this.MAC2 = mac;
    }

    public byte[] getMAC2()
    {
        return this.MAC2;
    }

    public void setMAC3(byte[] mac)
    {
        this.MAC3 = mac;
    }

    public byte[] getMAC3()
    {
        return this.MAC3;
    }

    public void setMAC4(byte[] mac)
    {
        this.MAC4 = mac;
    }

    public byte[] getMAC4()
    {
        return this.MAC4;
    }

    public void setEncKey(byte[] key)
    {
        this.encKey = key;
    }

    public byte[] getEncKey()
    {
        return this.encKey;
    }

    public void setLoginKey(byte[] key)
    {
        this.loginKey = key;
    }

    public byte[] getLoginKey()
    {
        return this.loginKey;
    }

    /// <summary>
    /// Read by Startup: when set, HC-128 states are created and the connection lifetime timer is
    /// armed.
    /// </summary>
    public void setSecureConnection([MarshalAs(UnmanagedType.U1)] bool state)
    {
        this.secureConnection = state;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool getSecrueConnection()
    {
        return this.secureConnection;
    }

    public HC128_State_S* getHCSendState()
    {
        return this.HCSendState;
    }

    public HC128_State_S* getHCReceiveState()
    {
        return this.HCReceiveState;
    }

    public void setSlaveStationConnectionStart([MarshalAs(UnmanagedType.U1)] bool state)
    {
        this.slaveStationConnectionStart = state;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool getSlaveStationConnectionStart()
    {
        return this.slaveStationConnectionStart;
    }

    public void setServerIPAdress(sbyte* inIP)
    {
        this.serverIPAdress = inIP;
    }

    public sbyte* getServerIPAdress()
    {
        return this.serverIPAdress;
    }

    public void setServerPort(uint inPort)
    {
        this.serverPort = inPort;
    }

    public uint getServerPort()
    {
        return this.serverPort;
    }

    /// <summary>
    /// Sets every field to its idle value. The timers, myQueue and the HC-128 states are created
    /// later, not here. Socket starts at ulong.MaxValue, so CloseStation does nothing before a link
    /// exists.
    /// </summary>
    public IPTStation()
    {
        this.NetState = new IptNetworkStatus_S();
        this.Statistics = new IptStatisticData_S();
        this.PacketList = new Dictionary<int, IPTDataBlock_M>();
        this.SubscriberNr = 0;
        this.LoginName = "";
        this.Password = "";
        this.WatchdogTime = 0;
        this.TimeoutTime = 0;
        this.TCPStatus = 0;
        this.LinkStatus = 0;
        this.DevType = 0;
        this.sendSequenceNr = 1;
        this.recvSequenceNr = 1;
        this.LastSeqNr = 0;
        this.WaitForPacket = 0;
        this.AktSeqNr = 0;
        this.PackLen = 0;
        this.removeStationAfterShutdown = false;
        this.resetStationWithoutMessageToTCM = false;
        this.ScrambleKey = (sbyte*) IptModule.HeapAlloc(0x20UL);
        // Each call creates a new string instance, so stations lock on their own objects and do
        // not block each other.
        this.sendJobIsRunning = new string('\0', 1);
        this.myShutdown = new string('\0', 1);
        this.NetState.devType = 0;
        this.NetState.status1 = 0;
        this.NetState.status2 = 0;
        this.NetState.status3 = 0;
        this.NetState.status4 = 0;
        this.NetState.status5 = 0;
        this.NetState.status6 = "0";
        this.NetState.status7 = "0";
        this.Statistics.lIP_RX = 0;
        this.Statistics.lIP_TX = 0;
        this.Socket = ulong.MaxValue;
        this.sendThreadIsAlive = 0;
        this.recvThreadIsAlive = 0;
        this.startsOneTime = false;
        this.closeConnection = false;
        this.shutdownType = 0;
        this.watchdogRequestSend = false;
        this.wachtdogResponseReceived = false;
        this.watchdogRequestReceived = false;
        this.shutdownAlreadyRunning = false;
        this.reloginSemaphore = new string('\0', 1);
        this.receiveSema = new string('\0', 1);
        this.reloginIsRunning = false;
        this.callBackSemaphore = new string('\0', 1);
        this.secureConnection = false;
        this.HCSendState = null;
        this.HCReceiveState = null;
        this.slaveStationConnectionStart = false;
        this.serverIPAdress = null;
        this.serverPort = 0;
    }

    /// <summary>
    /// Applies configuration to the station. For DevType 1 it records whether the login name,
    /// password, watchdog time or connection type changed. If anything changed while the link is
    /// up, the link is closed once the running send job is finished. Other stations simply take the
    /// values. An idle time of 0 becomes the default of 60000 ms, and a StationInfo of 0xff keeps
    /// the current value.
    /// </summary>
    public void Update(string inLogin, string inPW, ushort inWDTime, ushort inWDIdleTime, uint devType, byte StationInfo, byte ConnectionType)
    {
        int num;
        bool changed = false;
        if (this.DevType == 1)
        {
            if (!this.LoginName.Equals(inLogin))
            {
                IPTTrace.Trace(IptDiagLvl.N, IptTL.IH, this.SubscriberNr, "IptStation::Update: new station name! old: {0} new: {1} ", new object[] { this.LoginName, inLogin });
                changed = true;
                this.LoginName = inLogin;
            }
            if (!this.Password.Equals(inPW))
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(2, this.SubscriberNr, "IptStation::Update: new password! ");
                }
                changed = true;
                this.Password = inPW;
            }
            // The current watchdog time in minutes, for comparison with inWDTime. 300000 ms gives
            // 5, so passing 5 again does not count as a change.
            uint num2 = (this.WatchdogTime/60) / 0x3e8;
            if (inWDTime != num2)
            {
                IPTTrace.Trace(IptDiagLvl.N, IptTL.IH, this.SubscriberNr, "IptStation::Update: new watchdog time! old: {0} min. new: {1} min. ", new object[] { (int) num2, inWDTime });
                num = inWDTime;
                if (num != 0)
                {
                    this.WatchdogTime = (uint) (num*0xea60);
                }
                else
                {
                    this.WatchdogTime = 0;
                }
                changed = true;
            }
            // The idle time is updated without marking a change, so changing it alone never closes
            // the link.
            if (inWDIdleTime != 0)
            {
                this.TimeoutTime = (uint) (inWDIdleTime*0xea60);
            }
            else
            {
                this.TimeoutTime = 0xea60;
            }
            // This branch also replaces DevType, so a later call may take the other branch.
            this.DevType = devType;
            if (StationInfo != 0xff)
            {
                this.StationInform = StationInfo;
            }
            // Values up to 6 are taken as given; anything higher is stored as 7. It counts as a
            // change only when the stored value differs: 9 with a stored 7 changes nothing.
            if (ConnectionType <= 6)
            {
                if (this.ConnectionType != ConnectionType)
                {
                    this.ConnectionType = ConnectionType;
                    changed = true;
                }
            }
            else if (this.ConnectionType != 7)
            {
                this.ConnectionType = 7;
                changed = true;
            }
            // LinkStatus 1 is set by Startup. Without a live link, the new values are only stored.
            if (changed && (this.LinkStatus == 1))
            {
                this.ShutDownAfterSendJobIsFinished(IPTLogoutType.CloseConnection);
            }
        }
        else
        {
            // No change tracking here: the values are overwritten and the link is left as it is.
            this.LoginName = inLogin;
            this.Password = inPW;
            num = inWDTime;
            if (num != 0)
            {
                this.WatchdogTime = (uint) (num*0xea60);
            }
            else
            {
                this.WatchdogTime = 0;
            }
            if (inWDIdleTime != 0)
            {
                this.TimeoutTime = (uint) (inWDIdleTime*0xea60);
            }
            else
            {
                this.TimeoutTime = 0xea60;
            }
            this.DevType = devType;
            if (StationInfo != 0xff)
            {
                this.StationInform = StationInfo;
            }
        }
    }

    /// <summary>
    /// Starts a link on the given socket. Per-link state is reset on every call. The timers and
    /// myQueue are created only on the first call, tracked by startsOneTime, so repeated logins
    /// reuse them and handlers are never attached twice. The send thread is started before any
    /// timer is armed. If it cannot be started, the socket is closed and the method returns before
    /// any timer is enabled.
    /// </summary>
    public void Startup(ulong iSocket)
    {
        this.Socket = iSocket;
        this.sQueueName = ".\\Private$\\" + this.SubscriberNr;
        IPTTrace.Trace(IptDiagLvl.N, IptTL.IH, this.SubscriberNr, "IptStation::Startup: !!!!!!!  Station  0x{0:X}  STARTUP  !!!!!!!! ", new object[] { this.SubscriberNr });
        this.LinkStatus = 1;
        this.shutdownAlreadyRunning = false;
        this.closeConnection = false;
        this.resetStationWithoutMessageToTCM = false;
        this.shutdownType = 0;
        // Sequence numbers restart at 0 for each link; the first increment makes them 1.
        this.sendSequenceNr = 0;
        this.recvSequenceNr = 0;
        this.WaitForPacket = 0;
        // A secure link needs fresh HC-128 states before any thread or watchdog request sends
        // data.
        if (this.secureConnection)
        {
            this.CreateHC128States();
        }
        if (!this.startsOneTime)
        {
            // DevType 2 gets handlers that send watchdog requests and relogins. DevType 1 gets
            // handlers that only close the link when a timer expires.
            if (this.DevType == 2)
            {
                this.myQueue = new Queue<IPTMsg_S>();
                this.watchdogTimer = new System.Timers.Timer();
                this.watchdogTimer.Elapsed += new ElapsedEventHandler(this.WatchdogSlaveEvent);
                this.ConLifeTime_Timer = new System.Timers.Timer();
                this.ConLifeTime_Timer.Elapsed += new ElapsedEventHandler(this.ConLifeTime_SlaveEvent);
            }
            if (this.DevType == 1)
            {
                this.watchdogTimer = new System.Timers.Timer();
                this.watchdogTimer.Elapsed += new ElapsedEventHandler(this.WatchdogMasterEvent);
                this.ConLifeTime_Timer = new System.Timers.Timer();
                this.ConLifeTime_Timer.Elapsed += new ElapsedEventHandler(this.ConLifeTime_MasterEvent);
            }
            // Created for both types, but only WatchdogSlaveEvent arms it.
            this.TimeoutTimer = new System.Timers.Timer();
            this.TimeoutTimer.Elapsed += new ElapsedEventHandler(this.TimoutEvent);
        }
        this.startsOneTime = true;
        // A send thread still marked alive from an earlier link is not started again.
        if ((this.DevType == 2) && (this.sendThreadIsAlive == 0))
        {
            try
            {
                this.sendThreadIsAlive = 1;
                // The default stack size: a minimum-sized stack overflows in the frame code, the
                // traces and the callbacks that run on this thread.
                this.newSendThread = new System.Threading.Thread(new ThreadStart(this.SendThread));
                this.newSendThread.IsBackground = true;
                this.newSendThread.Start();
            }
            catch (Exception exception)
            {
                // Thread creation failed. The link is torn down the same way StartReceive does it,
                // and closeConnection makes AddToQueue refuse new messages.
                IptModule.closesocket(this.Socket);
                this.Socket = ulong.MaxValue;
                this.closeConnection = true;
                this.sendThreadIsAlive = 0;
                this.recvThreadIsAlive = 0;
                IPTTrace.Trace(IptDiagLvl.N, IptTL.CR, this.SubscriberNr, "IptStation::Startup: {0} ", new object[] { exception });
                return;
            }
        }
        if (this.DevType == 2)
        {
            // A WatchdogTime of 0 leaves the watchdog off.
            if (this.WatchdogTime != 0)
            {
                this.watchdogTimer.Interval = this.WatchdogTime;
                this.watchdogTimer.Enabled = true;
            }
            if (this.secureConnection)
            {
                if (this.connectionLifeTime != 0)
                {
                    this.ConLifeTime_Timer.Interval = this.connectionLifeTime;
                    this.ConLifeTime_Timer.Enabled = true;
                }
            }
        }
        if (this.DevType == 1)
        {
            if (this.WatchdogTime != 0)
            {
                // The idle time is added as grace. A 5-minute watchdog with a 1-minute idle time
                // gives 360000 ms before WatchdogMasterEvent closes the link.
                this.watchdogTimer.Interval = this.TimeoutTime + this.WatchdogTime;
                this.watchdogTimer.Enabled = true;
            }
            if (this.secureConnection)
            {
                if (this.connectionLifeTime != 0)
                {
                    // The same idle-time grace is added to the connection lifetime.
                    this.ConLifeTime_Timer.Interval = this.TimeoutTime + this.connectionLifeTime;
                    this.ConLifeTime_Timer.Enabled = true;
                }
            }
        }
    }

    /// <summary>
    /// Starts the receive thread for the current socket, at most one at a time. If a receive thread
    /// from an earlier link is still marked alive, or Socket is 0, the socket is closed and the
    /// link marked closed instead. A log entry then says the earlier receive thread must end first.
    /// </summary>
    public void StartReceive()
    {
        if ((this.recvThreadIsAlive == 0) && (this.Socket != 0UL))
        {
            try
            {
                this.recvThreadIsAlive = 1;
                this.newReceiveThread = new System.Threading.Thread(new ThreadStart(this.ReceiveThread));
                this.newReceiveThread.IsBackground = true;
                this.newReceiveThread.Start();
                return;
            }
            catch (Exception exception)
            {
                IptModule.closesocket(this.Socket);
                this.Socket = ulong.MaxValue;
                this.closeConnection = true;
                this.sendThreadIsAlive = 0;
                this.recvThreadIsAlive = 0;
                IPTTrace.Trace(IptDiagLvl.N, IptTL.CR, this.SubscriberNr, "IptStation::StartReceive: {0} ", new object[] { exception });
                return;
            }
        }
        IptModule.closesocket(this.Socket);
        this.Socket = ulong.MaxValue;
        this.closeConnection = true;
        this.sendThreadIsAlive = 0;
        this.recvThreadIsAlive = 0;
        if (IPTCallBackFct.IptLogMsg != null)
        {
            IPTCallBackFct.IptLogHook.Trace(0x10, this.SubscriberNr, "IptStation::StartReceive: Interner Fehler -> Receive Thread von vorheriger Anmeldung muss sich zuerst korrekt beenden ");
        }
    }

    /// <summary>
    /// Marks the link as closing without touching the socket. It records the logout type and sets
    /// the extra flag for RemoveStation or MasterResetSlaveStationWithoutMessageToTCM. It then sets
    /// closeConnection and clears the thread alive flags, so the next Startup and StartReceive may
    /// start new threads.
    /// </summary>
    public void ShutDown(IPTLogoutType type)
    {
        this.shutdownType = (uint) type;
        switch (type)
        {
            case IPTLogoutType.LogoutResponse:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Logout Response empfangen !");
                }
                break;
            }
            case IPTLogoutType.CloseConnection:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Connection Close Fct aufgerufen !");
                }
                break;
            }
            case IPTLogoutType.SocketError:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Socket Fehler !");
                }
                break;
            }
            case IPTLogoutType.RemoveStation:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Station soll entfernt werden !");
                }
                this.removeStationAfterShutdown = true;
                break;
            }
            case IPTLogoutType.UnexpectedMessage:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Unexpected Message !");
                }
                break;
            }
            case IPTLogoutType.MasterResetSlaveStationWithoutMessageToTCM:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Reset Station connection (no information to TCM) !");
                }
                this.resetStationWithoutMessageToTCM = true;
                break;
            }
            default:
            {
                if (IPTCallBackFct.IptLogMsg != null)
                {
                    IPTCallBackFct.IptLogHook.Trace(1, this.SubscriberNr, "IptStation::ShutDown: Type: Type nicht angegeben !");
                }
                break;
            }
        }
        this.closeConnection = true;
        this.sendThreadIsAlive = 0;
        this.recvThreadIsAlive = 0;
        // For DevType 2 a thread may be blocked in Monitor.Wait on an empty myQueue, and the pulse
        // wakes it. myQueue exists only for DevType 2, so this check also avoids locking on null.
        if (this.DevType == 2)
        {
            System.Threading.Monitor.Enter(this.myQueue);
            System.Threading.Monitor.Pulse(this.myQueue);
            System.Threading.Monitor.Exit(this.myQueue);
        }
    }

    /// <summary>
    /// Setting Interval on a running System.Timers.Timer restarts its count, so the watchdog
    /// expires only after a full period without a call here. Startup must have created
    /// watchdogTimer first.
    /// </summary>
    public void ResetWatchdogTimer()
    {
        if (this.WatchdogTime != 0)
        {
            if (this.DevType == 2)
            {
                this.watchdogTimer.Interval = this.WatchdogTime;
            }
            if (this.DevType == 1)
            {
                this.watchdogTimer.Interval = this.TimeoutTime + this.WatchdogTime;
            }
        }
    }

    /// <summary>
    /// Returns 0 when the message is queued, 1 when inData is null, and 2 once the link is closing.
    /// Only the pointer is stored, so the buffer must stay valid until it is sent. Needs myQueue,
    /// which exists only for DevType 2 after Startup.
    /// </summary>
    public int AddToQueue(uint inLength, sbyte* inData)
    {
        if (!this.closeConnection)
        {
            if (inData != null)
            {
                IPTMsg_S item;
                System.Threading.Monitor.Enter(this.myQueue);
                item = new IPTMsg_S();
                item.Length = inLength;
                item.Data = inData;
                this.myQueue.Enqueue(item);
                System.Threading.Monitor.Pulse(this.myQueue);
                System.Threading.Monitor.Exit(this.myQueue);
                return 0;
            }
            return 1;
        }
        return 2;
    }

    /// <summary>
    /// Does nothing when there is no socket.
    /// </summary>
    public void CloseStation(IPTLogoutType type)
    {
        if (this.Socket != ulong.MaxValue)
        {
            this.ShutDown(type);
        }
    }

    /// <summary>
    /// Closes the socket and resets it to ulong.MaxValue even when closesocket fails, after logging
    /// the Winsock error code. With no socket it only logs.
    /// </summary>
    public void CloseSocket()
    {
        uint subscriberNr;
        ulong socket = this.Socket;
        if (socket != ulong.MaxValue)
        {
            if (IptModule.closesocket(socket) != 0)
            {
                int num2 = IptModule.WSAGetLastError();
                IPTTrace.Trace(IptDiagLvl.N, IptTL.ER, this.SubscriberNr, "IptStation::CloseSocket: ERROR - Can not close Socket ... {0} ", new object[] { num2 });
            }
            this.Socket = ulong.MaxValue;
        }
        else
        {
            subscriberNr = this.SubscriberNr;
            IPTTrace.Trace(IptDiagLvl.N, IptTL.ER, subscriberNr, "IptStation::CloseSocket: {0:X} ERROR - Kein Gültiges Socket ", new object[] { subscriberNr });
        }
    }

    /// <summary>
    /// Periodic watchdog for DevType 2. The timer is stopped while the request is sent and
    /// re-enabled at the end, so slow sends do not overlap. During a relogin no request is sent,
    /// but the timer keeps running. The request carries the current send sequence number, which is
    /// then advanced, and TimeoutTimer is armed for TimeoutTime to check the answer.
    /// </summary>
    private void WatchdogSlaveEvent(object source, ElapsedEventArgs e)
    {
        this.watchdogTimer.Stop();
        if (!this.reloginIsRunning)
        {
            uint sent = IptModule.SendWatchdogRequest(this.Socket, this.sendSequenceNr, this.ScrambleKey, this.SubscriberNr, this.secureConnection, this.HCSendState);
            this.watchdogRequestSend = true;
            this.increaseSendSeqenceNr();
            // The byte count returned by the send is added to the transmit statistics.
            this.Statistics.lIP_TX += sent;
            this.TimeoutTimer.Interval = this.TimeoutTime;
            this.TimeoutTimer.Enabled = true;
        }
        this.watchdogTimer.Enabled = true;
    }

    /// <summary>
    /// Stopping the timer first makes it fire once per request, even though AutoReset stays on. If
    /// the response flag was set within TimeoutTime, both flags are cleared for the next round;
    /// otherwise the link is shut down. With no request outstanding it does nothing.
    /// </summary>
    private void TimoutEvent(object source, ElapsedEventArgs e)
    {
        this.TimeoutTimer.Stop();
        if (this.watchdogRequestSend)
        {
            if (this.wachtdogResponseReceived)
            {
                IPTTrace.Trace(IptDiagLvl.MI, IptTL.IL, this.SubscriberNr, "IptStation::TimoutEvent: Station 0x{0:X}: Watchdog response received in the given time -> OK", new object[] { this.SubscriberNr });
                this.watchdogRequestSend = false;
                this.wachtdogResponseReceived = false;
            }
            else
            {
                IPTTrace.Trace(IptDiagLvl.N, IptTL.IL, this.SubscriberNr, "IptStation::TimoutEvent: Station 0x{0:X}: Watchdog response NOT received in the given time -> station offline", new object[] { this.SubscriberNr });
                this.ShutDown(IPTLogoutType.CloseConnection);
            }
        }
    }

    /// <summary>
    /// Reached only when ResetWatchdogTimer was not called for TimeoutTime plus WatchdogTime. The
    /// link closes once the running send job is finished.
    /// </summary>
    private void WatchdogMasterEvent(object source, ElapsedEventArgs e)
    {
        IPTTrace.Trace(IptDiagLvl.N, IptTL.IH, this.SubscriberNr, "IptStation::WatchdogMasterEvent: Station 0x{0:X}: Watchdog response NOT received in the given time -> station offline", new object[] { this.SubscriberNr });
        this.ShutDownAfterSendJobIsFinished(IPTLogoutType.CloseConnection);
    }

    /// <summary>
    /// The lifetime timer is not reset here. It fires after TimeoutTime plus connectionLifeTime
    /// unless the next Startup sets its Interval again.
    /// </summary>
    private void ConLifeTime_MasterEvent(object source, ElapsedEventArgs e)
    {
        IPTTrace.Trace(IptDiagLvl.N, IptTL.IH, this.SubscriberNr, "IptStation::WatchdogMasterEvent: Station 0x{0:X}: No Re-Login in the given Connection Lifetime from station -> station offline", new object[] { this.SubscriberNr });
        this.ShutDownAfterSendJobIsFinished(IPTLogoutType.CloseConnection);
    }

    /// <summary>
    /// Renews a DevType 2 secure link when its lifetime ends. reloginSemaphore is taken before
    /// receiveSema, and both are held across the one-second pause and executeReLogin, so receiving
    /// and other relogins wait until it finishes. The timer is not stopped, so this repeats every
    /// lifetime period.
    /// </summary>
    private void ConLifeTime_SlaveEvent(object source, ElapsedEventArgs e)
    {
        System.Threading.Monitor.Enter(this.reloginSemaphore);
        System.Threading.Monitor.Enter(this.receiveSema);
        IptModule.Sleep(0x3e8);
        this.executeReLogin();
        System.Threading.Monitor.Exit(this.receiveSema);
        System.Threading.Monitor.Exit(this.reloginSemaphore);
    }

    /// <summary>
    /// Releases the timers, the HC-128 states and the scramble key. The link has to be closed
    /// first, because its threads use them until they end.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // The managed timers are disposed only on an explicit Dispose; the native buffers are
        // freed on every path.
        if (disposing)
        {
            this.watchdogTimer?.Dispose();
            this.TimeoutTimer?.Dispose();
            this.ConLifeTime_Timer?.Dispose();
        }
        IptModule.HC128Free(this.HCSendState);
        IptModule.HC128Free(this.HCReceiveState);
        // The nulls mark the buffers as released, so the getters return null afterwards.
        this.HCSendState = null;
        this.HCReceiveState = null;
        IptModule.HeapFree(this.ScrambleKey);
        this.ScrambleKey = null;
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Finalization is suppressed because the full cleanup has already run.
        GC.SuppressFinalize(this);
    }
}
