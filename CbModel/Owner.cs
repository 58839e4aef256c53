using System;
using System.Collections;

using GroupLab.Networking;

namespace CbModel
{
	/// <summary> This type is basically a container for a bunch of Place's.
	/// It also can be used to invite people to Place, since it doesn't hold any state
	/// data. </summary>
	public class Owner :  Person  
	{
		/// <summary>
		/// Keys of places this owner is a member of, added only once the place has activated and
		/// removed on the member's Removed notification.
		/// </summary>
		private Subscription subscriptionChange; // Notified when the places a person is in changes status
		private bool subscriptionChangeActive;
		private ArrayList subscribedPlaceKeys;

		private Subscription contactListChange;
		private bool contactListChangeActive;
		private Hashtable contactLists;

		/// <summary>
		/// Keyed by place key; a second invitation to the same place takes the first one's entry.
		/// </summary>
		private Subscription invitationChange; //Notified when a user receives an invitation to a new place
		private bool invitationChangeActive;
		private Hashtable invitations;

		private Subscription defaultPresence; // The default presence state of this user
		private bool defaultPresenceActive;
		private Item defaultPresenceItem;

		#region Events
		public event PlaceEventHandler SubscribedPlace;
		public event PlaceEventHandler UnsubscribedPlace;
		public event PlaceEventHandler InvitedPlace;
		public event PlaceEventHandler UninvitedPlace;
		public event ContactListEventHandler ContactListAdded;
		public event ContactListEventHandler ContactListRemoved;

		protected virtual void OnSubscribedPlace(PlaceEventArgs e)
		{
			if( SubscribedPlace != null )
				SubscribedPlace(this, e);
		}	
		protected virtual void OnUnsubscribedPlace(PlaceEventArgs e)
		{
			if( UnsubscribedPlace != null )
				UnsubscribedPlace(this, e);
		}
		protected virtual void OnInvitedPlace(PlaceEventArgs e)
		{
			if( InvitedPlace != null )
				InvitedPlace(this, e);
		}	
		protected virtual void OnUninvitedPlace(PlaceEventArgs e)
		{
			if( UninvitedPlace != null )
				UninvitedPlace(this, e);
		}
		protected virtual void OnContactListAdded(ContactListEventArgs e)
		{
			if(ContactListAdded != null)
				ContactListAdded(this, e);
		}
		protected virtual void OnContactListRemoved(ContactListEventArgs e)
		{
			if(ContactListRemoved != null)
				ContactListRemoved(this, e);
		}
		#endregion
		/// <summary>
		/// Creates a new owner from an email and display name; InitPerson then marks it online.
		/// </summary>
		public Owner(SharedDictionary sd, MainModel mainModel, string email, string displayName) 
			: base(sd, mainModel, email, displayName)
		{
		}
		public Owner( SharedDictionary sd, MainModel mainModel, string key )
			: base( sd, mainModel, key )
		{
		}

		/// <summary>
		/// Runs from the base constructor, so the collections exist before any subscription can
		/// raise a notification.
		/// </summary>
		protected override void InitPerson()
		{
			base.InitPerson();

			subscribedPlaceKeys = new ArrayList();
			contactLists = new Hashtable();	
			invitations = new Hashtable();

			subscriptionChangeActive = false;
			contactListChangeActive = false;
			defaultPresenceActive = false;

			// Make the person appear to be online. 
			sd[Key + "/online"] = "online";
			sd[Key + "/online.transient"] = sd.Id;
		}

		/// <summary>
		/// Activated fires only once the member, name and invitation subscriptions have all
		/// reported; outside contacts mode the contact list, owner contact and default presence
		/// flags are not needed.
		/// </summary>
		protected override void CheckActive()
		{
			// Override checkactive to also include the contact list stuff as well as the invitation stuff
			if( subscriptionChangeActive && nameChangeActive && invitationChangeActive )
				if( (ownerContactActive && contactListChangeActive && defaultPresenceActive) || !mainModel.ContactsMode )	
					OnActivated( new PersonEventArgs(this) );
		}


		#region Invitation and equality
		public bool IsInvited(Place place)
		{
			return invitations.Contains(place.Key);
		}

		/// <summary>
		/// Equal to a person whose key is the same ignoring case, as with ==; never to null.
		/// </summary>
		public override bool Equals(object obj)
		{
			return this == (obj as Person);
		} 
		public override int GetHashCode()
		{
			return Key.ToLower().GetHashCode();	
		}	
		#endregion
		#region Notifications
		/// <summary>
		/// The pattern matches the members of every place, so only entries whose value is this
		/// owner's key count. On removal the value is null and the key is in PreviousValue.
		/// </summary>
		private void subscriptionChange_Notified(object sender, SubscriptionEventArgs e)
		{
			// Notified when the subscription changes on the person
			// ne need to check for the named item that is the person
			if( (e.Value == null && (string)e.PreviousValue == Key) || (string)e.Value == Key )
			{
				// For a path "/places/abc/member/xyz" this yields the place key "/places/abc".
				int pos = e.Path.LastIndexOf("/member");
				string placeKey = e.Path.Substring(0, pos);
				Place p =new Place(sd, mainModel, placeKey);

				if( e.Reason == SubscriptionNotification.ValueAdded )
				{
					// The place is reported as subscribed only after it activates, so listeners
					// see a place whose data is loaded.
					p.Activated +=new PlaceEventHandler(subscribedPlace_Activated);
					p.Activate();
				}
				else if( SubscriptionNotification.ValueRemoved == e.Reason )
				{
					// Removed is reported at once with a new, unactivated Place built from the
					// key.
					subscribedPlaceKeys.Remove(p.Key);

					PlaceEventArgs pe = new PlaceEventArgs(p);
					OnUnsubscribedPlace(pe);
				}
			}
		}
		private void subscribedPlace_Activated(object sender, PlaceEventArgs e)
		{
			subscribedPlaceKeys.Add(e.Place.Key);
			OnSubscribedPlace(e);
		}
		private void invitedPlace_Activated(object sender, PlaceEventArgs e)
		{
			OnInvitedPlace(e);
		}
		/// <summary>
		/// SubscriptionChanged can arrive more than once; the flag makes CheckActive run only on
		/// the first.
		/// </summary>
		private void subscriptionChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if(!subscriptionChangeActive)
			{
			subscriptionChangeActive = true;
			CheckActive();
			}
		}
		#endregion
		#region Subscribed Places
		/// <summary>
		/// Each membership gets its own GUID entry, so calling this twice adds this owner to the
		/// place twice. Focus starts at 100, the same default that Place.Focus returns.
		/// </summary>
		public void SubscribePlace(Place place)
		{
			// Add the user's key to the given place
			string key = place.Key + "/member/" + Guid.NewGuid().ToString();
			sd[key] = Key;		
			sd[key + "/focus"] = 100;
		}
		public void UnsubscribePlace(Place place)
		{
			// Remove the person's key from the given place
			place.Unsubscribe(this);

		}

		public bool IsSubscribed(Place place)
		{
			return subscribedPlaceKeys.Contains(place.Key);
		}
		#endregion
		#region ContactList
		public void CreateContactList(string name)
		{
			// ContactLists store who owns the list, what its name is, and what Item Type this list
			// is a list of. This creates a new presence contact list with the specified name below
			// the owner's key: <owner key>/contactlist/<GUID>/presence, where the GUID lets two
			// contact lists share the same name.
			string key = Key + "/contactlist/" + Guid.NewGuid().ToString() + "/presence";

			// The Map is what gets stored and replicated, so these field names are what other
			// clients read.
			Map contactListData = new Map();
			contactListData["owner"] = Key;
			contactListData["type"] = "Presence";
			contactListData["name"] = name;

			sd[key] = contactListData;
		}

		/// <summary>
		/// Pattern "&lt;key&gt;/contactlist/?/?" matches
		/// "&lt;key&gt;/contactlist/&lt;GUID&gt;/presence", so e.Path is that full path.
		/// </summary>
		private void contactListChange_Notified(object sender, SubscriptionEventArgs e)
		{
			// Notified when a notification has occured that a new contact list was created
			if( e.Reason == SubscriptionNotification.ValueAdded )
			{
				ContactList contactList = new ContactList(sd, mainModel, this, e.Path);
				// A repeated Added for the same path makes Hashtable.Add throw.
				contactLists.Add(e.Path, contactList);
				contactList.Activated +=new ContactListEventHandler(contacts_Activated);
				contactList.Activate();
			}
			else if( SubscriptionNotification.ValueRemoved == e.Reason )
			{
				// Null if the path was never added; listeners then get args with a null list.
				ContactList contactList = (ContactList)contactLists[e.Path];

				contactLists.Remove(e.Path);

				ContactListEventArgs cle = new ContactListEventArgs(contactList);
				OnContactListRemoved(cle);
			}
		}

		private void contactListChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if(!contactListChangeActive)
			{
				contactListChangeActive = true;
				CheckActive();
			}
		}

		/// <summary>
		/// ContactListAdded is raised only after the list has activated.
		/// </summary>
		private void contacts_Activated(object sender, ContactListEventArgs e)
		{
			ContactListEventArgs newContactList = new ContactListEventArgs(e.ContactList);
			OnContactListAdded(newContactList);
		}

		#endregion
		#region Invitations
		private void invitationChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			if( !invitationChangeActive )
			{
				invitationChangeActive = true;
				CheckActive();
			}
		}
		/// <summary>
		/// On removal the value is null, so the map is read from PreviousValue instead.
		/// </summary>
		private void invitationChange_Notified(object sender, SubscriptionEventArgs e)
		{
			Map invitation = null;

			// Get the invitation map
			if( e.Value == null )
				invitation = e.PreviousValue as Map;
			else
				invitation = e.Value as Map;

			// If the invitation has this user as the invitee
			if( invitation != null && invitation.Contains("invitee") && (invitation["invitee"] as string) == Key )
			{			
				// For "/places/abc/invited/xyz" this gives the place key "/places/abc".
				int pos = e.Path.LastIndexOf("/invited");
				string placeKey = e.Path.Substring(0, pos);
				Place invitedPlace = new Place(sd, mainModel, placeKey);

				// If the reason for the notifaction is that an item was added
				if( e.Reason == SubscriptionNotification.ValueAdded )
				{
					// Remember the invitation and activate the place so the invitation is announced
					Item invitationItem = new Item(sd, mainModel, e.Path);
					invitations[invitedPlace.Key] = invitationItem;

					invitedPlace.Activated +=new PlaceEventHandler(invitedPlace_Activated);
					invitedPlace.Activate();
				}
		
				// If the reason for the notification is that an item was removed
				else if( SubscriptionNotification.ValueRemoved == e.Reason )
				{
					// Fire off a place notification that the user has been uninvited
					invitations.Remove(invitedPlace.Key);

					PlaceEventArgs pe = new PlaceEventArgs(invitedPlace);
					OnUninvitedPlace(pe);
				}
			}
		}

		/// <summary>
		/// Returns null when this owner has no invitation to the place.
		/// </summary>
		public Item Invitation(Place place)
		{
			return (Item) invitations[place.Key];
		}

		#endregion

		#region DefaultPresence
		/// <summary>
		/// Runs each time the subscription state changes and rewrites the default presence entry,
		/// so any existing one is overwritten. The .transient entry carries this client's Id.
		/// </summary>
		private void defaultPresence_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			// This method creates a new Default Presence State for this user
			Map defaultPresence = new Map();
			defaultPresence["type"] = "Presence";
			defaultPresence["owner"] = Key;
			defaultPresence["place"] = string.Empty;

			sd[this.Key + "/default_presence"] = defaultPresence;
			sd[this.Key + "/default_presence.transient"] = sd.Id;
		}

		/// <summary>
		/// Each notification replaces the cached item, so it always follows the latest path.
		/// </summary>
		private void defaultPresence_Notified(object sender, SubscriptionEventArgs e)
		{
			// Gets the item for the default presence state and gives it to the user
			defaultPresenceItem = new Item(sd, mainModel, e.Path);

			if( !defaultPresenceActive )
			{
				defaultPresenceActive = true;
				CheckActive();
			}
		}
		#endregion

		/// <summary>
		/// Each subscription is set up between BeginInit and EndInit so its handlers and pattern
		/// are in place before it connects to the dictionary.
		/// </summary>
		public override void Activate()
		{
			base.Activate();

			// This section of code handles the subscription to someone's subscribed places
			subscriptionChange = new Subscription();
			subscriptionChange.BeginInit();
			subscriptionChange.Notified += new SubscriptionEventHandler(subscriptionChange_Notified);
			subscriptionChange.SubscriptionChanged += new SubscriptionChangedEventHandler(subscriptionChange_SubscriptionChanged);
			subscriptionChange.Pattern = "/places/?/" + "member/?";
			subscriptionChange.Enabled = true;
			subscriptionChange.Dictionary = sd;
			subscriptionChange.EndInit(); // very important that it is done this way

			// Contact list and default presence subscriptions exist only in contacts mode;
			// CheckActive then ignores their flags.
			if( mainModel.ContactsMode )
			{
				contactListChange = new Subscription();
				contactListChange.BeginInit();
				contactListChange.Notified += new SubscriptionEventHandler(contactListChange_Notified);
				contactListChange.SubscriptionChanged += new SubscriptionChangedEventHandler(contactListChange_SubscriptionChanged);
				contactListChange.Pattern = Key + "/contactlist/" + "?/?";
				contactListChange.Enabled = true;
				contactListChange.Dictionary = sd;
				contactListChange.EndInit(); // very important that it is done this way
			}
			// This section of code handles the subscription to someone's invitations
			invitationChange = new Subscription();
			invitationChange.BeginInit();
			invitationChange.Notified += new SubscriptionEventHandler(invitationChange_Notified);
			invitationChange.SubscriptionChanged += new SubscriptionChangedEventHandler(invitationChange_SubscriptionChanged);
			invitationChange.Pattern = "/places/?/invited/?";
			invitationChange.Enabled = true;
			invitationChange.Dictionary = sd;
			invitationChange.EndInit(); // very important that it is done this way

			if( mainModel.ContactsMode )
			{
				// This handles the subscription for the default presence state
				defaultPresence = new Subscription();
				defaultPresence.BeginInit();
				defaultPresence.SubscriptionChanged += new SubscriptionChangedEventHandler(defaultPresence_SubscriptionChanged);
				defaultPresence.Notified += new SubscriptionEventHandler(defaultPresence_Notified);
				defaultPresence.Pattern = Key + "/default_presence";
				defaultPresence.Enabled = true;
				defaultPresence.Dictionary = sd;
				defaultPresence.EndInit(); // very important that it is done this way
			}
		}
		
		/// <summary>
		/// The member and invitation subscriptions are turned off here, and in contacts mode the
		/// contact list and default presence ones; Activate makes new ones.
		/// </summary>
		public override void DeActivate()
		{
			base.DeActivate();

			subscriptionChangeActive = false;
			invitationChangeActive = false;
		
			subscriptionChange.Enabled = false;
			invitationChange.Enabled = false;
			if( mainModel.ContactsMode )
			{
				contactListChangeActive = false;
				defaultPresenceActive = false;
				contactListChange.Enabled = false;
				defaultPresence.Enabled = false;
			}
		}

	}
}
