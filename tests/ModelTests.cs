using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using CbModel;
using GroupLab.Networking;
using Xunit;

namespace Tests
{
	public class ModelTests
	{
		[Fact]
		public void LoginFormStartsTheOwner()
		{
			// Reading Ui.First logs in the process-wide first user, who must exist before any
			// other model, and who later watches Cy arrive.
			MainModel first = Ui.First;
			bool started = false;
			MainModel cy = null;
			// The timer is started before PromptForLogin. Its ticks run on the window thread, so
			// they can find and fill the login form while that call is still waiting for its
			// result, checking every 100 ms until the form is open.
			DialogResult result = Ui.Run(delegate
			{
				cy = new MainModel();
				cy.SynchronizingObject = Ui.Sync;
				cy.Started += delegate { started = true; };
				Timer fill = new Timer();
				fill.Interval = 100;
				fill.Tick += delegate
				{
					Form form = Ui.OpenForm("PromptForLoginForm");
					if (form == null)
						return;
					fill.Stop();
					string[] typed = { "Cy", "cy@example.com", "tcp://localhost:" + Ui.Server.Port };
					int i = 0;
					foreach (Control c in form.Controls)
						if (c is TextBox)
							c.Text = typed[i++];
					form.AcceptButton.PerformClick();
				};
				fill.Start();
				return cy.PromptForLogin();
			});
			Assert.Equal(DialogResult.OK, result);
			// Start with no arguments connects with the values typed into the prompt.
			Ui.Run(() => cy.Start());
			Ui.WaitFor(() => started);
			// The owner key is built from the email as /users/ followed by the email in
			// backquotes.
			Assert.Equal("/users/`cy@example.com`", cy.Owner.Key);
			Ui.WaitFor(() => first.GetPerson(cy.Owner.Key) != null);
			Assert.Equal("Cy", Ui.Run(() => first.GetPerson(cy.Owner.Key).DisplayName));
		}

		[Fact]
		public void StartedOwnerIsSeenOnline()
		{
			MainModel first = Ui.First;
			Person added = null;
			// The handler is attached before Dee logs in so her PersonAdded is not missed. It
			// filters on the email because other tests' users may be announced too.
			Ui.Run(() => first.PersonAdded += delegate(object s, PersonEventArgs e) { if (e.Person.Key.Contains("dee@")) added = e.Person; });
			MainModel dee = Ui.LogIn("Dee", "dee@example.com");
			Ui.WaitFor(() => added != null);
			Assert.Equal("Dee", Ui.Run(() => added.DisplayName));
			// "/online" is written after the name, so it may arrive just after PersonAdded.
			Ui.WaitFor(() => added.Status == "Online");
			// People is copied into an ArrayList on the window thread, so it is never enumerated
			// from the test thread.
			Assert.Contains(added, Ui.Run(() => new ArrayList(first.People)).ToArray());
			// Equal to a person with the same key in other case, as with ==, and to nothing else.
			Assert.True(added.Equals(new Person(Ui.Dictionary(first), first, added.Key.ToUpper())));
			Assert.False(added.Equals(added.Key));
			bool renamed = false;
			Ui.Run(delegate
			{
				added.NameChanged += delegate { renamed = true; };
				// Writing a plain string to Dee's owner key in her own dictionary is what the
				// first user's copy of her takes as the new display name.
				Ui.Dictionary(dee)[dee.Owner.Key] = "Deb";
			});
			Ui.WaitFor(() => renamed && added.DisplayName == "Deb");
		}

		[Fact]
		public void PlacesAreListedWithColourAndChatAndGoWhenDeleted()
		{
			MainModel ann = Ui.LogIn("Ann", "ann3@example.com");
			Place added = null, removed = null;
			Ui.Run(delegate
			{
				// PlaceAdded is filtered by name because the shared server also holds other tests'
				// places. PlaceRemoved is not filtered, so the key check below confirms it was
				// Kitchen that went.
				ann.PlaceAdded += delegate(object s, PlaceEventArgs e) { if (e.Place.Name == "Kitchen") added = e.Place; };
				ann.PlaceRemoved += delegate(object s, PlaceEventArgs e) { removed = e.Place; };
				ann.CreatePlace("Kitchen");
			});
			Ui.WaitFor(() => added != null);
			// GetPlace returns the very instance that PlaceAdded reported.
			Assert.Same(added, ann.GetPlace(added.Key));
			Assert.NotNull(added.Colour);
			Place joined = Ui.Join("Kitchen", ann)[0];
			// Joining a place gives Ann a non-master Chat item in it.
			Item chat = Ui.ItemOf(joined, "Chat", false);
			Assert.NotNull(chat);
			// With no type loaded for Chat, its tile is expected to show the text Unknown Item
			// Type.
			Assert.Equal("Unknown Item Type", Ui.Run(() => chat.GetTile(50).Text));
			Ui.Run(() => added.Delete());
			Ui.WaitFor(() => removed != null);
			Assert.Equal(added.Key, removed.Key);
			Assert.DoesNotContain(added, new ArrayList(ann.Places).ToArray());
		}

		[Fact]
		public void JoiningAndLeavingChangesPeopleAndDeletesTheLeaversItems()
		{
			MainModel ann = Ui.LogIn("Ann", "ann4@example.com");
			MainModel bob = Ui.LogIn("Bob", "bob4@example.com");
			// Bob makes Hall and joins first, so hall[0] is Bob's copy and hall[1] is Ann's.
			Place[] hall = Ui.Join("Hall", bob, ann);
			// Ann's subscription reaches Bob's copy only after its round trip, so the test waits
			// for two people there.
			Ui.WaitFor(() => hall[0].People.Count == 2);
			Assert.True(Ui.Run(() => bob.Owner.IsSubscribed(hall[0]) && hall[1].IsSubscribed(ann.Owner)));
			Assert.Equal(2, Ui.Run(() => hall[0].NumPeople));
			// Ann's presence is made in her copy and appears as a non-master item in Bob's.
			Ui.Run(() => hall[1].CreateItem("Presence"));
			Ui.WaitFor(() => Ui.ItemOf(hall[0], "Presence", false) != null);

			Place left = null;
			Person gone = null;
			Item removed = null;
			Ui.Run(delegate
			{
				ann.Owner.UnsubscribedPlace += delegate(object s, PlaceEventArgs e) { left = e.Place; };
				hall[0].PersonUnsubscribed += delegate(object s, PersonEventArgs e) { gone = e.Person; };
				hall[0].ItemRemoved += delegate(object s, ItemEventArgs e) { removed = e.Item; };
				// Ann leaves through her own copy. Bob's copy must then lose her as a person and
				// delete her Presence item.
				ann.Owner.UnsubscribePlace(hall[1]);
			});
			Ui.WaitFor(() => left != null && gone != null && removed != null);
			Assert.Equal(hall[1].Key, left.Key);
			Assert.Equal(ann.Owner.Key, gone.Key);
			Assert.Equal("Presence", removed.Type);
			Assert.False(Ui.Run(() => ann.Owner.IsSubscribed(hall[1])));
			// Hall goes from two people to one.
			Assert.Equal(1, Ui.Run(() => hall[0].NumPeople));
		}

		[Fact]
		public void ItemsArriveAndGoOnEveryCopy()
		{
			MainModel ann = Ui.LogIn("Ann", "ann5@example.com");
			MainModel bob = Ui.LogIn("Bob", "bob5@example.com");
			Place[] den = Ui.Join("Den", ann, bob);
			Item added = null;
			Ui.Run(delegate
			{
				den[1].ItemAdded += delegate(object s, ItemEventArgs e) { added = e.Item; };
				// Ann makes the item in her copy. Bob's copy, den[1], is the one that should raise
				// ItemAdded.
				den[0].CreateItem("Presence");
			});
			Ui.WaitFor(() => added != null);
			Assert.Equal("PresenceTile", Ui.Run(() => added.GetTile(100).GetType().Name));
			// The viewer's transient is kept so its disposal can be checked after the item is
			// deleted.
			Control transient = Ui.Run(() => added.GetTransientFocus(new System.Drawing.Size(200, 150)));
			Assert.Equal("SlaveTransient", transient.GetType().Name);
			Ui.Run(() => added.SeparateItem());
			// The separate window is closed at once, because Ui.OpenForm returns the first open
			// form with a matching type name and a leftover window would be found by later tests.
			Assert.NotNull(Ui.Run(() => Ui.OpenForm("SlaveSeparate")));
			Ui.Run(() => Ui.OpenForm("SlaveSeparate").Close());

			Item mine = Ui.ItemOf(den[0], "Presence", true);
			Ui.Run(() => mine.Delete());
			// Deleting the master copy must remove the item from both copies.
			Ui.WaitFor(() => Ui.ItemOf(den[1], "Presence", false) == null && Ui.ItemOf(den[0], "Presence", true) == null);
			// The stopped item disposes its transient, and the host may dispose it again.
			Assert.True(Ui.Run(() => transient.IsDisposed));
			Ui.Run(() => transient.Dispose());
		}

		[Fact]
		public void AQuittingUsersItemsGo()
		{
			MainModel ann, bob;
			Place[] attic = Ui.WithPresence("Attic", out ann, out bob);
			// The connection drops without Stop: the server removes what it ties to it.
			SharedDictionary sd = Ui.Dictionary(ann);
			Ui.Run(() => ann.SynchronizingObject = null);
			sd.Close();
			// When the socket closes, the server's read loop throws and the server removes each
			// path tied to that connection, sending each removal to the other clients. Bob's copy
			// should then lose Ann's presence and show her Offline.
			Ui.WaitFor(() => Ui.ItemOf(attic[1], "Presence", false) == null);
			Ui.WaitFor(() => bob.GetPerson(ann.Owner.Key).Status == "Offline");
		}

		[Fact]
		public void ItemTypesComeFromTheItemsFolder()
		{
			MainModel ann = Ui.LogIn("Ann", "ann7@example.com");
			MainModel bob = Ui.LogIn("Bob", "bob7@example.com");
			// Item Template is found among the item types loaded from the items folder.
			Assert.Contains("Item Template", Ui.Run(() => new ArrayList(ann.ItemTypes)).ToArray());
			// A DLL in the folder that is not a managed assembly is passed over.
			string broken = System.IO.Path.Combine("items", "broken.dll");
			// The fake DLL goes into the items folder under the current directory. The finally
			// block removes it so no later factory scans it.
			System.IO.File.WriteAllText(broken, "not an assembly");
			try
			{
				// A new ItemFactory scans the folder again, this time with the broken file
				// present, and must still list Item Template.
				Assert.Contains("Item Template", Ui.Run(() => new ArrayList(new ItemFactory(Ui.Dictionary(ann), ann.Owner).GetItemTypeNames())).ToArray());
			}
			finally
			{
				System.IO.File.Delete(broken);
			}
			Place[] porch = Ui.Join("Porch", ann, bob);
			Ui.Run(() => porch[0].CreateItem("Item Template"));
			Ui.WaitFor(() => Ui.ItemOf(porch[1], "Item Template", false) != null);
			Item master = Ui.ItemOf(porch[0], "Item Template", true);
			Item slave = Ui.ItemOf(porch[1], "Item Template", false);
			// The master copy gives Master controls and the viewer copy gives Slave controls, for
			// the tile, the transient and the separate window alike.
			Assert.Equal("MasterTile", Ui.Run(() => master.GetTile(100).GetType().Name));
			Assert.Equal("SlaveTile", Ui.Run(() => slave.GetTile(100).GetType().Name));
			Assert.Equal("MasterTransient", Ui.Run(() => master.GetTransientFocus(new System.Drawing.Size(100, 100)).GetType().Name));
			Assert.Equal("SlaveTransient", Ui.Run(() => slave.GetTransientFocus(new System.Drawing.Size(100, 100)).GetType().Name));
			Ui.Run(() => master.SeparateItem());
			// The window is closed so later OpenForm lookups for MasterSeparate find only a fresh
			// one.
			Ui.Run(() => Ui.OpenForm("MasterSeparate").Close());
		}

		[Fact]
		public void InvitationIsAcceptedFromItsTransient()
		{
			MainModel ann, bob;
			Place[] lab = Ui.WithPresence("Lab8", out ann, out bob);
			// Bob is in Lab8 and Den8, while Ann is only in Lab8. The invite dialog is expected to
			// list one place, which the key check after the invitation shows is Den8.
			Place den = Ui.Join("Den8", bob)[0];

			Place invited = null, uninvited = null, joined = null;
			Ui.Run(delegate
			{
				ann.Owner.InvitedPlace += delegate(object s, PlaceEventArgs e) { invited = e.Place; };
				ann.Owner.UninvitedPlace += delegate(object s, PlaceEventArgs e) { uninvited = e.Place; };
				ann.Owner.SubscribedPlace += delegate(object s, PlaceEventArgs e) { joined = e.Place; };
				// Bob opens Ann's presence and invites her with its Invite button.
				Control transient = Ui.ItemOf(lab[1], "Presence", false).GetTransientFocus(new System.Drawing.Size(200, 150));
				// Every button in the presence transient is clicked. Per the comment above, that
				// is the Invite button, which opens InviteForm.
				foreach (Control c in transient.Controls)
					if (c is Button)
						((Button)c).PerformClick();
				Form invite = Ui.OpenForm("InviteForm");
				ListBox places = (ListBox)Ui.Find(invite, typeof(ListBox));
				Assert.Equal(1, places.Items.Count);
				places.SelectedIndex = 0;
				// The dialog's OK button is found by its text.
				foreach (Control c in invite.Controls)
					if (c.Text == "OK")
						((Button)c).PerformClick();
			});
			Ui.WaitFor(() => invited != null);
			Assert.Equal(den.Key, invited.Key);
			Assert.True(Ui.Run(() => ann.Owner.IsInvited(invited)));
			Item invitation = Ui.Run(() => ann.Owner.Invitation(invited));
			Assert.Contains("Den8", Ui.Run(() => invitation.GetTile(30).Text));
			Ui.Run(delegate
			{
				Control transient = invitation.GetTransientFocus(new System.Drawing.Size(200, 100));
				// The Accept button sits one level down, inside a child of the transient.
				foreach (Control c in transient.Controls)
					foreach (Control b in c.Controls)
						if (b.Text == "Accept")
							((Button)b).PerformClick();
			});
			// Accepting both subscribes Ann to Den8 and withdraws the invitation.
			Ui.WaitFor(() => joined != null && uninvited != null);
			Assert.Equal(den.Key, joined.Key);
			Assert.False(Ui.Run(() => ann.Owner.IsInvited(joined)));
		}

		[Fact]
		public void DeclinedInvitationGoesWithoutJoining()
		{
			MainModel ann = Ui.LogIn("Ann", "ann12@example.com");
			MainModel bob = Ui.LogIn("Bob", "bob12@example.com");
			Place nook = Ui.Join("Nook", bob)[0];
			Place invited = null, uninvited = null, joined = null;
			int invitations = 0;
			Ui.Run(delegate
			{
				ann.Owner.InvitedPlace += delegate(object s, PlaceEventArgs e) { invited = e.Place; invitations++; };
				ann.Owner.UninvitedPlace += delegate(object s, PlaceEventArgs e) { uninvited = e.Place; };
				ann.Owner.SubscribedPlace += delegate(object s, PlaceEventArgs e) { joined = e.Place; };
				// Deactivated and activated again, the owner hears each invitation once.
				ann.Owner.DeActivate();
				ann.Owner.Activate();
				// The invitation is written straight into Bob's dictionary with the same five
				// fields. Each write uses a new Guid in its path, so the two writes make two
				// separate entries.
				Map invitation = new Map();
				invitation["type"] = "invitation";
				invitation["owner"] = bob.Owner.Key;
				invitation["place"] = nook.Key;
				invitation["inviter"] = bob.Owner.Key;
				invitation["invitee"] = ann.Owner.Key;
				// Bob invites her twice to the same place.
				Ui.Dictionary(bob)[nook.Key + "/invited/" + Guid.NewGuid()] = invitation;
				Ui.Dictionary(bob)[nook.Key + "/invited/" + Guid.NewGuid()] = invitation;
			});
			// After at least two invitations arrive, the pause gives any extra one time to come.
			// Exactly two shows that deactivating and activating did not leave a second handler
			// behind.
			Ui.WaitFor(() => invitations >= 2);
			System.Threading.Thread.Sleep(300);
			Assert.Equal(2, invitations);
			// The tile names both the place and the inviter.
			Assert.Equal("Invitation to Nook from Bob", Ui.Run(() => ann.Owner.Invitation(invited).GetTile(30).Text));
			Ui.Run(delegate
			{
				Control transient = ann.Owner.Invitation(invited).GetTransientFocus(new System.Drawing.Size(200, 100));
				foreach (Control c in transient.Controls)
					foreach (Control b in c.Controls)
						if (b.Text == "Decline")
							((Button)b).PerformClick();
			});
			Ui.WaitFor(() => uninvited != null);
			// The pause lets a late subscription arrive if one were coming. Ann must not join, and
			// Nook keeps only Bob.
			System.Threading.Thread.Sleep(300);
			Assert.Null(joined);
			Assert.Equal(1, Ui.Run(() => nook.NumPeople));
		}

		[Fact]
		public void StopDeletesTheOwnersItemsAndShowsOffline()
		{
			MainModel ann, bob;
			Place[] shed = Ui.WithPresence("Shed", out ann, out bob);
			Person seen = Ui.Run(() => bob.GetPerson(ann.Owner.Key));
			bool stopped = false, statusChanged = false;
			Ui.Run(delegate
			{
				ann.Stopped += delegate { stopped = true; };
				seen.StatusChanged += delegate { statusChanged = true; };
				ann.Stop();
			});
			// Stop must raise Stopped on Ann's model and a status change on Bob's copy of her. Her
			// Presence item must then go from Bob's copy.
			Ui.WaitFor(() => stopped && statusChanged);
			Assert.Equal("Offline", Ui.Run(() => seen.Status));
			Ui.WaitFor(() => Ui.ItemOf(shed[1], "Presence", false) == null);
		}

		[Fact]
		public void LostServerStopsAndReopens()
		{
			// Ui.First is read so the process-wide first user exists before Eve connects to a
			// separate server.
			MainModel keep = Ui.First;
			// Port 0 lets the system pick a free port. It is read back so the new server can later
			// bind the same number and Eve's model can reach it again at the same address.
			SdServer.Server server = new SdServer.Server(0);
			server.Start();
			int port = server.Port;
			int starts = 0;
			bool stopped = false;
			MainModel eve = null;
			Ui.Run(delegate
			{
				eve = new MainModel();
				eve.SynchronizingObject = Ui.Sync;
				eve.Started += delegate { starts++; };
				eve.Stopped += delegate { stopped = true; };
				eve.Start("Eve", "eve@example.com", "localhost", port.ToString());
			});
			Ui.WaitFor(() => starts == 1);
			Owner before = eve.Owner;
			int statusBefore = 0;
			// Stopping closes the listener and every client socket, so Eve's connection drops.
			server.Stop();
			Ui.WaitFor(() => stopped);
			Ui.Run(() => before.StatusChanged += delegate { statusBefore++; });
			// The new server starts with no entries and only reuses the port, so Eve must
			// reconnect and set herself up again. The longer 20000 ms timeout allows for that
			// reconnect.
			new SdServer.Server(port).Start();
			Ui.WaitFor(() => starts == 2, 20000);

			// Only the reopened model and its new owner report.
			Place added = null;
			// Removals are collected in a list, and the pause lets any duplicate arrive. Exactly
			// one entry shows that no handler from before the restart reports as well.
			ArrayList removed = new ArrayList();
			Ui.Run(delegate
			{
				eve.PlaceAdded += delegate(object s, PlaceEventArgs e) { added = e.Place; };
				eve.PlaceRemoved += delegate(object s, PlaceEventArgs e) { removed.Add(e.Place); };
				eve.CreatePlace("Terrace");
			});
			Ui.WaitFor(() => added != null);
			Ui.Run(() => added.Delete());
			Ui.WaitFor(() => removed.Count > 0);
			System.Threading.Thread.Sleep(300);
			Assert.Equal(new object[] { added }, Ui.Run(() => removed.ToArray()));
			Assert.NotSame(before, eve.Owner);
			// The old owner raised no status change after it was replaced.
			Assert.Equal(0, statusBefore);
		}

		[Fact]
		public void FocusAndLogsAreWritten()
		{
			MainModel ann = Ui.LogIn("Ann", "ann10@example.com");
			Place yard = Ui.Join("Yard", ann)[0];
			bool focusChanged = false;
			Ui.Run(delegate
			{
				yard.FocusChanged += delegate { focusChanged = true; };
				yard.Focus = 40;
			});
			// The new focus is read back only after FocusChanged reports it.
			Ui.WaitFor(() => focusChanged);
			Assert.Equal(40, Ui.Run(() => yard.Focus));

			Ui.Run(() => yard.CreateItem("Presence"));
			Ui.WaitFor(() => Ui.ItemOf(yard, "Presence", true) != null);
			Item presence = Ui.ItemOf(yard, "Presence", true);
			// The place's private dictionary is read directly to see what each log call wrote.
			SharedDictionary sd = Ui.Dictionary(yard);
			string me = ann.Owner.Key;
			Ui.Run(delegate
			{
				yard.logToolTipPlaceDisplay();
				// Each log call is asserted in the same Run call that made it, so the write is
				// seen in the local dictionary at once. The key is the place key joined directly
				// to the owner key.
				Assert.Equal("display", sd[yard.Key + me + "/tooltip_place"]);
				yard.logPlaceSeparateClose();
				Assert.Equal("close", sd[yard.Key + me + "/separate_place"]);
				presence.logTooltipDisplay();
				// The tooltip log is a Map with the fields open, id and personid.
				Map tooltip = (Map)sd[yard.Key + "/tooltip_events"];
				Assert.Equal("true", tooltip["open"]);
				Assert.Equal(presence.Key, tooltip["id"]);
				Assert.Equal(me, tooltip["personid"]);
				presence.logCloseItem();
				Assert.Equal("Presence", ((Map)sd[yard.Key + "/close_events"])["type"]);
				presence.logFocusChange("70");
				Assert.Equal("70", ((Map)sd[yard.Key + "/focus_events"])["focus"]);
				presence.logLockChange("yes");
				Assert.Equal("yes", ((Map)sd[yard.Key + "/lock_events"])["locked"]);
			});
		}

		[Fact]
		public void ItemChangesRaiseImportance()
		{
			MainModel ann = Ui.LogIn("Ann", "ann11@example.com");
			Place loft = Ui.Join("Loft", ann)[0];
			Ui.Run(() => loft.CreateItem("Presence"));
			Ui.WaitFor(() => Ui.ItemOf(loft, "Presence", true) != null);
			Item item = Ui.ItemOf(loft, "Presence", true);
			int changed = 0, up = 0, down = 0;
			Ui.Run(delegate
			{
				item.ItemChanged += delegate(object s, SideItem.ChangeEventArgs e) { changed = e.Importance; };
				item.ImportanceChangedUp += delegate(object s, SideItem.ChangeEventArgs e) { up = e.Importance; };
				item.ImportanceChangedDown += delegate(object s, SideItem.ChangeEventArgs e) { down = e.Importance; };
				((PresenceItem.PresenceItem)Ui.Inner(item)).Message = "back soon";
			});
			Ui.WaitFor(() => changed == 40 && up == 40);
			Ui.Run(delegate
			{
				// Setting Importance directly raises the up or down event before the setter
				// returns, since the check follows in the same Run call. 150 goes up and 20 goes
				// down.
				item.Importance = 150;
				Assert.Equal(150, up);
				item.Importance = 20;
				Assert.Equal(20, down);
			});
		}
	}
}
