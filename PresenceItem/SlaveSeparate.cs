/*
 * Keeps a window in step with a PresenceItem's activations. The constructor subscribes to
 * ItemActivated and ItemDeActivated. Each activation appends a 150-pixel panel holding the item's
 * transient-focus control and widens the form by 150. Each deactivation removes that panel,
 * disposes it and shrinks the form by 150. itemDisplays maps item names to their panels, so the
 * deactivation handler can find the panel the activation handler created.
 */
using System.Drawing;
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;

namespace PresenceItem {
  public class SlaveSeparate : System.Windows.Forms.Form {
    private PresenceItem presence;
    private Map itemDisplays;

    private System.ComponentModel.Container components = null;

    public SlaveSeparate(PresenceItem presence) {
      InitializeComponent();
      itemDisplays = new Map();
      this.presence = presence;
      this.presence.ItemActivated +=new PresenceItemEventHandler(presence_ItemActivated);
      this.presence.ItemDeActivated +=new PresenceItemEventHandler(presence_ItemDeActivated);
    }

    protected override void Dispose(bool disposing)    {
      if( disposing ) {
        if(components != null)   {
         components.Dispose();
        }
      }
      // Unsubscribing here stops the presence from calling these handlers on a disposed form.
      // Removing with a new delegate works because delegates compare equal by target and method.
      this.presence.ItemActivated -=new PresenceItemEventHandler(presence_ItemActivated);
      this.presence.ItemDeActivated -=new PresenceItemEventHandler(presence_ItemDeActivated);
      base.Dispose( disposing );
    }
  
    private void InitializeComponent() {
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(150, 150);
      this.Name = "SlaveSeparate";
      this.Text = "SlaveSeparate";

    }


    private void presence_ItemActivated(object sender, PresenceItemEventArgs e) {
      Panel curPanel = new Panel();
      curPanel.Size = new Size(150,150);
      curPanel.Dock=DockStyle.Left;
     Control curControl = (presence.ActiveItems[e.ItemName] as IItem).GetTransientFocus(new Size(150,150));
      curPanel.Controls.Add(curControl);
      this.Width+=150;
      this.Controls.Add(curPanel);
      itemDisplays.Add(e.ItemName,curPanel);
    }

    private void presence_ItemDeActivated(object sender, PresenceItemEventArgs e) {
      Panel itemPanel = itemDisplays[e.ItemName] as Panel;
      this.Controls.Remove(itemPanel);
      itemPanel.Dispose();
      this.Width-=150;
      itemDisplays.Remove(e.ItemName);
    }
  }
}
