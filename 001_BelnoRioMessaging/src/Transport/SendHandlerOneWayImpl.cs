using System;
using BelnoRio.Messaging.Transport.Util;

namespace BelnoRio.Messaging.Transport
{
    /// <summary>
    /// 一方向通信送信ハンドラ実装クラス。
    /// </summary>
    public class SendHandlerOneWayImpl: ISendHandlerOneWay {
        /// <summary>
        /// TransportImpl アプリケーションのインスタンスへの参照。
        /// </summary>
        private TransportImpl transportImpl;
 
        /// <summary>
        /// 送信先サービスID。
        /// </summary>
        private long remoteServiceId;

        /// <summary>送信先で順序通信に用いる順序 ID。</summary>
        private long remoteOrderingId;

        /// <summary>
        /// 送信がすでに実施されているかどうかを示す。
        /// </summary>
        private AtomicBoolean sentFlag = new AtomicBoolean(false);

        /// <summary>
        /// ユーザがキャンセルしたことを示す。
        /// </summary>
        private AtomicBoolean canceledFlag = new AtomicBoolean(false);

        /// <summary>
        /// 送信先サービス ID を返す。
        /// </summary>
        internal long RemoteServiceID{ get { return remoteServiceId; } }

        /// <summary>送信先で順序通信に用いる順序 ID を返す。</summary>
        internal long RemoteOrderingID{ get { return remoteOrderingId; } }

        /// <summary>
        /// 送信がすでに完了している場合は true、そうでない場合は false を返す。
        /// </summary>
        internal bool AlreadySent{ get { return sentFlag.Value; } }

        /// <summary>
        /// トランスポートクラスを参照する。
        /// </summary>
        internal TransportImpl Transport { get { return transportImpl; } }

        /// <summary>
        /// 生成メソッド。
        /// </summary>
        /// <param name="t">TransportImpl 内部インスタンスへの参照。</param>
        /// <param name="rid">送信先サービス ID。</param>
        /// <param name="rod">順序通信に用いる順序 ID。</param>
        internal SendHandlerOneWayImpl(TransportImpl t,
                                       long rid,
                                       long rod)
        {
            // The transport is held as given; Send calls it directly, so it must not be null.
            transportImpl = t;
            remoteServiceId = rid;
            remoteOrderingId = rod;
        }

        /// <summary>
        /// 送信済みの場合に例外を発生させる。
        /// </summary>
        internal void CheckAlreadySent()
        {
            // The test and the mark are one step, so of two threads calling Send at once only one
            // passes.
            lock (sentFlag)
            {
                if (sentFlag.Value)
                    throw new Exception("duplicate send");
                sentFlag.Value = true;
            }
        }

        /// <summary>
        /// 送信されているかどうかをチェックをする。
        /// </summary>
        /// <returns>送信されていれば true、送信されていなければ false。</returns>
        internal bool IsAlreadySent()
        {
            return sentFlag.Value;
        }

        /// <summary>
        /// メッセージを送信する。
        /// 送信先は生成時に指定されたサービス ID になる。
        /// </summary>
        /// <param name="mw">送信するメッセージの格納先。</param>
        public virtual void Send(IMarshalWritable mw)
        {
            // Throws before the cancel check, so a second Send after a cancel is still rejected as
            // a duplicate rather than skipped.
            CheckAlreadySent();

            // A cancelled handler returns without sending and without throwing; the caller gets no
            // sign the message was dropped.
            if (canceledFlag.Value)
            {
                return;
            }

            transportImpl.SendInternalOneWay(this, mw);
        }

        /// <summary>
        /// 受信ハンドラの利用者が送信要求をキャンセルしたことを通知する。
        /// </summary>
        /// <param name="te">エラー内容。</param>
        public virtual void Cancel(TransportError te)
        {
            // The error passed in is not kept; only the flag changes, and a cancel after the send
            // has no effect on it.
            canceledFlag.Value = true;
        }
    }

    /// <summary>
    /// 送信ハンドラのキャンセル同期用内部クラス。
    /// </summary>
    internal class CancelLock {}
}
