using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GroupLab.Networking;
using ColourGenerator;

namespace CbModel
{
	//
	// The root of everything
	// 
	public class MainModel : System.ComponentModel.Component
	{
		private System.ComponentModel.Container components = null;
		private const bool contactsMode = false;
		private SharedDictionary sd;

		private PromptForLoginForm loginForm;
		private string ownerName;
		private string ownerEmail;
		private string serverName;

		private bool deliberateStop;

		private Owner owner;
		private System.Collections.Hashtable places;
		private System.Collections.Hashtable people;

		Subscription placesChanged;
		Subscription peopleChanged;

		//---------------------------------------------------------------------
		// Events
		//---------------------------------------------------------------------
		public event System.EventHandler Started;
		protected virtual void OnStarted(System.EventArgs e)
		{
			if ( this.Started != null ) this.Started( this, e );
		}

		public event System.EventHandler Stopped;
		protected virtual void OnStopped(System.EventArgs e)
		{
			if ( this.Stopped != null ) this.Stopped( this, e );
		}

		public event PlaceEventHandler PlaceAdded;
		protected virtual void OnPlaceAdded(PlaceEventArgs e)
		{
			if ( this.PlaceAdded != null ) this.PlaceAdded( this, e );
		}

		public event PlaceEventHandler PlaceRemoved;
		protected virtual void OnPlaceRemoved(PlaceEventArgs e)
		{
			if ( this.PlaceRemoved != null ) this.PlaceRemoved( this, e );
		}

		public event PersonEventHandler PersonAdded;
		protected virtual void OnPersonAdded(PersonEventArgs e)
		{
			if ( this.PersonAdded != null ) this.PersonAdded( this, e );
		}

		public event PersonEventHandler PersonRemoved;
		protected virtual void OnPersonRemoved(PersonEventArgs e)
		{
			if ( this.PersonRemoved != null ) this.PersonRemoved( this, e );
		}
		//---------------------------------------------------------------------

		public MainModel() : base()
		{
			InitializeComponent();

			this.sd = new SharedDictionary();
			this.sd.SynchronizingObject = this.SynchronizingObject;
			this.sd.Opened += new System.EventHandler(this.sd_Opened);
			this.sd.Disconnected += new GroupLab.Networking.DisconnectedEventHandler(this.sd_Disconnected);
		}

 
		public MainModel(System.ComponentModel.IContainer container) : this()
		{
			container.Add( this );
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		[DefaultValue(null)]
		[Description("The object used to synchronise events.")]
		public ISynchronizeInvoke SynchronizingObject
		{
			get 
			{ 
				if ( this.DesignMode && this.sd.SynchronizingObject == null )
				{
					System.ComponentModel.Design.IDesignerHost host = this.GetService( typeof( System.ComponentModel.Design.IDesignerHost ) ) as System.ComponentModel.Design.IDesignerHost;
					if(host!=null) this.sd.SynchronizingObject = host.RootComponent as System.ComponentModel.ISynchronizeInvoke;
				}
				return this.sd.SynchronizingObject; 
			}
			set { this.sd.SynchronizingObject = value; }
		}
		
		
		
		public bool ContactsMode
		{
			get { return contactsMode; }
		}
		
		public ICollection ItemTypes
		{
			get { return ItemFactory.GetItemFactory(sd,owner).GetItemTypeNames(); }
		}


		//---------------------------------------------------------------------
		// Somewhat dodgy stuff about creating a new place
		// Assumes chat interface, creates single chat interface item in place
		//---------------------------------------------------------------------
		public void CreatePlace(string placeName){
			// Each place gets a fresh GUID key, so two places with the same name never collide;
			// the place name is the value stored at that key.
			string placeKey = "/places/"+System.Guid.NewGuid().ToString();
			this.sd[placeKey]=placeName;
			string itemKey = placeKey+"/items/"+System.Guid.NewGuid().ToString();

			// The colour is stored as three separate ints under the place's "colour" key rather
			// than as a Color object.
			ColourGenerator.ColourGenerator cg = new ColourGenerator.ColourGenerator();
			GroupLab.Networking.Map colourMap = new GroupLab.Networking.Map();
			colourMap["red"] = (int)cg.BaseColour.R;
			colourMap["green"] = (int)cg.BaseColour.G;
			colourMap["blue"] = (int)cg.BaseColour.B;
			this.sd[placeKey+"/colour"] = colourMap;

			// Every new place gets exactly one item, of type "Chat", whose owner and place are
			// both the place key.
			GroupLab.Networking.Map itemMap = new GroupLab.Networking.Map();
			itemMap["type"] = "Chat";
			itemMap["owner"] = placeKey;
			itemMap["place"] = placeKey;
			this.sd[itemKey] = itemMap;

		}

		//---------------------------------------------------------------------
		// Get/update methods
		//---------------------------------------------------------------------
		public Owner Owner
		{
			get{ return owner; }
		}

		public ICollection Places
		{
			get{ return places.Values; }
		}

		public Place GetPlace(string key)
		{
			return (Place) places[key];
		}

		public Person GetPerson(string key)
		{
			return (Person) people[key];
		}

		//---------------------------------------------------------------------
		// Startup/ shutdown methods
		//---------------------------------------------------------------------

		/// <summary>
		/// Shows the login form and returns the result
		/// </summary>
		/// <returns>DialogResult representing the result of the login form. 
		/// Cancel, OK or none have been returned</returns>
		public DialogResult PromptForLogin()
		{
			// A new form is made on each call, and the previous one disposed; Start() reads its
			// fields later, so Start() without arguments needs this to have run first, or loginForm
			// is null.
			if(loginForm != null)
				loginForm.Dispose();
			loginForm = new PromptForLoginForm();
			return loginForm.ShowDialog();
		}

		/// <summary>
		/// When called after a call to PromptForLogin, uses the form's settings and 
		/// connects to the Shared Dictionary Server.
		/// </summary>
		public void Start()
		{
			// Cleared so that a later disconnect that was not asked for shows the troubleshooter
			// again.
			deliberateStop = false;

			this.ownerName = this.loginForm.Name;
			this.ownerEmail = this.loginForm.Email;

			// The Url is only assigned when it differs from the current one.
			if(this.sd.Url!=loginForm.ServerName)
				this.sd.Url = loginForm.ServerName;

			// Opening is asynchronous in effect: the model is only set up once sd_Opened and the
			// owner's Activated event have run.
			this.sd.Open();
		}

		/// <summary>
		/// Starts the MainModel using the provided settings. Connects to the
		/// named shared dictionary server.
		/// </summary>
		/// <param name="ownerName">The name of the Owner (displayname for the user)</param>
		/// <param name="ownerEmail">A string that uniquely identifies the User (email address for our purposes)</param>
		/// <param name="serverMachine">The name of the machine (sans "tcp://") that is running the Shared Dictionary Server</param>
		/// <param name="serverName">The name of the shared dictionary server</param>
		public void Start(string ownerName, string ownerEmail, string serverMachine, string serverName)
		{
			this.ownerName = ownerName;
			this.ownerEmail = ownerEmail;
			this.serverName = "tcp://"+serverMachine+":"+serverName;

			if(this.sd.Url!=this.serverName)
				this.sd.Url = this.serverName;

			this.sd.Open();
		}

		public void Stop()
		{
			// Set before closing so that sd_Disconnected knows the stop was intended and does not
			// offer a reconnect.
			deliberateStop = true;
			// Items are gathered first and deleted afterwards, so the place and item collections
			// are not changed while they are being enumerated.
			ArrayList deadItems = new ArrayList();

			// Before the dictionary has opened there are no places yet.
			if( this.places != null )
			foreach( Place p in this.Places )
				foreach( Item i in p.Items )
					if(i.Owner==this.owner)
						deadItems.Add(i);

			foreach(Item i in deadItems)
				i.Delete();

			// Closing comes last, so the deletes above are sent while the connection is still
			// open.
			this.sd.Close();
		}

		//---------------------------------------------------------------------
		// Handle dictionary opened event
		//---------------------------------------------------------------------
		private void sd_Opened(object sender, System.EventArgs e)
		{
			// The tables are rebuilt on every open, so a reconnect starts from an empty view and
			// repopulates from the subscriptions.
			this.places = new Hashtable();
			this.people = new Hashtable();
			
			// On a reopen the previous owner's subscriptions are turned off first.
			if( this.owner != null )
				this.owner.DeActivate();
			this.owner = new Owner( this.sd, this, ownerEmail, ownerName );
			this.owner.Activated += new PersonEventHandler(owner_Activated);
			this.owner.UnsubscribedPlace+=new PlaceEventHandler(owner_UnsubscribedPlace);

			// The place and people subscriptions are only created after the owner reports
			// Activated; see owner_Activated.
			this.owner.Activate();
		}

		private void owner_UnsubscribedPlace(object sender, PlaceEventArgs e){
			e.Place.DeActivate();
		}


		//---------------------------------------------------------------------
		// Handle owner activated event
		//---------------------------------------------------------------------
		void owner_Activated(object sender, PersonEventArgs e)
		{
			// Started is raised before the subscriptions exist, so listeners see empty Places and
			// People at first.
			this.OnStarted( System.EventArgs.Empty );

			// Subscriptions from an earlier activation are turned off, so only the new ones report.
			if( this.placesChanged != null )
			{
				this.placesChanged.Enabled = false;
				this.placesChanged.Notified -= new SubscriptionEventHandler(placesChanged_Notified);
				this.peopleChanged.Enabled = false;
				this.peopleChanged.Notified -= new SubscriptionEventHandler(peopleChanged_Notified);
			}

			this.placesChanged = new Subscription();
			this.placesChanged.BeginInit();
			this.placesChanged.Notified += new SubscriptionEventHandler(placesChanged_Notified);
			this.placesChanged.Pattern = "/places/?";
			this.placesChanged.SubscriptionChanged += new SubscriptionChangedEventHandler(this.placesChanged_SubscriptionChanged);
			this.placesChanged.Enabled = true;
			// The dictionary is assigned last inside BeginInit/EndInit, so the handlers and
			// pattern are in place before any notification can arrive.
			this.placesChanged.Dictionary = this.sd;
			this.placesChanged.EndInit();

			this.peopleChanged = new Subscription();
			this.peopleChanged.BeginInit();
			this.peopleChanged.Notified += new SubscriptionEventHandler(peopleChanged_Notified);
			this.peopleChanged.Pattern = "/users/?";
			this.peopleChanged.Enabled = true;
			this.peopleChanged.Dictionary = this.sd;
			this.peopleChanged.EndInit();
		}

		public ICollection People
		{
			get{ return this.people.Values; }
		}

		private void placesChanged_Notified(object sender, SubscriptionEventArgs e)
		{
			if( SubscriptionNotification.ValueAdded == e.Reason ){
				// Duplicate ValueAdded notifications for a known path are ignored, and the
				// existing Place is kept.
				Place p = new Place( this.sd, this, e.Path, (string) e.Value );
	
				if(!places.Contains(e.Path)){
					places.Add( e.Path , p );
			
					PlaceEventArgs pe = new PlaceEventArgs(p);
					OnPlaceAdded(pe);
				}
			}else if (SubscriptionNotification.ValueRemoved == e.Reason ){
				// When the path is not in the table, p is null and PlaceRemoved is raised with a
				// null place.
				Place p = (Place) this.places[e.Path];
				this.places.Remove( e.Path );
			
				PlaceEventArgs pe = new PlaceEventArgs(p);
				OnPlaceRemoved(pe);
			}
		}

		private void peopleChanged_Notified(object sender, SubscriptionEventArgs e)
		{
			if( SubscriptionNotification.ValueAdded == e.Reason ){
				// A person is not listed yet; p_Activated adds them only once their subscriptions
				// have reported.
				Person p = new Person(this.sd, this, e.Path);
				p.Activated += new PersonEventHandler( p_Activated );
				p.Activate();

			}else if (SubscriptionNotification.ValueRemoved == e.Reason ){
				// An unknown path gives a null person in PersonRemoved.
				Person p = (Person) this.people[e.Path];
				this.people.Remove( e.Path );

				OnPersonRemoved( new PersonEventArgs( p ) );
			}
		}

		private void p_Activated(object sender, PersonEventArgs e)
		{
			// Activated can fire more than once for the same person, because CheckActive runs
			// again on later subscription changes. This check keeps each key listed once and
			// raises PersonAdded once.
			if(!people.Contains(e.Person.Key)){
				people.Add(e.Person.Key, e.Person);
				OnPersonAdded(e);
			}
		}
		
		#region placesChanged_SubscriptionChanged

		private void placesChanged_SubscriptionChanged(object sender, GroupLab.Networking.SubscriptionChangedEventArgs e)
		{
		
		}

		#endregion placesChanged_SubscriptionChanged

		
		#region sd_Disconnected

		
		private void sd_Disconnected(object sender, GroupLab.Networking.DisconnectedEventArgs e)
		{
			// This clears the local dictionary contents, then tells listeners the model has
			// stopped.
			this.sd.Remove( "*" );
			this.OnStopped( System.EventArgs.Empty );

			if(!deliberateStop){

				// After an unexpected drop, the troubleshooter is shown with one retry after 5000
				// ms.
				e.RetryCount = 1;
				e.RetryTimeout = 5000;
				GroupLab.Networking.Troubleshooter.Show( this.sd, e );
			}
		}

		#endregion sd_Disconnected

	}
}
