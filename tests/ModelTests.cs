using System;
using System.Collections;
using CbModel;
using Xunit;

namespace Tests
{
	public class ModelTests
	{
		[Fact]
		public void PresenceOfEachMemberArrives()
		{
			MainModel ann = Ui.LogIn("Ann", "ann@example.com");
			MainModel bob = Ui.LogIn("Bob", "bob@example.com");
			Place[] lab = Ui.Join("Lab", ann, bob);
			Ui.Run(() => lab[0].CreateItem("Presence"));
			Ui.WaitFor(() => Ui.ItemOf(lab[1], "Presence", false) != null);
		}
	}
}
