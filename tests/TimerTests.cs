/*
 * Tests the link watchdog and secure-link timers with stations built by the Link helper. Each case
 * sleeps for a fixed time and then checks link status and receive sequence numbers. A status of 1
 * means the link is up and 0 means it has dropped. Cases that share a class run as parallel tasks,
 * and each uses its own station id so their results in Link.OfflineCalls and Link.Got stay apart.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The timers run in whole minutes: each class waits about two and a half minutes, side by side with
// the others, and runs its cases side by side too.

public class SlaveWatchdogTests
{
    [Fact]
    public async Task SlaveKeepsAnsweredLinkAndDropsSilentPeer()
    {
        // A master and a slave on the same id are linked directly, so after 150 s both must still
        // be up and each must have received at least one frame.
        Task answered = Task.Run(() =>
        {
            IPTStation master = Link.Station(0x1601, 1, 1, 1);
            IPTStation slave = Link.Station(0x1601, 2, 1, 1);
            Link.Connect(master, slave);
            Thread.Sleep(150000);
            Assert.True(master.getRecvSeqenceNr() >= 1);
            Assert.True(slave.getRecvSeqenceNr() >= 1);
            Assert.Equal(1, master.getLinkStatus());
            Assert.Equal(1, slave.getLinkStatus());
        });
        Task silent = Task.Run(() =>
        {
            IPTStation slave = Link.Station(0x1602, 2, 1, 1);
            // The slave talks only to a raw socket that reads and never answers.
            Socket peer = Link.Start(slave);
            ConcurrentQueue<byte> read = new ConcurrentQueue<byte>();
            Task.Run(() =>
            {
                byte[] buffer = new byte[64];
                int n;
                // Receive returns 0 once the peer closes, which ends this reader; every byte read
                // is queued in arrival order.
                while ((n = peer.Receive(buffer)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        read.Enqueue(buffer[i]);
                    }
                }
            });
            // At 90 s the link must still be up and the first byte read must be 2.
            Thread.Sleep(90000);
            Assert.Equal(1, slave.getLinkStatus());
            // The watchdog request went out after one minute.
            Assert.True(read.TryPeek(out byte type) && (type == 2));
            // Within a further 60 s the unanswered slave must drop and its id must be reported
            // offline.
            Assert.True(Link.WaitFor(() => slave.getLinkStatus() == 0, 60000));
            Assert.True(Link.OfflineCalls.ContainsKey(0x1602));
        });
        await Task.WhenAll(answered, silent);
    }
}

public class MasterWatchdogTests
{
    [Fact]
    public void MasterDropsSilentStation()
    {
        IPTStation master = Link.Station(0x1701, 1, 1, 1);
        Link.Start(master);
        // The master must still be up at 100 s and down before 150 s.
        Thread.Sleep(100000);
        Assert.Equal(1, master.getLinkStatus());
        Assert.True(Link.WaitFor(() => master.getLinkStatus() == 0, 50000));
        Assert.True(Link.OfflineCalls.ContainsKey(0x1701));
    }
}

public class SecureConnectionTests
{
    [Fact]
    public async Task SecureLinkEncryptsAndNeedsReLogin()
    {
        Task relogin = Task.Run(() =>
        {
            IPTStation master = Link.Station(0x1801, 1, 0, 1);
            IPTStation slave = Link.Station(0x1801, 2, 0, 1);
            Link.Secure(master);
            Link.Secure(slave);
            Socket toSlave = Link.Start(slave);
            Socket toMaster = Link.Start(master);
            // The 20 data bytes should arrive as one 30-byte frame whose bytes from offset 10
            // differ from the data.
            byte[] data = Link.Bytes(20, 1);
            Link.Queue(slave, data);
            byte[] frame = new byte[30];
            Assert.True(Link.WaitFor(() => toSlave.Available == 30));
            toSlave.Receive(frame);
            Assert.False(frame.AsSpan(10).SequenceEqual(data));
            // Handing the captured frame to the master must yield exactly one delivery under the
            // id, equal to the original data.
            toMaster.Send(frame);
            Assert.True(Link.WaitFor(() => Link.Got(0x1801).Length == 1));
            Assert.Equal(data, Link.Got(0x1801)[0]);
            // From here on the test only passes the bytes on, both ways.
            Task.Run(() => Relay(toSlave, toMaster));
            Task.Run(() => Relay(toMaster, toSlave));
            Thread.Sleep(150000);
            // A count of at least 2 means the master received more frames after the data frame.
            Assert.True(master.getRecvSeqenceNr() >= 2);
            Assert.Equal(1, master.getLinkStatus());
            Assert.Equal(1, slave.getLinkStatus());
        });
        Task silent = Task.Run(() =>
        {
            IPTStation master = Link.Station(0x1802, 1, 0, 1);
            Link.Secure(master);
            Link.Start(master);
            Thread.Sleep(100000);
            Assert.Equal(1, master.getLinkStatus());
            Assert.True(Link.WaitFor(() => master.getLinkStatus() == 0, 50000));
        });
        Task wrongPassword = Task.Run(() =>
        {
            IPTStation master = Link.Station(0x1803, 1, 0, 1);
            // The slave differs only by the extra "other" argument, and the master is expected to
            // close within 90 s.
            IPTStation slave = Link.Station(0x1803, 2, 0, 1, "other");
            Link.Secure(master);
            Link.Secure(slave);
            Link.Connect(master, slave);
            Assert.True(Link.WaitFor(() => master.getLinkStatus() == 0, 90000));
            Assert.True(Link.Logged(0x1803, "Connection Close"));
        });
        await Task.WhenAll(relogin, silent, wrongPassword);
    }

    /// <summary>
    /// Copies bytes one way until Receive returns 0, sending only the n bytes just read.
    /// </summary>
    private static void Relay(Socket from, Socket to)
    {
        byte[] buffer = new byte[256];
        int n;
        while ((n = from.Receive(buffer)) > 0)
        {
            to.Send(buffer, n, SocketFlags.None);
        }
    }
}
