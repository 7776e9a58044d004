using System;
using System.Text;
using System.Threading;

public unsafe partial class IPTStation
{
    /// <summary>
    /// Called by IPTData.AddStation. The values other than the number and connection type are set
    /// as Update sets them.
    /// </summary>
    public void Init(uint inSubscriberNr, string inLogin, string inPW, ushort inWDTime, ushort inWDIdleTime, uint devType, byte StationInfo, byte ConnectionType)
    {
        this.SubscriberNr = inSubscriberNr;
        this.ConnectionType = ConnectionType;
        this.Update(inLogin, inPW, inWDTime, inWDIdleTime, devType, StationInfo, ConnectionType);
    }

    /// <summary>
    /// The send job: one data frame. Used by the driver's send thread (master) and by SendThread
    /// (slave). A failed send ends the connection.
    /// </summary>
    public void SendData(uint inLength, sbyte* inData)
    {
        System.Threading.Monitor.Enter(this.sendJobIsRunning);
        if (this.SendCountedFrame(IptModule.FrameData, inLength, inData) != 0)
        {
            Interlocked.Increment(ref IPTData.sendMessageCount);
        }
        else
        {
            this.ShutDown(IPTLogoutType.SocketError);
        }
        System.Threading.Monitor.Exit(this.sendJobIsRunning);
    }

    /// <summary>
    /// Sends one frame with the current send sequence number, then counts it. Returns the bytes sent,
    /// 0 on error.
    /// </summary>
    private uint SendCountedFrame(byte type, uint inLength, sbyte* inData)
    {
        uint sent = IptModule.SendFrame(this.Socket, type, this.sendSequenceNr, this.ScrambleKey, this.SubscriberNr, inLength, inData, this.secureConnection, this.HCSendState);
        if (sent != 0)
        {
            this.increaseSendSeqenceNr();
            this.incrementStatisticTX(sent);
        }
        return sent;
    }

    /// <summary>
    /// Slave side: sends what AddToQueue put in myQueue until the connection closes.
    /// </summary>
    private void SendThread()
    {
        while (!this.closeConnection)
        {
            IPTMsg_S item = null;
            System.Threading.Monitor.Enter(this.myQueue);
            if ((this.myQueue.Count == 0) && !this.closeConnection)
            {
                // AddToQueue and ShutDown pulse the queue.
                System.Threading.Monitor.Wait(this.myQueue);
            }
            if ((this.myQueue.Count != 0) && !this.closeConnection)
            {
                item = this.myQueue.Dequeue();
            }
            System.Threading.Monitor.Exit(this.myQueue);
            if (item != null)
            {
                this.SendData(item.Length, item.Data);
            }
        }
    }

    /// <summary>
    /// Serves the socket it started on until the connection closes, then ends the link.
    /// </summary>
    private void ReceiveThread()
    {
        ulong socket = this.Socket;
        // select waits at most 100 ms, so a closed connection is seen within that time.
        while (!this.closeConnection && (this.Socket == socket))
        {
            int ready = IptModule.select(socket, 100);
            if (ready == 0)
            {
                continue;
            }
            byte type;
            byte[] data;
            if ((ready < 0) || !IptModule.ReceiveFrame(socket, this.ScrambleKey, this.secureConnection, this.HCReceiveState, out type, out data))
            {
                this.ShutDown(IPTLogoutType.SocketError);
                break;
            }
            System.Threading.Monitor.Enter(this.receiveSema);
            this.increaseRecvSeqenceNr();
            this.incrementStatisticRX((uint)(IptModule.HeaderLength + data.Length));
            // Any frame counts as a sign of life.
            this.ResetWatchdogTimer();
            IPTTrace.Trace(IptDiagLvl.MI, IptTL.IL, this.SubscriberNr, "IptStation::ReceiveThread: frame type {0} received ", new object[] { type });
            this.HandleFrame(type, data);
            System.Threading.Monitor.Exit(this.receiveSema);
        }
        if (this.Socket != socket)
        {
            // Startup has already given the station a new connection: only this one is closed.
            IptModule.closesocket(socket);
            return;
        }
        this.CloseSocket();
        this.LinkStatus = 0;
        this.watchdogTimer.Enabled = false;
        this.TimeoutTimer.Enabled = false;
        this.ConLifeTime_Timer.Enabled = false;
        if (!this.resetStationWithoutMessageToTCM && (IPTCallBackFct.IptStationStatus != null))
        {
            System.Threading.Monitor.Enter(this.callBackSemaphore);
            IPTCallBackFct.IptStationStatus(this.SubscriberNr, this.LinkStatus);
            System.Threading.Monitor.Exit(this.callBackSemaphore);
        }
        if (this.removeStationAfterShutdown)
        {
            System.Threading.Monitor.Enter(IPTData.stationListSem);
            IPTData.StationList.Remove(this.SubscriberNr);
            System.Threading.Monitor.Exit(IPTData.stationListSem);
        }
    }

    private void HandleFrame(byte type, byte[] data)
    {
        switch (type)
        {
            case IptModule.FrameData:
                Interlocked.Increment(ref IPTData.receivedMessageCount);
                if (IPTCallBackFct.IptRecvData != null)
                {
                    System.Threading.Monitor.Enter(this.callBackSemaphore);
                    fixed (byte* p = data)
                    {
                        IPTCallBackFct.IptRecvData(this.SubscriberNr, (uint)data.Length, (sbyte*)p);
                    }
                    System.Threading.Monitor.Exit(this.callBackSemaphore);
                }
                break;
            case IptModule.FrameWatchdogRequest:
                this.watchdogRequestReceived = true;
                this.SendCountedFrame(IptModule.FrameWatchdogResponse, 0, null);
                break;
            case IptModule.FrameWatchdogResponse:
                this.wachtdogResponseReceived = true;
                break;
            case IptModule.FrameReLoginRequest:
                if (data.AsSpan().SequenceEqual(this.ReLoginData()))
                {
                    // Assigning Interval restarts the countdown.
                    this.ConLifeTime_Timer.Interval = this.TimeoutTime + this.connectionLifeTime;
                    this.ConLifeTime_Timer.Enabled = true;
                    this.SendCountedFrame(IptModule.FrameReLoginResponse, 0, null);
                }
                else
                {
                    IPTTrace.Trace(IptDiagLvl.N, IptTL.ER, this.SubscriberNr, "IptStation::ReceiveThread: Re-Login with wrong login name or password ", new object[0]);
                    this.ShutDown(IPTLogoutType.CloseConnection);
                }
                break;
            case IptModule.FrameReLoginResponse:
                this.reloginIsRunning = false;
                break;
            default:
                this.ShutDown(IPTLogoutType.UnexpectedMessage);
                break;
        }
    }

    /// <summary>
    /// Payload of a re-login request: login name and password, separated by a 0 byte.
    /// </summary>
    private byte[] ReLoginData()
    {
        return Encoding.UTF8.GetBytes(this.LoginName + "\0" + this.Password);
    }

    /// <summary>
    /// Runs once per connection: waits for the running send job, then shuts down.
    /// </summary>
    public void ShutDownAfterSendJobIsFinished(IPTLogoutType type)
    {
        System.Threading.Monitor.Enter(this.myShutdown);
        if (!this.shutdownAlreadyRunning)
        {
            this.shutdownAlreadyRunning = true;
            System.Threading.Monitor.Enter(this.sendJobIsRunning);
            this.ShutDown(type);
            System.Threading.Monitor.Exit(this.sendJobIsRunning);
        }
        System.Threading.Monitor.Exit(this.myShutdown);
    }

    /// <summary>
    /// Slave side, called with the relogin and receive locks held. The master's re-login response
    /// clears reloginIsRunning.
    /// </summary>
    private void executeReLogin()
    {
        this.reloginIsRunning = true;
        byte[] data = this.ReLoginData();
        fixed (byte* p = data)
        {
            if (this.SendCountedFrame(IptModule.FrameReLoginRequest, (uint)data.Length, (sbyte*)p) == 0)
            {
                this.reloginIsRunning = false;
                this.ShutDown(IPTLogoutType.SocketError);
            }
        }
    }

    /// <summary>
    /// The slave sends with nonce1 and receives with nonce2, the master the other way round.
    /// </summary>
    private void CreateHC128States()
    {
        IptModule.HC128Free(this.HCSendState);
        IptModule.HC128Free(this.HCReceiveState);
        this.HCSendState = IptModule.HC128Init(this.encKey, (this.DevType == 2) ? this.nonce1 : this.nonce2);
        this.HCReceiveState = IptModule.HC128Init(this.encKey, (this.DevType == 2) ? this.nonce2 : this.nonce1);
    }
}
