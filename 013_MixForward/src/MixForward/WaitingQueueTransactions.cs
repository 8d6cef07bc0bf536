using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace MixForward
{
    /// <summary>
    /// Класс для работы с очередью сервера
    /// </summary>
    public class WaitingQueueTransactions : IDisposable
    {
        /// <summary>
        /// Таймаут сервера
        /// </summary>
        CancellationTokenSource m_timeoutTokenSource;
        /// <summary>
        /// Коллекция сообщений для терминала
        /// </summary>
        List<string> m_waitingTransactions = new List<string>();
        /// <summary>
        /// Сигнал, что сообщение для данного терминала есть
        /// </summary>
        AutoResetEvent m_messagesReady = new AutoResetEvent(false);
        /// <summary>
        /// сигнал, что данные данного сервера можно записывать в соответствующий терминал
        /// </summary>
        AutoResetEvent m_pushAllowed = new AutoResetEvent(true);

        /// <summary>
        /// собъитие нужное для того, чтобы вызывать событие обработки сообщения 
        /// </summary>
        Timer _timer;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="timeoutTokenSource"></param>
        /// <param name="keepAliveSeconds"></param>
        public WaitingQueueTransactions(CancellationTokenSource timeoutTokenSource, int keepAliveSeconds)
        {
            // The caller owns the token source; this class never cancels or disposes it.
            m_timeoutTokenSource = timeoutTokenSource;

            // The timer first fires after keepAliveSeconds and then every keepAliveSeconds. With
            // 5, the stream gets an empty event every 5 seconds.
            _timer = new Timer((o) =>
            {
                keepAlive();
            }, null, TimeSpan.FromSeconds(keepAliveSeconds), TimeSpan.FromSeconds(keepAliveSeconds));
        }
        /// <summary>
        /// деструктор класса
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                // Only the timer is released here. A callback already running may still call Push.
                _timer.Dispose();
                _timer = null;
            }
        }
        /// <summary>
        /// Keep alive пушит пустое событие
        /// </summary>
        void keepAlive()
        {
            Push(string.Empty);
        }
        /// <summary>
        /// Поставить сообщение в очередь
        /// </summary>
        /// <param name="transaction"></param>
        public void Push(string transaction)
        {
            if (block)
                m_pushAllowed.Set();
            // The event starts signaled, so the first Push passes. Each later Push waits for a Pop
            // to drain the queue, and when the token cancels, the message is dropped.
            if (WaitHandle.WaitAny(new WaitHandle[] { m_pushAllowed, m_timeoutTokenSource.Token.WaitHandle }) == 0)
            {
                lock (m_waitingTransactions)
                {
                    m_waitingTransactions.Add(transaction);
                }
                m_messagesReady.Set();
            }
            // Once blocked, the event is set again after each push, so later pushes never wait.
            if (block)
                m_pushAllowed.Set();
        }
        /// <summary>
        /// Забрать накопленные сообщения из очереди
        /// </summary>
        /// <returns></returns>
        public string[] Pop()
        {
            string[] transaction = new string[0];

            // Once the token cancels, this returns an empty array without taking anything.
            if (WaitHandle.WaitAny(new WaitHandle[] { m_messagesReady, m_timeoutTokenSource.Token.WaitHandle }) == 0)
            {
                lock (m_waitingTransactions)
                {
                    if (m_waitingTransactions.Any())
                    {
                        transaction = m_waitingTransactions.ToArray();
                        m_waitingTransactions.Clear();
                    }
                }

                // This releases one waiting Push.
                m_pushAllowed.Set();
            }

            return transaction;
        }

        private bool block = false;
        /// <summary>
        /// блокирует события
        /// </summary>
        public void SetBlock()
        {
            // The block is never cleared, so after it is set, Push no longer waits for Pop.
            block = true;
            m_pushAllowed.Set();
        }
    }
}
