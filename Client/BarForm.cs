/*
 * Builds the main window as one top-down scrolling column: a place list with a join/leave button,
 * a box for naming a new place, pickers for a joined place and an item type, an invitations area,
 * and then one bordered panel for each joined place holding its item tiles. MainModel events fill
 * the place list. After the model starts, the owner's subscribe and invite events add or remove
 * panels and invitation tiles, and each joined place's item events add or remove tiles. A click on
 * a tile opens a single transient window; a double click calls SeparateItem.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using CbModel;

namespace Client
{
	/// <summary>
	/// The program's bar: it logs the owner in, lists every place, and shows the tiles of the items
	/// of each place the owner is in, with their transient focus on a click and their separate
	/// window on a double click.
	/// </summary>
	public class BarForm : Form
	{
		private MainModel model;
		private string[] args;
		private bool started;
		private FlowLayoutPanel bar;
		private ListBox placeList;
		private TextBox placeName;
		private ComboBox joinedPlaces;
		private ComboBox itemTypes;
		private FlowLayoutPanel invitations;
		/// <summary>
		/// Place key to that place's panel, and item key to its tile, so that removal events can
		/// find the controls to take away.
		/// </summary>
		private Hashtable placePanels = new Hashtable();
		private Hashtable tiles = new Hashtable();
		/// <summary>
		/// The one transient window open at a time, or null.
		/// </summary>
		private Form transient;

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new BarForm(args));
		}

		public BarForm(string[] args)
		{
			this.args = args;
			this.Text = "Places";
			this.Size = new Size(240, 640);
			bar = new FlowLayoutPanel();
			bar.Dock = DockStyle.Fill;
			bar.FlowDirection = FlowDirection.TopDown;
			bar.WrapContents = false;
			bar.AutoScroll = true;
			this.Controls.Add(bar);

			placeList = new ListBox();
			placeList.Size = new Size(200, 80);
			bar.Controls.Add(placeList);
			AddButton("Join / leave", new EventHandler(joinLeave_Click));
			placeName = new TextBox();
			placeName.Width = 200;
			bar.Controls.Add(placeName);
			AddButton("Create place", new EventHandler(createPlace_Click));
			joinedPlaces = new ComboBox();
			joinedPlaces.DropDownStyle = ComboBoxStyle.DropDownList;
			joinedPlaces.Width = 200;
			bar.Controls.Add(joinedPlaces);
			itemTypes = new ComboBox();
			itemTypes.DropDownStyle = ComboBoxStyle.DropDownList;
			itemTypes.Width = 200;
			bar.Controls.Add(itemTypes);
			AddButton("Create item", new EventHandler(createItem_Click));
			invitations = new FlowLayoutPanel();
			invitations.AutoSize = true;
			invitations.FlowDirection = FlowDirection.TopDown;
			bar.Controls.Add(invitations);

			model = new MainModel();
			model.SynchronizingObject = this;
			model.Started += new EventHandler(model_Started);
			model.Stopped += new EventHandler(model_Stopped);
			model.PlaceAdded += new PlaceEventHandler(model_PlaceAdded);
			model.PlaceRemoved += new PlaceEventHandler(model_PlaceRemoved);
		}

		private void AddButton(string text, EventHandler click)
		{
			Button b = new Button();
			b.Text = text;
			b.Width = 200;
			b.Click += click;
			bar.Controls.Add(b);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// With exactly four arguments the model starts from them and no prompt is shown; a
			// prompt that is not answered with OK closes the form.
			if (args.Length == 4)
				model.Start(args[0], args[1], args[2], args[3]);
			else if (model.PromptForLogin() == DialogResult.OK)
				model.Start();
			else
				Close();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// started is set in model_Started and cleared in model_Stopped, so Stop is called only
			// while the model is running.
			if (started)
				model.Stop();
			base.OnClosing(e);
		}

		private void model_Started(object sender, EventArgs e)
		{
			started = true;
			model.Owner.SubscribedPlace += new PlaceEventHandler(owner_SubscribedPlace);
			model.Owner.UnsubscribedPlace += new PlaceEventHandler(owner_UnsubscribedPlace);
			model.Owner.InvitedPlace += new PlaceEventHandler(owner_InvitedPlace);
			model.Owner.UninvitedPlace += new PlaceEventHandler(owner_UninvitedPlace);
			// Cleared first so that a later start does not list each type twice.
			itemTypes.Items.Clear();
			foreach (string type in model.ItemTypes)
				itemTypes.Items.Add(type);
		}

		private void model_Stopped(object sender, EventArgs e)
		{
			started = false;
			placeList.Items.Clear();
			joinedPlaces.Items.Clear();
			invitations.Controls.Clear();
			// Only the per-place panels leave the bar; the controls made in the constructor stay.
			foreach (Control panel in placePanels.Values)
				bar.Controls.Remove(panel);
			placePanels.Clear();
		}

		private void model_PlaceAdded(object sender, PlaceEventArgs e)
		{
			placeList.Items.Add(e.Place);
		}

		private void model_PlaceRemoved(object sender, PlaceEventArgs e)
		{
			placeList.Items.Remove(e.Place);
		}

		private void joinLeave_Click(object sender, EventArgs e)
		{
			Place p = placeList.SelectedItem as Place;
			if (p == null)
				return;
			// One button toggles: current membership decides whether this leaves or joins.
			if (model.Owner.IsSubscribed(p))
				model.Owner.UnsubscribePlace(p);
			else
				model.Owner.SubscribePlace(p);
		}

		private void createPlace_Click(object sender, EventArgs e)
		{
			// An empty name creates nothing, but the box is cleared either way.
			if (placeName.Text.Length > 0)
				model.CreatePlace(placeName.Text);
			placeName.Text = string.Empty;
		}

		private void createItem_Click(object sender, EventArgs e)
		{
			Place p = joinedPlaces.SelectedItem as Place;
			// Does nothing unless both a joined place and an item type are chosen.
			if (p != null && itemTypes.SelectedItem != null)
				p.CreateItem((string)itemTypes.SelectedItem);
		}

		private void owner_SubscribedPlace(object sender, PlaceEventArgs e)
		{
			Place place = e.Place;
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.FlowDirection = FlowDirection.TopDown;
			panel.AutoSize = true;
			panel.BorderStyle = BorderStyle.FixedSingle;
			Label name = new Label();
			name.Text = place.Name;
			if (place.Colour != null)
				name.BackColor = place.Colour.DarkColour;
			panel.Controls.Add(name);
			// Registered before the tiles are added below, because AddTile skips any place that
			// has no panel.
			placePanels[place.Key] = panel;
			bar.Controls.Add(panel);
			joinedPlaces.Items.Add(place);

			bool hasPresence = false;
			foreach (Item item in place.Items)
			{
				AddTile(place, item);
				// Only a Presence that is master here counts: a place holding just other members'
				// Presence items still gets one of its own.
				hasPresence |= item.Type == "Presence" && item.Master;
			}
			place.ItemAdded += new ItemEventHandler(place_ItemAdded);
			place.ItemRemoved += new ItemEventHandler(place_ItemRemoved);
			// Nothing else gives a member a presence in the place.
			if (!hasPresence)
				place.CreateItem("Presence");
		}

		private void owner_UnsubscribedPlace(object sender, PlaceEventArgs e)
		{
			// Null when no panel was recorded for this key, which the check below allows for.
			Control panel = (Control)placePanels[e.Place.Key];
			placePanels.Remove(e.Place.Key);
			if (panel != null)
				bar.Controls.Remove(panel);
			// Place equality is by key, so the owner's new copy finds the listed one.
			joinedPlaces.Items.Remove(e.Place);
		}

		private void owner_InvitedPlace(object sender, PlaceEventArgs e)
		{
			Item invitation = model.Owner.Invitation(e.Place);
			Control tile = invitation.GetTile(30);
			tile.Width = 200;
			// The place key in Tag is what owner_UninvitedPlace matches on to remove this tile.
			tile.Tag = e.Place.Key;
			HookTile(tile, invitation);
			invitations.Controls.Add(tile);
		}

		private void owner_UninvitedPlace(object sender, PlaceEventArgs e)
		{
			// Iterates over a copy, so tiles can be removed from the collection inside the loop.
			foreach (Control tile in new ArrayList(invitations.Controls))
				if ((string)tile.Tag == e.Place.Key)
					invitations.Controls.Remove(tile);
		}

		private void place_ItemAdded(object sender, ItemEventArgs e)
		{
			AddTile((Place)sender, e.Item);
		}

		private void place_ItemRemoved(object sender, ItemEventArgs e)
		{
			if (e.Item == null)
				return;
			Control tile = (Control)tiles[e.Item.Key];
			tiles.Remove(e.Item.Key);
			// Removed from whichever panel holds it; a tile that has no parent is only dropped
			// from the table.
			if (tile != null && tile.Parent != null)
				tile.Parent.Controls.Remove(tile);
		}

		private void AddTile(Place place, Item item)
		{
			FlowLayoutPanel panel = (FlowLayoutPanel)placePanels[place.Key];
			// Items of places with no panel get no tile.
			if (panel == null)
				return;
			// The place's Focus is passed as the tile's focus; the width is then set to 200 to fit
			// the column.
			Control tile = item.GetTile(place.Focus);
			tile.Width = 200;
			tiles[item.Key] = tile;
			HookTile(tile, item);
			panel.Controls.Add(tile);
		}

		private void HookTile(Control c, Item item)
		{
			// Recursion into the child controls lets clicks on a tile's labels or buttons act like
			// clicks on the tile itself.
			c.Click += delegate { ShowTransient(item); };
			c.DoubleClick += delegate { item.SeparateItem(); };
			foreach (Control child in c.Controls)
				HookTile(child, item);
		}

		private void ShowTransient(Item item)
		{
			// Closing the previous window raises its Closed handler, so that item logs its close
			// before the next item logs its display.
			if (transient != null)
				transient.Close();
			transient = new Form();
			transient.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			transient.ShowInTaskbar = false;
			transient.ClientSize = new Size(220, 160);
			transient.Controls.Add(item.GetTransientFocus(transient.ClientSize));
			transient.Closed += delegate { item.logTooltipClose(); };
			item.logTooltipDisplay();
			transient.Show(this);
		}
	}
}
