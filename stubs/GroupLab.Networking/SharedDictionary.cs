// Stand-in for the GroupLab.Networking shared-dictionary client library, which cannot be had: only
// the members this program calls, written from its callers. Every client keeps a copy of all the
// entries; each write or remove goes through the server (stubs/SdServer) to every client, the
// writer too, in one order, and the subscriptions are notified from there.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using GroupLab.Networking.Internals;

namespace GroupLab.Networking.Internals
{
	public class Dictionary
	{
		public class Entry
		{
			private string path;
			private object value;
			public Entry(string path, object value) { this.path = path; this.value = value; }
			public string Path { get { return path; } }
			public object Value { get { return value; } }
		}
	}

	/// <summary>
	/// The messages between a client and the server: a kind byte, a path, and values as the bytes
	/// of their serialised form (length -1 for none).
	/// </summary>
	public static class Wire
	{
		public const byte Set = 1, Remove = 2, Tie = 3, Change = 4;
		public static void WriteBytes(BinaryWriter w, byte[] b) { w.Write(b == null ? -1 : b.Length); if (b != null) w.Write(b); }
		public static byte[] ReadBytes(BinaryReader r) { int n = r.ReadInt32(); return n < 0 ? null : r.ReadBytes(n); }
	}
}

namespace GroupLab.Networking
{
	[Serializable]
	public class Map : Hashtable
	{
		public Map() { }
		protected Map(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	public enum SubscriptionNotification
	{
		ValueAdded, ValueRemoved, ValueChanged
	}

	public class SubscriptionEventArgs : EventArgs
	{
		private string path;
		private object value, previousValue;
		private SubscriptionNotification reason;
		public SubscriptionEventArgs(string path, object value, object previousValue, SubscriptionNotification reason)
		{
			this.path = path; this.value = value; this.previousValue = previousValue; this.reason = reason;
		}
		public string Path { get { return path; } }
		public object Value { get { return value; } }
		public object PreviousValue { get { return previousValue; } }
		public SubscriptionNotification Reason { get { return reason; } }
	}
	public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

	public class SubscriptionChangedEventArgs : EventArgs
	{
		private SubscriptionNotification reason;
		public SubscriptionChangedEventArgs(SubscriptionNotification reason) { this.reason = reason; }
		public SubscriptionNotification Reason { get { return reason; } }
	}
	public delegate void SubscriptionChangedEventHandler(object sender, SubscriptionChangedEventArgs e);

	public class DisconnectedEventArgs : EventArgs
	{
		public int RetryCount { get; set; }
		public int RetryTimeout { get; set; }
	}
	public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);

	public class SharedDictionary : Internals.Dictionary
	{
		private readonly object syncRoot = new object();
		private readonly Hashtable entries = new Hashtable();
		// Own writes per path that the server has not sent back yet; until then the local value
		// stays the one written here.
		private readonly Hashtable pending = new Hashtable();
		private readonly ArrayList subscriptions = new ArrayList();
		private readonly Queue events = new Queue();
		private readonly object sending = new object();
		private static readonly Hashtable patterns = Hashtable.Synchronized(new Hashtable());
		private Thread dispatcher;
		// The open dictionaries of this process, and the number of the last change applied here:
		// a notification waits until every other copy of the same server in the process has the
		// change too, so that all of them answer alike in its handlers.
		private static readonly ArrayList open = new ArrayList();
		private long applied;
		private TcpClient client;
		private BinaryWriter writer;

		public string Url { get; set; }
		public string Id { get; private set; }
		public object SyncRoot { get { return syncRoot; } }
		public ISynchronizeInvoke SynchronizingObject { get; set; }

		public event EventHandler Opened;
		public event DisconnectedEventHandler Disconnected;

		/// <summary>
		/// Connects to the server at Url ("tcp://host:port") and takes its entries.
		/// </summary>
		public void Open()
		{
			Uri uri = new Uri(Url);
			TcpClient c = new TcpClient(uri.Host, uri.Port);
			BinaryReader r = new BinaryReader(c.GetStream());
			lock (syncRoot)
			{
				Id = r.ReadString();
				applied = r.ReadInt64();
				entries.Clear();
				pending.Clear();
				for (int n = r.ReadInt32(); n > 0; n--)
					entries[r.ReadString()] = Decode(Wire.ReadBytes(r));
				client = c;
				writer = new BinaryWriter(c.GetStream());
			}
			lock (open)
				open.Add(this);
			new Thread(delegate() { Receive(c, r); }) { IsBackground = true }.Start();
			Post(delegate { if (Opened != null) Opened(this, EventArgs.Empty); });
		}

		public void Close()
		{
			TcpClient c = client;
			if (c == null) return;
			try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
			c.Close();
		}

		public object this[string path]
		{
			get
			{
				if (path == null)
					return null;
				lock (syncRoot)
				{
					if (!IsPattern(path))
						return entries[path];
					return Found(path);
				}
			}
			set
			{
				if (value == null) { Remove(path); return; }
				// "X.transient" ties X to this connection: the server removes X when it closes.
				if (path.EndsWith(".transient"))
				{
					Send(Wire.Tie, path.Substring(0, path.Length - ".transient".Length), null);
					return;
				}
				lock (syncRoot)
				{
					entries[path] = value;
					if (Send(Wire.Set, path, Encode(value)))
						pending[path] = Pending(path) + 1;
				}
			}
		}

		public bool Contains(string pattern)
		{
			if (pattern == null)
				return false;
			lock (syncRoot)
			{
				if (!IsPattern(pattern))
					return entries.Contains(pattern);
				return Found(pattern).Count > 0;
			}
		}

		public void Remove(string pattern)
		{
			ArrayList paths = new ArrayList();
			lock (syncRoot)
			{
				if (!IsPattern(pattern))
					paths.Add(pattern);
				else
					foreach (Entry e in Found(pattern))
						paths.Add(e.Path);
				foreach (string p in paths)
				{
					entries.Remove(p);
					Send(Wire.Remove, p, null);
				}
			}
		}

		/// <summary>
		/// A new subscription is told of every entry that already matches, then that it started.
		/// </summary>
		internal void Subscribe(Subscription s)
		{
			lock (syncRoot)
			{
				subscriptions.Add(s);
				foreach (Entry found in Found(s.Pattern))
				{
					SubscriptionEventArgs e = new SubscriptionEventArgs(found.Path, found.Value, null, SubscriptionNotification.ValueAdded);
					Post(delegate { s.Raise(e); });
				}
				Post(delegate { s.RaiseChanged(new SubscriptionChangedEventArgs(SubscriptionNotification.ValueAdded)); });
			}
		}

		/// <summary>
		/// The entries that match a pattern; the caller holds SyncRoot.
		/// </summary>
		private ArrayList Found(string pattern)
		{
			ArrayList found = new ArrayList();
			foreach (DictionaryEntry d in entries)
				if (Matches(pattern, (string)d.Key, d.Value))
					found.Add(new Entry((string)d.Key, d.Value));
			return found;
		}

		private void Receive(TcpClient c, BinaryReader r)
		{
			try
			{
				while (r.ReadByte() == Wire.Change)
				{
					long change = r.ReadInt64();
					string path = r.ReadString();
					object value = Decode(Wire.ReadBytes(r));
					object previous = Decode(Wire.ReadBytes(r));
					bool existed = r.ReadBoolean();
					Changed(change, path, value, previous, existed, r.ReadBoolean());
				}
			}
			catch (Exception) { }
			lock (syncRoot)
			{
				if (client != c) return;
				client = null;
				writer = null;
			}
			lock (open)
			{
				open.Remove(this);
				Monitor.PulseAll(open);
			}
			c.Close();
			Post(delegate { if (Disconnected != null) Disconnected(this, new DisconnectedEventArgs()); });
		}

		private void Changed(long change, string path, object value, object previous, bool existed, bool mine)
		{
			SubscriptionNotification reason = value == null ? SubscriptionNotification.ValueRemoved
				: existed ? SubscriptionNotification.ValueChanged : SubscriptionNotification.ValueAdded;
			lock (syncRoot)
			{
				int waiting = Pending(path);
				if (mine && value != null)
					waiting--;
				if (waiting > 0)
					pending[path] = waiting;
				else
				{
					pending.Remove(path);
					if (value == null) entries.Remove(path); else entries[path] = value;
				}
				lock (open)
				{
					applied = change;
					Monitor.PulseAll(open);
				}
				foreach (Subscription s in subscriptions)
					if (s.Enabled && Matches(s.Pattern, path, value ?? previous))
					{
						SubscriptionEventArgs e = new SubscriptionEventArgs(path, value, previous, reason);
						Subscription target = s;
						Post(delegate { target.Raise(e); }, change);
					}
			}
		}

		private int Pending(string path)
		{
			return pending.Contains(path) ? (int)pending[path] : 0;
		}

		private bool Send(byte kind, string path, byte[] value)
		{
			lock (sending)
			{
				BinaryWriter w = writer;
				if (w == null) return false;
				try
				{
					w.Write(kind);
					w.Write(path);
					if (kind == Wire.Set) Wire.WriteBytes(w, value);
					return true;
				}
				catch (Exception) { return false; }
			}
		}

		/// <summary>
		/// Events are raised one at a time in the order of the changes, never inside the call that
		/// caused them, and on the SynchronizingObject's thread when there is one.
		/// </summary>
		private void Post(ThreadStart action)
		{
			Post(action, 0);
		}

		private void Post(ThreadStart action, long change)
		{
			lock (events)
			{
				events.Enqueue(new object[] { action, change });
				if (dispatcher == null)
				{
					dispatcher = new Thread(Dispatch) { IsBackground = true };
					dispatcher.Start();
				}
				Monitor.Pulse(events);
			}
		}

		private void Dispatch()
		{
			while (true)
			{
				object[] next;
				lock (events)
				{
					while (events.Count == 0) Monitor.Wait(events);
					next = (object[])events.Dequeue();
				}
				ThreadStart action = (ThreadStart)next[0];
				WaitForPeers((long)next[1]);
				ThreadStart reported = delegate
				{
					try { action(); }
					catch (Exception ex) { Console.Error.WriteLine(ex); }
				};
				ISynchronizeInvoke so = SynchronizingObject;
				if (so != null) so.BeginInvoke(reported, null); else reported();
			}
		}

		private void WaitForPeers(long change)
		{
			DateTime end = DateTime.Now.AddSeconds(2);
			lock (open)
				while (DateTime.Now < end && Behind(change))
					Monitor.Wait(open, 100);
		}

		private bool Behind(long change)
		{
			foreach (SharedDictionary d in open)
				if (d.Url == Url && d.applied < change)
					return true;
			return false;
		}

		private static bool IsPattern(string path)
		{
			return path.IndexOfAny(new char[] { '?', '*', '|' }) >= 0;
		}

		/// <summary>
		/// "?" is one path segment, "*" any rest; "pattern|value is `v`" also wants the value v.
		/// </summary>
		internal static bool Matches(string pattern, string path, object value)
		{
			int bar = pattern.IndexOf("|value is `");
			if (bar >= 0)
			{
				if (!(value is string) || (string)value != pattern.Substring(bar + 11).TrimEnd('`'))
					return false;
				pattern = pattern.Substring(0, bar);
			}
			Regex re = (Regex)patterns[pattern];
			if (re == null)
				patterns[pattern] = re = new Regex("^" + Regex.Escape(pattern).Replace("\\?", "[^/]+").Replace("\\*", ".*") + "$");
			return re.IsMatch(path);
		}

		private static byte[] Encode(object value)
		{
			MemoryStream m = new MemoryStream();
			new BinaryFormatter().Serialize(m, value);
			return m.ToArray();
		}

		private static object Decode(byte[] b)
		{
			return b == null ? null : new BinaryFormatter().Deserialize(new MemoryStream(b));
		}
	}

	public class Subscription : Component, ISupportInitialize
	{
		private bool initializing, started;
		private bool enabled = true;
		private SharedDictionary dictionary;

		public string Pattern { get; set; }
		public bool Enabled { get { return enabled; } set { enabled = value; } }
		public SharedDictionary Dictionary
		{
			get { return dictionary; }
			set { dictionary = value; if (!initializing) Start(); }
		}

		public event SubscriptionEventHandler Notified;
		public event SubscriptionChangedEventHandler SubscriptionChanged;

		public void BeginInit() { initializing = true; }
		public void EndInit() { initializing = false; Start(); }

		private void Start()
		{
			if (dictionary != null && !started)
			{
				started = true;
				dictionary.Subscribe(this);
			}
		}

		internal void Raise(SubscriptionEventArgs e)
		{
			if (enabled && Notified != null) Notified(this, e);
		}

		internal void RaiseChanged(SubscriptionChangedEventArgs e)
		{
			if (enabled && SubscriptionChanged != null) SubscriptionChanged(this, e);
		}
	}

	/// <summary>
	/// Stand-in for the library's troubleshooting dialog: it opens the dictionary again, up to
	/// e.RetryCount times, e.RetryTimeout ms apart.
	/// </summary>
	public static class Troubleshooter
	{
		public static void Show(SharedDictionary sd, DisconnectedEventArgs e)
		{
			new Thread(delegate()
			{
				for (int i = 0; i < e.RetryCount; i++)
				{
					Thread.Sleep(e.RetryTimeout);
					try { sd.Open(); return; }
					catch (Exception) { }
				}
			}) { IsBackground = true }.Start();
		}
	}
}
