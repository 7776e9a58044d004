/*
 * Holds the driver's global state. One GlobalData instance keeps connection settings (driver type,
 * ports, master sockets and master addresses) behind get/set pairs. Static tables are shared by
 * all threads: the station table keyed by subscriber number, the send queue, the receive lists and
 * the message counters. Init resets that shared state, creates the queues and lock objects, and
 * starts a background thread that drains the send queue. AddToQueue is the producer side, and each
 * dequeued message goes to the IPTStation registered under its subscriber number. Init must run
 * before AddToQueue or any station lookup, because the queue and lock objects are created there.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

public unsafe class IPTData
{
    public static readonly IPTData GlobalData = new IPTData();
    /// <summary>
    /// Keyed by subscriber number; SendThread looks stations up here while holding the
    /// stationListSem lock.
    /// </summary>
    public static readonly Dictionary<uint, IPTStation> StationList = new Dictionary<uint, IPTStation>();
    public static Queue<IPTMsgQData> sendQueue;
    public static readonly List<IPTLoginData> BlackList = new List<IPTLoginData>();
    public static List<IPTStationListData> RecList;
    public static List<IPTStationListData> RecListV6;
    /// <summary>
    /// These are used as lock objects, not as text. Init gives each one a fresh one-character
    /// string, so the locks are not shared with any other string.
    /// </summary>
    public static string stationListSem;
    public static string recListSem;
    public static string recListSemV6;
    public static bool slaveConnected;
    public static uint receivedMessageCount;
    public static uint sendMessageCount;
    public static uint firstStation;
    public static bool sendThreadIsRunning;
    private byte ucIsInitialized;
    private short sDriverType;
    private uint iPortNumber;
    private int iNrOfStations;
    private uint ownSubscriberNr;
    /// <summary>
    /// ulong.MaxValue means no socket; Init sets both master sockets to it.
    /// </summary>
    private ulong iMasterSocket;
    private ulong iMasterSocketV6;
    private sbyte* MasterIPAddressV6;
    private uint iPortNumberV6;
    private int retryCounter;
    private sbyte* cMasterIP;
    private uint iMasterPort;
    private bool bRunListenThread;

    public void isInitialized(sbyte cStatus)
    {
        this.ucIsInitialized = (byte)cStatus;
    }

    public sbyte isInitialized()
    {
        return (sbyte)this.ucIsInitialized;
    }

    public void setDriverType(int iValue)
    {
        this.sDriverType = (short)iValue;
    }

    public int getDriverType()
    {
        return this.sDriverType;
    }

    public void setPortNumber(int iValue)
    {
        this.iPortNumber = (uint)iValue;
    }

    public int getPortNumber()
    {
        return (int)this.iPortNumber;
    }

    public void setMasterSocket(ulong iValue)
    {
        this.iMasterSocket = iValue;
    }

    public ulong getMasterSocket()
    {
        return this.iMasterSocket;
    }

    public void setMasterSocketV6(ulong iValue)
    {
        this.iMasterSocketV6 = iValue;
    }

    public ulong getMasterSocketV6()
    {
        return this.iMasterSocketV6;
    }

    public void setMasterIPAddressV6(sbyte* sValue)
    {
        this.MasterIPAddressV6 = sValue;
    }

    public sbyte* getMasterIPAddressV6()
    {
        return this.MasterIPAddressV6;
    }

    public void setPortNumberV6(int iValue)
    {
        this.iPortNumberV6 = (uint)iValue;
    }

    public int getPortNumberV6()
    {
        return (int)this.iPortNumberV6;
    }

    public void setMasterIP(sbyte* iValue)
    {
        this.cMasterIP = iValue;
    }

    public sbyte* getMasterIP()
    {
        return this.cMasterIP;
    }

    public void setMasterPort(uint iValue)
    {
        this.iMasterPort = iValue;
    }

    public uint getMasterPort()
    {
        return this.iMasterPort;
    }

    public void setRunListenThread([MarshalAs(UnmanagedType.U1)] bool bValue)
    {
        this.bRunListenThread = bValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool getRunListenThread()
    {
        return this.bRunListenThread;
    }

    public void setOwnSubscriberNr(uint Nr)
    {
        this.ownSubscriberNr = Nr;
    }

    public uint getOwnSubscriberNr()
    {
        return this.ownSubscriberNr;
    }

    public void setRetryCounter(uint Nr)
    {
        // Stored signed but converted back on read, so any uint value, including those above
        // int.MaxValue, comes back unchanged.
        this.retryCounter = (int)Nr;
    }

    public uint getRetryCounter()
    {
        return (uint)this.retryCounter;
    }

    /// <summary>
    /// Resets the shared state and starts a new send thread. The thread is started last because
    /// SendThread reads sendQueue once on entry and locks stationListSem, so both must already
    /// exist when it runs.
    /// </summary>
    public void Init()
    {
        this.iNrOfStations = 0;
        this.ucIsInitialized = 1;
        slaveConnected = false;
        firstStation = 0;
        this.iMasterSocket = ulong.MaxValue;
        this.iMasterSocketV6 = ulong.MaxValue;
        stationListSem = new string('\0', 1);
        recListSem = new string('\0', 1);
        recListSemV6 = new string('\0', 1);
        sendQueue = new Queue<IPTMsgQData>();
        RecList = new List<IPTStationListData>();
        RecListV6 = new List<IPTStationListData>();
        sendMessageCount = 0;
        receivedMessageCount = 0;
        sendThreadIsRunning = false;
        System.Threading.Thread sendThread = new System.Threading.Thread(new ThreadStart(SendThread));
        // A background thread, so this endless loop does not keep the process alive.
        sendThread.IsBackground = true;
        sendThread.Start();
    }

    /// <summary>
    /// The driver's send thread: hands each queued message to its station's send job.
    /// </summary>
    private static void SendThread()
    {
        // Serves the queue of the Init that started it.
        Queue<IPTMsgQData> queue = sendQueue;
        sendThreadIsRunning = true;
        while (true)
        {
            IPTMsgQData item;
            IPTStation station;
            // Monitor.Wait sits in a loop because it can return with the queue still empty. The
            // lock is released before the send, so AddToQueue is not blocked while a station
            // transmits.
            System.Threading.Monitor.Enter(queue);
            while (queue.Count == 0)
            {
                System.Threading.Monitor.Wait(queue);
            }
            item = queue.Dequeue();
            System.Threading.Monitor.Exit(queue);
            System.Threading.Monitor.Enter(stationListSem);
            // A message for a subscriber with no registered station is traced below and dropped.
            StationList.TryGetValue(item.SubscriberNr, out station);
            System.Threading.Monitor.Exit(stationListSem);
            if (station != null)
            {
                station.SendData(item.Length, item.Data);
            }
            else
            {
                IPTTrace.Trace(IptDiagLvl.N, IptTL.ER, item.SubscriberNr, "IptData::SendThread: ERROR - unknown station 0x{0:X} ", new object[] { item.SubscriberNr });
            }
        }
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException if the subscriber number is already registered. The
    /// new station takes its driver type from GlobalData, not from the instance this is called on.
    /// </summary>
    public void AddStation(uint inSubscriberNr, string pLoginName, string pPassword, int iWatchdogTime, int iWatchdogIdleTime, sbyte StationInfo, sbyte ConnectionType)
    {
        IPTStation station1 = new IPTStation();
        station1.Init(inSubscriberNr, pLoginName, pPassword, (ushort)iWatchdogTime, (ushort)iWatchdogIdleTime, (uint)GlobalData.sDriverType, (byte)StationInfo, (byte)ConnectionType);
        StationList.Add(inSubscriberNr, station1);
    }

    /// <summary>
    /// Returns 0 when the message is queued and 1 when inData is null. Only the pointer is queued,
    /// so the buffer must stay valid until SendThread has handed it to the station. Pulse wakes the
    /// send thread if it is waiting on an empty queue.
    /// </summary>
    public int AddToQueue(uint inSubsrciber, uint inLength, sbyte* inData)
    {
        if (inData != null)
        {
            IPTMsgQData iptmsgqdata;
            System.Threading.Monitor.Enter(sendQueue);
            iptmsgqdata = new IPTMsgQData();
            iptmsgqdata.SetValues(inSubsrciber, inLength, inData);
            sendQueue.Enqueue(iptmsgqdata);
            System.Threading.Monitor.Pulse(sendQueue);
            System.Threading.Monitor.Exit(sendQueue);
            return 0;
        }
        return 1;
    }
}
