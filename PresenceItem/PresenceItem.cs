/*
 * Shows one person's presence in a shared place by keeping its state (status, message, picture,
 * snapshot and larger video frames, nimbus, focus and sound) as entries of a SharedDictionary that
 * every connected copy reads and writes. StartItem builds each entry's key from the item's path,
 * its place and its owner, then subscribes to those keys. Notifications refresh cached values,
 * drive the camera on the master copy and raise the change events that the tile, transient
 * controls and separate window listen to. The master copy publishes video frames, plays audio
 * written to its sound key, switches status to Away on idle input, and starts or stops big video
 * from a shared request count and the allowBigVideo flag. StartItem must run before most members,
 * since every key is null until then, and StopItem unhooks the handlers and disposes the UI.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using SideItem;
using GroupLab.Networking;
using Collabrary;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ColourGenerator;

namespace PresenceItem
{
	[ItemNameAttribute("Presence")]
	public partial class PresenceItem: IItem
	{
		#region Private members

		/// <summary>
		/// Key of this item's Map in the shared dictionary. The map's "place" and "owner" entries
		/// give placeKey and the owner key, and most per-item keys are this path plus a suffix.
		/// </summary>
		private string path;
		private SharedDictionary sd;
		/// <summary>
		/// True on the copy that runs capture, sound playback and idle tracking; the Status,
		/// Message and Nimbus setters write only when it is true.
		/// </summary>
		private bool master;
		private string currentUserKey;

        const bool displayAwareness = false;

        private PresenceTile tile;
		/// <summary>
		/// Controls handed out by GetTransientFocus that are still alive; t_Disposed removes each
		/// one as it is disposed.
		/// </summary>
		private ArrayList transients;
		/// <summary>
		/// The single separate window, or null when none is open; separate_Closed resets it so
		/// SeparateItem can open a new one.
		/// </summary>
		private Form separate;
        private ColourGenerator.ColourGenerator colour;

        const int imageHeight = 144;
        const int imageWidth = 172;

		#region nimbus

		/// <summary>
		/// placeKey comes from the item map's "place" entry and prefixes the per-owner keys for
		/// nimbus, allowBigVideo, picture and the place colour.
		/// </summary>
		private string nimbusPath, placeKey;
        private Subscription nimbusSub = null;
		#endregion

		#region focus
		/// <summary>
		/// The current user's focus on the owner. The two paths below are set only on non-master
		/// copies, to track the reverse direction.
		/// </summary>
		private string focusPath;
		private Subscription focusSub = null;
        private string currentUserNimbusPath;
        private Subscription currentUserNimbusSub = null;
		private string ownerFocusPath;
        private Subscription ownerFocusSub = null;
		#endregion 
		#region auto away
		/// <summary>
		/// True only while the status is Away because the idle tracker set it, so that returning
		/// input restores Online without overriding a status the user chose.
		/// </summary>
		private bool autoAway = false;
		#endregion 

        /// <summary>
        /// Loaded once in the constructor and copied before every scaling, because ScalePhoto
        /// resizes the photo it is given.
        /// </summary>
        private Photo defaultPicture;//place holder picture
		private string messagePath;
        private Subscription messageSub = null;

		#region video

		private Camera bigCamera = null;
		private Subscription bigImageSub = null;
        private Subscription bigImageRequestSub = null;
        private string bigImagePath;

		/// <summary>
		/// Holds a boxed int counting open big-video requests; viewers change it and only the
		/// master subscribes to it.
		/// </summary>
		private string bigImageRequestPath;

        private Subscription allowBigVideoSub = null;
		private string allowBigVideoPath;

		#endregion

		private Camera camera;
		private Subscription imageSub = null;
		private System.Drawing.Image image;
		private string imagePath;

		#region idle
		private IdleInputTracker idle = null;
		#endregion

		private Subscription activitySub = null;

		private string statusPath;
        /// <summary>
        /// Cached values, both starting at 100; the getters and notifications overwrite them
        /// whenever the dictionary has an entry.
        /// </summary>
        private int nimbus, focus;

		#region picture

		private Subscription pictureSub = null;
		private string picturePath;

		#endregion

		#region sound

		private Speaker spkr;
		private Subscription soundSub = null;
		private string soundPath;

		#endregion

		#region test

		private System.Windows.Forms.Timer testTmr;
		private int counter;

		#endregion
		#endregion

		#region Constructors

        /// <summary>
        /// Creates the tile here, so OnNimbusChanged and OnFocusChanged always have a tile to
        /// update, even though the shared keys are only known after StartItem.
        /// </summary>
        public PresenceItem()
        {
            focus = 100;
            nimbus = 100;
            transients = new ArrayList();
            autoAway = false;

            // Location is the full path of the assembly file; its parent folder is where
            // default.jpg is looked up.
            string assemblyDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
            DirectoryInfo assemblyDirInfo =
                Directory.GetParent(assemblyDir);
            string defaultPicturePath = System.IO.Path.Combine(assemblyDirInfo.FullName,
                "./default.jpg"); 

            defaultPicture = new PhotoClass();
            defaultPicture.Load(defaultPicturePath);

            tile = new PresenceTile(this);
        }

        public int StatusAwareness
        {
            get { return 0; }
        }
        public int NameAwareness
        {
            get { return 10; }
        }
        public int MessageAwareness
        {
            get { return 20; }
        }
        public int PictureAwareness
        {
            get { return 40; }
        }
        /// <summary>
        /// Threshold compared with the nimbus in nimbusSub_Notified: on the master, a nimbus below
        /// 90 stops the camera.
        /// </summary>
        public int VideoAwareness
        {
            get { return 90; }
        }

        #endregion

        

        public ColourGenerator.ColourGenerator Colour
        {
            get { return colour; }
        }


        /// <summary>
        /// Reads the shared request count. With no dictionary or no key it returns 0, and a value
        /// that is not a boxed int throws on the cast and is caught as 0.
        /// </summary>
        public int NumVideoRequests
        {
            get
            {
                int requests = 0;

                if (sd != null)
                    if (sd.Contains(bigImageRequestPath))
                    {
                        try
                        {
                            requests = (int)(sd[bigImageRequestPath]);
                        }
                        catch
                        {
                            requests = 0;
                        }
                    }
                return requests;
            }
        }


        /// <summary>
        /// Stored as the strings "yes" and "no"; an absent key, or any value other than "yes",
        /// reads as false. The setter writes whether or not this copy is master and needs StartItem
        /// to have run.
        /// </summary>
        public bool AllowBigVideo
        {
            get
            {
                string allow = "no";

                if (sd != null)
                    if (sd.Contains(allowBigVideoPath))
                        allow = sd[allowBigVideoPath] as string;
                return (allow == "yes");
            }
            set
            {
                string allow;
                if (value)
                    allow = "yes";
                else
                    allow = "no";

                sd[allowBigVideoPath] = allow;
            }
        }


        /// <summary>
        /// Empty string when nothing is stored; the setter is silently ignored on non-master
        /// copies.
        /// </summary>
        public string Message
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(messagePath))
                        return (sd[messagePath] as string);
                return String.Empty;
            }
            set
            {
                if (this.Master)
                    sd[messagePath] = value;
            }
        }

        /// <summary>
        /// Two-step lookup: the item map's "place" entry is itself a key, and the value stored
        /// under that key is the place name.
        /// </summary>
        public string PlaceName
        {
            get
            {
                if (sd != null)
                    if (path != null)
                    {
                        Map map = sd[path] as Map;
                        string key = (map["place"] as string);
                        return (sd[key] as string);
                    }
                return String.Empty;
            }
        }

        /// <summary>
        /// Decodes the JPEG buffer, scales it, converts it to a GDI+ image through an HBITMAP and
        /// releases the COM photo. Any exception, for example when no big frame was published yet,
        /// falls back to the small snapshot at the same size.
        /// </summary>
        public System.Drawing.Image GetBigImage(Size size)
        {
            Photo photo;
            System.Drawing.Image returnValue;

            try
            {
                Collabrary.Buffer buff = (Collabrary.Buffer)(sd[bigImagePath]);
                JPEG decoder = new JPEGClass();
                photo = (Photo)decoder.Decompress(buff);
                ScalePhoto(size, photo);
                returnValue = System.Drawing.Image.FromHbitmap(photo.Hbitmap);
                if (System.Runtime.InteropServices.Marshal.IsComObject(photo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(photo);
            }
            catch (Exception)
            {
                returnValue = this.GetImage(size);
            }
            return returnValue;
        }

        /// <summary>
        /// Read, increment, write: with no key the count starts at 0, so the first request writes
        /// 1, which the master's request subscription turns into StartBigVideo if allowed.
        /// </summary>
        public void RequestBigVideo()
        {
            //a video image is being requested. Increment the count and let everyone know.
            if (sd != null)
            {
                int requests = 0;
                if (sd.Contains(bigImageRequestPath))
                    requests = (int)(sd[bigImageRequestPath]);
                requests++;
                sd[bigImageRequestPath] = requests;
            }
        }

        /// <summary>
        /// With no key it writes 0 instead of -1; otherwise it writes the count minus one, and a 0
        /// makes the master call StopBigVideo.
        /// </summary>
        public void ReleaseBigVideo()
        {
            //a video image is no longer needed. Decrement the count and let everyone know.
            if (sd != null)
            {
                int requests = 0;
                if (sd.Contains(bigImageRequestPath))
                {
                    requests = (int)(sd[bigImageRequestPath]);
                    requests--;
                }
                sd[bigImageRequestPath] = requests;
            }
        }

        /// <summary>
        /// Returns the latest snapshot fitted into size; if reading or decoding fails, it falls
        /// back to a copy of the default picture, so callers always get an image.
        /// </summary>
        public System.Drawing.Image GetImage(Size size)
        {
            Photo photo;
            Collabrary.Buffer buff;
            JPEG decoder;
            try
            {
                buff = (Collabrary.Buffer)(sd[imagePath]);
                decoder = new JPEGClass();
                photo = (Photo)decoder.Decompress(buff);
            }
            catch (Exception)
            {
                // Copied so that the in-place resize in ScalePhoto never shrinks the shared
                // default picture.
                photo = defaultPicture.Copy(0, 0, 0, 0, PhotoCopyStyle.PhotoCopyStyleCopy) as Photo;
            }
            ScalePhoto(size, photo);
            System.Drawing.Image returnValue = System.Drawing.Image.FromHbitmap(photo.Hbitmap);
            if (System.Runtime.InteropServices.Marshal.IsComObject(photo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(photo);
            return returnValue;
        }

        /// <summary>
        /// Same flow as GetImage, but reads the owner's still picture from picturePath.
        /// </summary>
        public Image GetPicture(Size size)
        {
            Photo photo;
            Collabrary.Buffer buff;
            JPEG decoder;
            try
            {
                buff = sd[picturePath] as Collabrary.Buffer;
                decoder = new JPEGClass();
                photo = (Photo)decoder.Decompress(buff);
            }
            catch (Exception)
            {
                photo = defaultPicture.Copy(0, 0, 0, 0, PhotoCopyStyle.PhotoCopyStyleCopy) as Photo;
            }
            ScalePhoto(size, photo);
            System.Drawing.Image returnValue = System.Drawing.Image.FromHbitmap(photo.Hbitmap);
            if (System.Runtime.InteropServices.Marshal.IsComObject(photo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(photo);
            return returnValue;
        }

        //This scales the incoming photo to a size that fits within the specified bounds
        public void ScalePhoto(Size size, IPhoto p)
        {
            float ratio = (float)p.Height / p.Width;
            int newHeight = (int)(size.Width * ratio);

            if (newHeight < size.Height)
                p.Resize(size.Width, newHeight, true);
            else
                p.Resize((int)(size.Height * (1f / ratio)), size.Height, true);
        }

        /// <summary>
        /// Loads the file, fits it into 152x132, compresses it to JPEG and stores it under the
        /// owner's picture key, which raises pictureSub on every copy in the place.
        /// </summary>
        public void SetPicture(String fileName)
        {
            Photo photo;
            JPEG compressor;
            Collabrary.Buffer buff;

            photo = new PhotoClass();
            photo.Load(fileName);

            //Scale the image down so it looks nice in the presence tile
            ScalePhoto(new Size(152, 132), photo);

            compressor = new JPEGClass();
            
            //Create a buffer based on the image
            buff = compressor.Compress(photo);
            sd[picturePath] = buff;
            if (System.Runtime.InteropServices.Marshal.IsComObject(photo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(photo);
            if (System.Runtime.InteropServices.Marshal.IsComObject(compressor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(compressor);
        }

        //The access points through which users read and write their status.
        public string Status
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(statusPath))
                        return sd[statusPath] as string;
                return "Online";
            }
            set
            {
                if (this.Master)
                    sd[statusPath] = value;
            }
        }

        public bool IsDisplayAwareness
        { get { return displayAwareness; } }

        //A method to return the overall awareness of the item's owner
        //This values is derived from the according nimbus and focus levels
        public int OwnerAwareness
        {
            get
            {
                int ownerNimbus = 100;
                if (sd != null)
                    if (sd.Contains(currentUserNimbusPath))
                        ownerNimbus = (int)sd[currentUserNimbusPath];
                    else
                        ownerNimbus = 100;
                int ownerFocus = 100;
                if (sd != null)
                    if (sd.Contains(ownerFocusPath))
                        ownerFocus = (int)sd[ownerFocusPath];
                    else
                        ownerFocus = 100;

                return (int)(ownerFocus / 100f * ownerNimbus);
            }
        }

        /// <summary>
        /// The getter refreshes the cached focus from the dictionary. Before StartItem, focusPath
        /// is null and the setter only caches locally; afterwards it writes to the dictionary and
        /// the cache follows through focusSub_Notified.
        /// </summary>
        public int UserFocus
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(focusPath))
                    {
                        this.focus = (int)sd[this.focusPath];
                    }
                return this.focus;
            }
            set
            {

                if (this.focusPath != null)
                {
                    sd[focusPath] = value;
                }
                else
                {
                    this.focus = value;
                }
            }
        }

        /// <summary>
        /// Scales nimbus by focus as a percentage: focus 50 and nimbus 80 give (int)(0.5*80) = 40.
        /// </summary>
        public int Awareness
        {
            get
            {
                return (int)(this.UserFocus / 100d * this.Nimbus);
            }
        }

        /// <summary>
        /// The getter prefers the stored value and keeps the cache in step. The setter writes only
        /// on the master, so nimbus changes from viewers are ignored.
        /// </summary>
        public int Nimbus
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(this.nimbusPath))
                    {
                        this.nimbus = (int)sd[nimbusPath];
                    }
                return this.nimbus;

            }
            set
            {
                if (this.Master)
                {
                    sd[nimbusPath] = value;
                }
            }
        }
        public bool Master
        {
            get { return this.master; }
        }

        /// <summary>
        /// Owner key from the item map, or an empty string if the item map is missing.
        /// </summary>
        public string OwnerKey
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(path))
                    {
                        Map map = sd[path] as Map;
                        return map["owner"] as string;
                    }
                return String.Empty;
            }
        }
        public string CurrentUserKey
        {
            get { return this.currentUserKey; }
        }
        /// <summary>
        /// The value stored under the owner key, or the "&lt;name&gt;" placeholder when it is
        /// absent.
        /// </summary>
        public string OwnerName
        {
            get
            {
                if (sd != null)
                    if (sd.Contains(OwnerKey))
                        return sd[OwnerKey] as string;
                return "<name>";
            }
        }
        #region IItem Members

        /// <summary>
        /// Order matters: placeKey and owner must be read first because every key is built from
        /// them. The subscriptions are then created, and the tile and initial events come last so
        /// handlers see valid keys.
        /// </summary>
        public void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey)
        {
            this.sd = sd;
            this.path = path;
            this.master = master;
            this.currentUserKey = currentUserKey;
            // Assumes the item map exists with "place" and "owner" entries; otherwise the indexing
            // throws and nothing is subscribed.
            this.placeKey = (this.sd[this.path] as Map)["place"] as string;
            string owner = (this.sd[this.path] as Map)["owner"] as string;
            // Get the place's colour
            Map colourMap = this.sd[placeKey + "/colour"] as Map;
            colour = new ColourGenerator.ColourGenerator(Color.FromArgb((int)colourMap["red"], (int)colourMap["green"], (int)colourMap["blue"]));

            this.OnStatusChanged(new EventArgs());
            separate = null;


			#region nimbus
            // The nimbus key is per owner within the place, so every item of the same owner shares
            // it.
            this.nimbusPath = placeKey + "/" + owner + "/nimbus";
            nimbusSub = new Subscription();
            nimbusSub.BeginInit();
            nimbusSub.Pattern = this.nimbusPath;
            nimbusSub.Dictionary = this.sd;
            nimbusSub.Enabled = true;
            nimbusSub.Notified += new SubscriptionEventHandler(nimbusSub_Notified);

            nimbusSub.EndInit();
			#endregion

			#region focus
			// The place, owner and current user keys are concatenated before "/focus".
			// ownerFocusPath reverses owner and user, so each direction has its own key.
			focusPath = placeKey + OwnerKey + CurrentUserKey + "/focus";
			focusSub = new Subscription();
			focusSub.BeginInit();
			focusSub.Pattern = this.focusPath;
			focusSub.Dictionary = this.sd;
			focusSub.Enabled = true;
			focusSub.Notified += new SubscriptionEventHandler(focusSub_Notified);
			focusSub.EndInit();
			#endregion

			#region owner awareness
			// Only viewer copies track how aware the owner is of them; on the master these paths
			// stay null.
			if (!this.master)
			{
				currentUserNimbusPath = placeKey + "/" + CurrentUserKey + "/nimbus";
				currentUserNimbusSub = new Subscription();
				currentUserNimbusSub.BeginInit();
				currentUserNimbusSub.Pattern = currentUserNimbusPath;
				currentUserNimbusSub.Dictionary = this.sd;
				currentUserNimbusSub.Enabled = true;
				currentUserNimbusSub.Notified += new SubscriptionEventHandler(ownerAwareness_Notified);
				currentUserNimbusSub.EndInit();

				ownerFocusPath = placeKey + CurrentUserKey + OwnerKey + "/focus";
				ownerFocusSub = new Subscription();
				ownerFocusSub.BeginInit();
				ownerFocusSub.Pattern = ownerFocusPath;
				ownerFocusSub.Dictionary = this.sd;
				ownerFocusSub.Enabled = true;
				ownerFocusSub.Notified += new SubscriptionEventHandler(ownerAwareness_Notified);
				ownerFocusSub.EndInit();
			}
			#endregion 

			#region text message

			this.messagePath = this.path + "/message";
            messageSub = new Subscription();
            messageSub.BeginInit();
            messageSub.Dictionary = this.sd;
            messageSub.Pattern = messagePath;
            messageSub.Enabled = true;
            messageSub.Notified += new SubscriptionEventHandler(messageSub_Notified);
            messageSub.EndInit();


            #endregion

			#region image

			this.imagePath = this.path + "/snapshot";
			imageSub = new Subscription();
			imageSub.BeginInit();
			imageSub.Pattern = this.imagePath;
			imageSub.Enabled = true;
			imageSub.Dictionary = this.sd;
            imageSub.Notified += new SubscriptionEventHandler(imageSub_Notified);

			imageSub.EndInit();

            #endregion

			#region activity

			this.statusPath = this.path + "/status";
			activitySub = new Subscription();
			activitySub.BeginInit();
			activitySub.Dictionary = this.sd;
			activitySub.Pattern = statusPath;
            activitySub.Notified += new SubscriptionEventHandler(activitySub_Notified);

            activitySub.EndInit();
			#endregion

			#region video

			allowBigVideoPath = placeKey + "/" + owner + "/allowBigVideo";
            allowBigVideoSub = new Subscription();
			allowBigVideoSub.BeginInit();
			allowBigVideoSub.Pattern = allowBigVideoPath;
			allowBigVideoSub.Dictionary = this.sd;
            allowBigVideoSub.Notified += new SubscriptionEventHandler(allowBigVideoSub_Notified);
			allowBigVideoSub.EndInit();

            bigImagePath = this.path + "/bigImage";
			bigImageSub = new Subscription();
			bigImageSub.BeginInit();
			bigImageSub.Dictionary = this.sd;
			bigImageSub.Pattern = this.bigImagePath;
            bigImageSub.Notified += new SubscriptionEventHandler(bigImageSub_Notified);

            bigImageSub.EndInit();

			// Every copy needs this key because RequestBigVideo and ReleaseBigVideo write it; only
			// the master subscribes below.
			bigImageRequestPath = this.path + "/bigImageRequest";

			if (this.master)
			{
				StartVideo();

				bigImageRequestSub = new Subscription();
				bigImageRequestSub.BeginInit();
				bigImageRequestSub.Pattern = this.bigImageRequestPath;
				bigImageRequestSub.Dictionary = this.sd;
				bigImageRequestSub.Notified += new SubscriptionEventHandler(bigImageRequestSub_Notified);

				bigImageRequestSub.EndInit();

				#region idle

				// The tracker raises InputIdle and InputActive, which drive the automatic Away
				// status.
				idle = new IdleInputTracker(1000, 300000);
				idle.InputIdle += new EventHandler(idle_InputIdle);
				idle.InputActive += new EventHandler(idle_InputActive);

				#endregion
			}

            #endregion

			#region picture

            picturePath = placeKey + "/" + owner + "/picture";
			pictureSub = new Subscription();
			pictureSub.BeginInit();
			pictureSub.Dictionary = this.sd;
			pictureSub.Pattern =picturePath;
            pictureSub.Notified += new SubscriptionEventHandler(pictureSub_Notified);

            pictureSub.EndInit();
            #endregion
			this.OnNameChanged(new EventArgs());

			#region sound

			// Every copy knows soundPath so that SendAudio can write to it, but only the master
			// subscribes and plays what arrives.
			soundPath = this.path+"/sound";
            if (this.master)
			{
				spkr = new SpeakerClass();
                spkr.Buffering = 1;
                spkr.ResyncTimeout = 1;

				soundSub = new Subscription();
				soundSub.BeginInit();
				soundSub.Pattern = soundPath;
				soundSub.Dictionary = this.sd;
				soundSub.Enabled = true;
                soundSub.Notified += new SubscriptionEventHandler(soundSub_Notified);

                soundSub.EndInit();

			}
            

			#endregion
            // After all keys exist, the tile is set up, and the nimbus, video-permission and
            // picture events fire once so the UI shows the current values.
            StartItems();
            tile.SetupTile();
            this.OnNimbusChanged(new EventArgs());
            this.OnAllowBigVideoChanged(new EventArgs());
            this.OnPictureChanged(new EventArgs());


        }

        

        #region form controls
        /// <summary>
        /// Opens at most one separate window, a master or a viewer form depending on this copy; its
        /// Closed handler clears the field.
        /// </summary>
        public void SeparateItem()
        {
            if (separate == null)
            {
                if (master)
                    separate = new MasterSeparate(this);
                else
                    separate = new SlaveSeparate(this);
                separate.Closed += new EventHandler(separate_Closed);
                separate.Show();
            }
        }

        // Return a form that will show minimal information about this item. The form should not take focus away from the control it is offering information 
        // about. The form will be hosted in another form and will only be shown as long as the user interacts with the control and then will be hidden.  
        // It will be a modeless tc_window type. The form should lay out all the elements it's going to show based on the current Size.

        public Control GetTransientFocus(System.Drawing.Size size)
        {
            // Each call builds a new control and tracks it in transients, so StopItem can dispose
            // every control still alive.
            Control t;
            if (this.Master)
                t = new MasterTransient(this);
            else
                t = new SlaveTransient(this);

            t.Size = size;

            // if the control disposes itself, remove it from our list.
            t.Disposed += new EventHandler(t_Disposed);
            transients.Add(t);

            // Raises StatusChanged once the new control is registered.
            OnStatusChanged(new EventArgs());

            return t;

        }

        #endregion

        /// <summary>
        /// The focus passed in goes through UserFocus, so it reaches the dictionary once StartItem
        /// has run; the same tile instance is returned every time.
        /// </summary>
        public Control GetTile(int focus)
        {
            this.UserFocus = focus;
            return tile;
        }


        // Stop providing awareness about this item, clean up all resources being used by the form and GetTransientFocus styles.  This is a natural time 
        // to get rid of subscriptions.  The form returned by getawareness or getTransientFocus will be disposed once after the StopItem method is called, nothing else will occur.
        public void StopItem()
        {
			// The subscriptions every copy has are unhooked here; the owner-only and viewer-only
			// ones follow in the branches below.
			nimbusSub.Notified -= new SubscriptionEventHandler(nimbusSub_Notified);
			focusSub.Notified -= new SubscriptionEventHandler(focusSub_Notified);
			messageSub.Notified -= new SubscriptionEventHandler(messageSub_Notified);
			imageSub.Notified -= new SubscriptionEventHandler(imageSub_Notified);
			activitySub.Notified -= new SubscriptionEventHandler(activitySub_Notified);
			bigImageSub.Notified -= new SubscriptionEventHandler(bigImageSub_Notified);
			allowBigVideoSub.Notified -= new SubscriptionEventHandler(allowBigVideoSub_Notified);
			pictureSub.Notified -= new SubscriptionEventHandler(pictureSub_Notified);
			if (this.master)
			{
				bigImageRequestSub.Notified -= new SubscriptionEventHandler(bigImageRequestSub_Notified);
				soundSub.Notified -= new SubscriptionEventHandler(soundSub_Notified);
				idle.InputIdle -= new EventHandler(idle_InputIdle);
				idle.InputActive -= new EventHandler(idle_InputActive);
				StopVideo();
				idle.Enabled = false;
            }
			else
			{
				currentUserNimbusSub.Notified -= new SubscriptionEventHandler(ownerAwareness_Notified);
				ownerFocusSub.Notified -= new SubscriptionEventHandler(ownerAwareness_Notified);
			}

            // The handlers are unhooked before the tile and the forms are disposed, so later
            // notifications raise no events.
            StopItems();
            if (tile != null)
                tile.Dispose();
            if (transients != null)
                foreach (Control t in new ArrayList(transients))
                    t.Dispose();
            if (separate != null)
                separate.Dispose();
        }

        public event ChangeEventHandler ItemChanged;

        #endregion

        #region Event Handlers

        #region Subscription Notified event handlers

        #region sound
		/// <summary>
		/// Plays each waveform written to the sound key; removals are ignored.
		/// </summary>
		private void soundSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (SubscriptionNotification.ValueRemoved != e.Reason)
                spkr.Play(e.Value as IWaveform);
		}
        #endregion
        #region OwnerAwareness

        private void ownerAwareness_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.ValueRemoved != e.Reason)
                OnOwnerAwarenessChanged(new EventArgs());
        }
        #endregion
        #region Image

        /// <summary>
        /// Swaps in the new value, disposes the previous image and raises ImageChanged.
        /// </summary>
        private void imageSub_Notified(object sender, SubscriptionEventArgs e)
        {
            if (e.Reason != SubscriptionNotification.ValueRemoved)
            {
                Image oldImage = this.image;
                image = e.Value as System.Drawing.Image;

                if (oldImage != null)
                    oldImage.Dispose();

                OnImageChanged(new EventArgs());
            }
        }

        #endregion

		/// <summary>
		/// A count of 0 stops big video. A positive count starts it only while AllowBigVideo is
		/// true, so requests made while video is disallowed have no effect until
		/// allowBigVideoSub_Notified sees both.
		/// </summary>
		private void bigImageRequestSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (SubscriptionNotification.ValueRemoved != e.Reason)
			{
				int requests = (int)(e.Value);

                if (requests == 0)
                {
                    StopBigVideo();
                }
                else
                {
                    if (this.AllowBigVideo)
                        StartBigVideo();
                }
			}
		}

        #region Big Image

        /// <summary>
        /// New big frames are announced only while big video is allowed.
        /// </summary>
        private void bigImageSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (this.AllowBigVideo && SubscriptionNotification.ValueRemoved != e.Reason)
				OnBigImageChanged(new EventArgs());
        }
        #endregion

        #region Activity

        /// <summary>
        /// ItemChanged fires even when the status is removed, while StatusChanged fires only for a
        /// set value.
        /// </summary>
        private void activitySub_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.ValueRemoved != e.Reason)
                OnStatusChanged(new EventArgs());
            ChangeEventArgs ce = new ChangeEventArgs(30);
            OnItemChanged(ce);
        }
        #endregion

        #region Picture

        private void pictureSub_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.ValueRemoved != e.Reason)
                OnPictureChanged(new EventArgs());
            ChangeEventArgs ce = new ChangeEventArgs(60);
            OnItemChanged(ce);
        }
        #endregion

        #region Message

        private void messageSub_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.ValueRemoved != e.Reason)
                OnMessageChanged(new EventArgs());
            ChangeEventArgs ce = new ChangeEventArgs(40);
            OnItemChanged(ce);
        }
        #endregion
        #region Nimbus

        /// <summary>
        /// Ignores removals and null values; on the master, the new nimbus also controls the
        /// camera.
        /// </summary>
        private void nimbusSub_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.ValueRemoved != e.Reason && e.Value != null)
            {

                this.nimbus = (int)(e.Value);
                this.OnNimbusChanged(new EventArgs());


				// Below 90 the camera stops. Otherwise it starts if none exists, or its frame rate
				// is set to 1/(101 - nimbus): nimbus 100 gives 1 and nimbus 90 gives 1/11.
				if (this.master)
					if (this.nimbus < VideoAwareness)
						this.StopVideo();
					else
						if (this.camera == null)
						this.StartVideo();
					else
						this.camera.FrameRate = 1f / (101 - this.nimbus);
			}
		}
        #endregion
        #region Focus

		private void focusSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (SubscriptionNotification.ValueRemoved != e.Reason && e.Value != null)
			{
				this.focus = (int)(e.Value);
				this.OnFocusChanged(new EventArgs());
			}
		}

		#endregion

		#region Video

		/// <summary>
		/// On the master, big video starts when allowed with at least one request and stops when
		/// disallowed; allowed with no requests changes nothing. Every copy then raises
		/// AllowBigVideoChanged.
		/// </summary>
		private void allowBigVideoSub_Notified(object sender, SubscriptionEventArgs e)
		{
			if (this.master)
				if (this.AllowBigVideo && this.NumVideoRequests > 0)
					this.StartBigVideo();
				else
					if (!this.AllowBigVideo)
					this.StopBigVideo();

			this.OnAllowBigVideoChanged(new EventArgs());
		}

		#endregion

		#endregion

		public event EventHandler ImageChanged;
        /// <summary>
        /// Each On... method checks for subscribers before invoking, since raising an event with
        /// none attached would throw.
        /// </summary>
        protected virtual void OnImageChanged(EventArgs e)
        {
            if (ImageChanged != null)
            {
                ImageChanged(this, e);
            }
        }
        public event EventHandler OwnerAwarenessChanged;
        protected virtual void OnOwnerAwarenessChanged(EventArgs e)
        {
            if (OwnerAwarenessChanged != null)
            {
                OwnerAwarenessChanged(this, e);
            }
        }

        public event EventHandler AllowBigVideoChanged;
        protected virtual void OnAllowBigVideoChanged(EventArgs e)
        {
            if (AllowBigVideoChanged != null)
            {
                AllowBigVideoChanged(this, e);
            }
        }

        public event EventHandler BigImageChanged;
        protected virtual void OnBigImageChanged(EventArgs e)
        {
            if (BigImageChanged != null)
            {
                BigImageChanged(this, e);
            }
        }



        public event EventHandler StatusChanged;
        protected virtual void OnStatusChanged(EventArgs e)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, e);
            }
        }

        public event EventHandler PictureChanged;
        protected virtual void OnPictureChanged(EventArgs e)
        {
            if (PictureChanged != null)
            {
                PictureChanged(this, e);
            }
        }
        public event EventHandler MessageChanged;
        protected virtual void OnMessageChanged(EventArgs e)
        {
            if (MessageChanged != null)
            {
                MessageChanged(this, e);
            }
        }

        public event EventHandler NimbusChanged;
        /// <summary>
        /// Pushes the current nimbus into the tile before notifying other listeners.
        /// </summary>
        protected virtual void OnNimbusChanged(EventArgs e)
        {
            tile.Nimbus = this.Nimbus;
            if (this.NimbusChanged != null)
            {
                this.NimbusChanged(this, e);

            }
        }
		

        public event EventHandler NameChanged;
		protected virtual void OnNameChanged(EventArgs e)
		{
			if (NameChanged != null)
			{
				NameChanged(this, e);
			}
		}

        protected virtual void OnItemChanged(ChangeEventArgs e)
        {
            if (ItemChanged != null)
            {
                ItemChanged(this, e);
            }
        }

        public event EventHandler FocusChanged;
        /// <summary>
        /// Pushes the current focus into the tile before notifying other listeners.
        /// </summary>
        protected virtual void OnFocusChanged(EventArgs e)
        {
            this.tile.UserFocus = this.UserFocus;
            if (FocusChanged != null)
            {
                FocusChanged(this, e);
            }
        }

        /// <summary>
        /// Closing the separate window releases one big-video request and clears the field so a new
        /// window can be opened.
        /// </summary>
        void separate_Closed(object sender, EventArgs e)
        {
            ReleaseBigVideo();
            separate = null;
        }

        //This deals with when a t_window disposes itself and loosing it from the transients collections.
        void t_Disposed(object sender, EventArgs e)
        {
            transients.Remove(sender);
        }

        /// <summary>
        /// Switches to Away only from Online, so a status the user chose is left alone.
        /// </summary>
        void idle_InputIdle(object sender, EventArgs e)
        {
            if (this.Status == "Online")
            {
                autoAway = true;
                this.Status = "Away";
            }
        }

        /// <summary>
        /// Restores Online only if the idle tracker set Away.
        /// </summary>
        void idle_InputActive(object sender, EventArgs e)
        {
            if (autoAway)
            {
                this.Status = "Online";
                autoAway = false;
            }
        }
        #endregion
        #region Video

        /// <summary>
        /// Fits each frame into 150x79, compresses it to JPEG and publishes it as the snapshot,
        /// which every copy receives through imageSub.
        /// </summary>
        void camera_Captured(IPhoto frame)
		{
			ScalePhoto(new Size(150, 79), frame);
			JPEG b = new JPEGClass();
			Collabrary.Buffer buff = (Collabrary.Buffer)(b.Compress(frame));
			sd[imagePath] = buff;
		}
        /// <summary>
        /// Publishes the camera's current frame at once; camera must not be null.
        /// </summary>
        public void UpdateCamera()
        {
            this.camera_Captured(this.camera.Frame);
        }
		#endregion
        public void ShowInvite()
        {

            InviteForm inviteForm = new InviteForm(sd, placeKey, this.OwnerKey, this.currentUserKey);
            inviteForm.Show();
        }
        
        #region Video

        /// <summary>
        /// Same as camera_Captured, but fits frames into 200x200 and writes the big image key.
        /// </summary>
        void bigCamera_Captured(IPhoto Frame)
		{
			ScalePhoto(new Size(200, 200), Frame);
			JPEG b = new JPEGClass();
			Collabrary.Buffer buff = (Collabrary.Buffer)(b.Compress(Frame));
			sd[bigImagePath] = buff;
		}

		#endregion

		/// <summary>
		/// Writes the samples to this item's sound key; the master copy's subscription plays them.
		/// </summary>
		public void SendAudio(IWaveform samples)
		{
			this.sd[this.soundPath] = samples;
		}

		#region test
		/// <summary>
		/// Increments a counter and writes it to the debug output on each tick.
		/// </summary>
		private void testTmr_Tick(object sender, EventArgs e)
		{
			counter++;
			Debug.WriteLine(counter);
		}
		#endregion
        /// <summary>
        /// Records a picture change under placeKey + "/pictureFile", overwriting any earlier entry
        /// each call. Failures, for example a missing item map in PlaceName, only print a stack
        /// trace to debug output.
        /// </summary>
        public void logPictureChange(string pathPicture)
        {
            try
            {
                string pathPictureLog = "/pictureFile";
                string pathDate = this.placeKey;
                string pictureLog = pathDate + pathPictureLog;

                Map newPictureFileMap = new Map();
                newPictureFileMap.Add("place", this.PlaceName);
                newPictureFileMap.Add("type", "Presence");
                newPictureFileMap.Add("person", this.OwnerName);
                newPictureFileMap.Add("owner", this.OwnerKey);
                newPictureFileMap.Add("picture", pathPicture);


                this.sd[pictureLog] = newPictureFileMap;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.StackTrace);


            }
        }

    }
}
