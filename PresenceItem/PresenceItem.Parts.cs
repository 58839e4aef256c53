using System;
using System.Collections;
using Collabrary;
using GroupLab.Networking;
using SideItem;

namespace PresenceItem
{
	/// <summary>
	/// The owner's cameras, and the presence's sub-items: "Name", the default, started with the
	/// item, and "Video". The owner activates a sub-item by writing one entry under the item's
	/// path; every copy of the item then starts it, and stops it when the entry goes.
	/// </summary>
	public partial class PresenceItem
	{
		private static readonly string[] itemNames = { "Name", "Video" };
		private Hashtable activeItems = new Hashtable();
		private Subscription activeSub;

		public event PresenceItemEventHandler ItemActivated;
		public event PresenceItemEventHandler ItemDeActivated;

		public string[] ItemNames { get { return itemNames; } }
		public string DefaultItem { get { return itemNames[0]; } }
		public Hashtable ActiveItems { get { return activeItems; } }

		public bool IsActive(string name)
		{
			return activeItems.Contains(name);
		}

		public void ActivateItem(string name)
		{
			sd[path + "/active/" + name] = name;
		}

		public void DeActivateItem(string name)
		{
			sd.Remove(path + "/active/" + name);
		}

		private void StartItems()
		{
			StartSubItem(DefaultItem);
			activeSub = new Subscription();
			activeSub.BeginInit();
			activeSub.Pattern = path + "/active/?";
			activeSub.Dictionary = sd;
			activeSub.Notified += new SubscriptionEventHandler(activeSub_Notified);
			activeSub.EndInit();
		}

		private void StopItems()
		{
			activeSub.Enabled = false;
			foreach (IItem item in activeItems.Values)
				item.StopItem();
			activeItems.Clear();
		}

		private void StartSubItem(string name)
		{
			IItem item = name == "Video" ? (IItem)new VideoItem() : new NameItem();
			item.StartItem(sd, path, master, currentUserKey);
			activeItems[name] = item;
		}

		private void activeSub_Notified(object sender, SubscriptionEventArgs e)
		{
			string name = e.Path.Substring(e.Path.LastIndexOf('/') + 1);
			if (e.Reason == SubscriptionNotification.ValueAdded && !IsActive(name))
			{
				StartSubItem(name);
				if (ItemActivated != null)
					ItemActivated(this, new PresenceItemEventArgs(name));
			}
			else if (e.Reason == SubscriptionNotification.ValueRemoved && IsActive(name))
			{
				(activeItems[name] as IItem).StopItem();
				activeItems.Remove(name);
				if (ItemDeActivated != null)
					ItemDeActivated(this, new PresenceItemEventArgs(name));
			}
		}

		private void StartVideo()
		{
			camera = new Camera();
			camera.Captured += new CapturedEventHandler(camera_Captured);
			camera.FrameRate = 1f / (101 - this.Nimbus);
		}

		/// <summary>
		/// Leaves the camera null, so that a later nimbus change can start it again.
		/// </summary>
		private void StopVideo()
		{
			if (camera == null)
				return;
			camera.FrameRate = 0f;
			camera.Captured -= new CapturedEventHandler(camera_Captured);
			camera = null;
		}

		private void StartBigVideo()
		{
			if (bigCamera != null)
				return;
			bigCamera = new Camera();
			bigCamera.Captured += new CapturedEventHandler(bigCamera_Captured);
			bigCamera.FrameRate = 1f;
		}

		private void StopBigVideo()
		{
			if (bigCamera == null)
				return;
			bigCamera.FrameRate = 0f;
			bigCamera.Captured -= new CapturedEventHandler(bigCamera_Captured);
			bigCamera = null;
		}
	}
}
