/*
 * Tracks one contact list held in the shared dictionary. The list's own map sits under its key,
 * and each member is an entry under the owner's key whose value is the list key. Activate
 * subscribes to the owner's user entries whose value equals this key. Each notification becomes a
 * Person that is kept in a table by its path relative to the owner key, and it raises added or
 * removed events and then logged-in or logged-out events. Lists compare and hash by key, ignoring
 * case.
 */
using System;
using System.Collections;
using GroupLab.Networking;

namespace CbModel
{
	public class ContactList
	{
		private GroupLab.Networking.SharedDictionary sd;
		private GroupLab.Networking.Subscription contactSub;
		private MainModel mainModel;
		private Owner owner;
		private string key;
		/// <summary>
		/// Followed contacts keyed by their path with the main model owner's key stripped; filled
		/// and emptied only by contactSub_Notified.
		/// </summary>
		private Hashtable contacts;
		private Item presence;

		public ContactList(GroupLab.Networking.SharedDictionary sd, MainModel mainModel, Owner owner, string key)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.owner = owner;
			this.key = key;
			this.contacts = new Hashtable();
			// Item reads the map under this key at once, so that entry must already exist when a
			// list is built.
			this.presence = new Item(this.sd, this.mainModel, this.Key);
		}

		public string Key
		{
			get { return key; }
		}

		public string Name
		{
			get
			{
				// Fails if the list entry is missing or is not a Map.
				Map m = (Map)this.sd[this.Key];
				return (string)m["name"];
			}
		}

		public void Delete()
		{
			// Removes only the list's own entry; member entries under the owner key are not
			// touched here.
			sd.Remove(this.Key);
		}

		public event ContactListEventHandler Activated;

		protected virtual void OnActivate(ContactListEventArgs e)
		{
			if (Activated != null)
				Activated(this, e);
		}


		public event PersonEventHandler ContactAdded;

		protected virtual void OnContactAdded(PersonEventArgs e)
		{
			if (ContactAdded != null)
				ContactAdded(this, e);
		}

		public event PersonEventHandler ContactRemoved;

		protected virtual void OnContactRemoved(PersonEventArgs e)
		{
			if (ContactRemoved != null)
				ContactRemoved(this, e);
		}


		public event PersonEventHandler ContactLoggedIn;

		protected virtual void OnContactLoggedIn(PersonEventArgs e)
		{
			if (ContactLoggedIn != null)
				ContactLoggedIn(this, e);
		}

		public event PersonEventHandler ContactLoggedOut;

		protected virtual void OnContactLoggedOut(PersonEventArgs e)
		{
			if (ContactLoggedOut != null)
				ContactLoggedOut(this, e);
		}


		public void Activate()
		{
			this.contactSub = new Subscription();
			this.contactSub.BeginInit();
			this.contactSub.SubscriptionChanged +=new SubscriptionChangedEventHandler(contactSub_SubscriptionChanged);
            this.contactSub.Notified += new SubscriptionEventHandler(contactSub_Notified);
			this.contactSub.Enabled = true;
			// Matches user entries under the owner whose value is this list's key; for owner key
			// "/o" and list key "L" the pattern is "/o/users/?|value is `L`".
			string path = owner.Key + "/users/?|value is `" + this.key + "`" ;
			this.contactSub.Pattern = path;
			this.contactSub.Dictionary = this.sd;
			this.contactSub.EndInit();
		}

		public Item Presence
		{
			get { return this.presence; }
		}

		public void AddContact(Person person)
		{
			// The entry is the owner key joined directly to the person key, and its value is what
			// the Activate pattern filters on.
			string path = this.owner.Key + person.Key;
			this.sd[path] = this.Key;
		}
		
		public void RemoveContact(Person person)
		{
			this.sd.Remove(this.owner.Key +person.Key);
		}

		private void contactSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
		{
			// Every change except a removal raises Activated.
			if (e.Reason != SubscriptionNotification.ValueRemoved)
			{	
				ContactListEventArgs ea = new ContactListEventArgs(this);
				this.OnActivate(ea);
			}
		}

		private void contactSub_Notified(object sender, SubscriptionEventArgs e)
		{
			// For owner key "/o" and a notified path "/o/users/p", the first two characters are
			// cut and "/users/p" is left.
			int length = this.mainModel.Owner.Key.Length;
			string contactPath = e.Path.Substring(length);
			// Only a created contact is activated and followed; on a delete the one followed since
			// its creation is let go.
			Person contact = new Person(this.sd, this.mainModel, contactPath);
			PersonEventArgs ea = new PersonEventArgs(contact);
					
					
			if (e.Reason == SubscriptionNotification.ValueAdded)
			{
				contact.Activate();
				contact.StatusChanged += new PersonEventHandler(contact_StatusChanged);
				// Hashtable.Add throws if the same path is added twice.
				this.contacts.Add(contactPath,contact);
				this.OnContactAdded(ea);
			}
			else if (SubscriptionNotification.ValueRemoved == e.Reason)
			{
				Person followed = this.contacts[contactPath] as Person;
				if (followed != null)
				{
					followed.StatusChanged -= new PersonEventHandler(contact_StatusChanged);
					followed.DeActivate();
				}
				this.contacts.Remove(contactPath);
				this.OnContactRemoved(ea);
			}
			// Runs for both adds and removes, on the Person built above, so listeners also get a
			// login or logout event.
			contact_StatusChanged(sender,ea);
		}
		
		public ICollection Contacts
		{
			get { return contacts.Values; }
		}
		
		public bool IsContact(Person p)
		{
			bool contains = false;
			// Stops at the first member equal to p.
			foreach(Person person in this.contacts.Values)
			{
				if (person == p)
				{
					contains = true;
					break;
				}
			}
			return contains;
		}

		/// <summary>
		/// true if objects are not equal
		/// </summary>
		public static bool operator!=(ContactList a, ContactList b)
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
		public static bool operator==(ContactList a, ContactList b)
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

		/// <summary>
		/// Equal to a list whose key is the same ignoring case, as with == and !=.
		/// </summary>
		public override bool Equals(Object obj)
		{ return this == (obj as ContactList); }

		public override int GetHashCode()
		{
			// Lowercasing gives keys that differ only in case the same hash, which matches == and
			// Equals.
			return this.Key.ToLower().GetHashCode();
		}
		private void contact_StatusChanged(object sender, PersonEventArgs e)
		{
      				// Only the exact text "Online" counts as logged in; any other status raises
      				// ContactLoggedOut.
      				if (e.Person.Status == "Online")
				OnContactLoggedIn(e);
			else
				OnContactLoggedOut(e);
		}
		
	
	}
}
