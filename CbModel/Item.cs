/*
 * Wraps one shared-dictionary entry whose map holds its owner, type and place. The constructor
 * decides whether the current user is its master, gets the displayable IItem from the shared
 * ItemFactory, passes on that item's changes, and subscribes to a per-item delete path. Delete
 * writes and then removes that path, and the subscription handler stops the item. The log methods
 * write event maps under the item's place, and failures there are only traced. Equality and
 * hashing use the key, ignoring case.
 */
using System;
using SideItem;
using GroupLab.Networking;

namespace CbModel {
	/// <summary>
	/// Item is just like a SideItem.Item; it contains a key, a tag, and whether it is master or not.  
	/// </summary>
	public class Item 
	{
		private SharedDictionary sd;
		private string key;
		private string type;
		private MainModel mainModel;
		private object tag;
		private IItem item;
		private bool master;
		/// <summary>
		/// Signal path "/delete_item/" plus the key, watched by deleteSub and written by Delete.
		/// </summary>
		private string deletePath;
		private Subscription deleteSub;

		/// <summary>
		/// Starts at 100; only the setter changes it.
		/// </summary>
		private int importance;
		
		#region constructor
			
		public Item(SharedDictionary sd, MainModel mainModel, string key)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.key = key;
			// The entry under the key must exist and be a Map holding string "owner" and "type"
			// values, or construction fails.
			Map m = (Map)this.sd[this.Key];
			string ownerKey = (string)m["owner"];
			this.type = (string)m["type"];
			
			// Master when the item's owner key equals the main model owner's key exactly, case
			// included.
			this.master = (this.mainModel.Owner.Key == ownerKey);
			this.importance = 100;
			ItemFactory factory = ItemFactory.GetItemFactory(this.sd, this.mainModel.Owner);
			// The factory may delay starting the item until the owner's entry appears.
			this.item = factory.GetExistingItem(this.key, this.mainModel.Owner);
			this.item.ItemChanged += new ChangeEventHandler(item_ItemChanged);

			this.deletePath = "/delete_item/" + this.Key;
			this.deleteSub = new Subscription();
            this.deleteSub.BeginInit();
            this.deleteSub.Dictionary = this.sd;
			this.deleteSub.Pattern = this.deletePath;
			this.deleteSub.Notified+=new SubscriptionEventHandler(deleteSub_Notified);
			this.deleteSub.EndInit();
		}
		#endregion
	
		public string Type
		{
			get {return this.type; }
		}

		public Place Place
		{
			get 
			{ 
				Map m = (Map)sd[this.Key];
				string placeKey = (string)m["place"];
				// Looked up on each read from the current "place" value, so a moved item reports
				// its new place.
				return this.mainModel.GetPlace(placeKey);
			}
		}

		public bool Master
		{
			get {return this.master;}
		}

		public Person Owner
		{
			get
			{
                // Returns null once the item's entry is gone, rather than failing.
                if (this.sd.Contains(this.Key))
                {
                    Map m = (Map)sd[this.Key];
                    string ownerKey = (string)m["owner"];
                    return this.mainModel.GetPerson(ownerKey);
                }
                else
                    return null;
			}
		}

		public string Key
		{
			get {return key;}
		}

		public object Tag
		{
			get {return tag;}
			set {tag = value;}
		}

		public void Delete()
		{
			// The value is written and removed right away, so the path works as a signal, not
			// stored state; deleteSub_Notified acts on the add.
			this.sd[this.deletePath] = "delete";
			this.sd.Remove(this.deletePath);
		}

		public override bool Equals(Object obj)
		{ return this == (obj as Item); }

		public override int GetHashCode()
		{
			return this.Key.ToLower().GetHashCode();
		}

		public void SeparateItem()
		{
			this.item.SeparateItem();
		}

		public System.Windows.Forms.Control GetTransientFocus(System.Drawing.Size size)
		{
			return this.item.GetTransientFocus(size);
		}

		public void StopItem()
		{
			this.item.StopItem();
		}

		public System.Windows.Forms.Control GetTile(int focus)
		{
			return this.item.GetTile(focus);
		}

		public void StartItem(SharedDictionary sd, string path, bool master)
		{
			// Starts the wrapped item with this wrapper's own dictionary, key and master flag and
			// the main model owner's key.
			this.item.StartItem(this.sd, this.key, this.master, this.mainModel.Owner.Key);
		}


		/// <summary>
		/// true if objects are not equal
		/// </summary>
		public static bool operator!=(Item a, Item b)
		{
			if (Object.ReferenceEquals(a, null))
				if (Object.ReferenceEquals(b,null))
					return false;
				else
					return true;
			else if (Object.ReferenceEquals(b,null))
				return true;
			else
				return !(0 == String.Compare(a.Key, b.Key, true));
		}

		/// <summary>
		/// true if objects are equal
		/// </summary>
		public static bool operator==(Item a, Item b)
		{
			if (Object.ReferenceEquals(a,null))
				if (Object.ReferenceEquals(b,null))
					return true;
				else
					return false;
			else if (Object.ReferenceEquals(b,null))
				return false;
			else
				return 0 == String.Compare(a.Key, b.Key, true);
		}


		#region itemchanged event
		public event ChangeEventHandler ItemChanged;

		private void OnChanged(ChangeEventArgs e)
		{
			if (this.ItemChanged != null)
				this.ItemChanged(this, e);
		}

		#endregion

		#region importancechanged event
		public event ChangeEventHandler ImportanceChangedUp;

		private void OnImportanceChangedUp(ChangeEventArgs e)
		{
			if (this.ImportanceChangedUp != null)
				this.ImportanceChangedUp(this, e);
		}

		public event ChangeEventHandler ImportanceChangedDown;

		private void OnImportanceChangedDown(ChangeEventArgs e)
		{
			if (this.ImportanceChangedDown != null)
				this.ImportanceChangedDown(this, e);
		}

		public int Importance
		{
			get{ return this.importance; }
			set
			{
				// An equal value counts as down: setting 100 when it is already 100 raises
				// ImportanceChangedDown.
				bool up = value > this.importance;
				this.importance = value;
				ChangeEventArgs ev = new ChangeEventArgs(this.importance);
				if (up)
				{
					this.OnImportanceChangedUp(ev);
				}
				else
				{
					this.OnImportanceChangedDown(ev);
				}
			}
		}

		#endregion


		private void item_ItemChanged(object sender, ChangeEventArgs e)
		{
			// Any change in the wrapped item raises ImportanceChangedUp and then ItemChanged, with
			// the same arguments.
			OnImportanceChangedUp(e);
			OnChanged(e);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			OnImportanceChangedDown(new ChangeEventArgs(1));
		}

		public override string ToString()
		{
			// Falls back to the default text when the entry is missing, is not a Map or has no
			// string type.
			string r = base.ToString();
			if (sd.Contains(this.Key))
			{
				Map m = sd[this.Key] as Map;
				if (m != null)
				{
					string t = m["type"] as string;
					if (t != null)
						r = t;
				}
			}
			return r;
		}

		/// <summary>
		/// On a delete signal the item stops, lets go of its handlers and the entries under its key
		/// are removed.
		/// </summary>
		private void deleteSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (e.Reason == SubscriptionNotification.ValueAdded)
			{
				this.StopItem();
				// Turning the subscription off stops further signals for this item from calling
				// the handler again.
				this.deleteSub.Enabled = false;
				this.item.ItemChanged -= new ChangeEventHandler(item_ItemChanged);
				if (this.sd.Contains(this.Key + "*"))
					this.sd.Remove(this.Key + "*");
			}
		}
		
		public void logTooltipDisplay()
		{
			try
			{
				// The place id is the place key without its first eight characters; a shorter key
				// throws and is caught below.
				string placeId = Place.Key.Substring(8);
				string eventPath = "/places/" + placeId + "/tooltip_events";
				Map eventMap = new Map();
				eventMap.Add("open", "true");
				Map itemMap = this.sd[Key] as Map;
				string type = itemMap["type"] as string;
				string itemId = Key;
				eventMap.Add("type", type);
				eventMap.Add("id", itemId);
				string personName = this.mainModel.Owner.DisplayName;
				eventMap.Add("person", personName);
				string personId = this.mainModel.Owner.Key;
				eventMap.Add("personid", personId);
				// Each write replaces the map at this path, so only the latest tooltip event stays
				// stored.
				this.sd[eventPath] = eventMap;
			}
			catch (Exception ex)
			{
				// Any failure, such as a missing item map, is only traced and nothing is written.
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
			}
		}
		public void logTooltipClose()
		{
			try
			{
				string placeId = Place.Key.Substring(8);
				string eventPath = "/places/" + placeId + "/tooltip_events";
				
				Map eventMap = new Map();
				eventMap.Add("open", "false");
				Map itemMap = this.sd[Key] as Map;
				string type = itemMap["type"] as string;
				string itemId = Key;
				eventMap.Add("type", type);
				eventMap.Add("id", itemId);
				string personName = this.mainModel.Owner.DisplayName;
				eventMap.Add("person", personName);
				string personId = this.mainModel.Owner.Key;
				eventMap.Add("personid", personId);

				this.sd[eventPath] = eventMap;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
			}
		}
		public void logCloseItem()
		{
			try
			{
				string placeId = Place.Key.Substring(8);
				// One fixed path per place, so each close replaces the previous close event.
				string eventPath = "/places/" + placeId + "/close_events";
				
				Map eventMap = new Map();
				Map itemMap = this.sd[Key] as Map;
				string type = itemMap["type"] as string;
				string itemId = Key;
				eventMap.Add("type", type);
				eventMap.Add("id", itemId);
				string personName = this.mainModel.Owner.DisplayName;
				eventMap.Add("person", personName);
				string personId = this.mainModel.Owner.Key;
				eventMap.Add("personid", personId);

				this.sd[eventPath] = eventMap;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
			}
		}
		public void logFocusChange(string focus)
		{
			try
			{
				string placeId = Place.Key.Substring(8);
				string eventPath = "/places/" + placeId + "/focus_events";
				
				Map eventMap = new Map();
				// The focus text is stored exactly as the caller passes it.
				eventMap.Add("focus", focus);
				Map itemMap = this.sd[Key] as Map;
				string type = itemMap["type"] as string;
				string itemId = Key;
				eventMap.Add("type", type);
				eventMap.Add("id", itemId);
				string personName = this.mainModel.Owner.DisplayName;
				eventMap.Add("person", personName);
				string personId = this.mainModel.Owner.Key;
				eventMap.Add("personid", personId);

				this.sd[eventPath] = eventMap;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
			}
		}
		public void logLockChange(string locked)
		{
			try
			{
				string placeId = Place.Key.Substring(8);
				string eventPath = "/places/" + placeId + "/lock_events";
				
				Map eventMap = new Map();
				// The lock state is stored as the string the caller gives.
				eventMap.Add("locked", locked);
				Map itemMap = this.sd[Key] as Map;
				string type = itemMap["type"] as string;
				string itemId = Key;
				eventMap.Add("type", type);
				eventMap.Add("id", itemId);
				string personName = this.mainModel.Owner.DisplayName;
				eventMap.Add("person", personName);
				string personId = this.mainModel.Owner.Key;
				eventMap.Add("personid", personId);

				this.sd[eventPath] = eventMap;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
			}
		}
	}
}
