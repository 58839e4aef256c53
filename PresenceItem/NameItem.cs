/*
 * Presents one user's name and a string cut from the owner ID as a presence item. StartItem must
 * run first. It reads the owner key from the Map stored at path, looks up the name stored under
 * that key, and keeps both strings for GetTransientFocus and GetTile to render as labels.
 */
using System.Drawing;
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;

namespace PresenceItem {
  public class NameItem: IItem {
    
    public NameItem(){
    }

    public void SeparateItem() {
    }

    public System.Windows.Forms.Control GetTransientFocus(System.Drawing.Size size) {
      Panel panel = new Panel();
      panel.Size = size;
      Label nameLabel = new Label();
      nameLabel.Text = name;
      // Name and email each get half the height, docked top and bottom. For a height of 150, each
      // label is 75 high.
      nameLabel.Height = size.Height/2;
      nameLabel.Dock = DockStyle.Top;
      panel.Controls.Add(nameLabel);
      Label emailLabel = new Label();
      emailLabel.Text = email;
      emailLabel.Height = size.Height/2;
      emailLabel.Dock = DockStyle.Bottom;
      panel.Controls.Add(emailLabel);
      return panel;
    }

    public void StopItem() {
    }

    public int MaxHeight() {
      return 100;
    }

    public Control GetTile(int focus) {
      Label nameLabel = new Label();
      nameLabel.Text = this.name;
      // The tile shows only the name, at exactly the height it is given.
      nameLabel.Height = focus;
     return nameLabel;
    }

    public int MinHeight() {
      return 16;
    }
    
    string path;
    bool master;
    SharedDictionary sd;

    string name;
    string email;

    public event ChangeEventHandler ItemChanged;

    public void StartItem(GroupLab.Networking.SharedDictionary sd, string path, bool master, string currentUserKey) {
      this.sd = sd;
      this.path = path;
      this.master = master;
      string ownerID = (this.sd[this.path] as Map)["owner"]as string;
      name = this.sd[ownerID]as string;
      // For a 20-character ownerID, this keeps characters 8 through 18, eleven in all.
      email = ownerID.Substring(8,ownerID.Length-9); // chop off the first 8 chars, and chop off the last char
    }

    public void SetWidth(int width) {
    }
  }
}
