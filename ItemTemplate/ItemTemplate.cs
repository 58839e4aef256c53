/*
 * Provides an item for a host that hands it a shared dictionary. StartItem reads the item's entry
 * at the given path to find its place colour and its owner's name. The master flag chooses which
 * controls are shown: red master ones or pink slave ones, for the tile, transient view and
 * separate window alike. Until StartItem runs, master stays false, so the slave controls are used.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;
using ColourGenerator;
using System.Runtime.CompilerServices;

namespace ItemTemplate {
	/// <summary>
	/// Both tiles are built eagerly. Transient controls are tracked only while they stay
	/// undisposed.
	/// </summary>
	[ItemName("Item Template")]
	public class ItemTemplate : IItem {
		/// <summary>Shared dictionary of place data.</summary>
		private SharedDictionary sd;
		/// <summary>Where the key and value pair was added.</summary>
		private string key;
		/// <summary>If we are the creator of the tile.</summary>
		private bool master;
		/// <summary>The current user.</summary>
		private string currentUserName;
		/// <summary>Who created this item.</summary>
		private string ownerName;
		/// <summary>Our subcontrols.</summary>
		public MasterTile masterTile;
		public SlaveTile slaveTile;
		/// <summary>
		/// Transient controls returned by GetTransientFocus. Each one removes itself through
		/// t_Disposed when it is disposed.
		/// </summary>
		private ArrayList transients;

		/// <summary>
		/// Stays null until StartItem builds it from the place colour.
		/// </summary>
		private ColourGenerator.ColourGenerator colour;

		public ItemTemplate() {
			// Both roles get a tile up front, so GetTile only picks one and always returns the
			// same instance.
			masterTile = new MasterTile(this);
			slaveTile = new SlaveTile(this);
			transients = new ArrayList();
		}

		#region IItem Members

		#region IItem Members

		/// <summary>
		/// Each call opens a new non-modal window and keeps no reference to it.
		/// </summary>
		public void SeparateItem() {
			if (master) {
				MasterSeparate ms = new MasterSeparate(this);
				ms.Show();
			} else {
				SlaveSeparate ss = new SlaveSeparate(this);
				ss.Show();
			}
		}

		/// <summary>
		/// Every call makes a new control sized to the request. The Disposed hook keeps the list
		/// from holding disposed controls.
		/// </summary>
		public Control GetTransientFocus(Size size) {
			Transient t;
			if (master) {
				t = new MasterTransient(this);
			} else {
				t = new SlaveTransient(this);
			}
			t.Size = size;
			t.Disposed += new EventHandler(t_Disposed);
			transients.Add(t);
			return t;
		}

		public void StopItem() {

		}

		/// <summary>
		/// Synchronized makes the event's add and remove accessors lock on this instance.
		/// </summary>
		[method: MethodImpl(MethodImplOptions.Synchronized)]
		public event ChangeEventHandler ItemChanged;

		/// <summary>
		/// The focus argument is ignored.
		/// </summary>
		public Control GetTile(int focus) {
			if (master) {
				return masterTile;
			} else {
				return slaveTile;
			}
		}

		#endregion IItem Members

		public void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey) {
			this.sd = sd;
			this.key = path;
			this.master = master;
			// currentUserKey is a key, and the user's name is its value. A value that is not a
			// string makes the cast throw.
			currentUserName = (string) this.sd[currentUserKey];
			// The entry at the path must be a Map holding "place". Otherwise the as gives null and
			// the indexer throws.
			String place = (this.sd[key] as Map)["place"] as String;
			// Place "a/b" reads "a/b/colour". Its red, green and blue values must be boxed ints
			// from 0 to 255, or FromArgb throws. Alpha is 255.
			Map m = sd[place + "/colour"] as Map;
			colour = new ColourGenerator.ColourGenerator(Color.FromArgb((int) m["red"], (int) m["green"], (int) m["blue"]));
			Map t = (Map) this.sd[key];
			// The owner value is itself a dictionary key, whose value is the owner's display name.
			String owner = (String) t["owner"];
			ownerName = (string) this.sd[owner];
		}

		#endregion IItem Members

		public ColourGenerator.ColourGenerator Colour {
			get {
				return colour;
			}
		}

		private void t_Disposed(object sender, EventArgs e) {
			transients.Remove(sender);
        }
    }
    #region tile

	/// <summary>
	/// Base tile holding the item. The parameterless constructor leaves main null.
	/// </summary>
	public class Tile : System.Windows.Forms.UserControl {
		protected ItemTemplate main;

		private System.ComponentModel.Container components = null;

		public Tile() {
			InitializeComponent();
			// Subclass constructors run after this one and replace the colour.
			this.BackColor = Color.PaleGoldenrod;
		}
		public Tile(ItemTemplate main) {
			InitializeComponent();
			this.main = main;
			this.BackColor = Color.PaleGoldenrod;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// Tile
			// 
			this.Name = "Tile";
		}
    }
	#endregion tile
	#region transient

	/// <summary>
	/// Base for transient views, set up the same way as Tile.
	/// </summary>
	public class Transient : System.Windows.Forms.UserControl {
		protected ItemTemplate main;

		private System.ComponentModel.Container components = null;

		public Transient() {
			InitializeComponent();
			this.BackColor = Color.PaleGoldenrod;
		}

		public Transient(ItemTemplate main) {
			InitializeComponent();
			this.main = main;
			this.BackColor = Color.PaleGoldenrod;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// Transient
			// 
			this.Name = "Transient";
			this.ResumeLayout(false);
		}
    }
	#endregion transient

	#region master

	public class MasterTile : Tile {

		private System.ComponentModel.Container components = null;

		public MasterTile(ItemTemplate main) : base(main) {
			InitializeComponent();
			// Set after the base constructor, so red replaces PaleGoldenrod.
			this.BackColor = Color.Red;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// MasterTile
			// 
			this.Name = "MasterTile";
		}
    }

	/// <summary>
	/// Window opened by SeparateItem when this user is master.
	/// </summary>
	public class MasterSeparate : Form {
		protected ItemTemplate main;

		public MasterSeparate(ItemTemplate main) {
			this.main = main;
			this.Name = "MasterSeparate";
			this.Text = "MasterSeparate";
			this.BackColor = Color.Red;
		}
    }

	public class MasterTransient : Transient {

		private System.ComponentModel.Container components = null;

		public MasterTransient(ItemTemplate main) : base(main) {
			InitializeComponent();
			// Red marks the master role, matching MasterTile.
			this.BackColor = Color.Red;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// MasterTransient
			// 
			this.Name = "MasterTransient";
		}
    }
	#endregion master

	#region slave

	public class SlaveTile : Tile {

		private System.ComponentModel.Container components = null;

		public SlaveTile(ItemTemplate main) : base(main) {
			InitializeComponent();
			// Pink marks the slave role in every slave control.
			this.BackColor = Color.Pink;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// SlaveTile
			// 
			this.Name = "SlaveTile";
		}
    }
    #endregion slave
	#region slave

	/// <summary>
	/// Window opened by SeparateItem when this user is not master.
	/// </summary>
	public class SlaveSeparate : Form {
		protected ItemTemplate main;

		public SlaveSeparate(ItemTemplate main) {
			this.main = main;
			this.Name = "SlaveSeparate";
			this.Text = "SlaveSeparate";
			this.BackColor = Color.Pink;
		}
    }

	public class SlaveTransient : Transient {

		private System.ComponentModel.Container components = null;

		public SlaveTransient(ItemTemplate main) : base(main) {
			InitializeComponent();
			// Set after the base constructor, so pink replaces PaleGoldenrod.
			this.BackColor = Color.Pink;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			// 
			// SlaveTransient
			// 
			this.Name = "SlaveTransient";
		}
    }
	#endregion slave
}
