/*
 * Stands in for an item type that has no installed implementation. StartItem only stores the
 * dictionary, path and master flag. The tile and focus views are plain labels built from those
 * values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using SideItem;
using GroupLab.Networking;

namespace CbModel {
	/// <summary>
	/// Summary description for DefaultItem.
	/// </summary>
	public class DefaultItem : SideItem.IItem
	{

		private SharedDictionary sd;
		private string key;
		private bool master;

		#region IItem Members

		public DefaultItem()
		{
		}


		public void StartItem(GroupLab.Networking.SharedDictionary sd, string path, bool master, string currentUserKey)
		{
			this.sd = sd;
			this.key = path;
			this.master = master;
		}

		public void StopItem() { }

		public Control GetTile(int focus)
		{
			Label l = new Label();
			l.Text = "Unknown Item Type";
			l.TextAlign = ContentAlignment.MiddleCenter;
			l.BackColor = Color.Blue;
			l.ForeColor = Color.Yellow;
			// The focus value is used directly as the label height in pixels.
			l.Height = focus;
			return l;
		}

		public Control GetTransientFocus(Size size)
		{
			Label l = new Label();
			// Reads the owner key from the item's map, then shows whatever is stored under that
			// key as the poster; both lookups fail if an entry is missing or of another type.
			string ownerKey = (string)((Map)sd[key])["owner"];
			string owner = (string)sd[ownerKey];
			string type = (string)((Map)sd[key])["type"];
			l.Text = "Item type not installed.\n Type: " + type + "\nPosted by: " + owner;
			l.TextAlign = ContentAlignment.TopLeft;	
			l.Size = size;
			return l;
		}

		public void SeparateItem()
		{
           	}

		public int MaxHeight()
		{
			// Fixed height limits of 10 to 100 pixels, whatever the content.
			return 100;
		}

		public int MinHeight()
		{
			return 10;
		}

		public void SetWidth(int width)
		{
		}

		public event ChangeEventHandler ItemChanged;

		private void OnDefaultChanged(ChangeEventArgs e)
		{
			if (this.ItemChanged != null)
				this.ItemChanged(this, e);
		}

		#endregion
	}
}
