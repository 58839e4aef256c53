/*
 * Shares a camera image through a SharedDictionary and shows the latest frame at two sizes.
 * StartItem subscribes to path/snapshot. On the master it also starts a camera whose frames are
 * JPEG-compressed and written to that same key, so the master also receives its frames through
 * imageSub_Notified. Each decoded image goes to both the resizable tile (medium) and the fixed 172
 * by 144 focus view (large). GetTile and SetWidth recompute maxHeight from a width at the image's
 * aspect ratio.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Collabrary;
using SideItem;
using GroupLab.Networking;

namespace PresenceItem {
  public partial class VideoItem: IItem {
    private const int imageHeight = 144;
    private const int imageWidth = 172;

    private string path;
    private SharedDictionary sd;

    private int minHeight;
    private int maxHeight;
    private PictureBox medium;
    private PictureBox large;

    private PictureBox hugePic = null;
    private Form huge = null;

    private Camera camera;
    
    private Subscription imageSub = null;

    public VideoItem() {
      maxHeight= imageHeight;
      minHeight= 10;
      medium = new PictureBox();
      medium.SizeMode= PictureBoxSizeMode.Zoom;
      medium.BackColor = Color.Black;
      large = new PictureBox();
      large.SizeMode= PictureBoxSizeMode.Zoom;
      large.Height = imageHeight;
      large.Width=imageWidth;
    }

    public event ChangeEventHandler ItemChanged;

    public void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey) {
      this.sd = sd;
      this.path = path;

      imageSub = new Subscription();
      imageSub.BeginInit();
      imageSub.Pattern=this.path+"/snapshot";
      imageSub.Enabled = true;
      imageSub.Dictionary= this.sd;
      imageSub.Notified+=new SubscriptionEventHandler(imageSub_Notified);
      imageSub.EndInit();
      
      if(master) {
        this.sd[this.path+".transient"]=this.sd.Id;
        TransmitVideo();
      }
    }

    private void TransmitVideo() {
      camera = new Camera();
      camera.Captured += new CapturedEventHandler(camera_Captured);
      // At one frame per second, each capture rewrites the snapshot key that imageSub watches.
      camera.FrameRate = 1f;
    }

    private void camera_Captured(IPhoto frame) {
      Collabrary.Buffer buffer;      
      IJPEG jpeg = new JPEG() as IJPEG;
      buffer = jpeg.Compress(frame);
      sd[path+"/snapshot"]=buffer;
    }

    private void imageSub_Notified(object sender, SubscriptionEventArgs e) {
      if(e.Reason == SubscriptionNotification.ValueAdded ||
         e.Reason == SubscriptionNotification.ValueChanged) {
        // Starts as a blank bitmap at the frame size, which is what both views show if decoding
        // throws.
        Image image = new Bitmap(imageWidth, imageHeight);
        
        try {
          IJPEG jpeg = new JPEG() as IJPEG;
          Photo photo = jpeg.Decompress((IMemory)(Collabrary.Buffer)e.Value) as Photo;
          Image decoded = Image.FromHbitmap(((IPhotoEx2)photo).Hbitmap);
          image.Dispose();
          image = decoded;
        } 
        catch (System.Exception) {
        }
        // Both views share one Image; the previous frame is disposed once both show the new one.
        Image old = large.Image;
        medium.Image = image;
        large.Image =image;
        if (old != null) old.Dispose();
      }
    }

    public void SeparateItem() {
      huge.Show();
      huge.Activate();
    }

    public Control GetTransientFocus(Size size) {
      return large;
    }

    public Control GetTile(int focus) {
      Size size = new Size(imageWidth, focus);
      medium.SuspendLayout();
      float aspectRatio = (float)imageHeight/imageWidth;
      float curAspectRatio = (float)size.Height/size.Width;

      // Fits the image inside imageWidth by focus at the 144:172 ratio. For focus 100, 100/172 is
      // below 144/172, so the height stays 100 and the width becomes 172*100/144 = 119. For focus
      // 200, the width stays 172 and the height becomes 144.
      if(curAspectRatio < aspectRatio) {
        medium.Height = size.Height;
        medium.Width = (int)((float)imageWidth * size.Height / imageHeight);
      } else {
        medium.Width = size.Width;
        medium.Height = (int)((float)imageHeight * size.Width / imageWidth);
      }
      medium.ResumeLayout(true);
      
      // Because size.Width is always imageWidth here, this sets maxHeight back to 144.
      maxHeight = (int)((float)imageHeight * size.Width / imageWidth);//update this to reflect what the size is
      return medium;
    }

    public void StopItem() {
      // camera is created only on the master instance, so on other instances this does nothing.
      if(camera != null){
        camera.FrameRate = 0f;
      }
    }

    public int MaxHeight() {
      return maxHeight;
    }

    public int MinHeight() {
      return minHeight;
    }

    public void SetWidth(int width) {
      // Keeps the 144:172 ratio, so a width of 86 gives a maxHeight of 72.
      maxHeight = (int)((float)imageHeight * width / imageWidth);
    }
  }
}
