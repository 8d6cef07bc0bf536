using System;
using System.ComponentModel;


namespace DRAREREX.Misc
{
    /// <summary>
    /// Static helpers that raise events only when handlers exist and marshal calls to a
    /// synchronising object.
    /// </summary>
    public static class CSU
    {
        /// <summary> Safe call of EventHandler. </summary>
        public static void Call(object sender, EventHandler handler) { Call(sender, handler, EventArgs.Empty); }
        /// <summary> Safe call of EventHandler. </summary>
        public static void Call(object sender, EventHandler handler, EventArgs argument) { if(handler != null) handler(sender, argument); }
        /// <summary> Safe call of EventHandler. </summary>
        public static void Call<T>(object sender, EventHandler<T> handler, T argument) where T : EventArgs { if(handler != null) handler(sender, argument); }
        /// <summary> Safe call of EventHandler. </summary>
        public static void Call<T>(object sender, ContainingEventHandler<T> handler, T argument) { if(handler != null) handler(sender, new ContainingEventArgs<T>(argument)); }

        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void BeginInvoke<T>(Action<T> del, T param) { BeginInvoke((ISynchronizeInvoke)null, del, param); }
        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void BeginInvoke(Action del) { DoBeginInvoke(null, del, null); }
        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void BeginInvoke(ISynchronizeInvoke synchronize, Action del) { DoBeginInvoke(synchronize, del, null); }
        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void BeginInvoke<T>(ISynchronizeInvoke synchronize, Action<T> del, T param) { DoBeginInvoke(synchronize, del, new object[] { param}); }
        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void BeginInvoke<T1, T2>(ISynchronizeInvoke synchronize, Action<T1, T2> del, T1 param1, T2 param2) { DoBeginInvoke(synchronize, del, new object[] { param1, param2}); }
        /// <summary> Вызов делегата del в контексте устройства синхронизации target. </summary>
        public static void DoBeginInvoke(ISynchronizeInvoke synchronize, Delegate del, object[] args)
        {
            // A null delegate is silently ignored.
            if(del != null)
            {
                // With no explicit target, the delegate's own instance is used when it implements
                // ISynchronizeInvoke.
                if(synchronize == null)
                    synchronize = del.Target as ISynchronizeInvoke;
                // Posts asynchronously only when a thread switch is needed; otherwise runs
                // synchronously on the caller's thread via DynamicInvoke.
                if(synchronize != null && synchronize.InvokeRequired)
                    synchronize.BeginInvoke(del, args);
                else
                    del.DynamicInvoke(args);
            }
        }
    }
}
