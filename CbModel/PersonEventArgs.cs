/*
 * Carries the one Person that a person event concerns, given to each PersonEventHandler with the
 * sender.
 */
namespace CbModel
{
	public class PersonEventArgs
	{
		private Person person;
		public PersonEventArgs(Person person)
		{
			this.person = person;
		}
		public Person Person
		{
			get { return person; }
		}
	}

	public delegate void PersonEventHandler(object sender, PersonEventArgs e);
}
