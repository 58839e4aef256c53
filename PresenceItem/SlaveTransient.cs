/*
 * A WinForms user control that shows one presence's owner name, status, message and picture,
 * revealing each part only while the presence's Nimbus is at or above that part's awareness
 * threshold. The constructor builds the designer controls, copies colours and text from the
 * presence and subscribes to its change events. It then applies the status colouring and a full
 * RefreshView. Later events either update one element or, for Nimbus changes, re-check every
 * threshold. Dispose removes the same handlers so the presence stops calling into the control.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace PresenceItem
{
	public class SlaveTransient : System.Windows.Forms.UserControl
	{
		#region Private Var

		#region Controls

		private System.Windows.Forms.Label statusLbl;
		private System.Windows.Forms.Button inviteBtn;
		private System.Windows.Forms.Label messageLbl;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label pictureLbl;
		private System.Windows.Forms.Label nameLbl;
		private System.Windows.Forms.Label ownerAwarenessNmLbl;
		private System.Windows.Forms.Label ownerAwarenessStLbl;
		
		#endregion
		
		/// <summary>
		/// Source of every value shown and of every event handled here; all handlers read it.
		/// </summary>
		private PresenceItem presence;		
		private System.ComponentModel.Container components = null;

		#endregion
		
		#region Constructor

		public SlaveTransient(PresenceItem presence)
		{
			//Setup
			this.InitializeComponent();
			this.presence = presence;

			this.inviteBtn.BackColor = this.presence.Colour.DarkColour;
			this.inviteBtn.ForeColor = this.presence.Colour.BaseColour;

			this.BackColor = this.presence.Colour.PresenceColour;
			this.pictureLbl.Visible = false;
			this.nameLbl.Text = this.presence.OwnerName;
			this.statusLbl.Text = this.presence.Status;
			this.messageLbl.Text = this.presence.Message;

			// Keep the old image, assign the new one, then dispose the old one, so the PictureBox
			// never holds a disposed image.
			Image image = this.pictureBox.Image;
			this.pictureBox.Image = this.presence.GetImage(this.pictureBox.Size);
			if(image != null) image.Dispose();

			// Two overlay labels are placed exactly over nameLbl and statusLbl in the dark colour.
			// UpdateOwnerAwareness sets their widths, so together they form a bar across the top
			// row. When awareness display is off, both fields stay null.
			if(this.presence.IsDisplayAwareness)
			{
				this.ownerAwarenessNmLbl = new Label();						
				this.ownerAwarenessStLbl = new Label();						
			
				//
				// ownerAwarenessLbl
				//
				this.ownerAwarenessNmLbl.Location = 
					new System.Drawing.Point(	
					this.nameLbl.Location.X, 
					this.nameLbl.Location.Y );

				this.ownerAwarenessNmLbl.Size 
					= new System.Drawing.Size( 
					this.nameLbl.Width, 
					this.nameLbl.Height );

				this.ownerAwarenessNmLbl.Name = "ownerAwarenessNmLbl";
				this.ownerAwarenessNmLbl.TabIndex = 6;
				this.ownerAwarenessStLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				this.ownerAwarenessNmLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
				this.ownerAwarenessNmLbl.Text = this.nameLbl.Text;
				this.ownerAwarenessNmLbl.BackColor = this.presence.Colour.DarkColour;
				this.ownerAwarenessNmLbl.ForeColor = this.presence.Colour.BaseColour;
				this.ownerAwarenessNmLbl.BringToFront();
			
				//
				// ownerAwarenessLbl
				//
				this.ownerAwarenessStLbl.Location = 
					new System.Drawing.Point(	
					this.statusLbl.Location.X, 
					this.statusLbl.Location.Y );

				this.ownerAwarenessStLbl.Size 
					= new System.Drawing.Size( 
					this.statusLbl.Width, 
					this.statusLbl.Height );

				this.ownerAwarenessStLbl.Name = "ownerAwarenessStLbl";
				this.ownerAwarenessStLbl.TabIndex = 7;
				this.ownerAwarenessStLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				this.ownerAwarenessStLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
				this.ownerAwarenessStLbl.Text = this.statusLbl.Text;
				this.ownerAwarenessStLbl.BackColor = this.presence.Colour.DarkColour;
				this.ownerAwarenessStLbl.ForeColor = this.presence.Colour.BaseColour;
				this.ownerAwarenessStLbl.BringToFront();

				this.Controls.Add(this.ownerAwarenessStLbl);
				this.Controls.Add(this.ownerAwarenessNmLbl);

				// Subscribed only here, so UpdateOwnerAwareness never runs while the overlay
				// labels are null.
				this.presence.OwnerAwarenessChanged += new EventHandler(presence_OwnerAwarenessChanged);
			}

			#region HandlerSubscription

			this.presence.NimbusChanged += new EventHandler(presence_NimbusChanged);
			this.presence.StatusChanged += new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged += new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged += new EventHandler(presence_PictureChanged);
			this.presence.ImageChanged += new EventHandler(presence_ImageChanged);

			#endregion

			// Called directly to apply the Online or away colouring at creation, before
			// RefreshView sets the text by threshold.
			this.presence_StatusChanged(this.presence, new EventArgs());			
			this.RefreshView();
		}

		#region RefreshView

		/// <summary>
		/// Re-evaluates every threshold against the current Nimbus. The picture has three tiers: at
		/// or above VideoAwareness it shows the live image, otherwise at or above PictureAwareness
		/// the still picture, and otherwise no image plus the "No Picture Available" label. For
		/// example, with thresholds of 80 and 50 and a Nimbus of 60, the still picture is shown.
		/// </summary>
		private void RefreshView()
		{
			if(this.presence.Nimbus >= this.presence.VideoAwareness)
			{
				this.pictureLbl.Visible = false;
				Image image = this.pictureBox.Image;
				this.pictureBox.Image = this.presence.GetImage(this.pictureBox.Size);
				if(image != null) image.Dispose();
			}
			else if (this.presence.Nimbus >= this.presence.PictureAwareness)
			{
				this.pictureLbl.Visible = false;
				Image image = this.pictureBox.Image;
				this.pictureBox.Image = this.presence.GetPicture(this.pictureBox.Size);
				if(image != null) image.Dispose();
			}
			else																
			{
				Image image = this.pictureBox.Image;
				this.pictureBox.Image = null;
				if(image != null) image.Dispose();
				this.pictureLbl.Visible = true;
			}

			// Below its threshold the text is blanked here, unlike the single-item handlers, which
			// only ever write text.
			if(this.presence.Nimbus >= this.presence.MessageAwareness)
				this.messageLbl.Text = this.presence.Message;
			else
				this.messageLbl.Text = String.Empty;

			if(this.presence.Nimbus >= this.presence.StatusAwareness)
				this.statusLbl.Text = this.presence.Status;
			else
				this.statusLbl.Text = String.Empty;
						
			// Overlay widths follow the status label, so they are recomputed after it changes.
			if(this.presence.IsDisplayAwareness) this.UpdateOwnerAwareness();
		}

		#endregion

		#endregion
		
		#region Dispose

		/// <summary>
		/// Handlers are removed whatever the value of disposing; removing a handler that was never
		/// added has no effect.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null) 
					components.Dispose();
			}

			this.presence.NimbusChanged -= new EventHandler(presence_NimbusChanged);
			this.presence.StatusChanged -= new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged -= new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged -= new EventHandler(presence_PictureChanged);
			this.presence.ImageChanged -= new EventHandler(presence_ImageChanged);
			this.presence.OwnerAwarenessChanged -= new EventHandler(presence_OwnerAwarenessChanged);

			base.Dispose( disposing );
		}

		#endregion

		#region Designer generated code

		/// <summary>
		/// Top row: name 80 wide and status 70 wide, both 12 high. Below them the 150x108 picture,
		/// then the message and invite button at y 120.
		/// </summary>
		private void InitializeComponent()
		{
			this.statusLbl = new System.Windows.Forms.Label();
			this.inviteBtn = new System.Windows.Forms.Button();
			this.messageLbl = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.pictureLbl = new System.Windows.Forms.Label();
			this.nameLbl = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// statusLbl
			// 
			this.statusLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.statusLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.statusLbl.ForeColor = System.Drawing.Color.Black;
			this.statusLbl.Location = new System.Drawing.Point(80, 0);
			this.statusLbl.Name = "statusLbl";
			this.statusLbl.Size = new System.Drawing.Size(70, 12);
			this.statusLbl.TabIndex = 0;
			this.statusLbl.Text = "<status>";
			this.statusLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// inviteBtn
			// 
			this.inviteBtn.BackColor = System.Drawing.Color.Navy;
			this.inviteBtn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.inviteBtn.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.inviteBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.inviteBtn.Location = new System.Drawing.Point(96, 120);
			this.inviteBtn.Name = "inviteBtn";
			this.inviteBtn.Size = new System.Drawing.Size(56, 30);
			this.inviteBtn.TabIndex = 1;
			this.inviteBtn.Text = "Invite to Place";
			this.inviteBtn.Click += new System.EventHandler(this.inviteBtn_Click);
			// 
			// messageLbl
			// 
			this.messageLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.messageLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.messageLbl.ForeColor = System.Drawing.Color.Black;
			this.messageLbl.Location = new System.Drawing.Point(0, 120);
			this.messageLbl.Name = "messageLbl";
			this.messageLbl.Size = new System.Drawing.Size(96, 30);
			this.messageLbl.TabIndex = 2;
			this.messageLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(0, 12);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(150, 108);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 3;
			this.pictureBox.TabStop = false;
			// 
			// pictureLbl
			// 
			this.pictureLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.pictureLbl.Location = new System.Drawing.Point(16, 48);
			this.pictureLbl.Name = "pictureLbl";
			this.pictureLbl.Size = new System.Drawing.Size(112, 23);
			this.pictureLbl.TabIndex = 4;
			this.pictureLbl.Text = "No Picture Available";
			this.pictureLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// nameLbl
			// 
			this.nameLbl.Location = new System.Drawing.Point(0, 0);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(80, 12);
			this.nameLbl.TabIndex = 5;
			this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// SlaveTransient
			// 
			this.BackColor = System.Drawing.Color.SkyBlue;
			this.Controls.Add(this.nameLbl);
			this.Controls.Add(this.pictureLbl);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.messageLbl);
			this.Controls.Add(this.inviteBtn);
			this.Controls.Add(this.statusLbl);
			this.Name = "SlaveTransient";
			this.ResumeLayout(false);

		}
		#endregion

		#region PresenceEventHandlers

		private void presence_NimbusChanged(object sender, EventArgs e)
		{
			this.RefreshView();
		}

		/// <summary>
		/// Text is written only when Nimbus reaches StatusAwareness. The colouring applies either
		/// way: any status other than the exact, case-sensitive "Online" gets AwayColour.
		/// </summary>
		private void presence_StatusChanged(object sender, EventArgs e)
		{
			if(this.presence.Nimbus >= this.presence.StatusAwareness)
				this.statusLbl.Text = this.presence.Status;
			
			if(this.presence.Status != "Online")
			{
				this.nameLbl.BackColor = this.presence.Colour.AwayColour;
				this.pictureLbl.BackColor = this.presence.Colour.AwayColour;
				this.pictureBox.BackColor = this.presence.Colour.AwayColour;
				this.statusLbl.BackColor = this.presence.Colour.AwayColour;
				this.messageLbl.BackColor = this.presence.Colour.AwayColour;
			}
			else if (this.presence.Status == "Online")
			{
				this.nameLbl.BackColor = this.presence.Colour.PresenceColour;
				this.pictureLbl.BackColor = this.presence.Colour.PresenceColour;
				this.pictureBox.BackColor = this.presence.Colour.PresenceColour;
				this.statusLbl.BackColor = this.presence.Colour.PresenceColour;
				this.messageLbl.BackColor = this.presence.Colour.PresenceColour;
			}	
	
		}

		/// <summary>
		/// Updates the message only when Nimbus is at or above MessageAwareness; below it the label
		/// keeps its current text.
		/// </summary>
		private void presence_MessageChanged(object sender, EventArgs e)
		{
			if(this.presence.Nimbus >= this.presence.MessageAwareness)
				this.messageLbl.Text = this.presence.Message;
		}

		/// <summary>
		/// Acts only in the still-picture tier: Nimbus at or above PictureAwareness but below
		/// VideoAwareness.
		/// </summary>
		private void presence_PictureChanged(object sender, EventArgs e)
		{
			if(this.presence.Nimbus >= this.presence.PictureAwareness && 
				this.presence.Nimbus < this.presence.VideoAwareness)
				this.pictureBox.Image = this.presence.GetPicture(this.pictureBox.Size);
		}

		/// <summary>
		/// Acts only in the live-image tier, using the same swap-then-dispose order as the
		/// constructor.
		/// </summary>
		private void presence_ImageChanged(object sender, EventArgs e)
		{
			if(this.presence.Nimbus >= this.presence.VideoAwareness)
			{
				Image image = this.pictureBox.Image;
				this.pictureBox.Image = this.presence.GetImage(this.pictureBox.Size);
				if(image != null) image.Dispose();
			}
		}

		#endregion

		/// <summary>
		/// The invite action itself is delegated to the presence.
		/// </summary>
		private void inviteBtn_Click(object sender, EventArgs e)
		{
			this.presence.ShowInvite();
		}

		#region AwarenessUpdates

		private void presence_OwnerAwarenessChanged(object sender, EventArgs e)
		{
			UpdateOwnerAwareness();
		}

		/// <summary>
		/// Treats OwnerAwareness as a percentage of the combined top-row width, truncated to whole
		/// pixels. Example: name 80 plus status 70 gives 150. At 60, the length is 90, which is
		/// more than 80, so the name overlay is 80 wide and the status overlay 10. At 40, the
		/// length is 60, so the status overlay is hidden and the name overlay is 60 wide.
		/// </summary>
		private void UpdateOwnerAwareness()
		{
			int fullLength = this.nameLbl.Width + this.statusLbl.Width;
			int length = (int)((this.presence.OwnerAwareness / 100.0f) * fullLength);

			if(length > this.nameLbl.Width)
			{
				this.ownerAwarenessNmLbl.Width = this.nameLbl.Width;
				this.ownerAwarenessStLbl.Visible = true;
				this.ownerAwarenessStLbl.Width = length - this.nameLbl.Width;
			}
			else
			{
				this.ownerAwarenessStLbl.Visible = false;
				this.ownerAwarenessNmLbl.Width = length;
			}

			// Repeated on every update so the overlays stay drawn above the labels they cover.
			this.ownerAwarenessNmLbl.BringToFront();
			this.ownerAwarenessStLbl.BringToFront();
		}
		
		#endregion
	}
}
