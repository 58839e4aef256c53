// Stand-in for the shared-dictionary server, which cannot be had. It keeps the entries while it
// runs and sends every write and remove to every client, the writer too, in one order. Values
// stay the bytes the clients wrote. A path written as "X.transient" ties X to that connection,
// and X is removed when the connection closes or drops.
// Usage: mono SdServer.exe PORT
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GroupLab.Networking.Internals;

namespace SdServer
{
	public class Server
	{
		private class Client
		{
			public TcpClient Tcp;
			public BinaryWriter Writer;
			public ArrayList Tied = new ArrayList();
		}

		private readonly TcpListener listener;
		private readonly Hashtable entries = new Hashtable();
		private readonly ArrayList clients = new ArrayList();
		private long sequence;

		public Server(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
			lock (entries)
				foreach (Client c in clients)
					c.Tcp.Close();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient tcp = listener.AcceptTcpClient();
					new Thread(delegate() { Serve(tcp); }) { IsBackground = true }.Start();
				}
			}
			catch (Exception) { }
		}

		private void Serve(TcpClient tcp)
		{
			Client me = new Client { Tcp = tcp, Writer = new BinaryWriter(tcp.GetStream()) };
			BinaryReader r = new BinaryReader(tcp.GetStream());
			try
			{
				lock (entries)
				{
					me.Writer.Write(Guid.NewGuid().ToString());
					me.Writer.Write(sequence);
					me.Writer.Write(entries.Count);
					foreach (DictionaryEntry d in entries)
					{
						me.Writer.Write((string)d.Key);
						Wire.WriteBytes(me.Writer, (byte[])d.Value);
					}
					clients.Add(me);
				}
				while (true)
				{
					byte kind = r.ReadByte();
					string path = r.ReadString();
					byte[] value = kind == Wire.Set ? Wire.ReadBytes(r) : null;
					lock (entries)
					{
						if (kind == Wire.Tie)
							me.Tied.Add(path);
						else
							Change(path, value, me);
					}
				}
			}
			catch (Exception) { }
			lock (entries)
			{
				clients.Remove(me);
				foreach (string path in me.Tied)
					Change(path, null, null);
			}
			tcp.Close();
		}

		private void Change(string path, byte[] value, Client from)
		{
			bool existed = entries.Contains(path);
			if (value == null && !existed)
				return;
			byte[] previous = (byte[])entries[path];
			if (value == null) entries.Remove(path); else entries[path] = value;
			sequence++;
			foreach (Client c in clients)
			{
				try
				{
					c.Writer.Write(Wire.Change);
					c.Writer.Write(sequence);
					c.Writer.Write(path);
					Wire.WriteBytes(c.Writer, value);
					Wire.WriteBytes(c.Writer, previous);
					c.Writer.Write(existed);
					c.Writer.Write(c == from);
				}
				catch (Exception) { }
			}
		}

		public static void Main(string[] args)
		{
			Server server = new Server(int.Parse(args[0]));
			server.Start();
			Console.WriteLine("Shared dictionary server on port " + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
