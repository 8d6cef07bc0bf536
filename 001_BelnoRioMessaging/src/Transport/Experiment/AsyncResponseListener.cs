namespace BelnoRio.Messaging.Transport.Experiment
{
    /// <summary>
    /// handle the result of a two way asynchronous subrequest
    /// </summary>
    class AsyncResponseListener : ITwoWayResponseListener
    {
        public void OnResponse(IReceivedOneWay rr)
        {
            PingExample.HandleResponse(" AsyncResponse", rr.GetRequest());
        }
    }
} // end of namespace
