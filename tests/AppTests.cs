using System.Net;
using System.Net.Sockets;
using System.Text;
using Android;
using Android.Views;
using Android.Widget;
using Remote_Utility;
using StbImageWriteSharp;
using Xunit;

// The app driven as the Phone drives it, with the server stand-in as the desktop
public class AppTests : IDisposable
{
	const string NoConnection = "toast: Conexion no establecida. Porfavor revise la configuración del servidor";
	/// <summary>
	/// One temporary folder serves the whole class; the server saves received photos as foto.jpg
	/// beside qr.png, so the photo tests read them from here.
	/// </summary>
	static readonly string dir = Directory.CreateTempSubdirectory ().FullName;
	RemoteServer server;
	MainActivity app;

	public AppTests ()
	{
		(Device.Width, Device.Height) = (1280, 720);
		Device.Printed.Clear ();
	}

	public void Dispose ()
	{
		// The back test sets app to null after leaving, so back is not pressed a second time here.
		if (app != null)
			Device.Run (app.OnBackPressed);
	}

	static string Png (string name, int width, int height)
	{
		string file = Path.Combine (dir, name);
		using (var png = File.Create (file))
			new ImageWriter ().WritePng (new byte [width * height * 3], width, height, ColorComponents.RedGreenBlue, png);
		return file;
	}

	static void Until (Func<bool> done)
	{
		var end = DateTime.Now.AddSeconds (10);
		while (!done ()) {
			// Fails the test after 10 seconds instead of hanging when the awaited state never
			// comes.
			Assert.True (DateTime.Now < end, "timed out");
			Thread.Sleep (50);
		}
	}

	string Heard (string start)
	{
		string line;
		do
			Assert.True (server.Said.TryTake (out line, 10000), "the server heard no " + start);
		while (!line.StartsWith (start));
		return line;
	}

	T View<T> (int id) where T : View => app.FindViewById<T> (id);

	/// <summary>
	/// The click runs on the UI thread and the test waits for it, as toasts can only be made there.
	/// </summary>
	void Tap (int id) => Device.Run (() => View<View> (id).PerformClick ());

	void Open ()
	{
		// Port 0 lets the server pick a free one; the button list splits on # into Captura,
		// photo*Foto, Salir and an empty fourth entry, and the server puts Foto into the QR as the
		// photo command.
		server = new RemoteServer (0, "1234", "Captura#photo*Foto#Salir#", Png ("screen.png", 1600, 900), Path.Combine (dir, "qr.png"));
		// The camera shows the server's QR, so the scan in the QR button's handler reads it.
		Device.Camera = Path.Combine (dir, "qr.png");
		Device.Start (typeof (MainActivity));
		// Device.Start runs on the UI thread and waits, so the new activity is already on top.
		app = (MainActivity)Device.Top;
	}

	void Connect ()
	{
		Open ();
		Tap (Resource.Id.btnQR);
		Heard ("PIN 1234 aceptado");
		Until (() => View<ImageView> (Resource.Id.image).Bitmap != null);
	}

	[Fact]
	public void Start_SplashOpensConnectScreenAfterFourSeconds ()
	{
		Device.Launch (typeof (MainActivity).Assembly);
		// After 3.5 seconds the splash must still be up; Until then allows up to 10 more seconds
		// for the switch.
		Thread.Sleep (3500);
		Assert.IsType<SplashScreen> (Device.Top);
		Until (() => Device.Top is MainActivity);
		app = (MainActivity)Device.Top;
		Assert.DoesNotContain (Device.Activities, a => a is SplashScreen);
		Assert.Equal (ViewStates.Visible, View<View> (Resource.Id.Content).Visibility);
		Assert.Equal (ViewStates.Gone, View<View> (Resource.Id.Image_Layout).Visibility);
	}

	[Fact]
	public void Connect_QrAndPinShowSessionScreen ()
	{
		Connect ();
		Assert.Equal (ViewStates.Gone, View<View> (Resource.Id.Content).Visibility);
		Assert.Equal (ViewStates.Visible, View<View> (Resource.Id.Image_Layout).Visibility);
	}

	[Fact]
	public void Connect_WrongPinShortQrOrNoServer_ToastOnConnectScreen ()
	{
		Open ();
		string port = server.Said.Take ().Split (':', ' ') [1];
		// Three failing QR codes: the right server with PIN 9999, a code of only two fields, and
		// port 1, where no server is expected to listen.
		foreach (var (qr, toast) in new[] { ($"127.0.0.1#{port}#9999#Foto", "toast: PIN Incorrecto"), ("a#b", NoConnection), ("127.0.0.1#1#1234#Foto", NoConnection) }) {
			RemoteServer.WriteQr (qr, Device.Camera);
			Device.Printed.Clear ();
			Tap (Resource.Id.btnQR);
			// The toast must be the only line printed for the tap, and the connect screen must
			// stay.
			Assert.Equal ([toast], Device.Printed);
			Assert.Equal (ViewStates.Visible, View<View> (Resource.Id.Content).Visibility);
		}
	}

	[Fact]
	public void Buttons_TextsShownPhotoPrefixOffEmptyHidden ()
	{
		Connect ();
		Assert.Equal ("Captura", View<Button> (Resource.Id.Image_Button_1).Text);
		Assert.Equal ("Foto", View<Button> (Resource.Id.Image_Button_2).Text);
		Assert.Equal (ViewStates.Visible, View<Button> (Resource.Id.Image_Button_2).Visibility);
		Assert.Equal (ViewStates.Invisible, View<Button> (Resource.Id.Image_Button_4).Visibility);
	}

	[Theory]
	[InlineData (1920, 1080, 1671)]
	[InlineData (1280, 720, 1024)]
	public void Screen_ImageScaledToImageArea (int width, int height, int imageWidth)
	{
		(Device.Width, Device.Height) = (width, height);
		Connect ();
		var shown = View<ImageView> (Resource.Id.image).Bitmap;
		// The shown bitmap is expected to take the display's full height, with the image area's
		// width given for each display size.
		Assert.Equal ((imageWidth, height), (shown.Width, shown.Height));
	}

	[Fact]
	public void Touch_SendsThousandthsOfImageArea ()
	{
		Connect ();
		Device.Run (() => View<View> (Resource.Id.image).DispatchTouchEvent (new MotionEvent (MotionEventActions.Down, 256, 540)));
		// With a 1280x720 display the image is 1024x720 (see the screen test), so (256, 540) is
		// 256/1024 = 250 and 540/720 = 750 thousandths; the trailing space makes the prefix match
		// exactly, before the server's pixel position on its 1600x900 screen.
		Heard ("LCLICK#250#750 ");
	}

	[Fact]
	public void CommandButton_SendsItsText ()
	{
		Connect ();
		Tap (Resource.Id.Image_Button_1);
		Assert.Equal ("Captura", Heard ("Captura"));
	}

	void TakePhoto ()
	{
		Connect ();
		// A new camera image for the photo; the server saves the bytes it receives as foto.jpg,
		// and the byte comparison expects the file sent unchanged.
		Device.Camera = Png ("photo.png", 64, 48);
		Tap (Resource.Id.Image_Button_2);
		Assert.Equal ("Foto", Heard ("Foto"));
		// The server splits "_Photo.<length>" on '.' and reads exactly that many bytes after the
		// line.
		Heard ($"_Photo.{new FileInfo (Device.Camera).Length}: ");
		Assert.Equal (File.ReadAllBytes (Device.Camera), File.ReadAllBytes (Path.Combine (dir, "foto.jpg")));
	}

	// A cancelled camera sends no picture, not even the last one
	[Fact]
	public void PhotoButton_SendsTextThenPicture_NoneWhenCancelled ()
	{
		TakePhoto ();
		Device.Camera = null;
		Tap (Resource.Id.Image_Button_2);
		Tap (Resource.Id.Image_Button_1);
		Assert.Equal (["Foto", "Captura"], new[] { Heard (""), Heard ("") });
	}

	[Fact]
	public void FotoFrame_ToastsAndSendsPhotoAgain ()
	{
		TakePhoto ();
		// Deleting the saved photo makes the final comparison prove that the photo was sent again
		// after the FOTO frame.
		File.Delete (Path.Combine (dir, "foto.jpg"));
		server.Send ("FOTO"u8.ToArray ());
		Heard ($"Photo.{new FileInfo (Device.Camera).Length}: ");
		Until (() => Device.Printed.Contains ("toast: Error al enviar la foto"));
		Assert.Equal (File.ReadAllBytes (Device.Camera), File.ReadAllBytes (Path.Combine (dir, "foto.jpg")));
	}

	// A frame that is no image ends the session with a toast of the error
	[Theory]
	[InlineData ("EXIT", false)]
	[InlineData ("no es una imagen", true)]
	public void ExitFrame_BackToConnectScreenImageCleared (string frame, bool toast)
	{
		Connect ();
		server.Send (Encoding.ASCII.GetBytes (frame));
		// The server says this when its read loop for the session ends.
		Heard ("conexion cerrada");
		Until (() => View<View> (Resource.Id.Content).Visibility == ViewStates.Visible);
		Assert.Equal (ViewStates.Gone, View<View> (Resource.Id.Image_Layout).Visibility);
		Assert.Null (View<ImageView> (Resource.Id.image).Bitmap);
		Assert.Equal (toast, Device.Printed.Any (p => p.StartsWith ("toast: ")));
	}

	// A server of its own that closes the connection after the BTNS frame, with no EXIT
	[Fact]
	public async Task ClosedConnection_BackToConnectScreen ()
	{
		// A listener of the test's own, so it can send only OK and BTNS and then close.
		var peer = new TcpListener (IPAddress.Loopback, 0);
		peer.Start ();
		Open ();
		RemoteServer.WriteQr ($"127.0.0.1#{((IPEndPoint)peer.LocalEndpoint).Port}#1234#Foto", Device.Camera);
		// Device.Run waits for the click to finish, so the tap runs on a task while the test
		// accepts the connection and sends the frames.
		var tap = Task.Run (() => Tap (Resource.Id.btnQR));
		using (var s = peer.AcceptTcpClient ().GetStream ()) {
			// The app's PIN line, read in full before any frame is sent.
			s.ReadExactly (new byte ["PIN=1234\n".Length]);
			foreach (var frame in new[] { "OK", "BTNS" })
				server.Send (Encoding.ASCII.GetBytes (frame), s);
			await tap;
			Assert.Equal (ViewStates.Visible, View<View> (Resource.Id.Image_Layout).Visibility);
		}
		// Closing the stream at the end of the using block must bring back the connect screen.
		Until (() => View<View> (Resource.Id.Content).Visibility == ViewStates.Visible);
	}

	[Fact]
	public void Back_ClosesConnectionAndLeaves ()
	{
		Connect ();
		Device.Run (app.OnBackPressed);
		Heard ("conexion cerrada");
		Assert.DoesNotContain (app, Device.Activities);
		app = null;
	}

	// The sample size follows the shorter side in landscape and the width in portrait
	[Theory]
	[InlineData (400, 300, 133, 100)]
	[InlineData (450, 900, 225, 450)]
	[InlineData (100, 50, 100, 50)]
	public void LoadAndResizeBitmap_SampleSize (int width, int height, int outWidth, int outHeight)
	{
		var bitmap = Png ($"{width}x{height}.png", width, height).LoadAndResizeBitmap (200, 100);
		Assert.Equal ((outWidth, outHeight), (bitmap.Width, bitmap.Height));
	}
}
