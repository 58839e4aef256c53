/*
 * Declares the contract for a pluggable item that is started on a SharedDictionary path, can be
 * stopped, supplies Windows Forms controls and raises ItemChanged with an integer importance.
 */
using System;
using System.Windows.Forms;
using GroupLab.Networking;

namespace SideItem
{
	public class ItemNameAttribute : Attribute
	{
		private string name;
		public ItemNameAttribute( string name ) { this.name = name; }
		/// <summary>
		/// The name set by the constructor can be replaced later through this setter.
		/// </summary>
		public string Name { get { return name; } set { name = value; } }
	}

	public class ChangeEventArgs : EventArgs
	{
		private int importance;
		
		public ChangeEventArgs( int importance )
		{
			this.importance = importance;
		}
			
		/// <summary>
		/// Importance is read-only after construction, and no range is enforced.
		/// </summary>
		public int Importance { get { return importance; } }
	}

	public delegate void ChangeEventHandler( Object sender, ChangeEventArgs e );

	public interface IItem
	{
		void StartItem( SharedDictionary sd, string path, 
				bool master, string currentUserKey );
		void StopItem();

		Control GetTile( int focus );
		Control GetTransientFocus( System.Drawing.Size size );
		void SeparateItem();

		event ChangeEventHandler ItemChanged;
	}
}
