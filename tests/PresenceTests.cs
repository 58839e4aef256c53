/*
 * Exercises the presence item across two copies. Ui.WithPresence gives Ann's own master copy and
 * Bob's viewer copy in a shared place. Each test changes one copy through its controls or
 * properties on the window thread, then waits for the other copy to follow after the write's round
 * trip through the server. Ui.Inner reaches the PresenceItem behind each model Item, and
 * reflection reaches its private idle tracker. Tests close the separate windows they open, because
 * Ui.OpenForm returns the first open form with a given type name.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using CbModel;
using GroupLab.Networking;
using PresenceItem;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Serializable, and named through ToString, so the audio test can find Speaker plays samples
	/// in the trace output.
	/// </summary>
	[Serializable]
	public class Samples : Collabrary.IWaveform
	{
		public override string ToString() { return "samples"; }
	}

	public class PresenceTests
	{
		/// <summary>
		/// Ann's presence in a place she shares with Bob: her own copy, then Bob's.
		/// </summary>
		private static Item[] TwoCopies(string placeName)
		{
			MainModel ann, bob;
			Place[] place = Ui.WithPresence(placeName, out ann, out bob);
			// Index 0 is Ann's master copy and index 1 is Bob's copy of the same item.
			return new Item[] { Ui.ItemOf(place[0], "Presence", true), Ui.ItemOf(place[1], "Presence", false) };
		}

		private static PresenceItem.PresenceItem Presence(Item item)
		{
			return (PresenceItem.PresenceItem)Ui.Inner(item);
		}

		[Fact]
		public void TileBandFollowsFocusAndStatus()
		{
			Item[] copies = TwoCopies("Band");
			PresenceItem.PresenceItem owner = Presence(copies[0]), viewer = Presence(copies[1]);
			// The same tile control is resized by each later GetTile call, so one reference is
			// kept and its height is polled. A request for 3 is expected to give a height of 5
			// with an empty name.
			Control tile = Ui.Run(() => copies[1].GetTile(15));
			Ui.WaitFor(() => tile.Height == 15);
			PictureBox picture = (PictureBox)Ui.Find(tile, typeof(PictureBox));
			// The name label sits inside a Panel in the tile.
			Label name = (Label)Ui.Find(Ui.Find(tile, typeof(Panel)), typeof(Label));
			Assert.False(picture.Visible);
			Assert.Equal("Ann", name.Text);
			Ui.Run(() => copies[1].GetTile(3));
			Ui.WaitFor(() => tile.Height == 5);
			Assert.Equal("", name.Text);
			Ui.Run(() => copies[1].GetTile(50));
			Ui.WaitFor(() => tile.Height == 50);
			Assert.Equal("Ann", name.Text);
			Ui.Run(() => copies[1].GetTile(3));
			Ui.WaitFor(() => tile.Height == 5);
			Ui.Run(() => copies[1].GetTile(100));
			Ui.WaitFor(() => tile.Height == 100);
			Assert.True(picture.Visible);
			Assert.Equal("Ann", name.Text);
			// The owner's status reaches the viewer, which colours the name label with its own
			// generator's AwayColour.
			Ui.Run(() => owner.Status = "Away");
			Ui.WaitFor(() => name.BackColor == viewer.Colour.AwayColour);
		}

		[Fact]
		public void OwnersTransientWritesReachTheViewer()
		{
			Item[] copies = TwoCopies("Hallway");
			PresenceItem.PresenceItem owner = Presence(copies[0]), viewer = Presence(copies[1]);
			Ui.Run(delegate
			{
				Control transient = copies[0].GetTransientFocus(new Size(200, 150));
				Assert.Equal("MasterTransient", transient.GetType().Name);
				((ComboBox)Ui.Find(transient, typeof(ComboBox))).SelectedItem = "Busy";
				Ui.Find(transient, typeof(RichTextBox)).Text = "at lunch";
			});
			Ui.WaitFor(() => viewer.Status == "Busy" && viewer.Message == "at lunch");
			Control shown = Ui.Run(() => copies[1].GetTransientFocus(new Size(200, 150)));
			Ui.WaitFor(() => Ui.Find(shown, typeof(Label)) != null);
			// The texts are joined with | and a leading | is added, so each check matches a whole
			// control text.
			string texts = Ui.Run(delegate { string t = ""; foreach (Control c in shown.Controls) t += c.Text + "|"; return t; });
			Assert.Contains("|Busy|", "|" + texts);
			Assert.Contains("|at lunch|", "|" + texts);

			string file = Path.Combine(Path.GetTempPath(), "presence-picture.png");
			// A 300 by 200 red PNG is written to the temp folder as the owner's picture.
			using (Bitmap red = new Bitmap(300, 200))
			{
				using (Graphics g = Graphics.FromImage(red))
					g.Clear(Color.Red);
				red.Save(file, ImageFormat.Png);
			}
			bool pictureChanged = false;
			Ui.Run(delegate
			{
				viewer.PictureChanged += delegate { pictureChanged = true; };
				owner.SetPicture(file);
				owner.logPictureChange(file);
			});
			Ui.WaitFor(() => pictureChanged);
			// The viewer's picture is scaled to the requested 152 by 132. A pixel inside it must
			// still be red.
			Bitmap picture = (Bitmap)Ui.Run(() => viewer.GetPicture(new Size(152, 132)));
			Assert.Equal(152, picture.Width);
			Assert.True(picture.GetPixel(70, 50).R > 200 && picture.GetPixel(70, 50).G < 60);
			// logPictureChange writes a Map under the place key plus /pictureFile.
			Map log = (Map)Ui.Dictionary(owner)[copies[0].Place.Key + "/pictureFile"];
			Assert.Equal(file, log["picture"]);
			Assert.Equal("Ann", log["person"]);
		}

		[Fact]
		public void ActivatedSubItemStartsOnEveryCopy()
		{
			Item[] copies = TwoCopies("Study");
			PresenceItem.PresenceItem viewer = Presence(copies[1]);
			string activated = null, deactivated = null;
			CheckBox video = null;
			Form slave = null;
			int width = 0;
			// The Video check box is searched for two levels down in the owner's separate window.
			Action findVideo = delegate
			{
				foreach (Control panel in Ui.OpenForm("MasterSeparate").Controls)
					foreach (Control c in panel.Controls)
						if (c is CheckBox && c.Name == "Video")
							video = (CheckBox)c;
			};
			Ui.Run(delegate
			{
				viewer.ItemActivated += delegate(object s, PresenceItemEventArgs e) { activated = e.ItemName; };
				viewer.ItemDeActivated += delegate(object s, PresenceItemEventArgs e) { deactivated = e.ItemName; };
				// The viewer's window is opened first so it can be captured, with its width,
				// before the owner's window activates anything.
				copies[1].SeparateItem();
				copies[0].SeparateItem();
				slave = Ui.OpenForm("SlaveSeparate");
				width = slave.Width;
				findVideo();
				// Checking Video in the owner's window activates that sub-item, which the viewer
				// copy reports through ItemActivated.
				video.Checked = true;
			});
			Ui.WaitFor(() => activated == "Video");
			Assert.IsType<VideoItem>(viewer.ActiveItems["Video"]);
			Assert.IsType<NameItem>(viewer.ActiveItems[viewer.DefaultItem]);
			Assert.Equal(1, Ui.Run(() => slave.Controls.Count));
			// The viewer's window gains one control and grows 150 wide for the active sub-item.
			Assert.Equal(width + 150, Ui.Run(() => slave.Width));
			// Each frame of the video sub-item lets go of the one before.
			PictureBox frames = (PictureBox)Ui.Run(() => ((SideItem.IItem)viewer.ActiveItems["Video"]).GetTransientFocus(new Size(150, 150)));
			Ui.WaitFor(() => frames.Image != null);
			Image first = Ui.Run(() => frames.Image);
			Ui.WaitFor(() => frames.Image != first);
			// Reading the size of a disposed GDI+ image throws ArgumentException, so this shows
			// the first frame was disposed.
			Assert.Throws<ArgumentException>(() => first.Width);
			// The owner's window, opened again, shows the active sub-item checked.
			Ui.Run(delegate
			{
				Ui.OpenForm("MasterSeparate").Close();
				copies[0].SeparateItem();
				findVideo();
			});
			// The reopened owner's window shows Video already checked.
			Assert.True(video.Checked);
			Ui.Run(() => video.Checked = false);
			Ui.WaitFor(() => deactivated == "Video");
			Assert.False(viewer.IsActive("Video"));
			Assert.Equal(0, Ui.Run(() => slave.Controls.Count));
			Assert.Equal(width, Ui.Run(() => slave.Width));
			// A closed viewer's window follows the activations no more.
			Ui.Run(delegate
			{
				slave.Close();
				activated = null;
				// The viewer's window is closed before Video is checked again. The viewer item
				// still reports the activation, but the closed window gains no control.
				video.Checked = true;
			});
			Ui.WaitFor(() => activated == "Video");
			Assert.Equal(0, Ui.Run(() => slave.Controls.Count));
			// The owner's window is closed so it is not found by later tests.
			Ui.Run(() => Ui.OpenForm("MasterSeparate").Close());
		}

		[Fact]
		public void VideoFramesAndBigVideoReachTheViewer()
		{
			Item[] copies = TwoCopies("Studio");
			PresenceItem.PresenceItem owner = Presence(copies[0]), viewer = Presence(copies[1]);
			bool image = false, big = false;
			Ui.Run(delegate
			{
				viewer.ImageChanged += delegate { image = true; };
				viewer.BigImageChanged += delegate { big = true; };
			});
			Ui.WaitFor(() => image);
			Bitmap frame = (Bitmap)Ui.Run(() => viewer.GetImage(new Size(150, 79)));
			// The viewer's frame at 150 by 79 must have a green channel within the given range at
			// a corner pixel.
			Assert.InRange(frame.GetPixel(2, 2).G, 78, 102);

			Ui.Run(() => viewer.RequestBigVideo());
			// A big-video request from the viewer is counted on both copies.
			Ui.WaitFor(() => viewer.NumVideoRequests == 1 && owner.NumVideoRequests == 1);
			Ui.Run(() => owner.AllowBigVideo = true);
			// The viewer's big image only changes after the owner allows big video.
			Ui.WaitFor(() => big);
			Assert.True(viewer.AllowBigVideo);
			Assert.Equal(200, Ui.Run(() => viewer.GetBigImage(new Size(200, 200))).Width);
			Ui.Run(() => viewer.ReleaseBigVideo());
			// Releasing the request brings the owner's count back to zero.
			Ui.WaitFor(() => owner.NumVideoRequests == 0);
		}

		[Fact]
		public void IdleOwnerTurnsAwayAndBackButABusyOneStaysBusy()
		{
			Item[] copies = TwoCopies("Veranda");
			PresenceItem.PresenceItem owner = Presence(copies[0]), viewer = Presence(copies[1]);
			// The owner's tracker waits 300000 ms; a short timeout stands in for it.
			IdleInputTracker idle = (IdleInputTracker)typeof(PresenceItem.PresenceItem)
				.GetField("idle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
			// The 2000 ms interval lets the owner go Away within the 15000 ms wait.
			Ui.Run(() => idle.Interval = 2000);
			Ui.WaitFor(() => viewer.Status == "Away");
			// The xdotool command makes real pointer motion, which the tracker counts as input and
			// so sets the owner back to Online.
			Process.Start("xdotool", "mousemove_relative 5 5").WaitForExit();
			Ui.WaitFor(() => viewer.Status == "Online");

			Ui.Run(() => owner.Status = "Busy");
			// 3500 ms is well past the 2000 ms interval, so idleness would have set in. Busy must
			// survive both the idle time and the later motion.
			System.Threading.Thread.Sleep(3500);
			Process.Start("xdotool", "mousemove_relative -- -5 -5").WaitForExit();
			System.Threading.Thread.Sleep(1500);
			Assert.Equal("Busy", Ui.Run(() => viewer.Status));
		}

		[Fact]
		public void OwnersCameraStopsBelowVideoNimbusAndStartsAgain()
		{
			Item[] copies = TwoCopies("Cellar");
			PresenceItem.PresenceItem owner = Presence(copies[0]), viewer = Presence(copies[1]);
			int frames = 0;
			Control noPicture = null;
			Ui.Run(delegate
			{
				viewer.ImageChanged += delegate { frames++; };
				foreach (Control c in copies[1].GetTransientFocus(new Size(200, 150)).Controls)
					if (c.Text == "No Picture Available")
						noPicture = c;
				// Setting the owner's nimbus to 30 is expected to stop the camera and show the No
				// Picture Available label on the viewer.
				owner.Nimbus = 30;
			});
			Ui.WaitFor(() => viewer.Nimbus == 30 && noPicture.Visible);
			// The pause lets frames already in flight arrive before the count is cleared. Then
			// 2500 ms must pass with no new frame.
			System.Threading.Thread.Sleep(300);
			Ui.Run(() => frames = 0);
			System.Threading.Thread.Sleep(2500);
			Assert.Equal(0, Ui.Run(() => frames));
			// Raising the nimbus back to 100 restarts the frames and hides the label.
			Ui.Run(() => owner.Nimbus = 100);
			Ui.WaitFor(() => frames > 0);
			Ui.WaitFor(() => !noPicture.Visible);
		}

		[Fact]
		public void AudioReachesTheOwnersSpeaker()
		{
			Item[] copies = TwoCopies("Music");
			StringWriter heard = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(heard);
			// A trace listener writing to a StringWriter captures the speaker's trace line. It is
			// flushed before each read and removed afterwards.
			Trace.Listeners.Add(listener);
			Ui.Run(() => Presence(copies[1]).SendAudio(new Samples()));
			Ui.WaitFor(delegate { listener.Flush(); return heard.ToString().Contains("Speaker plays samples"); });
			Trace.Listeners.Remove(listener);
		}

		[Fact]
		public void NimbusAndFocusGiveAwareness()
		{
			MainModel ann, bob;
			Place[] garden = Ui.WithPresence("Garden", out ann, out bob);
			PresenceItem.PresenceItem owner = Presence(Ui.ItemOf(garden[0], "Presence", true)), viewer = Presence(Ui.ItemOf(garden[1], "Presence", false));
			Ui.Run(delegate
			{
				owner.Nimbus = 50;
				// The viewer's own nimbus setting is overridden by the owner's 50 once that value
				// arrives.
				viewer.Nimbus = 10;
			});
			Ui.WaitFor(() => viewer.Nimbus == 50);
			Ui.Run(() => viewer.UserFocus = 80);
			Ui.WaitFor(() => viewer.UserFocus == 80);
			// With focus 80 and nimbus 50, the expected awareness is 40.
			Assert.Equal(40, viewer.Awareness);
			Assert.Equal(50, owner.Nimbus);
			Assert.Equal("Garden", viewer.PlaceName);
			Assert.Equal("Ann", viewer.OwnerName);
			// OwnerAwareness is 100 while Bob has no presence of his own in the place.
			Assert.Equal(100, viewer.OwnerAwareness);
			// Bob's own nimbus in the place scales Ann's awareness of him.
			bool changed = false;
			Ui.Run(delegate
			{
				viewer.OwnerAwarenessChanged += delegate { changed = true; };
				garden[1].CreateItem("Presence");
			});
			Ui.WaitFor(() => Ui.ItemOf(garden[1], "Presence", true) != null);
			Ui.Run(() => Presence(Ui.ItemOf(garden[1], "Presence", true)).Nimbus = 30);
			// After Bob's own presence has nimbus 30, Ann's copy reports OwnerAwareness 30 and
			// raises OwnerAwarenessChanged.
			Ui.WaitFor(() => changed && viewer.OwnerAwareness == 30);
		}
	}
}
