/*
 * Runs stations end to end over loopback TCP through Link's helpers. The tests cover registration,
 * queueing, receive counting, how links end, Update, scramble keys and sequence number wrap. They
 * run in parallel and share callback records, the station list and global counters, so each test
 * uses its own subscriber numbers and polls with WaitFor.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

public unsafe class DriverTests
{
    [Fact]
    public void AddStationRegistersEachNumberOnce()
    {
        IPTStation station = Link.AddStation(0x1001);
        Assert.Equal(0x1001u, station.getSubscriberNr());
        Assert.Equal(1u, station.getDeviceType());
        Assert.Throws<ArgumentException>(() => Link.AddStation(0x1001));
    }

    [Fact]
    public void MasterSendsThroughTheDriverQueue()
    {
        IPTStation master = Link.AddStation(0x1002);
        IPTStation slave = Link.Station(0x1002, 2);
        Link.Connect(master, slave);
        // Payloads of 3, 1 and 100 bytes; Bytes(100, 7) wraps past 255, e.g. index 37 gives 260,
        // stored as 4.
        byte[][] sent = { new byte[] { 1, 2, 3 }, new byte[] { 4 }, Link.Bytes(100, 7) };
        foreach (byte[] data in sent)
        {
            // The master queues by subscriber number through IPTData; 0 means accepted, and each
            // message gets its own unmanaged copy.
            Assert.Equal(0, IPTData.GlobalData.AddToQueue(0x1002, (uint)data.Length, Link.Data(data)));
        }
        // Null data is refused with 1, so only the three payloads should arrive, in queue order.
        Assert.Equal(1, IPTData.GlobalData.AddToQueue(0x1002, 1, null));
        Assert.True(Link.WaitFor(() => Link.Got(0x1002).Length == 3));
        Assert.Equal(sent, Link.Got(0x1002));
    }

    [Fact]
    public void SlaveSendsThroughItsQueue()
    {
        IPTStation master = Link.Station(0x1003, 1);
        IPTStation slave = Link.Station(0x1003, 2);
        Link.Connect(master, slave);
        Assert.Equal(0, Link.Queue(slave, new byte[] { 9, 8, 7 }));
        Assert.Equal(1, slave.AddToQueue(3, null));
        Assert.True(Link.WaitFor(() => Link.Got(0x1003).Length == 1));
        Assert.Equal(new byte[] { 9, 8, 7 }, Link.Got(0x1003)[0]);
        slave.CloseStation(IPTLogoutType.CloseConnection);
        Assert.Equal(2, Link.Queue(slave, new byte[] { 1, 1, 1 }));
    }

    [Fact]
    public void ReceiveCountsFramesAndEndsTheLink()
    {
        IPTStation station = Link.Station(0x1004, 1);
        Socket peer = Link.Start(station);
        uint before = IPTData.receivedMessageCount;
        peer.Send(Link.Frame(1, 0x1004, new byte[] { 1, 2, 3 }));
        Assert.True(Link.WaitFor(() => Link.Got(0x1004).Length == 1));
        IptStatisticData_S statistics = (IptStatisticData_S)typeof(IPTStation).GetField("Statistics", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(station);
        // 13 is the 10-byte header plus the 3-byte payload, as ReceiveThread counts HeaderLength +
        // data.Length.
        Assert.Equal(13u, statistics.lIP_RX);
        Assert.Equal(1, station.getRecvSeqenceNr());
        // The counter is global and other tests raise it in parallel, so only growth is checked.
        Assert.True(IPTData.receivedMessageCount > before);

        // An unknown frame type ends the link, and the socket is closed.
        peer.Send(Link.Frame(9, 0x1004, new byte[0]));
        // Type 9 matches none of the five frame constants, so HandleFrame shuts the link down as
        // UnexpectedMessage.
        Assert.True(Link.WaitFor(() => station.getLinkStatus() == 0));
        Assert.True(Link.Logged(0x1004, "Unexpected Message"));
        Assert.Equal(0, peer.Receive(new byte[16]));

        // A peer that closes ends the link as a socket error, with a message to the TCM.
        IPTStation other = Link.Station(0x1014, 1);
        // Closing the peer at once makes ReceiveFrame fail; ShutDown(SocketError) then leads
        // ReceiveThread to call IptStationStatus, which Link records in OfflineCalls.
        Link.Start(other).Close();
        Assert.True(Link.WaitFor(() => Link.OfflineCalls.ContainsKey(0x1014)));
        Assert.Equal(0, other.getLinkStatus());
        Assert.True(Link.Logged(0x1014, "Socket Fehler"));
    }

    [Fact]
    public void UpdateDropsALiveLinkOnlyForLoginValues()
    {
        IPTStation station = Link.Station(0x1005, 1, 1, 1);
        Link.Start(station);
        // Only the idle time differs from the values given at Init, and the link is expected to
        // stay up.
        station.Update("login", "pw", 1, 2, 1, 0, 0);
        Thread.Sleep(300);
        Assert.Equal(1, station.getLinkStatus());
        Assert.False(station.getCloseConnection());
        station.Update("login", "new", 1, 2, 1, 0, 0);
        Assert.True(Link.WaitFor(() => station.getLinkStatus() == 0));
    }

    [Fact]
    public void CloseStationEndsTheLinkAsAsked()
    {
        IPTStation removed = Link.AddStation(0x1009);
        Link.Connect(removed, Link.Station(0x1009, 2));
        removed.CloseStation(IPTLogoutType.RemoveStation);
        Assert.True(Link.WaitFor(() => Link.OfflineCalls.ContainsKey(0x1009)));
        // ReceiveThread removes the station under stationListSem, so the check takes the same
        // lock.
        Assert.True(Link.WaitFor(() => { lock (IPTData.stationListSem) { return !IPTData.StationList.ContainsKey(0x1009); } }));

        IPTStation reset = Link.Station(0x1019, 1);
        Socket peer = Link.Start(reset);
        // With this logout type ReceiveThread is expected to skip IptStationStatus, so no
        // OfflineCalls entry appears even though the socket closes.
        reset.CloseStation(IPTLogoutType.MasterResetSlaveStationWithoutMessageToTCM);
        Assert.Equal(0, peer.Receive(new byte[16]));
        Thread.Sleep(300);
        Assert.Equal(0, reset.getLinkStatus());
        Assert.False(Link.OfflineCalls.ContainsKey(0x1019));
        // Disposing the closed station releases its timers and scramble key.
        System.Timers.Timer timer = (System.Timers.Timer)typeof(IPTStation).GetField("watchdogTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reset);
        reset.Dispose();
        Assert.Throws<ObjectDisposedException>(() => timer.Start());
        Assert.True(reset.getScrambleKey() == null);

        IPTStation idle = Link.Station(0x1029, 1);
        idle.CloseStation(IPTLogoutType.CloseConnection);
        Assert.False(idle.getCloseConnection());
    }

    [Fact]
    public void ScrambleKeysMustMatch()
    {
        // 40 bytes exceeds the 32-byte key, so bytes 32 to 39 reuse key bytes 0 to 7 through i %
        // 0x20.
        byte[] data = Link.Bytes(40, 3);
        for (uint nr = 0x100A; nr <= 0x100B; nr++)
        {
            IPTStation master = Link.Station(nr, 1);
            IPTStation slave = Link.Station(nr, 2);
            for (int i = 0; i < 0x20; i++)
            {
                master.getScrambleKey()[i] = (sbyte)(i + 5);
                // The second pair's keys differ in every byte.
                slave.getScrambleKey()[i] = (sbyte)(i + ((nr == 0x100A) ? 5 : 6));
            }
            Link.Connect(master, slave);
            Link.Queue(slave, data);
            Assert.True(Link.WaitFor(() => Link.Got(nr).Length == 1));
            // With differing keys the first byte 1 becomes 1 ^ 5 ^ 6 = 2, so the payloads differ.
            Assert.Equal(nr == 0x100A, data.AsSpan().SequenceEqual(Link.Got(nr)[0]));
        }
    }

    [Fact]
    public void SequenceNumbersWrapThroughOneToFE()
    {
        IPTStation station = new IPTStation();
        for (int i = 0; i < 0xfd; i++)
        {
            station.increaseSendSeqenceNr();
            station.increaseRecvSeqenceNr();
        }
        // The test expects 0xfe after 0xfd steps and 1 after one more, so both counters wrap from
        // 0xfe straight to 1, skipping 0 and 0xff.
        Assert.Equal(0xfe, station.getSendSeqenceNr());
        Assert.Equal(0xfe, station.getRecvSeqenceNr());
        station.increaseSendSeqenceNr();
        station.increaseRecvSeqenceNr();
        Assert.Equal(1, station.getSendSeqenceNr());
        Assert.Equal(1, station.getRecvSeqenceNr());
    }
}
