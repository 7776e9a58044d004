// Stand-in for the Win32 calls the driver makes (Winsock and the process heap). It hands on to
// System.Net.Sockets and NativeMemory, so the driver runs over real TCP sockets off Windows.
// A socket handle is a number registered by SocketHandle, as accept() or connect() would give it.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

public static unsafe partial class IptModule
{
    // WSAENOTSOCK: the handle is not a socket.
    private const int WSAENOTSOCK = 10038;
    private static readonly ConcurrentDictionary<ulong, Socket> Sockets = new ConcurrentDictionary<ulong, Socket>();
    private static long lastHandle = 0x100;
    [ThreadStatic]
    private static int lastError;

    /// <summary>
    /// Registers a connected socket and returns its handle.
    /// </summary>
    public static ulong SocketHandle(Socket socket)
    {
        ulong handle = (ulong)Interlocked.Increment(ref lastHandle);
        Sockets[handle] = socket;
        return handle;
    }

    /// <summary>
    /// Zeroed memory.
    /// </summary>
    public static void* HeapAlloc(ulong size)
    {
        return NativeMemory.AllocZeroed((nuint)size);
    }

    public static void HeapFree(void* p)
    {
        NativeMemory.Free(p);
    }

    public static int closesocket(ulong s)
    {
        Socket socket;
        if (!Sockets.TryRemove(s, out socket))
        {
            lastError = WSAENOTSOCK;
            return -1;
        }
        socket.Close();
        return 0;
    }

    public static int WSAGetLastError()
    {
        return lastError;
    }

    public static void Sleep(int ms)
    {
        Thread.Sleep(ms);
    }

    public static int send(ulong s, byte* buf, int len)
    {
        IntPtr p = (IntPtr)buf;
        return Call(s, socket => socket.Send(new ReadOnlySpan<byte>((void*)p, len)));
    }

    /// <summary>
    /// 0 when the peer closed, -1 on error.
    /// </summary>
    public static int recv(ulong s, byte* buf, int len)
    {
        IntPtr p = (IntPtr)buf;
        return Call(s, socket => socket.Receive(new Span<byte>((void*)p, len)));
    }

    /// <summary>
    /// 1 readable (or closed by the peer), 0 timeout, -1 error.
    /// </summary>
    public static int select(ulong s, int timeoutMs)
    {
        return Call(s, socket => socket.Poll(timeoutMs * 1000, SelectMode.SelectRead) ? 1 : 0);
    }

    private static int Call(ulong s, Func<Socket, int> call)
    {
        Socket socket;
        if (!Sockets.TryGetValue(s, out socket))
        {
            lastError = WSAENOTSOCK;
            return -1;
        }
        try
        {
            return call(socket);
        }
        catch (SocketException e)
        {
            lastError = (int)e.SocketErrorCode;
            return -1;
        }
        catch (ObjectDisposedException)
        {
            lastError = WSAENOTSOCK;
            return -1;
        }
    }
}
