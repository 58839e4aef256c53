/*
 * Tracks one user held in a shared dictionary under the key "/users/`email`". It listens to that
 * entry and to its "/online" child, and in contacts mode also to a per-owner contact entry and a
 * presence entry. Activate builds the subscriptions. Each subscription's SubscriptionChanged
 * callback sets its matching flag and calls CheckActive, which raises Activated when the required
 * flags are all set. DeActivate disables the subscriptions again. Two Person objects are equal
 * when their keys match ignoring case.
 */
using System;
using GroupLab.Networking;

namespace CbModel
{
	public class Person
	{
		protected SharedDictionary sd;
		protected MainModel mainModel;
		private string key;
		private string email;

		private Item presenceItem;

		private Subscription nameChange;
		private Subscription statusChange;
		private Subscription ownerContact;
		private Subscription presence;

		protected bool nameChangeActive;
		protected bool statusChangeActive;
		protected bool ownerContactActive;
		protected bool presenceActive;

		public Person(SharedDictionary sd, MainModel mainModel, string email, string displayName)
		{
			// The email is wrapped in backquotes, so "a@b" gives the key "/users/`a@b`"; the
			// display name is then written to the dictionary through the sd parameter, before
			// this.sd is assigned.
			this.key = "/users/`"+email+"`";
			sd[this.key] = displayName;

			this.sd = sd;
			this.mainModel = mainModel;			
			this.email = email;

			this.InitPerson();
		}

		public Person(SharedDictionary sd, MainModel mainModel, string key)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.key = key;
			// The key must have the form "/users/`email`": "/users/`" is 8 characters and the
			// trailing backquote is dropped. For "/users/`a@b`" (length 12), Substring(8, 3) gives
			// "a@b"; a key shorter than 9 characters makes the length negative and throws.
			this.email = this.key.Substring(8,this.key.Length-9);

			this.InitPerson();
		}

		/// <summary>
		/// Both constructors call this, so all four flags start false and Active stays false until
		/// the subscriptions report back.
		/// </summary>
		protected virtual void InitPerson()
		{
			this.nameChangeActive = false;
			this.statusChangeActive = false;
			this.ownerContactActive = false;
			this.presenceActive=false;
		}
		#region Equals ToString GetHashCode

		public static bool operator != (Person a, Person b)
		{
			// Two nulls count as equal and a single null as different; otherwise keys are compared
			// ignoring case, so "/users/`A`" equals "/users/`a`".
			if(Object.ReferenceEquals( a,null))
				if( Object.ReferenceEquals( b, null ) ) return false;
				else return true;

			else if(Object.ReferenceEquals( b, null )) return true;
			else return (0!= String.Compare( a.Key, b.Key, true ));
                
		}

		public static bool operator == (Person a, Person b)
		{
			if(Object.ReferenceEquals( a,null))
				if( Object.ReferenceEquals( b, null ) ) return true;
				else return false;

			else if(Object.ReferenceEquals( b, null )) return false;			
			else return (0 == String.Compare( a.Key, b.Key, true ));
                
		}

		/// <summary>
		/// Equal to another person whose key is the same ignoring case, as with ==.
		/// </summary>
		public override bool Equals(object obj)
		{
			// A non-Person obj becomes null through "as", and == then returns false because this
			// is never null here.
			if(object.ReferenceEquals(null,obj)) return false;
			return this == (obj as Person);
		}

		public override int GetHashCode()
		{
			// Lower-casing the key keeps equal persons on the same hash code, matching the
			// case-insensitive ==.
			return this.Key.ToLower().GetHashCode();
		}
		#endregion Equals ToString GetHashCode

		//----------------------------------------------------------------------
		// Active/Deactive
		//----------------------------------------------------------------------
		public virtual void Activate()
		{
			this.nameChange = new Subscription();
			this.nameChange.BeginInit();
			this.nameChange.SubscriptionChanged += new SubscriptionChangedEventHandler(this.nameChange_SubscriptionChanged);
			this.nameChange.Notified += new SubscriptionEventHandler(this.nameChange_Notified);
			// The pattern is the exact user key, so this reports changes to the display name value
			// only.
			this.nameChange.Pattern = this.key;
			this.nameChange.Enabled = true;
			this.nameChange.Dictionary = this.sd;
			this.nameChange.EndInit();

			this.statusChange = new Subscription();
			this.statusChange.BeginInit();
			this.statusChange.SubscriptionChanged += new SubscriptionChangedEventHandler(this.statusChange_SubscriptionChanged);
			this.statusChange.Notified +=new SubscriptionEventHandler(statusChange_Notified);
			this.statusChange.Pattern = this.key+"/online";
			this.statusChange.Enabled = true;
			this.statusChange.Dictionary = this.sd;
			this.statusChange.EndInit();

			if(mainModel.ContactsMode)
			{
				this.ownerContact = new Subscription();
				this.ownerContact.BeginInit();
				this.ownerContact.SubscriptionChanged += new SubscriptionChangedEventHandler(this.ownerContact_SubscriptionChanged);
				this.ownerContact.Notified += new SubscriptionEventHandler(ownerContact_Notified);
				// The pattern joins this person's key and the owner's key, e.g.
				// "/users/`a`/users/`b`", which is one entry per owner–contact pair.
				this.ownerContact.Pattern = this.key+this.mainModel.Owner.Key;
				this.ownerContact.Enabled = true;
				this.ownerContact.Dictionary = this.sd;
				this.ownerContact.EndInit();

				// The presence subscription is created only in contacts mode, so presence stays
				// null otherwise.
				this.InitPresence();
			}
		}
	
		public virtual void DeActivate()
		{	
			nameChangeActive=false;
			// Needs Activate to have run first, since the subscription fields are only assigned
			// there.
			this.nameChange.Enabled = false;
			statusChangeActive=false;
			this.statusChange.Enabled = false;
			if(mainModel.ContactsMode)
			{
				ownerContactActive=false;
				this.ownerContact.Enabled = false;
				presenceActive=false;
				this.presence.Enabled = false;
			}
		}

		public virtual bool Active
		{
			// Presence is not checked here, unlike CheckActive.
			get{ return nameChangeActive && statusChangeActive; }
		}

		public string DisplayName
		{
			get
			{
				// Throws until both the name and status subscriptions have reported, so ToString
				// also throws before activation.
				if(Active)
				{				
					if(this.sd!=null && this.sd.Contains( this.Key ) )
						return (string)this.sd[ this.key ];
					else
						return string.Empty;
				}
				else
					throw new Exception("Person not active yet.");
			}
		}
		public string Key
		{
			get{ return this.key; }
		}
		public override string ToString()
		{
			return this.DisplayName;
		}

		public string Status
		{
			get
			{
				// Only the existence of the "/online" entry is checked; its value is never read.
				if( this.sd.Contains(this.key+"/online") ) return "Online";
				return "Offline";
			}
		}

		public event System.EventHandler NameChanged;
		protected virtual void OnNameChanged(System.EventArgs e)
		{
			if ( this.NameChanged != null ) this.NameChanged( this, e );
		}

		public event PersonEventHandler Activated;
		protected virtual void OnActivated(PersonEventArgs e)
		{
			if ( this.Activated != null ) this.Activated( this, e );
		}

		public event PersonEventHandler StatusChanged;
		protected virtual void OnStatusChanged(PersonEventArgs e)
		{
			if ( this.StatusChanged != null ) this.StatusChanged( this, e );
		}

		public event PersonEventHandler PresenceChanged;
		protected virtual void OnPresenceChanged(PersonEventArgs e)
		{
			if ( this.PresenceChanged != null ) this.PresenceChanged( this, e );
		}


		#region nameChange_Notified

		private void nameChange_Notified(object sender, GroupLab.Networking.SubscriptionEventArgs e)
		{
			System.EventArgs be = new System.EventArgs();
			OnNameChanged(be);
		}
		#endregion nameChange_Notified

		#region nameChange_SubscriptionChanged

		protected virtual void CheckActive()
		{
			bool active = false;
			// Activated is raised when name and status are active and, in contacts mode only,
			// presence too; it can be raised again each time presence becomes active.
			if(nameChangeActive && statusChangeActive)
				if(presenceActive || !mainModel.ContactsMode)
					active=true;

			if( active )
			{
				OnActivated( new PersonEventArgs( this ) );
			}			
		}


		private void nameChange_SubscriptionChanged(object sender, GroupLab.Networking.SubscriptionChangedEventArgs e)
		{
			// The guard means only the first SubscriptionChanged call counts towards activation.
			if( ! nameChangeActive ){
				nameChangeActive = true;
				this.CheckActive();
			}
		}

		#endregion nameChange_SubscriptionChanged

		#region statusChange_SubscriptionChanged

		private void statusChange_SubscriptionChanged(object sender, GroupLab.Networking.SubscriptionChangedEventArgs e)
		{
			if( ! statusChangeActive ){
				statusChangeActive = true;
				this.CheckActive();
			}
		}

		#endregion statusChange_SubscriptionChanged


		#region statusChange_Notified

		private void statusChange_Notified(object sender, GroupLab.Networking.SubscriptionEventArgs e)
		{
		

			// Value changes to "/online" are ignored; only its appearing or disappearing counts as
			// a status change.
			if(SubscriptionNotification.ValueAdded == e.Reason ||
				SubscriptionNotification.ValueRemoved ==e.Reason)
			{
				PersonEventArgs pe = new PersonEventArgs(this);
				OnStatusChanged(pe);
			}

		}
		#endregion statusChange_Notified
		
		


		#region ownerContact_SubscriptionChanged

		private void ownerContact_SubscriptionChanged(object sender, GroupLab.Networking.SubscriptionChangedEventArgs e)
		{
			if(	! ownerContactActive )
				ownerContactActive=true;
		}
		#endregion ownerContact_SubscriptionChanged

		#region ownerContact_Notified

		private void ownerContact_Notified(object sender, GroupLab.Networking.SubscriptionEventArgs e)
		{
			// The contact entry's value is the key of the presence entry to follow. Retargeting
			// the pattern resets presenceActive until presence_SubscriptionChanged reports on the
			// new key.
			if(	SubscriptionNotification.ValueAdded == e.Reason ||
				SubscriptionNotification.ValueChanged == e.Reason)
			{
				this.presenceActive=false;
				this.presence.Pattern = (string) e.Value;
			}else if(SubscriptionNotification.ValueRemoved == e.Reason)
			{
				this.presenceActive=false;
				// When the contact entry is removed, presence falls back to the person's default
				// presence entry.
				this.presence.Pattern = this.key+"/default_presence";
			}

		}
		#endregion ownerContact_Notified

		private void InitPresence()
		{
			this.presence = new Subscription();
			this.presence.BeginInit();
			this.presence.Pattern = this.key+"/default_presence";
			this.presence.Dictionary = this.sd;
			this.presence.SubscriptionChanged +=new SubscriptionChangedEventHandler(this.presence_SubscriptionChanged);
			this.presence.Notified +=new SubscriptionEventHandler(this.presence_Notified);
			this.presence.Enabled = true;
			this.presence.EndInit();
		}

		#region presence_SubscriptionChanged

		private void presence_SubscriptionChanged(object sender, GroupLab.Networking.SubscriptionChangedEventArgs e)
		{
			// Only Added or Changed reasons mark presence active; other reasons leave the flag
			// unchanged.
			if(	SubscriptionNotification.ValueAdded == e.Reason ||
				SubscriptionNotification.ValueChanged == e.Reason)
			{
				this.presenceActive = true;
				this.CheckActive();
			}
		}
		#endregion presence_SubscriptionChanged

		#region presence_Notified

		private void presence_Notified(object sender, GroupLab.Networking.SubscriptionEventArgs e)
		{
			PersonEventArgs pe = new PersonEventArgs(this);
			OnPresenceChanged(pe);
		}
		#endregion presence_Notified

		public Item GetPresenceForOwner()
		{
			// While presence is inactive, and always outside contacts mode, the default presence
			// key is used, so the null presence subscription is never touched. A new Item is built
			// on each call.
			if(this.presenceActive)
				this.presenceItem = new Item(this.sd, this.mainModel, presence.Pattern);
			else
				this.presenceItem = new Item(this.sd, this.mainModel, this.key+"/default_presence");

			return this.presenceItem;
		}
	}
}
