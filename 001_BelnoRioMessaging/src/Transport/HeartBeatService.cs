/*
 * Keeps a transport alive by sending a numbered one-way beat on each timer tick and tracking the
 * index of beats received from the peer. Invoke records the peer's latest index. Each tick sends a
 * beat and compares that index with the one seen on the previous tick, counting misses and
 * shutting the transport down with a TransportError once misses exceed the allowed number. Both
 * run under one lock, and peer-gone, shutdown and unregister events stop and dispose the timer.
 */
using System;
using System.Timers;

using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Transport.Socketplugin;

namespace BelnoRio.Messaging.Transport
{
    #region HeartBeatService
    internal class HeartBeatService : IServiceOneWay
    {
        private long heartBeatInterval;
        private int allowedMissedBeats;
        private HBLock aLock = new HBLock();
        private ResetLock rstLock = new ResetLock();
        private int sentIndx;
        private int recvIdx;
        private int recvIdxOld;
        private int remoteHBFailCount;
        private ITransport transport;
        private System.Timers.Timer heartBeatTimer;

        public HeartBeatService(int interval, int allowedMiss, ITransport transp)
        {
            sentIndx = 0;
            // Both start at -1, so until the peer's first beat arrives each tick counts as a miss.
            recvIdx = -1;
            recvIdxOld = -1;
            heartBeatInterval = interval;
            if (heartBeatInterval < 1000)
            {
                // too short interval could flush the system
                heartBeatInterval = 1000; // miliseconds.
            }
            allowedMissedBeats = allowedMiss;
            transport = transp;

            heartBeatTimer = new System.Timers.Timer(heartBeatInterval);
            heartBeatTimer.Elapsed +=new ElapsedEventHandler(OnTimeOutEvent);
            // AutoReset makes the timer fire every interval until stopped.
            heartBeatTimer.AutoReset = true;
        }

        // Start the hreat beat timer
        public void StartHeartBeat() 
        {
            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                Logger.LogLn("Heart beat started");
            
            // Sends index 0 right away instead of waiting a full interval for the first tick.
            heartBeatTimer.Start();
            SendAHeartBeat();
        }

        // Stop the heart beat timer
        public void StopHeartBeat() 
        {
            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                Logger.LogLn("Stopping Heart beat");

            heartBeatTimer.Stop();
            heartBeatTimer.Close();

            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                Logger.LogLn("Heart beat stoped");

        }

        // reset counter when we received any beat from our peer.
        public void ResetMissCounter()
        {
            lock (rstLock)
        {
                remoteHBFailCount = 0;
        }
        }

        // this is the callback function when timer reaches
        // the set interval
        private void OnTimeOutEvent(object source, ElapsedEventArgs e)
        {
           lock (aLock)
           {
               // A tick already queued when StopHeartBeat runs sees Enabled false and returns
               // without sending or counting a miss.
               if (false == heartBeatTimer.Enabled)
                return;
             
               if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))    
                   Logger.LogLn("Timer fired");

               SendAHeartBeat();
               // Checking right after sending means misses are counted once per interval.
               checkReceivedRemoteHeartBeat();
           }
        }

        // send out heart beat to remote peer. Also increse the sent
        // counter.
        private void SendAHeartBeat() 
        {
            ISendHandlerOneWay oneway = transport.CreateOneWay(10001);
            // Each beat carries the current sentIndx, which grows by one per send, so the peer
            // sees a changing index.
            HeartBeatRequest request = new HeartBeatRequest(sentIndx);

            oneway.Send(request);
            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                Logger.LogLn("Send a heart beat, idx=" + sentIndx);

            sentIndx ++;
        }

        // called by time out handle to check if we received
        // our peer's heart beat.
        private bool checkReceivedRemoteHeartBeat()
        {
                        // A changed index means at least one beat arrived since the last tick, so
                        // the miss count restarts; the return value says whether one did.
                        if (recvIdx != recvIdxOld)
                        {
                            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))    
                                Logger.LogLn("Received a heart beat, idx=" + recvIdx);

                            ResetMissCounter();

                            recvIdxOld = recvIdx;
                            return true;
                        }
                        else 
                        {
                            if(Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))    
                                Logger.LogLn("Missed a heart beat, idx=" + recvIdx 
                                                 + " recvIdxold=" + recvIdxOld);

                    lock (rstLock)
                    {
                        remoteHBFailCount++;
                            // With allowedMiss 2, the third consecutive tick with no new index
                            // raises the count to 3, which exceeds 2 and shuts the transport down.
                            if (remoteHBFailCount > allowedMissedBeats)
                            {
                            // allowed missed heart beat exceed the limit, will
                            // give up and shut down transport
                                TransportError te = new TransportError(new System.Exception(
                                                                           "Missed heart beat for " + remoteHBFailCount + " times"));
                                transport.Shutdown(te);
                            }
                    }
                        }
            return false;
        }


        public  void Invoke(IReceivedOneWay row)
        {
           // Every incoming request is cast to HeartBeatRequest; only the index it carries is
           // used.
           IMarshalReadable request = row.GetRequest();
            HeartBeatRequest hbr = (HeartBeatRequest) request;

            // Shares aLock with the tick handler so an index update never lands between a tick's
            // compare and its bookkeeping.
            lock (aLock)
            {
                recvIdx = hbr.ReceivedHBIdx;

                if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                    Logger.LogLn("Received beat: " + recvIdx);
            }
        }


        public  void OnPeerGone(TransportError te)
        {
            StopHeartBeat();
        }

        public  void OnShutdown()
        {
            StopHeartBeat();
        }

        public  void OnUnregister()
        {
            StopHeartBeat();
        }
    }
    #endregion


    internal class HBLock {}
    internal class ResetLock {}
}
