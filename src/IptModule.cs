using System;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// The driver's frame code. A frame is a 10-byte header, then Length bytes of payload:
/// byte 0 type, byte 1 the sender's send sequence number, bytes 2-5 subscriber number, bytes 6-9
/// payload length (both little-endian). The header stays plain; the payload is encrypted with the
/// HC-128 state on a secure connection, else XORed with the 32-byte scramble key.
/// </summary>
public static unsafe partial class IptModule
{
    public const byte FrameData = 1;
    public const byte FrameWatchdogRequest = 2;
    public const byte FrameWatchdogResponse = 3;
    public const byte FrameReLoginRequest = 4;
    public const byte FrameReLoginResponse = 5;
    public const int HeaderLength = 10;
    // One lock for every send, so that frames do not interleave and keystream order is wire order.
    private static readonly object sendLock = new object();

    /// <summary>
    /// Returns the bytes sent, 0 on error.
    /// </summary>
    public static uint SendFrame(ulong socket, byte type, byte seqNr, sbyte* scrambleKey, uint subscriberNr, uint length, sbyte* data, bool secure, HC128_State_S* state)
    {
        byte[] frame = new byte[HeaderLength + length];
        frame[0] = type;
        frame[1] = seqNr;
        BitConverter.TryWriteBytes(new Span<byte>(frame, 2, 4), subscriberNr);
        BitConverter.TryWriteBytes(new Span<byte>(frame, 6, 4), length);
        if (length != 0)
        {
            Marshal.Copy((IntPtr)data, frame, HeaderLength, (int)length);
        }
        System.Threading.Monitor.Enter(sendLock);
        try
        {
            Scramble(frame, HeaderLength, scrambleKey, secure, state);
            fixed (byte* p = frame)
            {
                int sent = 0;
                while (sent < frame.Length)
                {
                    int count = IptModule.send(socket, p + sent, frame.Length - sent);
                    if (count <= 0)
                    {
                        return 0;
                    }
                    sent += count;
                }
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(sendLock);
        }
        return (uint)frame.Length;
    }

    public static uint SendWatchdogRequest(ulong socket, byte seqNr, sbyte* scrambleKey, uint subscriberNr, bool secure, HC128_State_S* state)
    {
        return SendFrame(socket, FrameWatchdogRequest, seqNr, scrambleKey, subscriberNr, 0, null, secure, state);
    }

    /// <summary>
    /// Reads one whole frame and unscrambles or decrypts its payload. False when the socket closed
    /// or failed.
    /// </summary>
    public static bool ReceiveFrame(ulong socket, sbyte* scrambleKey, bool secure, HC128_State_S* state, out byte type, out byte[] data)
    {
        byte[] header = new byte[HeaderLength];
        type = 0;
        data = null;
        if (!ReceiveAll(socket, header))
        {
            return false;
        }
        type = header[0];
        data = new byte[BitConverter.ToUInt32(header, 6)];
        if (!ReceiveAll(socket, data))
        {
            return false;
        }
        Scramble(data, 0, scrambleKey, secure, state);
        return true;
    }

    public static HC128_State_S* HC128Init(byte[] key, byte[] iv)
    {
        HC128Engine engine = new HC128Engine();
        engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
        HC128_State_S* state = (HC128_State_S*)Marshal.AllocHGlobal(sizeof(HC128_State_S));
        state->Engine = GCHandle.ToIntPtr(GCHandle.Alloc(engine));
        return state;
    }

    public static void HC128Free(HC128_State_S* state)
    {
        if (state != null)
        {
            GCHandle.FromIntPtr(state->Engine).Free();
            Marshal.FreeHGlobal((IntPtr)state);
        }
    }

    // Encrypting and decrypting are the same keystream XOR, and so is scrambling.
    private static void Scramble(byte[] buffer, int offset, sbyte* scrambleKey, bool secure, HC128_State_S* state)
    {
        int length = buffer.Length - offset;
        if (secure)
        {
            HC128Engine engine = (HC128Engine)GCHandle.FromIntPtr(state->Engine).Target;
            engine.ProcessBytes(buffer, offset, length, buffer, offset);
            return;
        }
        for (int i = 0; i < length; i++)
        {
            buffer[offset + i] ^= (byte)scrambleKey[i % 0x20];
        }
    }

    private static bool ReceiveAll(ulong socket, Span<byte> buffer)
    {
        fixed (byte* p = buffer)
        {
            int received = 0;
            while (received < buffer.Length)
            {
                int count = IptModule.recv(socket, p + received, buffer.Length - received);
                if (count <= 0)
                {
                    return false;
                }
                received += count;
            }
        }
        return true;
    }
}
