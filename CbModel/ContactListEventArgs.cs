/*
 * Carries the contact list that an Activated event reports; ContactList passes itself when its
 * subscription changes for any reason other than a removal.
 */
namespace CbModel
{
	/// <summary>
	/// Summary description for ContactListEventArgs.
	/// </summary>
	public class ContactListEventArgs
	{
		private ContactList contactList;

		public ContactListEventArgs(ContactList contactList)
		{
			this.contactList = contactList;
		}



		public ContactList ContactList
		{
			get { return contactList; }
		}
	}

	public delegate void ContactListEventHandler(object sender, ContactListEventArgs e);
}
