/*
 * Watches each configured MSMQ queue with one asynchronous peek or receive at a time and raises
 * OnDataReceived with the message body and the queue's terminal. Each queue start issues an
 * operation and arms a one-shot timer, and both the completion and the timer tick restart the
 * queue. A per-queue Guid marks the current cursor generation so that completions from a disposed
 * cursor are dropped. Start, Stop, the timer and the completion callback all lock _queues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using ForwardContracts;
using DRAREREX.Misc;

namespace MixForward
{
	internal class MSMQServer : IServer
	{
		private const string MSMQ = "MSMQ";
		private const string NAME = "MSMQ server";
		/// <summary>
		/// Converts ReconnectTimeout seconds to timer milliseconds, e.g. 30 becomes 30000.
		/// </summary>
		private const int MILLISECONDS = 1000;
		/// <summary>
		/// When NoTimeFilter is off, Start accepts only messages that arrived within the last
		/// minute.
		/// </summary>
		private static readonly TimeSpan RECENT_TIMEOUT = new TimeSpan(0, 1, 0);

		private MSMQSettings _settings;
		private Dictionary<string, QueueData> _queues = new Dictionary<string, QueueData>();
		/// <summary>
		/// Unlike the _queues entries, these filters survive stopQueue, so a restarted queue still
		/// rejects messages it already delivered.
		/// </summary>
		private Dictionary<string, QueueFilter> _filters = new Dictionary<string, QueueFilter>();
		private DateTime _receiveTime;

		private class QueueData
		{
			public MessageQueue Queue;
			public System.Threading.Timer Timer;
			public Cursor Cursor;
			/// <summary>
			/// True after a completion on this cursor, so the next peek advances with
			/// PeekAction.Next instead of re-reading Current.
			/// </summary>
			public bool Received;
			/// <summary>
			/// Generation tag copied into each async request; it is renewed whenever a cursor is
			/// created.
			/// </summary>
			public Guid Id;
			public string Terminal;
		}

		private class QueueIdentifier
		{
			public string Name;
			public Guid Id;
		}

		private class QueueFilter
		{
			/// <summary>
			/// Accepts a message newer than the latest accepted arrival time, or one with that same
			/// time and an unseen Id. E.g. after A at 10:00:05 is accepted, B at 10:00:05 passes,
			/// but A again or anything at 10:00:04 is rejected.
			/// </summary>
			public bool Filter(Message msg)
			{
				if (msg.ArrivedTime > _receiveTime)
				{
					_ids.Clear();
					_ids.Add(msg.Id);
					_receiveTime = msg.ArrivedTime;

					return true;
				}
				else if (msg.ArrivedTime == _receiveTime && !_ids.Contains(msg.Id))
				{
					_ids.Add(msg.Id);

					return true;
				}

				return false;
			}

			private DateTime _receiveTime = DateTime.MinValue;

			private List<string> _ids = new List<string>();
		}

		public MSMQServer(MSMQSettings settings)
		{
			_settings = settings.CheckNull();
		}

		public string Name
		{
			get { return NAME; }
		}

		public bool Start()
		{
			Stop();

			try
			{
				lock (_queues)
				{
					_receiveTime = _settings.NoTimeFilter ? DateTime.MinValue : DateTime.Now - RECENT_TIMEOUT;

					foreach (MSMQQueue queue in _settings.Queues)
					{
						startQueue(queue.Path);
					}

					OnClientConnected.Call(this, new ServerEventArgs(MSMQ, MSMQ));
				}
			}
			catch (Exception ex)
			{
				onError(ex);
				return false;
			}

			return true;
		}

		public void Stop()
		{
			try
			{
				lock (_queues)
				{
					// Keys are copied because stopQueue removes entries from _queues.
					List<string> queues = new List<string>(_queues.Keys);
					queues.ForEach((queue) =>
						{
							stopQueue(queue);
						}
					);

					OnClientDisconnected.Call(this, new ServerEventArgs(MSMQ, MSMQ));
				}
			}
			catch (Exception ex)
			{
				onError(ex);
			}
		}

		public bool Send(string clientId, byte[] data)
		{
			onError(new Exception("Send operation is not implemented"));
			return false;
		}

		public event EventHandler<ServerEventArgs> OnClientConnected;
		public event EventHandler<ServerEventArgs> OnClientDisconnected;
		public event EventHandler<ServerDataEventArgs> OnDataReceived;

		public void Dispose()
		{
			Stop();
		}

		public event ContainingEventHandler<Exception> OnError;

		public override string ToString()
		{
			return Name;
		}

		private void onError(Exception ex)
		{
			OnError.Call(this, ex);
		}

		private QueueData getData(string queueName)
		{
			QueueData data;

			if (!_queues.TryGetValue(queueName, out data))
			{
				MessageQueue queue = new MessageQueue(queueName);
				// The filters read ArrivedTime, which must be requested explicitly.
				queue.MessageReadPropertyFilter.ArrivedTime = true;

				data = new QueueData
				{
					Queue = queue,
					Timer = new System.Threading.Timer(onTimer, queueName, -1, -1),
					Terminal = _settings.Queues.First(q => q.Path == queueName).Terminal
				};

				_queues[queueName] = data;

				if (!_filters.ContainsKey(queueName))
				{
					_filters[queueName] = new QueueFilter();
				}
			}

			return data;
		}

		private bool isQueueEmpty(MessageQueue queue)
		{
			try
			{
				queue.Peek(new TimeSpan(0));
			}
			catch (MessageQueueException ex)
			{
				if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
				{
					return true;
				}
				else
				{
					throw;
				}
			}

			return false;
		}

		private void startQueue(string queueName)
		{
			try
			{
				QueueData data = getData(queueName);

				// Cursor is null only for a freshly created entry, so a restart after stopQueue
				// gets a new cursor and a new Id.
				if (data.Cursor == null)
				{
					isQueueEmpty(data.Queue);
					data.Cursor = data.Queue.CreateCursor();
					data.Id = Guid.NewGuid();
				}

				// A zero or negative ReconnectTimeout makes the operation wait up to one day and
				// leaves the timer disabled.
				TimeSpan timespan = _settings.ReconnectTimeout > 0 ?
					TimeSpan.FromSeconds(_settings.ReconnectTimeout) : TimeSpan.FromDays(1);

				QueueIdentifier identifier = new QueueIdentifier
					{
						Id = data.Id,
						Name = data.Queue.Path
					};

				if (_settings.DeleteMessages)
				{
					data.Queue.BeginReceive(timespan, identifier, onReceiveCompleted);
				}
				else
				{
					PeekAction action = data.Received ? PeekAction.Next : PeekAction.Current;

					data.Queue.BeginPeek(timespan, data.Cursor, action, identifier, onReceiveCompleted);
				}
			}
			catch (Exception e)
			{
				onError(e);
			}

			startTimer(queueName);
		}

		private void stopQueue(string queueName)
		{
			QueueData data = getData(queueName);
			data.Timer.Change(-1, -1);

			if (data.Cursor != null)
			{
				data.Cursor.Dispose();
			}

			data.Queue.Dispose();

			_queues.Remove(queueName);
		}

		private void startTimer(string queueName)
		{
			var timeout = _settings.ReconnectTimeout > 0 ? _settings.ReconnectTimeout * MILLISECONDS : -1;
			getData(queueName).Timer.Change(timeout, -1);
		}

		/// <summary>
		/// Fires when no completion re-armed the timer in time. The restart replaces the cursor and
		/// Id, so the outstanding operation's completion is ignored.
		/// </summary>
		private void onTimer(object state)
		{
			lock (_queues)
			{
				stopQueue(state as string);
				startQueue(state as string);
			}
		}

		private void onReceiveCompleted(IAsyncResult result)
		{
			lock (_queues)
			{
				QueueIdentifier identifier = result.AsyncState as QueueIdentifier;

				// After Stop, _queues is empty, so late completions are dropped rather than
				// letting getData re-create the queue.
				if (!string.IsNullOrEmpty(identifier.Name) && _queues.Count != 0)
				{
					try
					{
						QueueData data = getData(identifier.Name);

						if (data.Id != identifier.Id)
						{
							// Stale completion from an earlier cursor; the current generation
							// already has its own operation, so nothing restarts.
							return;
						}

						data.Received = false;
						Message msg = data.Queue.EndPeek(result);

						if (msg.ArrivedTime >= _receiveTime &&
							_filters[identifier.Name].Filter(msg))
						{
							MemoryStream stream = msg.BodyStream as MemoryStream;

							byte[] buffer = new byte[stream.Length];
							stream.Read(buffer, 0, (int)stream.Length);

							PluginAdditionalInfo info = new PluginAdditionalInfo { Terminal = data.Terminal };

							OnDataReceived.Call(this, new ServerDataEventArgs(MSMQ, MSMQ, buffer, info));
						}

						data.Received = true;
					}
					catch (Exception e)
					{
						// Any failure, such as an operation timeout, discards the queue so that
						// startQueue below reopens it with a new cursor and Id.
						stopQueue(identifier.Name);
						onError(e);
					}

					startQueue(identifier.Name);
				}
			}
		}
	}
}
