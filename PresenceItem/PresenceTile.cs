/*
 * A Windows Forms tile that shows one presence's name, message and picture, and changes its height
 * and which parts are visible according to an awareness value. Awareness is Nimbus times UserFocus
 * divided by 100, with a floor of 5. Setting either property calls RefreshView, which picks one of
 * five layouts by comparing awareness against the thresholds on the presence. The constructor
 * subscribes to the presence's change events and loads three status bitmaps, and Dispose
 * unsubscribes and releases them. SetupTile adds the owner-awareness bar and wires it up, and
 * UpdateOwnerAwarenessLbl then sizes that bar as a fraction of the name label's width.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;

namespace PresenceItem {
    /// <summary>
    /// The tile holds a single PresenceItem for its whole life, and every handler reads the current
    /// state from it rather than from the event arguments.
    /// </summary>
    public class PresenceTile : System.Windows.Forms.UserControl {
        private PresenceItem presence;
        private System.Windows.Forms.Label messageLbl;
		private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Panel nameStatusPanel;
        private System.Windows.Forms.Label nameLbl;
        private Image onlinePicture;
        private Image awayPicture;
        private Image busyPicture;
        /// <summary>
        /// Both values are percentages, and the constructor sets each to 100, which gives an
        /// awareness of 100.
        /// </summary>
        private int focus;  // Default is 100 for full focus
        private System.Windows.Forms.Label ownerAwarenessLbl;
        private int nimbus;  // Default is 100
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public PresenceTile(PresenceItem presence) {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            
            // These fields are assigned directly instead of through the properties, so RefreshView
            // does not run here and the constructor lays out the picture view by hand.
            focus = 100;
            nimbus = 100;

            this.presence = presence;
            //Wire up status events (change of status of presence)
            this.presence.MessageChanged += new EventHandler(presence_MessageChanged);
            this.presence.ImageChanged += new EventHandler(presence_ImageChanged);
            this.presence.PictureChanged += new EventHandler(presence_PictureChanged);
            this.presence.StatusChanged += new EventHandler(presence_StatusChanged);
            this.presence.NameChanged += new EventHandler(presence_NameChanged);
            
            // The bitmaps are loaded from the directory that contains the executing assembly.
            // Image.FromFile throws if a file is missing, which stops construction, and it keeps
            // each file open until the image is disposed in Dispose.
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            DirectoryInfo di = Directory.GetParent(assemblyLocation);
            string onlinePath = Path.Combine(di.FullName, "./online.bmp");
            onlinePicture = Image.FromFile(onlinePath);
            string awayPath = Path.Combine(di.FullName, "./away.bmp");
            awayPicture = Image.FromFile(awayPath);
            string busyPath = Path.Combine(di.FullName, "./busy.bmp");
            busyPicture = Image.FromFile(busyPath);
           

           
            //Initial awareness visuals
            //AWARE
            //name/status
            nameStatusPanel.Visible = true;
            nameStatusPanel.Dock = DockStyle.Top;
            nameStatusPanel.Height = 12;
            nameLbl.Text = this.presence.OwnerName;

            //message
            messageLbl.Visible = true;
            messageLbl.Dock = DockStyle.Bottom;
            messageLbl.Height = 25;
            messageLbl.Text = this.presence.Message;

            //picture
            pictureBox.Visible = true;
            pictureBox.Dock = DockStyle.Fill;
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed image.
            Image old = pictureBox.Image;
            pictureBox.Image = this.presence.GetImage(this.pictureBox.Size);
            if (old != null)
                old.Dispose();
           
            pictureBox.BringToFront();
        }
        /// <summary>
        /// Extra setup when the tile displays the owner's awareness
        /// </summary>
        public void SetupTile() {
            // This runs only for a tile that is not the master and displays awareness. Otherwise
            // the owner-awareness label is never added to Controls and nothing resizes it.
            if (!presence.Master && this.presence.IsDisplayAwareness) {
				this.ownerAwarenessLbl.Location = this.nameLbl.Location;
                this.ownerAwarenessLbl.Name = "ownerAwarenessLbl";
                this.ownerAwarenessLbl.TabIndex = 5;
                this.ownerAwarenessLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                this.Controls.Add(this.ownerAwarenessLbl);

                this.ownerAwarenessLbl.BackColor = presence.Colour.DarkColour;
                this.ownerAwarenessLbl.ForeColor = presence.Colour.BaseColour;

				presence.OwnerAwarenessChanged += new EventHandler(presence_OwnerAwarenessChanged);
                this.nameLbl.SizeChanged += new EventHandler(nameLbl_SizeChanged);
            }
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
                onlinePicture.Dispose();
                awayPicture.Dispose();
                busyPicture.Dispose();
            }
            // Removing a new delegate built from the same method detaches the existing
            // subscription, because delegates compare by target and method. Removing a handler
            // that was never added, such as OwnerAwarenessChanged when SetupTile skipped it, does
            // nothing. These lines run whether or not disposing is true.
            presence.MessageChanged -= new EventHandler(presence_MessageChanged);
            presence.ImageChanged -= new EventHandler(presence_ImageChanged);
            presence.PictureChanged -= new EventHandler(presence_PictureChanged);
            presence.StatusChanged -= new EventHandler(presence_StatusChanged);
            presence.NameChanged -= new EventHandler(presence_NameChanged);
            presence.OwnerAwarenessChanged -= new EventHandler(presence_OwnerAwarenessChanged);
            base.Dispose( disposing );
        }

		#region Component Designer generated code
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.nameLbl = new System.Windows.Forms.Label();
			this.messageLbl = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.nameStatusPanel = new System.Windows.Forms.Panel();
			this.ownerAwarenessLbl = new System.Windows.Forms.Label();
			this.nameStatusPanel.SuspendLayout();
			this.SuspendLayout();

			this.nameLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.nameLbl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nameLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.nameLbl.ForeColor = System.Drawing.Color.Black;
			this.nameLbl.Location = new System.Drawing.Point(0, 0);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(150, 10);
			this.nameLbl.TabIndex = 0;
			this.nameLbl.Text = "<name>";
			this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			this.messageLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.messageLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.messageLbl.ForeColor = System.Drawing.Color.Black;
			this.messageLbl.Location = new System.Drawing.Point(0, 80);
			this.messageLbl.Name = "messageLbl";
			this.messageLbl.Size = new System.Drawing.Size(100, 20);
			this.messageLbl.TabIndex = 1;
			this.messageLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

			this.pictureBox.Location = new System.Drawing.Point(0, 20);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(100, 60);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 2;
			this.pictureBox.TabStop = false;
			this.pictureBox.Click += new System.EventHandler(this.pictureBox_Click);
			this.pictureBox.SizeChanged += new System.EventHandler(this.pictureBox_SizeChanged);

			this.nameStatusPanel.Controls.Add(this.nameLbl);
			this.nameStatusPanel.Location = new System.Drawing.Point(0, 0);
			this.nameStatusPanel.Name = "nameStatusPanel";
			this.nameStatusPanel.Size = new System.Drawing.Size(150, 10);
			this.nameStatusPanel.TabIndex = 4;

			this.BackColor = System.Drawing.Color.SkyBlue;
			this.Controls.Add(this.nameStatusPanel);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.messageLbl);
			this.Name = "PresenceTile";
			this.Size = new System.Drawing.Size(150, 100);
			this.nameStatusPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		
        /// <summary>
        /// How focussed we are, should correspond to height of control
        /// </summary>
        public int UserFocus {
            get { return focus; }
            set {
                // Every assignment relays out the tile immediately, even if the value has not
                // changed.
                focus = value;
                RefreshView();
            }
        }

        public int Nimbus {
            get { return nimbus; }
            set {
                nimbus = value;
                RefreshView();
            }
        }

        /// <summary>
        /// How much awareness the user has at the time
        /// </summary>
        public int Awareness {
            get {
                // The float arithmetic truncates only once, at the cast. For example, Nimbus 80
                // and UserFocus 50 give 40. Nimbus 3 and UserFocus 50 give 1.5, which truncates to
                // 1 and is then raised to 5.
                int a = (int)((float)Nimbus * UserFocus / 100.0f);
                if (a < 5) //Peripheral
                    a = 5;
                return a;
            }
        }

        private void RefreshView() {
            this.SuspendLayout();
            //Basic change in scale
            Height = Awareness;
            
            //PERIPHERAL
            if (AwarenessBetween(presence.StatusAwareness, presence.NameAwareness)) {
                //status panel
                nameLbl.Text = string.Empty;
                // The name text is cleared, so the panel's status colour is all that fills the
                // tile.
                nameStatusPanel.Dock = DockStyle.Fill;

                //message
                messageLbl.Visible = false;

                //picture
                pictureBox.Visible = false;

            }
                //AMBIENT
            else if (AwarenessBetween(presence.NameAwareness, presence.MessageAwareness)) {
                //name/status
                this.nameStatusPanel.Visible = true;
                nameLbl.Text = presence.OwnerName;
                nameStatusPanel.Dock = DockStyle.Fill;

                //message
                messageLbl.Visible = false;

                //picture
                pictureBox.Visible = false;

            }
                //AWARE
            else if (AwarenessBetween(presence.MessageAwareness, presence.PictureAwareness)) {
                //name/status
                nameStatusPanel.Dock = DockStyle.Fill;
                nameStatusPanel.Height = 10;
                nameLbl.Text = presence.OwnerName;
                
                //message
                messageLbl.Visible = true;
                messageLbl.Dock = DockStyle.Bottom;
                // CalculateMessageHeight returns 0, 10 or 20, depending on how wide the message is
                // compared with the tile's width.
                messageLbl.Height = CalculateMessageHeight();
                messageLbl.Text = presence.Message;
                // Docking runs in reverse z-order, so bringing the Fill panel to the front makes
                // it dock last. It then takes only the space left above the bottom-docked message
                // label.
                nameStatusPanel.BringToFront();

                //picture
                pictureBox.Visible = false;

            }
                //FOCUSED
            else if (AwarenessBetween(presence.PictureAwareness, presence.VideoAwareness)) {
                //name/status
                this.nameStatusPanel.Visible = true;
                nameStatusPanel.Dock = DockStyle.Top;
                nameStatusPanel.Height = 10;
                nameLbl.Text = presence.OwnerName;

                //message
                messageLbl.Visible = true;
                messageLbl.Dock = DockStyle.Bottom;
                messageLbl.Height = CalculateMessageHeight();

                //picture
                pictureBox.Visible = true;
                pictureBox.Dock = DockStyle.Fill;
                Image old = pictureBox.Image;
				// The FOCUSED layout shows GetPicture, while the FULL layout and the image
				// handlers use GetImage.
				pictureBox.Image = presence.GetPicture(pictureBox.Size);
                if (old != null)
                    old.Dispose();
                pictureBox.BringToFront();
            }
                //FULL 
            else {
                //name/status
                this.nameStatusPanel.Visible = true;
                nameStatusPanel.Dock = DockStyle.Top;
                nameLbl.Text = presence.OwnerName;

                //message
                messageLbl.Visible = true;
                messageLbl.Height = CalculateMessageHeight();

                //picture
                pictureBox.Visible = true;
                Image old = pictureBox.Image;
                pictureBox.Image = presence.GetImage(pictureBox.Size);
                if (old != null)
                    old.Dispose();
                pictureBox.BringToFront();
            }
            // A relayout can reorder the controls, so the owner-awareness bar is raised again to
            // stay above the name label.
            if (presence.IsDisplayAwareness == true && presence.Master == false)
                this.ownerAwarenessLbl.BringToFront();
            this.ResumeLayout(true);
        }

        private int CalculateMessageHeight() {

            //calculate length of the message
            //length = numch * charWidth + (numch-1)*letterspacing
            int numch = presence.Message.Length;
            // The width estimate assumes 7 pixels per character plus 1 pixel between characters.
            // "Hi" gives 14 + 1 = 15. An empty message gives 0 + (-1) = -1, which yields 0 lines
            // and a height of 0. At a width of 150, a 19-character message gives 133 + 18 = 151,
            // which is 2 lines or 20 pixels. The line count never exceeds 2.
            int length = (7 * numch) + ((numch-1) * 1);

            int lines = 0;
            if (length > this.Width) //2 lines
                lines = 2;
            else if (length > 0) //1 line
                lines = 1;
            return lines * 10;


        }

        private bool AwarenessBetween(int lower, int higher) {
            // The lower bound is inclusive and the upper bound exclusive, so adjacent ranges never
            // overlap.
            return (Awareness >= lower) && (Awareness < higher);        
        }

        #region  Presence Events
        private void presence_MessageChanged(object sender, EventArgs e) {
            // The text updates in every layout, and whether the label is visible is left to
            // RefreshView.
            messageLbl.Text = presence.Message;  //should be displayed.
            messageLbl.Height = CalculateMessageHeight();
        }

        private void presence_ImageChanged(object sender, EventArgs e){
            // The image is replaced only when the tile is at or above VideoAwareness, and in other
            // layouts the picture stays as it was.
            if (Awareness >= presence.VideoAwareness) {
                Image old = pictureBox.Image;
                pictureBox.Image = presence.GetImage(pictureBox.Size);
                if (old != null)
                    old.Dispose();
            }
        }

        private void presence_PictureChanged(object sender, EventArgs e) {
            // The range starts at a fixed 60 and runs up to just below VideoAwareness.
            if (AwarenessBetween(60, presence.VideoAwareness)) {
				pictureBox.Image = presence.GetPicture(pictureBox.Size);
			}
        }

        private void presence_StatusChanged(object sender, EventArgs e)	{
            // The comparison is exact and case-sensitive, so any other status, including "Busy",
            // takes the away colour.
            if (presence.Status != "Online") {
                nameLbl.BackColor = presence.Colour.AwayColour;
                messageLbl.BackColor = presence.Colour.AwayColour;
                pictureBox.BackColor = presence.Colour.AwayColour;
                nameStatusPanel.BackColor = presence.Colour.AwayColour;
            }
            else if (presence.Status == "Online")
                this.OnlineColour();
            // The owner-awareness bar is visible only while the status is exactly "Online".
            if (presence.Master == false && presence.IsDisplayAwareness == true)
                this.ownerAwarenessLbl.Visible = presence.Status == "Online";
		}

        /// <summary>
        /// Set colour scheme to an online colour.
        /// </summary>
        public void OnlineColour() {
            nameLbl.BackColor = presence.Colour.PresenceColour;
            messageLbl.BackColor = presence.Colour.PresenceColour;
            pictureBox.BackColor = presence.Colour.PresenceColour;
            nameStatusPanel.BackColor = presence.Colour.PresenceColour;
        }

        private Image GetStatusImage() {
            // "On the Phone" and "Busy" both map to the busy bitmap, and any unrecognised status
            // maps to the away bitmap.
            switch (presence.Status) {
                case "Online":
                    return onlinePicture;
                case "On the Phone":
                case "Busy":
                    return busyPicture;
                default:
                    return awayPicture;
            }
        }
#endregion
        
        /// <summary>
        /// Given new nimbus value
        /// </summary>
        private void presence_NimbusChanged(object sender, EventArgs e) {            
            //See new nimbus 
            this.RefreshView();
        }


        private void pictureBox_SizeChanged(object sender, EventArgs e) {
            // The upper bound of 101 lets an awareness of exactly 100 pass the half-open test.
            if (AwarenessBetween(presence.VideoAwareness, 101)) {
                Image old = pictureBox.Image;
                pictureBox.Image = presence.GetImage(pictureBox.Size);
                if (old != null)
                    old.Dispose();
            }
            else if (AwarenessBetween(60, presence.VideoAwareness)) {
                pictureBox.Image = presence.GetPicture(pictureBox.Size);
            }       
        }

    
        private void presence_FocusChanged(object sender,EventArgs e) {           
            this.RefreshView();
            
        }

        /// <summary>
        /// The camera updates only on the master tile, and only at or above VideoAwareness.
        /// </summary>
        private void pictureBox_Click(object sender, EventArgs e) {
            //Only adjust camera at the 90% level, although a tad hacky ..
            if (presence.Master == true && Awareness >= presence.VideoAwareness)
                presence.UpdateCamera();
        }
        
		private void presence_NameChanged(object sender, EventArgs e) {
			nameLbl.Text = presence.OwnerName;
		}
		private void presence_OwnerAwarenessChanged(object sender, EventArgs e) {            
            this.UpdateOwnerAwarenessLbl();
        }

        private void UpdateOwnerAwarenessLbl() {
            // The bar repeats the name text, so it reads as a coloured overlay on the name label.
            ownerAwarenessLbl.Text = this.nameLbl.Text;
            try {
                int ownerAwareness = presence.OwnerAwareness;
                int containerWidth = this.nameLbl.Width;
                // For example, an OwnerAwareness of 40 with a name label 150 pixels wide gives 0.4
                // × 150 = 60 pixels. Any exception while reading or computing falls back to the
                // full label width.
                int labelWidth = (int)(ownerAwareness / 100.0f * containerWidth);
                this.ownerAwarenessLbl.Width = labelWidth;
            }
            catch(Exception) {
                this.ownerAwarenessLbl.Width = this.nameLbl.Width;
            }
            this.ownerAwarenessLbl.Height = this.nameLbl.Height;
            this.ownerAwarenessLbl.BringToFront();
        }
     
        /// <summary>
        /// The name label resizes with its docked panel, and this keeps the bar proportional to the
        /// label's new width.
        /// </summary>
        private void nameLbl_SizeChanged(object sender, EventArgs e) {
            this.UpdateOwnerAwarenessLbl();
        }

	}
}
