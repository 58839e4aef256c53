using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CbModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// One window thread for the whole run, as the program has, and one server stand-in on a
	/// loopback port. ItemFactory keeps the first dictionary for the life of the process, so the
	/// first user logs in here, makes the factory and stays.
	/// </summary>
	public static class Ui
	{
		private static Form form;
		public static readonly SdServer.Server Server = new SdServer.Server(0);
		private static MainModel first;
		private static Exception failure;
		// What the dictionary reports of a handler that threw.
		private static readonly System.IO.StringWriter errors = new System.IO.StringWriter();

		static Ui()
		{
			Server.Start();
			ManualResetEvent ready = new ManualResetEvent(false);
			Form window = null;
			Thread t = new Thread(delegate()
			{
				window = new Form();
				IntPtr handle = window.Handle;
				Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { failure = e.Exception; };
				ready.Set();
				Application.Run();
			});
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Start();
			ready.WaitOne();
			form = window;
			// The test domain unloads only once this thread has left its message loop, which waits
			// in native code that the unload cannot break into.
			AppDomain.CurrentDomain.DomainUnload += delegate { form.BeginInvoke(new MethodInvoker(Application.ExitThread)); };
			Console.SetError(System.IO.TextWriter.Synchronized(errors));
		}

		public static ISynchronizeInvoke Sync { get { return form; } }

		public static T Run<T>(Func<T> f)
		{
			return (T)form.Invoke(f);
		}

		public static void Run(Action a)
		{
			form.Invoke(a);
		}

		public static void WaitFor(Func<bool> condition, int timeout = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout);
			while (!Run(condition))
			{
				Exception failed = failure;
				failure = null;
				if (failed != null)
					throw new Exception("failed on the window thread", failed);
				string reported = errors.ToString();
				errors.GetStringBuilder().Clear();
				if (reported.Length > 0)
					throw new Exception(reported);
				if (DateTime.Now > end)
					throw new TimeoutException("condition not met");
				Thread.Sleep(50);
			}
		}

		public static MainModel First
		{
			get
			{
				if (first == null)
				{
					first = Open("First", "first@example.com");
					// Makes the item factory from this user's dictionary, whatever test runs first.
					Run(() => first.ItemTypes);
				}
				return first;
			}
		}

		public static MainModel LogIn(string name, string email)
		{
			MainModel keep = First;
			return Open(name, email);
		}

		private static MainModel Open(string name, string email)
		{
			bool started = false;
			MainModel m = Run(delegate
			{
				MainModel model = new MainModel();
				model.SynchronizingObject = form;
				model.Started += delegate { started = true; };
				model.Start(name, email, "localhost", Server.Port.ToString());
				return model;
			});
			WaitFor(() => started);
			return m;
		}

		/// <summary>
		/// Makes a place and has the given users join it; returns each user's copy of it.
		/// </summary>
		public static Place[] Join(string placeName, params MainModel[] users)
		{
			MainModel first = users[0];
			Run(() => first.CreatePlace(placeName));
			Place[] copies = new Place[users.Length];
			for (int i = 0; i < users.Length; i++)
			{
				MainModel user = users[i];
				Place joined = null;
				PlaceEventHandler handler = delegate(object s, PlaceEventArgs e) { if (e.Place.Name == placeName) joined = e.Place; };
				WaitFor(() => Find(user, placeName) != null);
				Run(delegate
				{
					user.Owner.SubscribedPlace += handler;
					user.Owner.SubscribePlace(Find(user, placeName));
				});
				WaitFor(() => joined != null);
				copies[i] = joined;
			}
			return copies;
		}

		/// <summary>
		/// Ann's presence in a place she shares with Bob: her copy of the place, then his, once
		/// the presence is in both.
		/// </summary>
		public static Place[] WithPresence(string placeName, out MainModel ann, out MainModel bob)
		{
			ann = LogIn("Ann", placeName + "ann@example.com");
			bob = LogIn("Bob", placeName + "bob@example.com");
			Place[] place = Join(placeName, ann, bob);
			Run(() => place[0].CreateItem("Presence"));
			WaitFor(() => ItemOf(place[0], "Presence", true) != null && ItemOf(place[1], "Presence", false) != null);
			return place;
		}

		public static Place Find(MainModel user, string placeName)
		{
			foreach (Place p in user.Places)
				if (p.Name == placeName)
					return p;
			return null;
		}

		/// <summary>
		/// The item type behind a model Item, which the program reaches only through IItem.
		/// </summary>
		public static object Inner(Item item)
		{
			return typeof(Item).GetField("item", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item);
		}

		public static GroupLab.Networking.SharedDictionary Dictionary(object holder)
		{
			return (GroupLab.Networking.SharedDictionary)holder.GetType().GetField("sd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(holder);
		}

		public static Form OpenForm(string typeName)
		{
			foreach (Form f in Application.OpenForms)
				if (f.GetType().Name == typeName)
					return f;
			return null;
		}

		public static Control Find(Control parent, Type type)
		{
			foreach (Control c in parent.Controls)
				if (type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public static Item ItemOf(Place place, string type, bool master)
		{
			foreach (Item i in place.Items)
				if (i.Type == type && i.Master == master)
					return i;
			return null;
		}
	}
}
