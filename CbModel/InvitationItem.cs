using System;
using System.Drawing;
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;

namespace InvitationItem
{
	/// <summary>
	/// An invitation to a place: the Map that InviteForm writes (type, owner, place, inviter,
	/// invitee). Its tile names the place and the inviter; its transient focus lets the invitee
	/// accept, which makes them a member of the place, or decline. Either way the invitation goes.
	/// </summary>
	public class InvitationItem : IItem
	{
		private SharedDictionary sd;
		private string path;
		private string placeKey;
		private string currentUserKey;
		private string text;

		public void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey)
		{
			this.sd = sd;
			this.path = path;
			this.currentUserKey = currentUserKey;
			Map invitation = (Map)sd[path];
			this.placeKey = (string)invitation["place"];
			this.text = "Invitation to " + sd[placeKey] + " from " + sd[(string)invitation["inviter"]];
		}

		public void StopItem()
		{
		}

		public Control GetTile(int focus)
		{
			Label l = new Label();
			l.Text = text;
			l.Height = focus;
			return l;
		}

		public Control GetTransientFocus(Size size)
		{
			Panel panel = new Panel();
			panel.Size = size;
			Label l = new Label();
			l.Text = text;
			l.Dock = DockStyle.Fill;
			Button accept = new Button();
			accept.Text = "Accept";
			accept.Dock = DockStyle.Left;
			accept.Click += new EventHandler(accept_Click);
			Button decline = new Button();
			decline.Text = "Decline";
			decline.Dock = DockStyle.Right;
			decline.Click += new EventHandler(decline_Click);
			Panel buttons = new Panel();
			buttons.Height = 24;
			buttons.Dock = DockStyle.Bottom;
			buttons.Controls.Add(accept);
			buttons.Controls.Add(decline);
			panel.Controls.Add(l);
			panel.Controls.Add(buttons);
			return panel;
		}

		/// <summary>
		/// The membership is written as Owner.SubscribePlace writes one.
		/// </summary>
		private void accept_Click(object sender, EventArgs e)
		{
			string key = placeKey + "/member/" + Guid.NewGuid().ToString();
			sd[key] = currentUserKey;
			sd[key + "/focus"] = 100;
			sd.Remove(path);
		}

		private void decline_Click(object sender, EventArgs e)
		{
			sd.Remove(path);
		}

		public void SeparateItem()
		{
		}

		public event ChangeEventHandler ItemChanged;
	}
}
