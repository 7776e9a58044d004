/*
 * Sets the driver up once as a master-side caller would, builds stations and loopback socket
 * pairs, writes raw frames and records every callback per subscriber number in concurrent
 * collections. Parallel tests read only their own numbers from these records and poll them with
 * WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// The timer tests wait real minutes; they run side by side.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

/// <summary>
/// Test helpers: the driver as a caller sets it up (driver type 1, Init once for all tests),
/// loopback socket pairs, and the callbacks kept per subscriber number.
/// </summary>
public static unsafe class Link
{
    /// <summary>
    /// Payloads are copied out because the callback's pointer is pinned only while HandleFrame's
    /// fixed block runs.
    /// </summary>
    public static readonly ConcurrentDictionary<uint, ConcurrentQueue<byte[]>> Received = new ConcurrentDictionary<uint, ConcurrentQueue<byte[]>>();
    public static readonly ConcurrentDictionary<uint, ConcurrentQueue<string>> Logs = new ConcurrentDictionary<uint, ConcurrentQueue<string>>();
    /// <summary>
    /// Counts link status callbacks per number; the status value itself is not kept.
    /// </summary>
    public static readonly ConcurrentDictionary<uint, int> OfflineCalls = new ConcurrentDictionary<uint, int>();

    /// <summary>
    /// The static constructor runs once before first use, so Init and the callbacks are set once
    /// for every test.
    /// </summary>
    static Link()
    {
        IPTData.GlobalData.setDriverType(1);
        IPTData.GlobalData.Init();
        IPTCallBackFct.IptRecvData = (nr, length, data) => Received.GetOrAdd(nr, _ => new ConcurrentQueue<byte[]>()).Enqueue(new Span<byte>(data, (int)length).ToArray());
        IPTCallBackFct.IptLogMsg = (type, nr, msg) => Logs.GetOrAdd(nr, _ => new ConcurrentQueue<string>()).Enqueue(msg);
        IPTCallBackFct.IptStationStatus = (nr, status) => OfflineCalls.AddOrUpdate(nr, 1, (_, n) => n + 1);
    }

    /// <summary>
    /// A master station registered through IPTData.AddStation.
    /// </summary>
    public static IPTStation AddStation(uint nr)
    {
        // The lock covers adding and looking up, matching the lock ReceiveThread takes when it
        // removes a station.
        System.Threading.Monitor.Enter(IPTData.stationListSem);
        try
        {
            IPTData.GlobalData.AddStation(nr, "login", "pw", 0, 0, 0, 0);
            return IPTData.StationList[nr];
        }
        finally
        {
            System.Threading.Monitor.Exit(IPTData.stationListSem);
        }
    }

    public static IPTStation Station(uint nr, uint devType, ushort wdMin = 0, ushort idleMin = 0, string pw = "pw")
    {
        // The station is built directly and never enters the station list; device type 1 is the
        // master, 2 the slave.
        IPTStation station = new IPTStation();
        station.Init(nr, "login", pw, wdMin, idleMin, devType, 0, 0);
        return station;
    }

    public static void Secure(IPTStation station)
    {
        // Both ends need the same key and nonces; CreateHC128States swaps the nonces by device
        // type to pair the streams.
        station.setEncKey(Bytes(16, 1));
        station.setNonce1(Bytes(16, 2));
        station.setNonce2(Bytes(16, 3));
        station.setSecureConnection(true);
        station.setConnectionLifeTime(1);
    }

    public static byte[] Bytes(int length, byte step)
    {
        byte[] bytes = new byte[length];
        for (int i = 0; i < length; i++)
        {
            // Bytes(4, 2) gives 1, 3, 5, 7; larger values wrap modulo 256.
            bytes[i] = (byte)(i * step + 1);
        }
        return bytes;
    }

    /// <summary>
    /// Starts the station on one end of a loopback connection and returns the other end.
    /// </summary>
    public static Socket Start(IPTStation station)
    {
        // Port 0 lets the system pick a free port, so parallel tests do not collide.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        peer.Connect(listener.LocalEndpoint);
        Socket own = listener.AcceptSocket();
        listener.Stop();
        station.Startup(IptModule.SocketHandle(own));
        station.StartReceive();
        return peer;
    }

    public static void Connect(IPTStation master, IPTStation slave)
    {
        Socket peer = Start(master);
        // The slave takes the other end itself, so master and slave exchange frames directly.
        slave.Startup(IptModule.SocketHandle(peer));
        slave.StartReceive();
    }

    /// <summary>
    /// A copy the library may keep: AddToQueue stores the pointer until the send.
    /// </summary>
    public static sbyte* Data(byte[] bytes)
    {
        IntPtr p = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        return (sbyte*)p;
    }

    public static int Queue(IPTStation slave, byte[] bytes)
    {
        return slave.AddToQueue((uint)bytes.Length, Data(bytes));
    }

    public static byte[][] Got(uint nr)
    {
        // GetOrAdd makes a number with nothing received give an empty array, and ToArray is a
        // snapshot.
        return Received.GetOrAdd(nr, _ => new ConcurrentQueue<byte[]>()).ToArray();
    }

    public static bool Logged(uint nr, string text)
    {
        foreach (string msg in Logs.GetOrAdd(nr, _ => new ConcurrentQueue<string>()))
        {
            if (msg.Contains(text))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A plain frame, as sent with a zero scramble key.
    /// </summary>
    public static byte[] Frame(byte type, uint nr, byte[] payload)
    {
        byte[] frame = new byte[10 + payload.Length];
        // Byte 1, the send sequence number, is left 0; the payload goes in unchanged.
        frame[0] = type;
        BitConverter.TryWriteBytes(new Span<byte>(frame, 2, 4), nr);
        BitConverter.TryWriteBytes(new Span<byte>(frame, 6, 4), payload.Length);
        payload.CopyTo(frame, 10);
        return frame;
    }

    /// <summary>
    /// Polls every 20 ms for up to 5 s by default and returns false on timeout, so a failing
    /// Assert.True reports instead of hanging.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }
}
