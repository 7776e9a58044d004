using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Does the caller's part on loopback: configures the driver, opens or accepts the TCP connection
/// and hands the socket to station 0x100.
///   master PORT [secure]: answers each data message with the same bytes.
///   slave HOST PORT [secure]: sends each line typed on standard input.
/// </summary>
public static unsafe class Program
{
    private const uint StationNr = 0x100;

    public static void Main(string[] args)
    {
        bool master = args[0] == "master";
        bool secure = args[args.Length - 1] == "secure";
        Trace.Listeners.Add(new ConsoleTraceListener());
        IPTTrace.DiagLevel = IptDiagLvl.MI;
        IPTCallBackFct.IptLogMsg = (type, nr, msg) => Console.WriteLine("log 0x{0:X}: {1}", nr, msg);
        IPTCallBackFct.IptStationStatus = (nr, status) => Console.WriteLine("station 0x{0:X}: link status {1}", nr, status);
        IPTCallBackFct.IptRecvData = (nr, length, data) =>
        {
            Console.WriteLine("received from 0x{0:X}: {1}", nr, Encoding.UTF8.GetString((byte*)data, (int)length));
            if (master)
            {
                IPTData.GlobalData.AddToQueue(nr, length, Copy(new ReadOnlySpan<byte>(data, (int)length)));
            }
        };
        IPTData.GlobalData.setDriverType(master ? 1 : 2);
        IPTData.GlobalData.Init();
        IPTData.GlobalData.AddStation(StationNr, "station", "secret", 1, 1, 0, 0);
        IPTStation station = IPTData.StationList[StationNr];
        if (master)
        {
            IPTData.GlobalData.setPortNumber(int.Parse(args[1]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, IPTData.GlobalData.getPortNumber());
            listener.Start();
            while (true)
            {
                Socket socket = listener.AcceptSocket();
                // A new login replaces a link that is still up.
                station.CloseStation(IPTLogoutType.MasterResetSlaveStationWithoutMessageToTCM);
                Start(station, socket, secure);
            }
        }
        Socket connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        connection.Connect(args[1], int.Parse(args[2]));
        Start(station, connection, secure);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // An empty line is handed on as no data.
            sbyte* data = (line.Length == 0) ? null : Copy(Encoding.UTF8.GetBytes(line));
            Console.WriteLine("AddToQueue: {0}", station.AddToQueue((uint)Encoding.UTF8.GetByteCount(line), data));
        }
    }

    private static void Start(IPTStation station, Socket socket, bool secure)
    {
        if (secure)
        {
            // The login that would agree on these is the caller's: here both sides use the same.
            station.setEncKey(Encoding.ASCII.GetBytes("example key 0123"));
            station.setNonce1(Encoding.ASCII.GetBytes("example nonce 01"));
            station.setNonce2(Encoding.ASCII.GetBytes("example nonce 02"));
            station.setSecureConnection(true);
            station.setConnectionLifeTime(1);
        }
        station.Startup(IptModule.SocketHandle(socket));
        station.StartReceive();
    }

    // The driver keeps the pointer until the message is sent, so each message gets its own copy.
    private static sbyte* Copy(ReadOnlySpan<byte> bytes)
    {
        IntPtr p = Marshal.AllocHGlobal(bytes.Length);
        bytes.CopyTo(new Span<byte>((void*)p, bytes.Length));
        return (sbyte*)p;
    }
}
