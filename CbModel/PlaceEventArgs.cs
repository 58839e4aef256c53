using System;

namespace CbModel
{
	/// <summary>
	/// Carries the place a membership, invitation or activation event is about.
	/// </summary>
	public class PlaceEventArgs : EventArgs
	{
		private Place place;

		public PlaceEventArgs(Place place)
		{
			this.place = place;
		}

		public Place Place
		{
			get { return this.place; }
		}
	}

	public delegate void PlaceEventHandler(object sender, PlaceEventArgs e);
}
