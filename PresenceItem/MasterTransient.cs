/*
 * A user control that shows and edits the local user's presence: a status combo on top, a message
 * box at the bottom, a picture panel on the left and a video box in the remaining space. The
 * constructor builds the controls, fills them once through RefreshView and then subscribes to the
 * presence object's change events, which Dispose later removes. Nimbus changes rerun the whole
 * RefreshView, while image and picture changes reload only their own box. User edits flow back to
 * the same object: combo choices and Enter set Status, message edits set Message, a picture click
 * loads a file and a video click asks for a camera update.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


namespace PresenceItem
{
  /// <summary>
  /// Shows the local user's own presence; each part is enabled only while presence.Nimbus reaches
  /// that part's awareness threshold, and is refreshed from PresenceItem events.
  /// </summary>
  public class MasterTransient : System.Windows.Forms.UserControl
  {
    private System.Windows.Forms.ComboBox statusCombo;
    private System.Windows.Forms.RichTextBox messageBox;
    private System.Windows.Forms.Panel picturePanel;
    private System.Windows.Forms.PictureBox pictureBox;
    private System.Windows.Forms.PictureBox videoBox;
    private System.Windows.Forms.Label videoLbl;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label pictureLbl;

    /// <summary>
    /// The single PresenceItem this control reads and writes; it is set once in the constructor,
    /// and its events are hooked there and unhooked in Dispose.
    /// </summary>
    private PresenceItem presence;
    private System.Windows.Forms.ToolTip pictureToolTip;
    private System.Windows.Forms.ToolTip videoToolTip;

    /// <summary>
    /// InitializeComponent must run first because RefreshView writes to the controls it creates.
    /// The first fill comes from the direct RefreshView call, not from an event. Background colours
    /// are set only by presence_StatusChanged, which is not called here.
    /// </summary>
    public MasterTransient(PresenceItem presence)
    {
      InitializeComponent();

      this.presence = presence;
      this.RefreshView();

      // Register PresenceItem Events
      this.presence.ImageChanged  += new System.EventHandler(this.presence_ImageChanged);
      this.presence.PictureChanged += new System.EventHandler(this.presence_PictureChanged);
      this.presence.NimbusChanged  += new System.EventHandler(this.presence_NimbusChanged);
      this.presence.StatusChanged  += new System.EventHandler(this.presence_StatusChanged);
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.MasterTransient_Paint);
    }

    /// <summary>
    /// Each of the four checks is independent and uses &gt;=, so a Nimbus equal to a threshold
    /// enables that part. Example: Nimbus 3, VideoAwareness 3 and PictureAwareness 4 reload and
    /// enable the video box, but disable the picture box and show "No Picture".
    /// </summary>
    private void RefreshView()
    {
      if (presence.Nimbus >= presence.VideoAwareness)
      {
        videoBox.Enabled = true;
        videoLbl.Visible = false;

        // Keep the old frame and dispose it only after the new one is assigned, so the box never
        // holds a disposed image during repaint and snapshots do not leak.
        Image disposer = videoBox.Image;
        videoBox.Image   = presence.GetImage(videoBox.Size);
        if (disposer != null) disposer.Dispose();
      }
      else
      {
        // The last frame is not cleared; the box is disabled and the "No Video" label is shown
        // over it.
        videoBox.Enabled = false;
        videoLbl.Visible = true;
      }

      if (presence.Nimbus >= presence.PictureAwareness)
      {
        pictureBox.Enabled    = true;
        pictureLbl.Visible    = false;
        // Unlike the video frame, the previous picture is not disposed here, so it stays alive
        // until collected.
        pictureBox.Image      = presence.GetPicture(pictureBox.Size);
      }
      else
      {
        pictureBox.Enabled = false;
        pictureLbl.Visible = true;
      }

      if (presence.Nimbus >= presence.MessageAwareness)
      {
        messageBox.Enabled = true;
        messageBox.Text      = presence.Message;
      }
      else
      {
        messageBox.Enabled = false;
        // The message text is still loaded when below the threshold; the box is only disabled, not
        // blanked.
        messageBox.Text = presence.Message;
      }

      if(presence.Nimbus >= presence.StatusAwareness)
      {
        statusCombo.Enabled  = true;
        statusCombo.Text     = presence.Status;
      }
      else
      {
        // Below the status threshold the combo shows "No Status" instead of the real status.
        statusCombo.Text = "No Status";
        statusCombo.Enabled = false;
      }
    }

    /// <summary>
    /// Removing a newly created delegate works because delegate removal matches by target and
    /// method. Removing the Paint handler is harmless if the first paint already removed it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if(disposing && components != null)
      {
        components.Dispose();
      }

      // Unregister Events
      presence.ImageChanged   -= new System.EventHandler(this.presence_ImageChanged);
      presence.PictureChanged -= new System.EventHandler(this.presence_PictureChanged);
      presence.NimbusChanged  -= new System.EventHandler(this.presence_NimbusChanged);
      presence.StatusChanged  -= new System.EventHandler(this.presence_StatusChanged);
      this.Paint -= new System.Windows.Forms.PaintEventHandler(this.MasterTransient_Paint);

      base.Dispose( disposing );
    }


    /// <summary>
    /// Docking is laid out from the last control added to the first, so statusCombo takes the top,
    /// messageBox the bottom, picturePanel the left, and videoBox fills the rest. The labels are
    /// not docked and are added before their boxes, so they sit in front of them. Both tooltips are
    /// owned by components and are freed with it.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.statusCombo = new System.Windows.Forms.ComboBox();
      this.messageBox = new System.Windows.Forms.RichTextBox();
      this.picturePanel = new System.Windows.Forms.Panel();
      this.pictureLbl = new System.Windows.Forms.Label();
      this.pictureBox = new System.Windows.Forms.PictureBox();
      this.videoBox = new System.Windows.Forms.PictureBox();
      this.videoLbl = new System.Windows.Forms.Label();
      this.pictureToolTip = new System.Windows.Forms.ToolTip(this.components);
      this.videoToolTip = new System.Windows.Forms.ToolTip(this.components);
      this.picturePanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // statusCombo
      // 
      this.statusCombo.Dock = System.Windows.Forms.DockStyle.Top;
      this.statusCombo.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.statusCombo.Items.AddRange(new object[] {
                                                     "Online",
                                                     "Away",
                                                     "Busy",
                                                     "Be Right Back",
                                                     "Out to Lunch",
                                                     "On the Phone"});
      this.statusCombo.Location = new System.Drawing.Point(0, 0);
      this.statusCombo.Name = "statusCombo";
      this.statusCombo.Size = new System.Drawing.Size(150, 19);
      this.statusCombo.TabIndex = 0;
      this.statusCombo.Text = "Online";
      this.statusCombo.KeyUp += new System.Windows.Forms.KeyEventHandler(this.statusCombo_KeyUp);
      this.statusCombo.SelectedIndexChanged += new System.EventHandler(this.statusCombo_SelectedIndexChanged);
      // 
      // messageBox
      // 
      this.messageBox.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.messageBox.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.messageBox.Location = new System.Drawing.Point(0, 114);
      this.messageBox.Name = "messageBox";
      this.messageBox.Size = new System.Drawing.Size(150, 30);
      this.messageBox.TabIndex = 1;
      this.messageBox.Text = "";
      this.messageBox.TextChanged += new System.EventHandler(this.messageBox_TextChanged);

      // 
      // picturePanel
      // 
      this.picturePanel.Controls.Add(this.pictureLbl);
      this.picturePanel.Controls.Add(this.pictureBox);
      this.picturePanel.Dock = System.Windows.Forms.DockStyle.Left;
      this.picturePanel.Location = new System.Drawing.Point(0, 19);
      this.picturePanel.Name = "picturePanel";
      this.picturePanel.Size = new System.Drawing.Size(75, 95);
      this.picturePanel.TabIndex = 2;
      // 
      // pictureLbl
      // 
      this.pictureLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.pictureLbl.Location = new System.Drawing.Point(8, 32);
      this.pictureLbl.Name = "pictureLbl";
      this.pictureLbl.Size = new System.Drawing.Size(64, 23);
      this.pictureLbl.TabIndex = 1;
      this.pictureLbl.Text = "No Picture";
      this.pictureLbl.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
      // 
      // pictureBox
      // 
      this.pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pictureBox.Location = new System.Drawing.Point(0, 0);
      this.pictureBox.Name = "pictureBox";
      this.pictureBox.Size = new System.Drawing.Size(75, 95);
      this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.pictureBox.TabIndex = 0;
      this.pictureBox.TabStop = false;
      this.pictureBox.Click += new System.EventHandler(this.pictureBox_Click);
      // 
      // videoBox
      // 
      this.videoBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.videoBox.Location = new System.Drawing.Point(75, 19);
      this.videoBox.Name = "videoBox";
      this.videoBox.Size = new System.Drawing.Size(75, 95);
      this.videoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.videoBox.TabIndex = 3;
      this.videoBox.TabStop = false;
      this.videoBox.Click += new System.EventHandler(this.videoBox_Click);
      // 
      // videoLbl
      // 
      this.videoLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.videoLbl.Location = new System.Drawing.Point(80, 53);
      this.videoLbl.Name = "videoLbl";
      this.videoLbl.Size = new System.Drawing.Size(64, 19);
      this.videoLbl.TabIndex = 4;
      this.videoLbl.Text = "No Video";
      this.videoLbl.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
      // 
      // pictureToolTip
      // 
      this.pictureToolTip.AutomaticDelay = 100;
      // 
      // videoToolTip
      // 
      this.videoToolTip.AutomaticDelay = 100;
      this.videoToolTip.AutoPopDelay = 5000;
      this.videoToolTip.InitialDelay = 100;
      this.videoToolTip.ReshowDelay = 20;
      // 
      // MasterTransient
      // 
      this.BackColor = System.Drawing.Color.SkyBlue;
      this.Controls.Add(this.videoLbl);
      this.Controls.Add(this.videoBox);
      this.Controls.Add(this.picturePanel);
      this.Controls.Add(this.messageBox);
      this.Controls.Add(this.statusCombo);
      this.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.Name = "MasterTransient";
      this.Size = new System.Drawing.Size(150, 144);
      this.picturePanel.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    /// <summary>
    /// Below the video threshold the event is ignored and the box keeps its previous frame.
    /// </summary>
    private void presence_ImageChanged(object sender, System.EventArgs e)
    {
      if (presence.Nimbus >= presence.VideoAwareness)
      {
        // Same swap-then-dispose order as in RefreshView.
        Image disposer  = this.videoBox.Image;
        this.videoBox.Image    = presence.GetImage(this.videoBox.Size);
        if (disposer != null) disposer.Dispose();
      }
    }

    /// <summary>
    /// The old picture stays in the box if the threshold is not met.
    /// </summary>
    private void presence_PictureChanged(object sender, System.EventArgs e)
    {
      if (presence.Nimbus >= presence.PictureAwareness)
      {
        this.pictureBox.Image = presence.GetPicture(this.pictureBox.Size);
      }
    }

    /// <summary>
    /// A nimbus change refetches the image and the picture as well, even when they have not
    /// changed.
    /// </summary>
    private void presence_NimbusChanged(object sender, System.EventArgs e)
    {
      this.RefreshView();
    }

    private void statusCombo_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // SelectedItem is used because the text may still hold the old value when this fires.
      presence.Status = this.statusCombo.SelectedItem.ToString();
    }

    private void statusCombo_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
    {
      // Typed custom statuses are committed only on Enter, not on each keystroke.
      if (e.KeyCode == Keys.Enter) presence.Status = statusCombo.Text;
    }

    private void messageBox_TextChanged(object sender, System.EventArgs e)
    {
      // Fires on every edit, so presence.Message is updated per keystroke, and also when
      // RefreshView assigns the text.
      presence.Message = this.messageBox.Text;
    }

    /// <summary>
    /// The comparison is case-sensitive and exact, so "online" or "Online " gets the away colour.
    /// This handler changes only colours; the combo text is updated only by RefreshView.
    /// </summary>
    private void presence_StatusChanged(object sender, System.EventArgs e)
    {
      // Only the exact string "Online" gets the presence colour; every other status, including
      // custom ones, uses the away colour.
      if (presence.Status == "Online")
      {
        pictureBox.BackColor = presence.Colour.PresenceColour;
        pictureLbl.BackColor = presence.Colour.PresenceColour;
        videoBox.BackColor   = presence.Colour.PresenceColour;
        videoLbl.BackColor   = presence.Colour.PresenceColour;
      }
      else
      {
        pictureBox.BackColor = presence.Colour.AwayColour;
        pictureLbl.BackColor = presence.Colour.AwayColour;
        videoBox.BackColor   = presence.Colour.AwayColour;
        videoLbl.BackColor   = presence.Colour.AwayColour;
      }
    }

    private void videoBox_Click(object sender, System.EventArgs e)
    {
      // Checks Awareness, not Nimbus, so a snapshot can be requested while the video box shows the
      // nimbus-based "No Video" state.
      if (presence.Awareness >= this.presence.VideoAwareness) presence.UpdateCamera();
    }

    /// <summary>
    /// Tooltips are attached here as well, so they exist only after the control has painted once.
    /// </summary>
    private void MasterTransient_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
      // Runs on the first paint only, so the message box takes focus with its text selected when
      // the control is shown, and later repaints leave what the user is doing alone.
      this.Paint -= new System.Windows.Forms.PaintEventHandler(this.MasterTransient_Paint);
      this.Focus();
      this.messageBox.Focus();
      messageBox.SelectAll();
      pictureToolTip.SetToolTip(pictureBox, "Click to Change");
      videoToolTip.SetToolTip(videoBox, "Click to Update");
    }

    /// <summary>
    /// The dialog has no filter, so any file can be chosen. The bare catch turns any exception from
    /// SetPicture or logPictureChange into the same format message. The picture box is not set
    /// here; it is updated only through presence_PictureChanged or RefreshView.
    /// </summary>
    private void pictureBox_Click(object sender, System.EventArgs e)
    {
      OpenFileDialog dialog = new OpenFileDialog();

      if (DialogResult.OK == dialog.ShowDialog())
      {
        try
        {
          presence.SetPicture(dialog.FileName);
          // Logged only after SetPicture returns without throwing.
          presence.logPictureChange(dialog.FileName);

        }
        catch
        {
          string msg = "There was an error trying to load your file.\n\nCurrently only JPEG, PNG, and BMP files are supported. Check that your file is one of these formats.";
          MessageBox.Show(msg, "Error loading picture file.");
        }
      }
      // The dialog is disposed on OK, on cancel, and after a caught load error.
      dialog.Dispose();
    }
  }
}
