using System;
using System.Collections;
using System.Drawing;

using GroupLab.Networking;

using ColourGenerator;

namespace CbModel
{
	/// <summary>
	/// Represents a workspace in the larger concept of a Case Base (a group of places)
	/// Each workspace can occupy people and items. 
	/// </summary>
	public class Place
	{
		#region localvariables
		/// <summary>
		/// Returned by Name until the place is active, when the constructor was not given a name.
		/// </summary>
		private const string DefaultName = "Default Place Name";
		private SharedDictionary sd;
		
		private string key;
		private MainModel mainModel;

		private object tag;

		private Subscription itemChange; // Notified on item changes within a place
		private Subscription nameChange; // Notified on a change to the name of the place
		private Subscription personChange; // Notified on a change in people within the place
		private Subscription colourSub;
		private Subscription ownerInfoSub;
		private Subscription toolTipDisplay;
		private Subscription separateDisplay;
		private Subscription focusChange;

		private Hashtable items;
		private Hashtable people;

		private string name;

		//State booleans to determine when the place should be activated
		private bool itemChangeActive;
		private bool nameChangeActive;
		private bool personChangeActive;
		private bool focusChangeActive;
		private bool colourActive;
		private bool ownerInfoActive;
		private bool toolTipDisplayActive;
		private bool separateDisplayActive;

		private ColourGenerator.ColourGenerator cgen;

		#endregion

		#region Events
		public event ItemEventHandler ItemAdded;
		public event ItemEventHandler ItemRemoved;
		public event PersonEventHandler PersonSubscribed;
		public event PersonEventHandler PersonUnsubscribed;
		public event PlaceEventHandler Activated;
		public event EventHandler FocusChanged;

		protected virtual void OnItemAdded( ItemEventArgs e)
		{
			if( ItemAdded != null )
				ItemAdded(this, e);
		}
		protected virtual void OnItemRemoved( ItemEventArgs e)
		{
			if( ItemRemoved != null )
				ItemRemoved(this, e);
		}
		protected virtual void OnPersonSubscribed( PersonEventArgs e)
		{
			if( PersonSubscribed != null )
				PersonSubscribed(this, e);
		}
		protected virtual void OnPersonUnsubscribed( PersonEventArgs e)
		{
			if( PersonUnsubscribed != null )
				PersonUnsubscribed(this, e);
		}

		protected virtual void OnActivate( PlaceEventArgs e)
		{
			if( Activated != null )
				Activated(this, e);
		}
		protected virtual void OnFocusChanged(EventArgs e)
		{
			if(FocusChanged != null)
				FocusChanged(this, e);
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new place
		/// </summary>
		public Place( SharedDictionary sd, MainModel mainModel, string key, string name)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.key = key;
			this.name = name;

			items = new Hashtable();
			people = new Hashtable();

		    itemChangeActive = false;
			nameChangeActive = false;
			personChangeActive = false;
			focusChangeActive = false;
			colourActive = false;
			ownerInfoActive = false;
			toolTipDisplayActive = false;
			separateDisplayActive = false;
		}

		public Place( SharedDictionary sd, MainModel mainModel, string key)
			: this(sd, mainModel, key, DefaultName)
		{
		}

	
		#endregion

		/// <summary>
		/// Each SubscriptionChanged handler sets its flag once and raises Activated if every flag
		/// in Active is set, so Activated fires when the last one reports.
		/// </summary>
		public void Activate()
		{
			//Subscription for just the name of the place (path is the key)
			nameChange = new Subscription();
			nameChange.BeginInit();
			nameChange.SubscriptionChanged +=new SubscriptionChangedEventHandler(nameChange_SubscriptionChanged);
			nameChange.Notified +=new SubscriptionEventHandler(nameChange_Notified);
			nameChange.Pattern = this.Key;
			nameChange.Enabled = true;
			nameChange.Dictionary = sd;
			nameChange.EndInit(); // very important that it is done this way

			// Subscription for item changes within this place
			itemChange = new Subscription();
			itemChange.BeginInit();
			itemChange.SubscriptionChanged +=new SubscriptionChangedEventHandler(itemChange_SubscriptionChanged);
			itemChange.Notified +=new SubscriptionEventHandler(itemsChanged_Notified);
			itemChange.Pattern = Key + "/items/?";
			itemChange.Enabled = true;
			itemChange.Dictionary = sd;
			itemChange.EndInit(); // very important that it is done this way

			// Subscription for person changes within this place
			personChange = new Subscription();
			personChange.BeginInit();
			personChange.SubscriptionChanged +=new SubscriptionChangedEventHandler(personChange_SubscriptionChanged);
			personChange.Notified +=new SubscriptionEventHandler(personChange_Notified);
			personChange.Pattern = Key + "/member" + "/?";
			personChange.Enabled = true;
			personChange.Dictionary = sd;
			personChange.EndInit(); // very important that it is done this way			

			// Subscription for changes in focus for this owner
			focusChange = new Subscription();
			focusChange.BeginInit();
			// Place key and owner key are joined with no separator, e.g. "/places/abc" +
			// "/people/x" gives "/places/abc/people/x/focus", so the owner key must begin with a
			// slash.
			focusChange.Pattern = this.Key + mainModel.Owner.Key + "/focus";
			focusChange.Enabled = true;
			focusChange.Dictionary = sd;
			focusChange.SubscriptionChanged += new SubscriptionChangedEventHandler(focusChange_SubscriptionChanged);
			focusChange.Notified += new SubscriptionEventHandler(focusChange_Notified);
			focusChange.EndInit();

			// Subscription for place colour changes
			colourSub = new Subscription();
			colourSub.BeginInit();
			colourSub.Pattern = Key + "/colour";
			colourSub.Enabled = true;
			colourSub.Dictionary = sd;
			colourSub.SubscriptionChanged += new SubscriptionChangedEventHandler(colourSub_SubscriptionChanged);
			colourSub.EndInit();

			// Subscription for pulling all owner specific info
			ownerInfoSub = new Subscription();
			ownerInfoSub.BeginInit();
			// Covers every entry under this place and owner prefix, including focus, tooltip_place
			// and separate_place.
			ownerInfoSub.Pattern = Key + mainModel.Owner.Key + "/*";
			ownerInfoSub.Enabled = true;
			ownerInfoSub.Dictionary = sd;
			ownerInfoSub.SubscriptionChanged += new SubscriptionChangedEventHandler(ownerInfoSub_SubscriptionChanged);
			ownerInfoSub.EndInit();
			
			// Subscription for showing a place thats currently in tooltip
			toolTipDisplay = new Subscription();
			toolTipDisplay.BeginInit();
			toolTipDisplay.Pattern = Key + mainModel.Owner.Key +  "/tooltip_place" ;
			toolTipDisplay.Enabled = true;
			toolTipDisplay.Dictionary = sd;
			toolTipDisplay.SubscriptionChanged += new SubscriptionChangedEventHandler(toolTipDisplay_SubscriptionChanged);
			toolTipDisplay.EndInit();

			// Subscription for when a place is currently being show (the way it is during a separate display)
			separateDisplay = new Subscription();
			separateDisplay.BeginInit();
			separateDisplay.Pattern = Key + mainModel.Owner.Key +  "/separate_place" ;
			separateDisplay.Enabled = true;
			separateDisplay.Dictionary = sd;
			separateDisplay.SubscriptionChanged += new SubscriptionChangedEventHandler(separateDisplay_SubscriptionChanged);
			separateDisplay.EndInit();
		}

		/// <summary>
		/// Writes to the tooltip pattern path itself, so Activate must have run first or
		/// toolTipDisplay is null.
		/// </summary>
		public void logToolTipPlaceDisplay()
		{
			sd[toolTipDisplay.Pattern] = "display";
		} 

		public void logToolTipPlaceDispose()
		{
			sd[toolTipDisplay.Pattern] = "dispose";
		}
		
		public void logPlaceSeparateDisplay()
		{
			sd[separateDisplay.Pattern] = "display";
		}
		
		public void logPlaceSeparateClose()
		{
			sd[separateDisplay.Pattern] = "close";
		}

		/// <summary>
		/// Does nothing unless the place is active. Colour and separate display subscriptions stay
		/// enabled.
		/// </summary>
		public void DeActivate()
		{
			if(this.Active)
			{
				nameChangeActive = false;
				itemChangeActive = false;
				personChangeActive = false;
				focusChangeActive = false;
				colourActive = false;
				ownerInfoActive = false;
				toolTipDisplayActive = false;

				nameChange.Enabled = false;
				itemChange.Enabled = false;
				personChange.Enabled = false;
				focusChange.Enabled = false;
				ownerInfoSub.Enabled = false;
				toolTipDisplay.Enabled = false;
			}
		}

		#region Accessors and mutators
		public ColourGenerator.ColourGenerator Colour
		{
			get
			{
				// The colour is read once and cached; later changes to "/colour" are not picked
				// up. Null while no colour map exists.
				if( cgen == null)
				{
					Map mapColour = sd[Key + "/colour"] as Map;
					if (mapColour != null)
					{
						Color colour = Color.FromArgb((int)mapColour["red"], (int)mapColour["green"], (int)mapColour["blue"]);
						cgen = new ColourGenerator.ColourGenerator(colour);
					}
				}
				return cgen;
			}
		}

		/// <summary>
		/// Defaults to 100 when the per-owner focus entry is absent; the stored value must be an
		/// int.
		/// </summary>
		public int Focus
		{
			get
			{
				if( sd != null && sd.Contains(this.Key + mainModel.Owner.Key + "/focus"))
					return (int) sd[Key + mainModel.Owner.Key + "/focus"];
				return 100;
			}

			set
			{
				sd[Key + mainModel.Owner.Key + "/focus"] = value;
			}
		}

		public MainModel MainModel
		{
			get { return mainModel; }
		}

		/// <summary>
		/// Returns true if a given place has already been activated by the system
		/// </summary>
		public bool Active
		{
			// Indicate to the system the place is active to the system
			get{ return itemChangeActive && nameChangeActive
					&& personChangeActive && focusChangeActive
					&& colourActive && ownerInfoActive
					&& toolTipDisplayActive && separateDisplayActive; }
		}

		/// <summary>
		/// Gets the current name of the workspace
		/// </summary>
		public string Name
		{
			get
			{
				// Before activation the stored value may not be loaded, so the local name is
				// returned instead.
				if(Active)	// Only makes sense to get the name if this workspace has been activated
					return (string) sd[key];
				return name;
			}
		}

		// Cheap hack for getting the place user's (can't use the indexer because that could return the default
		//  subscription as long as it was \\UserGUID\place where in this case, GUID is subscribed to place)
		private string getKeyForThisUser()
		{
			string key = string.Empty;
			
			// Returns the first member entry path that holds the owner's key, or an empty string
			// when there is none.
			foreach (SharedDictionary.Entry entry in sd[this.key + "/member/?"] as IEnumerable)
			{
				if( (string)entry.Value == mainModel.Owner.Key )
				{
					key = entry.Path;
					break;
				}
			}

			return key;
			
		}

		public object Tag
		{
			get{ return tag; }
			set{ tag = value;}
		}

		/// <summary>
		/// The shared dictionary key for this place
		/// </summary>
		public string Key
		{
			get{ return key; }
		}

		public ICollection Items
		{
			get { return items.Values; }
		}
		/// <summary>
		/// Counts member entries in the dictionary, duplicates included, unlike People, which holds
		/// only activated persons.
		/// </summary>
		public int NumPeople
		{
			get
			{ 
				int num = 0;
				foreach(SharedDictionary.Entry entry in sd[key + "/member/?" ] as IEnumerable)
				{
					++num;
				}
				return num;
			}
		}
		public ICollection People
		{
			get { return people.Values; }
		}
		#endregion

		private void InitPeople()
		{
			ArrayList personKeys = new ArrayList();

			// Member values are copied under the dictionary lock so that activating persons, which
			// may touch the dictionary, happens outside it.
			lock( sd.SyncRoot )
			{
				foreach(SharedDictionary.Entry entry in sd[Key + "/member/?"] as IEnumerable)
					personKeys.Add(entry.Value);
			}

			foreach(string personKey in personKeys)
			{
				Person p = new Person(sd, mainModel, personKey);
				p.Activated += new PersonEventHandler(p_Activated);
				p.Activate();
			}
		}

		/// <summary>
		/// Hashtable.Add throws if the same person activates twice.
		/// </summary>
		private void p_Activated(object sender, PersonEventArgs e)
		{
			people.Add(e.Person.Key, e.Person);
		}

		public void CreateItem(string itemType)
		{
			// Creates a new item of the given type owned by the current owner
			string itemKey = Key + "/items/" + Guid.NewGuid().ToString();

			Map itemData = new Map();
			itemData["type"] = itemType;
			itemData["owner"] = mainModel.Owner.Key;
			itemData["place"] = Key;

			sd[itemKey] = itemData;
			// The .transient entry carries this client's Id alongside the new item.
			sd[itemKey + ".transient"] = sd.Id;
		}

		/// <summary>
		/// Only guards against people already activated here; a person still activating can be
		/// added a second time.
		/// </summary>
		public void Subscribe(Person person)
		{
			if( !IsSubscribed(person) )
			{
				string key = this.key + "/member/" + Guid.NewGuid().ToString();
				sd[key] = person.Key;		
				sd[key + "/focus"] = 100;
			}

		}
		/// <summary>
		/// Removes every member entry for the person, so duplicate memberships all go, along with
		/// each entry's focus.
		/// </summary>
		public void Unsubscribe(Person person)
		{
			ArrayList removalKeys = new ArrayList();

			foreach(SharedDictionary.Entry entry in sd[key + "/member/?"] as IEnumerable)
			{
				if( (string)entry.Value == person.Key )
					removalKeys.Add(entry.Path);
			}

			foreach(string s in removalKeys)
			{
				sd.Remove(s);
				if( sd.Contains(s + "/focus"))
					sd.Remove(s + "/focus");
			}

			if( sd.Contains(Key + "/" + person.Key + "/*") )
				sd.Remove(Key + "/" + person.Key + "/*");
		}

		/// <summary>
		/// With no slash before "*", this pattern also matches other keys that start with this key,
		/// such as a sibling place whose key extends it.
		/// </summary>
		public void Delete ()
		{
			// This will delete any item and everything below it.
			sd.Remove(key + "*");
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Equal to a place whose key is the same ignoring case, as with == and !=.
		/// </summary>
		public override bool Equals(object obj)
		{
			return this == (obj as Place);
		} 
		public override int GetHashCode()
		{
			return Key.ToLower().GetHashCode();	
		}
		public bool IsSubscribed(Person person)
		{
			return people.Contains(person.Key);
		}

		#region Notifications
		private void itemsChanged_Notified(object sender, SubscriptionEventArgs e)
		{
			// If the reason for the notifaction is that an item was added
			if( e.Reason == SubscriptionNotification.ValueAdded  )
			{
				// Make sure the item is still in there
				if( sd.Contains(e.Path) )
				{
					Item item = new Item(sd, mainModel, e.Path);
					// A repeated Added for the same path makes Hashtable.Add throw.
					items.Add(e.Path, item);

					ItemEventArgs ie = new ItemEventArgs(item);
					OnItemAdded(ie);
				}
			}
			// If the reason for the notification is that an item was removed
			else if( SubscriptionNotification.ValueRemoved == e.Reason )
			{
				// Null if the item was never added; listeners then get args with a null item.
				Item item = (Item)items[e.Path];
				items.Remove(e.Path);

				ItemEventArgs ie = new ItemEventArgs(item);
				OnItemRemoved(ie);
			}
		}

		private void personChange_Notified(object sender, SubscriptionEventArgs e)
		{
			// Notified on any change to the people inside this place
			if( e.Reason == SubscriptionNotification.ValueAdded )
			{	
				// A Person built here is new, so it normally goes through Activate; the else
				// branch runs only if it reports active at once.
				Person p = new Person(sd, mainModel, (string)e.Value);
				if( !p.Active )
				{
					p.Activated += new PersonEventHandler(person_Activated);
					p.Activate();
				}
				else
				{
					PersonEventArgs ae = new PersonEventArgs(p);
					person_Activated(null, ae);
				}
			}
			else if( SubscriptionNotification.ValueRemoved == e.Reason && people.Contains(e.PreviousValue))
			{
				Person p = (Person) people[e.PreviousValue];

				// When the local owner leaves, its items in this place are deleted from the shared
				// dictionary.
				if( p == mainModel.Owner )
				{
					foreach( Item i in Items )
						if( p == i.Owner )
							i.Delete();
				}


				people.Remove(e.PreviousValue);

				PersonEventArgs ae = new PersonEventArgs(p);
				OnPersonUnsubscribed(ae);
			}
		}

		private void nameChange_Notified(object sender, SubscriptionEventArgs e)
		{
		}
		#endregion
		#region Activations
		

		private void nameChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !nameChangeActive )
			{
				nameChangeActive = true; 
				if(Active)
					OnActivate( new PlaceEventArgs(this) );
			}
		}

		private void itemChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !itemChangeActive )
			{
				itemChangeActive = true;
				if(Active)
					OnActivate( new PlaceEventArgs(this) );
			}
		}

		private void personChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !personChangeActive )
			{
				personChangeActive = true;
				if(Active)
					OnActivate( new PlaceEventArgs(this) );
			}
		}

		#endregion
	
		private void person_Activated(object sender, PersonEventArgs e)
		{
			if( !IsSubscribed(e.Person) )
			{
				people.Add(e.Person.Key, e.Person);
				OnPersonSubscribed(e);
			}
		}

		public static bool operator !=(Place a, Place b)
		{
            if (object.ReferenceEquals(a, null))
            {
                if (object.ReferenceEquals(b, null))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else if (object.ReferenceEquals(b, null))
            {
                return true;
            }
			else 
			{
				return ! (0 == string.Compare( a.Key, b.Key, true));	
			}
			
		}
		public static bool operator ==(Place a, Place b)
		{
			if (object.ReferenceEquals(a, null))
			{
				if (object.ReferenceEquals(b, null))
				{
                    return true;
				}
				else
				{
                    return false;
				}
			}
			else if (object.ReferenceEquals(b, null))
			{
				return false;
			}
			else 
			{
				return 	( 0 == string.Compare( a.Key, b.Key, true));	
			}

		}

		private void focusChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !focusChangeActive )
			{
				focusChangeActive = true;
				if(Active)
				{
					PlaceEventArgs ae = new PlaceEventArgs(this);
					OnActivate( ae );
				}
			}

		}
		private void focusChange_Notified(object sender, SubscriptionEventArgs e)
		{
			OnFocusChanged(new System.EventArgs());
		}

		private void toolTipDisplay_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !toolTipDisplayActive )
			{
				toolTipDisplayActive = true;
				if(Active)
				{
					PlaceEventArgs ae = new PlaceEventArgs(this);
					OnActivate( ae );
				}
			}
		}

		private void separateDisplay_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !separateDisplayActive )
			{
				separateDisplayActive = true;
				if(Active)
				{
					PlaceEventArgs ae = new PlaceEventArgs(this);
					OnActivate( ae );
				}
			}
		}

		private void colourSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !colourActive )
			{
				colourActive = true;
				if(Active)
				{
					PlaceEventArgs ae = new PlaceEventArgs(this);
					OnActivate( ae );
				}
			}
		}

		private void ownerInfoSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !ownerInfoActive )
			{
				ownerInfoActive = true;
				if(Active)
				{
					// Activated is raised here only if the place entry still exists in the
					// dictionary.
					if (sd.Contains(Key))
					{
						PlaceEventArgs ae = new PlaceEventArgs(this);
						OnActivate( ae );
					}
				}
			}

		}
	}
}
