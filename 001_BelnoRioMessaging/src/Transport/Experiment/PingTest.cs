/*
 * Drives a load test of the transport from the command line: Main parses options, builds one
 * PingTest owning a shared pool and an IdleThreadDetector, and creates transports that each
 * bootstrap the remote PingService first. Each PingTestThread runs its own thread, looping over
 * one-way, async two-way and sync two-way pings and checking every echoed text. The detector
 * thread starts after all workers, samples their op counts every five seconds, exits the process
 * on a stalled worker and quiesces all workers once the test time passes. The last worker to stop
 * shuts the pool down.
 */
using System;
using System.Threading;
using System.Collections;

using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Transport.T3Client;

namespace BelnoRio.Messaging.Transport.Experiment
{
public class PingTest : IMarshalReadableFactory {

    /// <summary>
    /// Fixed mix equal to Main's multi mode with 16 threads: four transports, each with two threads
    /// doing 4000 one-ways plus one sync and one async per round, and two doing 100 one-ways plus
    /// 1000 of each two-way kind.
    /// </summary>
    public static void  doPingTest(String mode, String host, int port, long testMillis) {

        String text = "";

        PingTest t = new PingTest(mode, host, port, testMillis);

        int numberThreads = 4;
        while (numberThreads-- > 0) {
            ITransport transport = t.CreateTransport();
            new PingTestThread(transport, t.idle, 4000, 1, 1, text);
            new PingTestThread(transport, t.idle, 4000, 1, 1, text);
            new PingTestThread(transport, t.idle, 100, 1000, 1000, text);
            new PingTestThread(transport, t.idle, 100, 1000, 1000, text);
        }
        new System.Threading.Thread(new System.Threading.ThreadStart(t.idle.Run)).Start();
    }

    /// <summary>
    /// Runs the given number of threads on one shared transport, each doing only one sync two-way
    /// ping per round.
    /// </summary>
    public static void  doPingTestSync(String mode, String host, int port, long testMillis, int threads, String text) {
        PingTest t = new PingTest(mode, host, port, testMillis);
        ITransport transport = t.CreateTransport();
        while (threads-- > 0) {
            new PingTestThread(transport, t.idle, 0, 1, 0, text);
        }
        new System.Threading.Thread(new System.Threading.ThreadStart(t.idle.Run)).Start();
    }

    /// <summary>
    /// Same as the sync variant, but each thread sends one one-way ping per round, with no replies
    /// to wait for.
    /// </summary>
    public static void  doPingTestOneWay(String mode, String host, int port, long testMillis, int threads, String text) {
        PingTest t = new PingTest(mode, host, port, testMillis);
        ITransport transport = t.CreateTransport();
        while (threads-- > 0) {
            new PingTestThread(transport, t.idle, 1, 0, 0, text);
        }
        new System.Threading.Thread(new System.Threading.ThreadStart(t.idle.Run)).Start();
    }

    [System.STAThread]
    public static void  Main(String[] argv) {
      String mode = "t3";
      String method = "oneway";
      String host = "localhost";
      int port = 7001;
      int len = 0;
      int threads = 16;
      int secs = 15;
      // A bad value, a missing value after an option (argv[++i] past the end) or a failed
      // Int32.Parse lands in the catch below, which prints usage and returns.
      try
      {
        for (int i = 0; i < argv.Length; i++)
        {
          String argvi = argv[i];
          if (argvi.Equals("-prot"))
          {
            mode = argv[++i];
            if (!mode.Equals("loopback") && !mode.Equals("t3")) throw new System.Exception("usage error");
          }
          else 
          if (argvi.Equals("-host"))              host = argv[++i]; 
          else if (argvi.Equals("-port"))         port = Int32.Parse(argv[++i]);
          else if (argvi.Equals("-secs"))         
          {
            secs = Int32.Parse(argv[++i]);
            if (secs < 1) throw new System.Exception("usage error");
          }
          else 
          if (argvi.Equals("-len")) 
          {
            len = Int32.Parse(argv[++i]);
            if (len < 0) throw new System.Exception("usage error");
          }
          else if (argvi.Equals("-threads"))      
          {
            threads = Int32.Parse(argv[++i]);
            if (threads < 1) throw new System.Exception("usage error");
          }
          else if (argvi.Equals("-mode"))         
          {
            method = argv[++i];
            if (!method.Equals("sync") && !method.Equals("async") && !method.Equals("oneway") && !method.Equals("multi"))
              throw new System.Exception("usage error");
          }
          else
            throw new System.Exception("unknown option " + argvi);
        }
      }
      catch (System.Exception e)
      {
        Console.Out.WriteLine("Usage error:  " + e);
        Console.Out.WriteLine("Usage:  PingTest -mode [sync|async|oneway|multi]");
        Console.Out.WriteLine("                 -prot [t3|loopback]");
        Console.Out.WriteLine("                 -host h <default=localhost>");
        Console.Out.WriteLine("                 -port p <default=7001>");
        Console.Out.WriteLine("                 -len l <default=0>");
        Console.Out.WriteLine("                 -threads t <default=16>");
        Console.Out.WriteLine("                 -secs s <default=15>");
        return;
      }

      System.Console.Out.WriteLine("PingTest");
      System.Console.Out.WriteLine("  -mode " + method);
      System.Console.Out.WriteLine("  -prot " + mode);
      System.Console.Out.WriteLine("  -host " + host);
      System.Console.Out.WriteLine("  -port " + port);
      System.Console.Out.WriteLine("  -len " + len);
      System.Console.Out.WriteLine("  -threads " + threads);
      System.Console.Out.WriteLine("  -secs " + secs);

      // For example, -secs 15 gives 15000; the detector measures this from the PingTest
      // constructor, so setup and bootstrap time count toward it.
      long testMillis = secs * 1000;

      PingTest pt = new PingTest(mode, host, port, testMillis);
      String text = "";
      // Builds the payload suffix counting down: -len 3 appends letters for len 2, 1, 0, giving
      // "CBA"; letters wrap every 26.
      while (len-- > 0) { 
        char ch = 'A';
        ch = (char) (ch + (short) ((len % 26)));
        text += ch;
      }

      try
      {
        if (method.Equals("multi"))
        {
          // Rounds the thread count up to a multiple of 4: 5 and 6 become 8, two sockets.
          threads += (4 - threads % 4) % 4;
          System.Console.Out.WriteLine("Running a mix of one-way, two-way, and two-way async with " + (threads / 4) + " sockets, each socket with 4 threads,  for " + testMillis + " millis.");
          for (int i = 0; i < threads / 4; i++) {
            ITransport transport = pt.CreateTransport();
            new PingTestThread(transport, pt.idle, 4000, 1, 1, text);
            new PingTestThread(transport, pt.idle, 4000, 1, 1, text);
            new PingTestThread(transport, pt.idle, 100, 1000, 1000, text);
            new PingTestThread(transport, pt.idle, 100, 1000, 1000, text);
          }
        }
        else
        {
          ITransport transport = pt.CreateTransport();
          while (threads-- > 0) 
          {
            // Exactly one of the three counts is 1 for the chosen method, so each thread repeats a
            // single operation per round on the shared transport.
            new PingTestThread(transport, pt.idle, method.Equals("oneway") ? 1 : 0, method.Equals("sync") ? 1 : 0, method.Equals("async") ? 1 : 0, text);
          }
        }
        new System.Threading.Thread(new System.Threading.ThreadStart(pt.idle.Run)).Start();
      } 
      catch (System.Exception e)
      {
        Console.Out.WriteLine(e + e.StackTrace);
      }
    }

    public PingTest() {
    }

    private PingTest(String mode, String host, int port, long testMillis) {
      this.mode = mode;
      this.host = host;
      this.port = port;
      this.testMillis = testMillis;

      isLoopBack = mode.Equals("loopback");

      if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
        Logger.LogLn("PingTest  mode=" + mode + " host=" + host + " port=" + port + " duration_ms= " + testMillis);

      // The pool is shared by the loopback server, every client transport this instance creates
      // and the detector, which shuts it down when the last worker stops.
      pool = new TransportThreadPoolImpl();
      // In loopback mode an in-process server is started on the same port the clients later
      // connect to.
      if (isLoopBack)
          Socketplugin.PlainSocket.StartServer(port, pool); 
      idle = new IdleThreadDetector(testMillis, mode, pool);
    }

    /// <summary>
    /// Opens a client transport for the chosen protocol with this object as its message factory,
    /// then bootstraps the named remote service; HandleResponse throws unless the reply is a
    /// PingRequest, so a returned transport has completed bootstrap.
    /// </summary>
    ITransport CreateTransport() {
      IMarshalReadableFactory mrFactory = this;

      ITransport transport;
      if (isLoopBack)
          transport = Socketplugin.PlainSocket.StartClient(host, port, mrFactory, pool);
      else {
        if (Logger.IsLoggable(Logger.Category.Transport,Logger.Level.Verbose))
          Logger.LogLn("PingTest in t3 mode.");
        transport = TransportSPIImpl.StartClient(host, port, mrFactory, pool);
      }

      IMarshalReadable response =
                             transport.Bootstrap("belnorio.jms.dotnet.transport.unittest.PingService");
      PingTest.HandleResponse("bootstrap:", response);
      return transport;
    }

    /// <summary>
    /// Classifies a reply by type code: a boot reply is an error thrown with its text, a
    /// PingRequest is success and is only logged, and anything else throws without a message.
    /// </summary>
    internal static void  HandleResponse(String text, IMarshalReadable mr) {
      switch (mr.GetMarshalTypeCode())
      {
        case BOOT_REPLY_TYPE_CODE: 
            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
              Logger.LogLn("Handle Response received error code=");
            throw new System.ApplicationException(mr.ToString());

        case PingRequest.TYPE_CODE: 
            if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
              Logger.LogLn(text + " received: " + mr);
            break;

        default:
            throw new System.ApplicationException();
      }
    }

    // IMarshalReadableFactory
    public IMarshalReadable CreateMarshalReadable(int marshalTypeCode) {
      // Only PingRequest is recreated here; any other code yields null.
      switch (marshalTypeCode) {
        case PingRequest.TYPE_CODE: return new PingRequest();
        default: return null;
      }
    }

    public const int BOOT_REQUEST_TYPE_CODE = 20000; 
    public const int BOOT_REPLY_TYPE_CODE = 20001;

    private readonly String mode;
    private readonly String host;
    private readonly int port;
    private readonly long testMillis;
    private readonly IdleThreadDetector idle;
    private readonly TransportThreadPoolImpl pool;
    private readonly bool isLoopBack;
  }


  /// <summary>
  /// One load-generating worker: its thread repeats a round of sends until quiesced, counting each
  /// send so the detector can spot a stall.
  /// </summary>
  internal class PingTestThread {

    internal bool Closed { get { lock (this) return closed; } }

    internal long OpCount { get { lock (this) return opCount; } }

    /// <summary>
    /// Returns the ops done since the previous read and moves the mark, so each read consumes the
    /// delta: two reads at opCount 120 give 120 then 0, which the detector treats as idle.
    /// </summary>
    internal long OpsSinceLastCheck {
        get {
            lock (this) {
                long n = opCount - opCountSinceLastCheck;
                opCountSinceLastCheck = opCount;
                return n;
            }
        }
    }

    /// <summary>
    /// Shared across instances and incremented under a lock on the type, giving each worker a
    /// distinct number for ToString.
    /// </summary>
    private static int nextThreadNum = 1;

    private ITransport transport;
    private int oneWays;
    private int syncTwoWays;
    private int asyncTwoWays;
    private int threadNum;
    /// <summary>
    /// Reused each round to hold the sync handlers, so all sends go out before any reply is
    /// awaited.
    /// </summary>
    private ISendHandlerTwoWay[] twoWays;
    /// <summary>
    /// One slot per async request of a round; a non-null slot on arrival means the same listener
    /// fired twice.
    /// </summary>
    private IMarshalReadable[] asyncResponses;
    private IdleThreadDetector idle;
    private int asyncResponseCount = 0;
    private long opCount = 0;
    private long opCountSinceLastCheck = 0;
    private bool closed = false;
    private string text;

    internal PingTestThread(ITransport t, IdleThreadDetector _idle, int _oneWays, int _syncTwoWays, int _asyncTwoWays, string text) {

      this.text = text==null ? "" : text;

        lock (typeof(PingTestThread)) {
        threadNum = nextThreadNum++;
      }
      transport = t;
      idle = _idle;
      oneWays = _oneWays;
      syncTwoWays = _syncTwoWays;
      asyncTwoWays = _asyncTwoWays;
      twoWays = new ISendHandlerTwoWay[syncTwoWays];
      asyncResponses = new IMarshalReadable[asyncTwoWays];
      new System.Threading.Thread(new System.Threading.ThreadStart(Run)).Start();
      idle.Add(this);
      this.text = text;
    }

    internal void  Quiesce() {
    lock (this) closed = true;
  }

    internal void  Shutdown() {
    transport.Shutdown(null);
  }

    internal void  IncOpCount() {
    lock (this) opCount++;
  }

    /// <summary>
    /// Called from a ResponseListener with its async request's index. Checks the reply text against
    /// "Ping Response  AsyncTwoWay" plus index plus payload, stores it and, when the round's count
    /// reaches asyncTwoWays, pulses the worker blocked in Run; any failure ends the process with
    /// exit code 1.
    /// </summary>
    internal void  SetResponse(int responseNum, IMarshalReadable response) {
        lock (this) {
          try {
            if (response.GetMarshalTypeCode() == PingTest.BOOT_REPLY_TYPE_CODE) throw new System.ApplicationException(response.ToString());
            if (asyncResponses[responseNum] != null) throw new System.SystemException("Same response listener called twice!" + responseNum);
            String str = ((PingRequest)response).Text;
            String exp = "Ping Response  AsyncTwoWay" + responseNum + text;
            if (!str.Equals(exp)) throw new System.SystemException("Response/request mismatch: expected=(" + exp + ") actual=(" + str + ")");
            asyncResponses[responseNum] = response;
            asyncResponseCount++;
            if (asyncResponseCount == asyncTwoWays)
              Monitor.Pulse(this);
          }
          catch (System.Exception e)
          {
            Console.Error.WriteLine(e.StackTrace);
            System.Environment.Exit(1);
          }
        }
  }

    public void Run() {
        try {
          PingRequest ping = new PingRequest();
          ping.Text = "Ping";
          // One round: one-ways, then async two-ways awaited together, then sync two-ways sent in
          // a batch and checked in order; Closed is checked only between rounds.
          do {
            for (int i = 0; i < oneWays; i++) {
              ping.Text = " OneWay" + i + text;
              transport.CreateOneWay(PingService.SERVICE_CODE).Send(ping);
              IncOpCount();
            }
            // Resets the async count before sending, since SetResponse counts this round's replies
            // from zero; a count above the expected size means extra replies arrived.
            lock (this) {
              if (asyncResponseCount > asyncTwoWays) throw new System.ApplicationException();
              asyncResponseCount = 0;
            }

        for (int i = 0; i < asyncTwoWays; i++) {
          // Cleared so the duplicate check in SetResponse applies per round.
          asyncResponses[i] = null;
          ISendHandlerTwoWay twoWay = transport.CreateTwoWay(PingService.SERVICE_CODE);
          ping.Text = " AsyncTwoWay" + i + text;
          twoWay.Send(ping, new ResponseListener(this, i));
          IncOpCount();
        }

        // One Wait suffices because SetResponse pulses only when the count reaches asyncTwoWays;
        // if all replies already arrived, or there are none, no wait happens. Wait releases the
        // lock so SetResponse can enter.
        lock (this) {
          if (asyncResponseCount < asyncTwoWays) {
            Monitor.Wait(this);
          }
          if (asyncResponseCount != asyncTwoWays) throw new System.ApplicationException();
        }

        for (int i = 0; i < syncTwoWays; i++) {
          ping.Text = " SyncTwoWay" + i + text;
          twoWays[i] = transport.CreateTwoWay(PingService.SERVICE_CODE);
          twoWays[i].Send(ping);
          IncOpCount();
        }
        // Replies are collected in send order, and each must echo its own index and payload.
        for (int i = 0; i < syncTwoWays; i++) {
          IMarshalReadable response = twoWays[i].GetResponse(true);
          if (response.GetMarshalTypeCode() == PingTest.BOOT_REPLY_TYPE_CODE) throw new System.ApplicationException(response.ToString());
          String exp = "Ping Response  SyncTwoWay" + i + text;
          String actual = ((PingRequest)response).Text;
          if (!actual.Equals(exp)) throw new System.SystemException("Response/request mismatch: expected=(" + exp + ") actual=(" + actual + ")");
        }
      }
      while (!Closed);


      if (Logger.IsLoggable(Logger.Category.Transport,Logger.Level.Verbose)) 
        Logger.LogLn("Closed: " + this);
      // Leaving the detector after the final round lets the last worker out trigger the pool
      // shutdown.
      idle.Remove(this);
    }
    catch (System.Exception e)
    {
      Console.Error.WriteLine("ERROR " + e);
      Console.Error.WriteLine(e.StackTrace);
      System.Environment.Exit(1);
    }
    }

    public override String ToString() {
      return "PingTestThread<" + threadNum + ", ops=" + OpCount + ", " + transport + ">";
    }
    }

  /// <summary>
  /// Binds an async request's index to its worker so the reply can be checked against that index.
  /// </summary>
  internal class ResponseListener : ITwoWayResponseListener {
    internal int responseNum;
    internal PingTestThread pingTestThread;

    internal ResponseListener(PingTestThread ptt, int r) {
      responseNum = r;
      pingTestThread = ptt;
    }
    
    public void OnResponse(IReceivedOneWay rr) {
          pingTestThread.SetResponse(responseNum, rr.GetRequest());
    }
  }

  /// <summary>
  /// Watches all workers from its own thread: every five seconds it samples each worker's ops,
  /// prints the aggregate rate and thread-pool figures, and ends the test after testMillis.
  /// </summary>
  internal class IdleThreadDetector {

    private long testMillis;
    private long startTime;
    private IList threads = new ArrayList(); 
    private IList quiesced = new ArrayList(); 
    private readonly string mode;
    private ITransportThreadPool pool;

    internal IdleThreadDetector(long testMillis, String mode, ITransportThreadPool pool) { 
      this.testMillis = testMillis;
			startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
      this.mode = mode;
      this.pool = pool;
    }

    internal void  Add(PingTestThread t) {
    lock (this) threads.Add(t);
  }

    /// <summary>
    /// Moves a finished worker to the quiesced list; the pool is shut down outside the lock by
    /// whichever call empties the list.
    /// </summary>
    internal void  Remove(PingTestThread t) {
      lock (this) {
        threads.Remove(t);
        quiesced.Add(t);
        if (threads.Count > 0) {
          return;
        }
      }
      ((TransportThreadPoolImpl) pool).Shutdown();
    }

  	public void Run() {

      DateTime now = DateTime.Now;
      long prev = now.Ticks / TimeSpan.TicksPerMillisecond;
      for (;;) {
				long n = 0;

        try {
          Thread.Sleep(new TimeSpan(5 * TimeSpan.TicksPerSecond));
        } catch (ThreadInterruptedException) { }

        // A worker with no ops since the last sample ends the process; this runs before the time
        // check, so it also applies on the final pass.
        lock (this) {
          foreach (PingTestThread t in threads) {
            long s = t.OpsSinceLastCheck;
            n += s;
            if (s == 0) {
              Logger.LogError("IDLE THREAD DETECTED: " + t);

              System.Environment.Exit(1);
            } else if (Logger.IsLoggable(Logger.Category.Transport,Logger.Level.Verbose)) Logger.LogLn("Running: " + t);
          }
        }
        now = DateTime.Now;
        long curr = now.Ticks / TimeSpan.TicksPerMillisecond;
				long millis = curr - prev;
				prev = curr;

        DateTime exitTime = DateTime.Now;
        // Once testMillis has passed since construction, each worker is told to stop after its
        // current round, and the loop returns without printing that pass.
        if (exitTime.Ticks / TimeSpan.TicksPerMillisecond - startTime > testMillis) {
          lock (this) {
            foreach (PingTestThread t in threads) {
            t.Quiesce();
            }
          }
          return;
        }
        // Ops per second over the measured gap: 50000 ops in 5000 ms gives 10000.
        double rate = n / (((double) millis) / 1000.0);

        int avail;
				int poolAvail;
        ThreadPool.GetAvailableThreads(out avail, out poolAvail);

        int minFree;
				int minPoolFree;
				ThreadPool.GetMinThreads(out minFree, out minPoolFree);

        int free;
				int poolFree;
				ThreadPool.GetMaxThreads(out free, out poolFree);

        String msg = "Millis=" 
          + millis + " opCount=" + n 
          + " rate=" + rate 
          + " thr.avail=" + avail + " ," + poolAvail 
          + " thr.min=" + minFree + " ," + minPoolFree 
          + " thr.max=" + free + " ," + poolFree;
        Console.Out.WriteLine(msg);
        Logger.LogLn(msg);
    }
  }
}
}
