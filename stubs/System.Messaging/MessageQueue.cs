// Stand-in for the framework's System.Messaging: message queuing is a Windows service that these
// machines lack, and Mono's System.Messaging lacks cursors. Only the members MixForward's
// MSMQServer calls, working on files. A queue is a folder: its path with the backslashes turned
// into slashes, relative to the working directory (".\private$\orders" is "./private$/orders").
// A message is a file in it: its bytes are the body, its write time the arrival time, its name
// the id. Built as System.Messaging 4.0.0.0 with the framework's public key, so that placed beside
// MixForward.exe it is loaded instead of Mono's.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Messaging
{
	// The values are the framework's, which callers compile in.
	public enum PeekAction
	{
		Current = unchecked((int)0x80000000),
		Next = unchecked((int)0x80000001)
	}

	public enum MessageQueueErrorCode
	{
		IOTimeout = unchecked((int)0xC00E001B)
	}

	public class MessageQueueException : ExternalException
	{
		internal MessageQueueException(MessageQueueErrorCode code, string message)
			: base(message)
		{
			MessageQueueErrorCode = code;
		}

		public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
	}

	/// <summary>
	/// Which properties a read fills. The files give all of them at no cost, so it is not consulted.
	/// </summary>
	public class MessagePropertyFilter
	{
		public bool ArrivedTime { get; set; }
	}

	public class Message
	{
		internal Message(FileInfo file)
		{
			BodyStream = new MemoryStream(File.ReadAllBytes(file.FullName));
			ArrivedTime = file.LastWriteTime;
			Id = file.Name;
		}

		public Stream BodyStream { get; private set; }

		public DateTime ArrivedTime { get; private set; }

		public string Id { get; private set; }
	}

	/// <summary>
	/// A position in a queue: the message last peeked through it, none before the first peek.
	/// </summary>
	public sealed class Cursor : IDisposable
	{
		internal FileInfo Message;

		public void Dispose()
		{
			Message = null;
		}
	}

	public class MessageQueue : Component
	{
		private const int POLL_MILLISECONDS = 50;

		private readonly string _folder;
		private readonly ManualResetEvent _closed = new ManualResetEvent(false);

		public MessageQueue(string path)
		{
			Path = path;
			_folder = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			MessageReadPropertyFilter = new MessagePropertyFilter();
		}

		public string Path { get; private set; }

		public MessagePropertyFilter MessageReadPropertyFilter { get; private set; }

		public Cursor CreateCursor()
		{
			return new Cursor();
		}

		/// <summary>
		/// The first message, left in the queue.
		/// </summary>
		public Message Peek(TimeSpan timeout)
		{
			return wait(timeout, () => messages().FirstOrDefault(), file => { });
		}

		/// <summary>
		/// Current: the message at the cursor (or the first one after it, if it is gone); Next: the
		/// first message after it. A cursor that has not peeked yet takes the first message. The
		/// cursor moves to the message peeked.
		/// </summary>
		public IAsyncResult BeginPeek(TimeSpan timeout, Cursor cursor, PeekAction action, object state, AsyncCallback callback)
		{
			int after = action == PeekAction.Next ? 1 : 0;
			return begin(state, callback, () => wait(timeout,
				() => messages().FirstOrDefault(file => cursor.Message == null || compare(file, cursor.Message) >= after),
				file => cursor.Message = file));
		}

		/// <summary>
		/// Takes the first message out of the queue.
		/// </summary>
		public IAsyncResult BeginReceive(TimeSpan timeout, object state, AsyncCallback callback)
		{
			return begin(state, callback, () => wait(timeout, () => messages().FirstOrDefault(), file => file.Delete()));
		}

		public Message EndPeek(IAsyncResult asyncResult)
		{
			return ((Task<Message>)asyncResult).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Ends the operations still waiting, with an ObjectDisposedException.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_closed.Set();
			base.Dispose(disposing);
		}

		/// <summary>
		/// The messages in arrival order; those that arrived at the same time by id.
		/// </summary>
		private FileInfo[] messages()
		{
			var files = new DirectoryInfo(_folder).GetFiles();
			Array.Sort(files, compare);
			return files;
		}

		private static int compare(FileInfo a, FileInfo b)
		{
			int result = a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
			return result != 0 ? result : string.CompareOrdinal(a.Name, b.Name);
		}

		/// <summary>
		/// Looks for a message until one is found or the timeout passes.
		/// </summary>
		private Message wait(TimeSpan timeout, Func<FileInfo> find, Action<FileInfo> found)
		{
			var end = DateTime.UtcNow + timeout;
			while (true)
			{
				var file = find();
				if (file != null)
				{
					var message = new Message(file);
					found(file);
					return message;
				}

				if (DateTime.UtcNow >= end)
					throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, string.Format("No message arrived in queue {0} in time.", Path));
				if (_closed.WaitOne(POLL_MILLISECONDS))
					throw new ObjectDisposedException(Path);
			}
		}

		private static IAsyncResult begin(object state, AsyncCallback callback, Func<Message> operation)
		{
			var task = Task.Factory.StartNew(s => operation(), state, TaskCreationOptions.LongRunning);
			if (callback != null)
				task.ContinueWith(t => callback(t));
			return task;
		}
	}
}
