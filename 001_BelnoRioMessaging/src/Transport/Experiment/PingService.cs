/*
 * Answers ping messages on the receiving side and counts them. A two-way bootstrap request
 * registers a PingTest factory and a fresh PingService under SERVICE_CODE on the caller's
 * transport, then replies with a PingRequest, which the client treats as success. One-way pings
 * only bump the counter, and two-way pings echo the text with the counter value. Any other type
 * code throws.
 */
using System;
using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Transport.Experiment
{
public class PingService : IServiceOneWay, IServiceTwoWay {
  public static readonly int SERVICE_CODE = 10002;

  public PingService() {
  }

  private long pingCount = 0;
  private PingServiceLock countLock = new PingServiceLock();

  /// <summary>
  /// Returns the count before incrementing, so the first ping reply carries Count 0; the private
  /// lock object serializes concurrent callers.
  /// </summary>
  private long Inc() { lock (countLock) { return pingCount++; } }

  public void OnPeerGone(TransportError te) {
  }

  public void OnShutdown() {
  }

  public void OnUnregister() {
  }

  public void Invoke(IReceivedOneWay row) {
    IMarshalReadable request = row.GetRequest();
    
    int typeCode = request.GetMarshalTypeCode();
    switch (typeCode) {
      case PingRequest.TYPE_CODE:
          Inc();
          return;
      default:
          throw new System.ApplicationException("unexpected type code " + typeCode);
    }
  }

  public void Invoke(IReceivedTwoWay rr) {
    IMarshalReadable request = rr.GetRequest();
    
    int typeCode = request.GetMarshalTypeCode();
    switch (typeCode) {
      case Experiment.PingTest.BOOT_REQUEST_TYPE_CODE:
      {
          if (Logger.IsLoggable(Logger.Category.Transport,Logger.Level.Verbose))
              Logger.LogLn("Got bootstrap request in PingService!");
          ITransport t = rr.Transport;
          t.AddMarshalReadableFactory(new PingTest());
          t.RegisterService(SERVICE_CODE, new PingService());
          PingRequest response = new PingRequest();
          response.Text = "Bootstrap Response";
          rr.Send(response);
          return;
      }
      case PingRequest.TYPE_CODE:
      {
          PingRequest ping = (PingRequest) request;
          PingRequest pingResponse = new PingRequest();
          // A request text of " SyncTwoWay0" yields "Ping Response  SyncTwoWay0", the exact string
          // the test threads check.
          pingResponse.Text = "Ping Response " + ping.Text;
          pingResponse.Count = Inc();
          rr.Send(pingResponse);
          return;
      }
      default:
          throw new System.ApplicationException("unexpected type code " + typeCode);
    }
  }
 }

  internal class PingServiceLock {}
}
