/*
 * A dialog for inviting one user (the owner) into places that the current user is in but the owner
 * is not. Both users' places are read from a shared dictionary, counting memberships and pending
 * invitations. The owner's places are removed from the current user's list, and the rest are shown
 * by name. For each place selected on OK, an invitation map is written under that place's invited
 * path. The form is coloured from the place named by placeKey.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GroupLab.Networking;

namespace PresenceItem
{
	public class InviteForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.ListBox placeListBox;
        private System.Windows.Forms.Button cancelBtn;

        private SharedDictionary sd;
        private string ownerKey;
        private string ownerName;
		private System.Windows.Forms.Label noPlaceLbl;
        private string currentUserKey;
		private System.ComponentModel.Container components = null;
	
		/// <summary>
		/// placeKey + "/colour" must hold a Map with int "red", "green" and "blue" entries, or the
		/// cast or lookup fails here.
		/// </summary>
		public InviteForm(SharedDictionary sd, string placeKey, string ownerKey, string currentUserKey)
		{
			InitializeComponent();

			this.sd            = sd;
            this.ownerKey      = ownerKey;
            this.ownerName     = this.sd[ownerKey] as string;
            this.Text          = "Invite " + ownerName;
            this.currentUserKey = currentUserKey;

            Map pMap = sd[placeKey + "/colour"] as Map;
            ColourGenerator.ColourGenerator cg = new ColourGenerator.ColourGenerator(Color.FromArgb((int)pMap["red"], (int)pMap["green"], (int)pMap["blue"]));

            BackColor = cg.BaseColour;
            okBtn.ForeColor = cg.BaseColour;
            cancelBtn.ForeColor = cg.BaseColour;
            cancelBtn.BackColor = cg.DarkColour;
            okBtn.BackColor = cg.DarkColour;

            // Shown only when the filtered list is empty; otherwise it stays hidden behind the
            // list box.
            noPlaceLbl.Text = this.ownerName + " is already a member of all the places that you are in.";
            noPlaceLbl.Visible = false;

            PopulateListBox();
		}
		
        private void PopulateListBox()
        {
            ArrayList currentUserPlaces = PlacesForUser(currentUserKey);
            ArrayList ownerPlaces = PlacesForUser(ownerKey);

            // Leaves only places the owner is neither a member of nor invited to.
            foreach(string s in ownerPlaces)
                if (currentUserPlaces.Contains(s))
                    currentUserPlaces.Remove(s);                       

            // With nothing left, the label replaces the list. OK then closes the form without
            // writing anything.
            if (currentUserPlaces.Count == 0)
            {
                noPlaceLbl.Visible = true;
                placeListBox.Visible = false;
            }

            foreach (string placeKey in currentUserPlaces)
            {
                string placeName = sd[placeKey] as string;
                MiniPlace mp = new MiniPlace(placeKey, placeName);
                placeListBox.Items.Add(mp);
            }
        }

        private ArrayList PlacesForUser(string  userKey)
        {
            ArrayList result = new ArrayList();

            // The ? wildcards match any place and member key. A match such as
            // "/places/p1/member/m7" is cut at "/member" to give the place key "/places/p1".
            foreach(GroupLab.Networking.Internals.Dictionary.Entry e in sd["/places/?/member/?"] as System.Collections.IEnumerable)
            {
                if ((string)e.Value == userKey)
                {
                    int i = e.Path.LastIndexOf("/member");
                    string placeKey = e.Path.Substring(0,i);
                    result.Add(placeKey);
                }
            }

            foreach(GroupLab.Networking.Internals.Dictionary.Entry e in sd["/places/?/invited/?"] as System.Collections.IEnumerable)
            {
                // Only Map values are checked, and only those whose "invitee" is the user. This is
                // the same shape okBtn_Click writes, so an invited user counts the place as
                // theirs.
                Map m = e.Value as Map;
                if (m != null)
                {
                    if (m.Contains("invitee") && (m["invitee"] as string == userKey))
                    {
                        int i = e.Path.LastIndexOf("/invited");
                        string placeKey = e.Path.Substring(0,i);
                        result.Add(placeKey);
                    }
                }
            }

            return result;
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
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.placeListBox = new System.Windows.Forms.ListBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.noPlaceLbl = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // placeListBox
            // 
            this.placeListBox.Location = new System.Drawing.Point(8, 8);
            this.placeListBox.Name = "placeListBox";
            this.placeListBox.Size = new System.Drawing.Size(160, 134);
            this.placeListBox.TabIndex = 0;
            // 
            // okBtn
            // 
            this.okBtn.BackColor = System.Drawing.Color.MediumBlue;
            this.okBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.okBtn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.okBtn.ForeColor = System.Drawing.Color.SkyBlue;
            this.okBtn.Location = new System.Drawing.Point(8, 152);
            this.okBtn.Name = "okBtn";
            this.okBtn.TabIndex = 1;
            this.okBtn.Text = "OK";
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.BackColor = System.Drawing.Color.MediumBlue;
            this.cancelBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cancelBtn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.cancelBtn.ForeColor = System.Drawing.Color.SkyBlue;
            this.cancelBtn.Location = new System.Drawing.Point(96, 152);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.TabIndex = 2;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // noPlaceLbl
            // 
            this.noPlaceLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.noPlaceLbl.Location = new System.Drawing.Point(8, 8);
            this.noPlaceLbl.Name = "noPlaceLbl";
            this.noPlaceLbl.Size = new System.Drawing.Size(160, 134);
            this.noPlaceLbl.TabIndex = 3;
            this.noPlaceLbl.Text = "No Places Available";
            this.noPlaceLbl.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // InviteForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.Azure;
            this.ClientSize = new System.Drawing.Size(176, 181);
            this.Controls.Add(this.noPlaceLbl);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.placeListBox);
            this.Name = "InviteForm";
            this.Text = "Invite";
            this.ResumeLayout(false);

        }

        #endregion        

        private void okBtn_Click(object sender, System.EventArgs e)
        {
            ICollection selectedItems = placeListBox.SelectedItems;
            foreach (MiniPlace p in selectedItems)
            {
                Map invitation = new Map();
                invitation["type"] = "invitation";
                invitation["owner"] = currentUserKey;
                invitation["place"] = p.Key;
                invitation["inviter"] = currentUserKey;
                invitation["invitee"] = ownerKey;

                // A fresh GUID per invitation keeps repeated invitations to the same place from
                // overwriting each other.
                sd[p.Key + "/invited/" + System.Guid.NewGuid().ToString()] = invitation;
            }
            Close();            
        }

        private void cancelBtn_Click(object sender, System.EventArgs e)
        {
            Close();
        }

    }

    public class MiniPlace
    {
        private string key;
        private string name;

        public MiniPlace(string placeKey, string name)
        {
            this.key = placeKey;
            this.name = name;
        }

        /// <summary>
        /// The list box shows the place's name, while Key keeps the dictionary path used when
        /// writing the invitation.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        public string Key
        {
            get { return key; }
        }
    }
}
