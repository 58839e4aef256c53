/*
 * Carries an item's name to PresenceItemEventHandler delegates, which SlaveSeparate attaches to
 * the presence's ItemActivated and ItemDeActivated events.
 */
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;

namespace PresenceItem {
  public class PresenceItemEventArgs {
    private string itemName;
    public string ItemName{get{return itemName;}}
    public PresenceItemEventArgs(string itemName) {
      this.itemName = itemName;
    }
  }
  public delegate void PresenceItemEventHandler(object sender,PresenceItemEventArgs e);

}
