/*
 * Builds a window with one display for each item of a PresenceItem, and lets the user switch the
 * non-default items on or off. After the layout is set up, DisplayItems walks presence.ItemNames
 * once. An active item supplies its IItem transient-focus control, and an inactive item gets a
 * plain name label. The default item fills the fixed left panel with no checkbox. Every other item
 * gets its own panel, and that panel's checkbox calls back into presence.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SideItem;

namespace PresenceItem {
  public class MasterSeparate : System.Windows.Forms.Form {
    private Panel defaultItemPanel;

    private PresenceItem presence;
 
    private System.ComponentModel.Container components = null;

    public MasterSeparate(PresenceItem presence) {
      InitializeComponent();
      this.presence = presence;
      DisplayItems();
    }

    protected override void Dispose(bool disposing) {
      if( disposing ) {
        if(components != null)   {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
  
    private void InitializeComponent() {
      this.defaultItemPanel = new System.Windows.Forms.Panel();
      this.SuspendLayout();
      this.defaultItemPanel.Dock = System.Windows.Forms.DockStyle.Left;
      this.defaultItemPanel.Location = new System.Drawing.Point(0, 0);
      this.defaultItemPanel.Name = "defaultItemPanel";
      this.defaultItemPanel.Size = new System.Drawing.Size(150, 150);
      this.defaultItemPanel.TabIndex = 1;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(142, 150);
      this.Controls.Add(this.defaultItemPanel);
      this.Name = "MasterSeparate";
      this.Text = "MasterSeparate";
      this.ResumeLayout(false);
    }
    
    private void DisplayItems() {
      Control curControl;
      foreach(string itemName in presence.ItemNames) {
        if(presence.IsActive(itemName)) {
          curControl = (presence.ActiveItems[itemName] as IItem).GetTransientFocus(defaultItemPanel.Size);
        } else {
          Label curLabel = new Label();
          curLabel.Text = itemName;
          curLabel.Size = defaultItemPanel.Size;
          curControl = curLabel;
        }
        if(itemName == presence.DefaultItem) {
          defaultItemPanel.Controls.Add(curControl);
        } else {
          Panel curPanel = new Panel();
          curPanel.Dock = DockStyle.Left;
          CheckBox check =new CheckBox();
          check.Text="";
          check.Size=new Size(16,16);
          check.Location=new Point(67,118);
          // The checkbox Name holds the item name, which is how check_CheckedChanged knows which
          // item to activate or deactivate.
          check.Name=itemName;
          check.Checked=presence.IsActive(itemName);
          check.CheckedChanged+=new EventHandler(check_CheckedChanged); 
          curPanel.Controls.Add(check);
          curPanel.Controls.Add(curControl);
          // Brings the checkbox above curControl, since curControl was added after it and fills
          // the same panel.
          check.BringToFront();
          this.Controls.Add(curPanel);
          // Left-docked controls are laid out from the back of the z-order. Bringing each new
          // panel to the front places it to the right of the default panel and of the earlier
          // items.
          curPanel.BringToFront();
         
        }
      }
    }
    
    private void check_CheckedChanged(object sender, EventArgs e) {
      CheckBox b =(CheckBox)sender;
      if(b.Checked) {
        presence.ActivateItem(b.Name);
      } else {
        presence.DeActivateItem(b.Name);
      }
    }
  }
}
