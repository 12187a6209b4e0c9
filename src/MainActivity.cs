/*
 * Remote-control client for Android: a scanned QR code supplies address, port, PIN and a photo
 * command, then the activity connects over TCP and sends the PIN. After that, a background task
 * reads length-prefixed frames that are screen images, four-byte control words, or '#'-separated
 * labels for four side buttons. Taps on the image go back as scaled click coordinates, and side
 * buttons send their label as a text line; buttons marked as photo commands also open the camera
 * and upload the JPEG. The receive loop and UI handlers share the stream, writer, flags and static
 * App fields, and a null frame ends the session through clientClose. A splash activity opens
 * MainActivity after four seconds.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Hardware;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using ZXing;
using ZXing.Mobile;

namespace Remote_Utility
{

	/// <summary>
	/// Static holder shared by TakeAPicture, OnActivityResult and SendPhoto, so the captured file
	/// path outlives the camera activity round trip.
	/// </summary>
	public static class App
	{
		/// <summary>
		/// Target file of the latest capture; SendPhoto reads it again after a "FOTO" control word,
		/// so it must have been set by an earlier TakeAPicture.
		/// </summary>
		public static Java.IO.File _file;
		public static Java.IO.File _dir;
		/// <summary>
		/// Set only long enough to check that the captured file decodes before upload, then cleared
		/// to null.
		/// </summary>
		public static Bitmap bitmap;
	}

	[Activity(Label = "Zendetix Remote", ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
	public class MainActivity : Activity, View.IOnTouchListener
	{
		/// <summary>
		/// Replaced by a fresh instance on each connect attempt, so a closed client is never
		/// reused.
		/// </summary>
		TcpClient client = new TcpClient ();
		/// <summary>
		/// Carries both directions: ReadFile reads frames from it and eventSender wraps it for
		/// outgoing text lines.
		/// </summary>
		NetworkStream stream;
		/// <summary>
		/// Latest decoded and scaled frame, written by the receive thread and shown by drawBitmap
		/// on the UI thread.
		/// </summary>
		Bitmap Bitmap;
		byte[] datalength = new byte[4];
		/// <summary>
		/// Holds the server's reply to the PIN line.
		/// </summary>
		string message = "";
		//variables que rastrean las coordenadas en la imagen y la dimensión de la misma
		int _viewX, _viewY;
		/// <summary>
		/// Size the frames are scaled to, measured in clientReceive; OnTouch divides by these, so
		/// touches before they are set divide by zero.
		/// </summary>
		int imageWidth, imageHeight;

		/// <summary>
		/// One writer for every outgoing command (PIN, clicks, button labels, photo headers); each
		/// write is followed by Flush so the line leaves at once.
		/// </summary>
		StreamWriter eventSender;
		string[] resultQR;
		/// <summary>
		/// Filled in OnCreate in layout order, index 0 to 3.
		/// </summary>
		Button[] AllButtons = new Button[4];
		/// <summary>
		/// Labels that trigger a camera capture; locked because the receive thread rewrites it
		/// while UI click handlers read it.
		/// </summary>
		List<string> PhotoCommands = new List<string> ();

		PowerManager _powerManager;
		/// <summary>
		/// Acquired when the receive loop starts and released in clientClose, keeping the screen on
		/// during a session.
		/// </summary>
		PowerManager.WakeLock _wakeLock;

		//if we get the Button text. We Setup the Text for the Buttons and Show them
		bool Add_Buttons = false;
		//if we get a response from the server that the photo hasnt finish
		bool SendPhotoAgain = false;
		string CurrentIP;
		int CurrentPort;
		/// <summary>
		/// Set after a button-label frame so clientReceive skips decoding that frame as an image.
		/// </summary>
		bool Buttons_Done = false;
		/// <summary>
		/// Vertical offset subtracted from touches and from the button height; clientReceive resets
		/// it to 0.
		/// </summary>
		int TextSize = 0;
		/// <summary>
		/// ip, port, pin and PhotoCommand come from the '#'-separated fields of the scanned QR
		/// text.
		/// </summary>
		string ip;
		string port;
		string pin;
		string PhotoCommand;
		Button btnPressed;


		/// <summary>
		/// Divides by display density, e.g. 300 px at density 2.0 gives 150.
		/// </summary>
		private int ConvertPixelsToDp (float pixelValue)
		{
			return (int)(pixelValue / Resources.DisplayMetrics.Density);
		}

		/// <summary>
		/// Wires the four side buttons to one shared click handler and the image view to OnTouch;
		/// no connection is made until a QR code is scanned.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			// Must come before SetContentView, since window features cannot be requested once
			// content is set.
			RequestWindowFeature (WindowFeatures.NoTitle);
			base.OnCreate (bundle);

			MobileBarcodeScanner.Initialize (Application);

			SetContentView (Resource.Layout.Main);

			var displayMetrics = Resources.DisplayMetrics;
			int Width = displayMetrics.WidthPixels;
			int Height = displayMetrics.HeightPixels;

			ImageView imageView1 = FindViewById<ImageView> (Resource.Id.imageView1);
			Button btnQR = FindViewById<Button> (Resource.Id.btnQR);

			_powerManager = (PowerManager)GetSystemService (Android.Content.Context.PowerService);
			// Full wake lock keeps the screen bright; it is only acquired later by clientReceive.
			_wakeLock = _powerManager.NewWakeLock (WakeLockFlags.Full, Application + "");


			Button boton1 = FindViewById<Button> (Resource.Id.Image_Button_1);
			Button boton2 = FindViewById<Button> (Resource.Id.Image_Button_2);
			Button boton3 = FindViewById<Button> (Resource.Id.Image_Button_3);
			Button boton4 = FindViewById<Button> (Resource.Id.Image_Button_4);


			AllButtons [0] = boton1;
			AllButtons [1] = boton2;
			AllButtons [2] = boton3;
			AllButtons [3] = boton4;

			ImageView imgPhoto = FindViewById<ImageView> (Resource.Id.image);
			imgPhoto.SetOnTouchListener (this);

			btnQR.Click += buttonQR_Click;
			boton1.Click += buttonImage_Click;
			boton2.Click += buttonImage_Click;
			boton3.Click += buttonImage_Click;
			boton4.Click += buttonImage_Click;

			var prefs = Android.App.Application.Context.GetSharedPreferences (Application.PackageName, FileCreationMode.Private);
			string orientation = prefs.GetString ("orientation", null);

		}

		/// <summary>
		/// Closes the socket before leaving; errors are swallowed, e.g. a null stream when no
		/// session was ever opened.
		/// </summary>
		public override void OnBackPressed ()
		{

			try {
				stream.Close ();
				client.Close ();

			} catch {
			}

			base.OnBackPressed ();
		}

		/// <summary>
		/// Called after a QR scan with ip, port and pin already set. It connects only if a ping
		/// succeeds, sends "PIN=&lt;pin&gt;" as one line and reads one framed reply through
		/// ReadFile. A reply containing "OK" swaps to the image layout and starts clientReceive on
		/// a pooled task. Every path clears pin, and a null reply makes GetString throw, which
		/// lands in the outer catch.
		/// </summary>
		private void buttonConnect_Click ()
		{
			try {
				// A new client is never connected, so this test always passes and each call dials
				// again.
				client = new TcpClient ();
				if (!client.Connected) {
					CurrentIP = ip;
					CurrentPort = Convert.ToInt32 (port);
					var ping = new Ping ();
					var reply = ping.Send (CurrentIP);

					if (reply.Status == IPStatus.Success) {
						client.Connect (CurrentIP, CurrentPort);
					}
				}


				if (client.Connected) {
					stream = client.GetStream ();
					eventSender = new StreamWriter (stream);
					eventSender.Write ("PIN=" + pin + "\n");
					eventSender.Flush ();

					//PIN Correcto?
					message = System.Text.Encoding.Default.GetString (ReadFile (stream));
					if (message.Contains ("OK")) {	//Si el PIN es correcto ->
						pin = "";

						LinearLayout connectionLayout = FindViewById<LinearLayout> (Resource.Id.Content);
						LinearLayout mainLayout = FindViewById<LinearLayout> (Resource.Id.Image_Layout);
						connectionLayout.Visibility = ViewStates.Gone;
						mainLayout.Visibility = ViewStates.Visible;

						// The receive loop blocks on the socket, so it runs off the UI thread with
						// raised priority; its own exceptions are shown as a toast from the UI
						// thread.
						System.Threading.Tasks.Task.Factory.StartNew (() => {
							Android.OS.Process.SetThreadPriority (Android.OS.ThreadPriority.UrgentDisplay);
							try {
								clientReceive ();

							} catch (System.Exception e) {
								RunOnUiThread (() => Toast.MakeText (this, e.Message, ToastLength.Short).Show ());
							}
						});
					} else {
						pin = "";
						stream.Close ();
						client.Close ();
						Toast.MakeText (this, "PIN Incorrecto", ToastLength.Long).Show ();
						return;
					}
				} else {
					pin = "";
					stream?.Close ();
					client.Close ();
					Toast.MakeText (this, "Conexion no establecida. Porfavor revise la configuración del servidor", ToastLength.Long).Show ();
				}

			}
			catch {
				pin = "";
				stream?.Close ();
				client.Close ();
				Toast.MakeText (this, "Conexion no establecida. Porfavor revise la configuración del servidor", ToastLength.Long).Show ();
			}
		}

		private async void buttonQR_Click (object sender, EventArgs e)
		{   

			ZXing.Mobile.MobileBarcodeScanningOptions options = new ZXing.Mobile.MobileBarcodeScanningOptions ();
			var lstFormat = new List<ZXing.BarcodeFormat> ();
			lstFormat.Add (BarcodeFormat.QR_CODE);
			options.PossibleFormats = lstFormat;


			var scanner = new ZXing.Mobile.MobileBarcodeScanner ();
			var result = await scanner.Scan (options);
			if (result != null) {
				try {
					resultQR = result.Text.Split ('#');
					ip = resultQR [0];
					port = resultQR [1];
					pin = resultQR [2];
					PhotoCommand = resultQR [3];
					buttonConnect_Click ();
				}
				catch {
					Toast.MakeText (this, "Conexion no establecida. Porfavor revise la configuración del servidor", ToastLength.Long).Show ();
				}
			}
		}

		/// <summary>
		/// Reads one frame: a 4-byte length in BitConverter's native byte order, then that many
		/// bytes. Returns null on end of stream, on any exception (including the 15 s read
		/// timeout), or on an EXIT or unknown 4-byte control word. When Add_Buttons was set by an
		/// earlier "BTNS", this frame is parsed as button labels instead of returned as image data.
		/// </summary>
		public byte[] ReadFile (NetworkStream ns)
		{

			try {
				//lee primero el encabezado, los primeros 4 bytes que dan la longitud	
				byte[] datalength = new byte[4];
				int leng = 4;
				int offset = 0;

				// A single Read may return fewer bytes than asked, so the loop advances offset
				// until all four header bytes arrive.
				while (leng > 0) {
					int bytesRead = ns.Read (datalength, offset, leng);
					if (bytesRead == 0)
						return null;
					offset += bytesRead;
					leng -= bytesRead;
				}
				leng = BitConverter.ToInt32 (datalength, 0);

				offset = 0;
				byte[] buffer2 = new byte[leng];
				// Button-label frame, e.g. "Play#photo*Snap##Stop" shows "Play" and "Snap" on
				// buttons 1 and 2, hides button 3, shows "Stop" on button 4, and registers "Snap"
				// as a photo command. Entries past the fourth still register photo commands but
				// change no button.
				if (Add_Buttons == true) {
					while (leng > 0) {
						int bytesRead = ns.Read (buffer2, offset, leng);
						if (bytesRead == 0)
							return null;
						offset += bytesRead;
						leng -= bytesRead;
					}
					string ButtonText = System.Text.Encoding.UTF8.GetString (buffer2);

					try {
						// Runs on the receive thread, so view changes here are posted with
						// RunOnUiThread.
						HideAllImageButtons ();

						//Clear old Photo buttons
						lock (PhotoCommands) PhotoCommands.Clear ();
						string[] Buttons_Text = ButtonText.Split ('#');
						if (Buttons_Text.Length >= 1) {
							for (int i = 0; i < Buttons_Text.Length; i++) {

								if (Buttons_Text [i].StartsWith ("photo*")) {
									//Take the word photo off the button text
									Buttons_Text [i] = Buttons_Text [i].Replace ("photo*", "");
									lock (PhotoCommands) PhotoCommands.Add (Buttons_Text [i]);
								}

								switch (i) {
								case 0:
									Button Image_Button_1 = FindViewById<Button> (Resource.Id.Image_Button_1);

									if (Buttons_Text [0].Length > 0) {
										RunOnUiThread (() => Image_Button_1.Text = Buttons_Text [0]);
										RunOnUiThread (() => Image_Button_1.Visibility = ViewStates.Visible);
									} else {
										RunOnUiThread (() => Image_Button_1.Visibility = ViewStates.Invisible);
									}

									break;
								case 1:
									Button Image_Button_2 = FindViewById<Button> (Resource.Id.Image_Button_2);

									if (Buttons_Text [1].Length > 0) {
										RunOnUiThread (() => Image_Button_2.Text = Buttons_Text [1]);
										RunOnUiThread (() => Image_Button_2.Visibility = ViewStates.Visible);
									} else {
										RunOnUiThread (() => Image_Button_2.Visibility = ViewStates.Invisible);
									}

									break;
								case 2:
									Button Image_Button_3 = FindViewById<Button> (Resource.Id.Image_Button_3);

									if (Buttons_Text [2].Length > 0) {
										RunOnUiThread (() => Image_Button_3.Text = Buttons_Text [2]);
										RunOnUiThread (() => Image_Button_3.Visibility = ViewStates.Visible);
									} else {
										RunOnUiThread (() => Image_Button_3.Visibility = ViewStates.Invisible);
									}

									break;
								case 3:
									Button Image_Button_4 = FindViewById<Button> (Resource.Id.Image_Button_4);
									if (Buttons_Text [3].Length > 0) {
										RunOnUiThread (() => Image_Button_4.Text = Buttons_Text [3]);
										RunOnUiThread (() => Image_Button_4.Visibility = ViewStates.Visible);
									} else {
										RunOnUiThread (() => Image_Button_4.Visibility = ViewStates.Invisible);
									}
									break;
								}
							}
						}
					} catch (System.Exception e) {
						RunOnUiThread (() => Toast.MakeText (this, e.Message, ToastLength.Short).Show ());
					}


					// Returns the label bytes as a non-null buffer; Buttons_Done tells
					// clientReceive not to decode them as an image.
					Buttons_Done = true;
					Add_Buttons = false;
				}
				else if (leng == 4) {
					//lee los datos mientras no termine con la longitud
					while (leng > 0) {
						int bytesRead = ns.Read (buffer2, offset, leng);
						if (bytesRead == 0)
							return null;
						offset += bytesRead;
						leng -= bytesRead;
					}

					string checkText = System.Text.Encoding.ASCII.GetString (buffer2);

					// Each word returns its own bytes except EXIT and unknown words, which return
					// null and so end the session in clientReceive.
					switch (checkText) {
					case "EXIT":
						buffer2 = null;
						break;
					// The next frame will carry button labels; clientReceive skips this one
					// because Add_Buttons is now true and the buffer is non-null.
					case "BTNS":
						Add_Buttons = true;
						break;
					case "FOTO":
						// clientReceive sees this flag on the same pass and re-uploads the last
						// captured file via SendPhoto.
						SendPhotoAgain = true;
						RunOnUiThread (() => Toast.MakeText (this, "Error al enviar la foto", ToastLength.Long).Show ());
						break;
					default://si solo llega a leer sin la cantidad de bytes necesaria error
						buffer2 = null;
						break;
					}
				}
				else {
					while (leng > 0) {
						int bytesRead = ns.Read (buffer2, offset, leng);
						if (bytesRead == 0)
							return null;
						offset += bytesRead;
						leng -= bytesRead;
					}
				}

				//retorna el magno arreglo de bytes que representa los datos
				return buffer2;
			}
			catch (Exception e) {
				return (null);
			}

		}

		/// <summary>
		/// Sizes the layout once, then loops over frames until ReadFile returns null. Branch order
		/// matters: the label flag is checked first, then the photo retry, then null (close), then
		/// the label-done flag, and only then is the buffer decoded as an image. Width is 87% of
		/// the main layout above 1300 px, else 80%: 1920 gives 1920 - 249 = 1671, 1280 gives 1280 -
		/// 256 = 1024.
		/// </summary>
		private void clientReceive ()
		{
			try {

				LinearLayout imageLayout = FindViewById<LinearLayout> (Resource.Id.Image_Container_Layout);
				LinearLayout mainLayout = FindViewById<LinearLayout> (Resource.Id.mainLayout);
				Button boton1 = FindViewById<Button> (Resource.Id.Image_Button_1);
				Button boton2 = FindViewById<Button> (Resource.Id.Image_Button_2);
				Button boton3 = FindViewById<Button> (Resource.Id.Image_Button_3);
				Button boton4 = FindViewById<Button> (Resource.Id.Image_Button_4);

				TextSize = 0;

				// A read blocking longer than 15 s throws, ReadFile turns that into null, and the
				// loop closes the session.
				stream.ReadTimeout = 15000;

				// With TextSize at 0 this is a quarter of the main layout height per button.
				int HeightC = (mainLayout.Height - TextSize) / 4;

				System.Threading.Thread.Sleep (100);

				if (mainLayout.Width > 1300) {//PARA QUE SEA RESPONSIVE ENTRE LAS RELACIONES DE ASPECTO DISTINTAS DE LOS EQUIPOS
					imageLayout.LayoutParameters.Width = mainLayout.Width - (mainLayout.Width * 13 / 100);
				} else {
					imageLayout.LayoutParameters.Width = mainLayout.Width - (mainLayout.Width * 20 / 100);
				}
				boton1.LayoutParameters.Height = HeightC;
				boton2.LayoutParameters.Height = HeightC;
				boton3.LayoutParameters.Height = HeightC;
				boton4.LayoutParameters.Height = HeightC;

				System.Threading.Thread.Sleep (100);

				imageWidth = imageLayout.LayoutParameters.Width;
				System.Threading.Thread.Sleep (100);
				imageHeight = imageLayout.Height;
				System.Threading.Thread.Sleep (100);

				_wakeLock.Acquire ();

				System.Threading.Thread.Sleep (100);

				while (true) {
					byte[] buffer = ReadFile (stream);

					if (Add_Buttons == true && buffer != null) {
						GC.Collect (1);
					} else if (SendPhotoAgain == true) {
						SendPhotoAgain = false;
						SendPhoto ();
						GC.Collect (1);
					} else {
						if (buffer == null) {//SI YA NO HAY NADA QUE DESCARGAR, CIERRA CONEXION Y LA ELIMINA
							RunOnUiThread (() => clientClose ());
							GC.Collect (1);
							break;
						} else {
							if (Buttons_Done == true) {
								Buttons_Done = false;
								GC.Collect (1);
							} else {
								// Decodes the JPEG or PNG bytes and scales them to the measured
								// image size, so OnTouch can map touches back by simple ratios.
								Bitmap = Bitmap.CreateScaledBitmap (BitmapFactory.DecodeByteArray (buffer, 0, buffer.Length), imageWidth, imageHeight, true);
								RunOnUiThread (() => drawBitmap ());

								GC.Collect (1);
							}
						}
					}
				}
			} catch (System.Exception e) {
				RunOnUiThread (() => {
					Toast.MakeText (this, e.Message, ToastLength.Short).Show ();
					clientClose ();
				});
			}

		}

		private void drawBitmap ()
		{
			ImageView imagen = FindViewById<ImageView> (Resource.Id.image);
			imagen.SetImageBitmap (Bitmap);

		}

		/// <summary>
		/// Only a press sends anything. Coordinates are scaled to 0 to 1000 of the image, e.g. x
		/// 600 on a 1200-wide image sends 500, giving "LCLICK#500#&lt;y&gt;". Returning true
		/// consumes the event so Up and Move keep arriving.
		/// </summary>
		public bool OnTouch (View v, MotionEvent e)
		{
			switch (e.Action) {
			case MotionEventActions.Down:

				_viewX = (int)((e.GetX () / imageWidth) * 1000);
				_viewY = (int)(((e.GetY () - TextSize) / imageHeight) * 1000);

				eventSender.Write ("LCLICK#" + _viewX + "#" + _viewY + "\n");
				eventSender.Flush ();

				break;
			case MotionEventActions.Up:
				break;
			case MotionEventActions.Move:
				break;
			}

			return true;
		}

		/// <summary>
		/// Drops the current socket, waits 2 s and opens a new stream and writer to the stored
		/// address; no PIN line is written here.
		/// </summary>
		private void restartConnection ()
		{
			try {
				stream.Close ();
				client.Close ();
				eventSender.Close ();
				System.Threading.Thread.Sleep (2000);
				client = new TcpClient ();
				client.Connect (CurrentIP, CurrentPort);
				stream = client.GetStream ();
				eventSender = new StreamWriter (stream);
			} catch (System.Exception e) {
				Toast.MakeText (this, e.Message, ToastLength.Short).Show ();
			}
		}

		/// <summary>
		/// Touches views, so callers on the receive thread post it with RunOnUiThread. It releases
		/// the wake lock taken in clientReceive and returns to the connection layout.
		/// </summary>
		private void clientClose ()
		{
			stream.Close ();
			client.Close ();

			resultQR = null;
			_wakeLock.Release ();

			LinearLayout connectionLayout = FindViewById<LinearLayout> (Resource.Id.Content);
			LinearLayout mainLayout = FindViewById<LinearLayout> (Resource.Id.Image_Layout);
			mainLayout.Visibility = ViewStates.Gone;
			connectionLayout.Visibility = ViewStates.Visible;

			ImageView imagen = FindViewById<ImageView> (Resource.Id.image);
			imagen.SetImageBitmap (null);
		}

		/// <summary>
		/// Safe to call from the receive thread because each visibility change is posted to the UI
		/// thread.
		/// </summary>
		private void HideAllImageButtons ()
		{
			Button Image_Button_1 = FindViewById<Button> (Resource.Id.Image_Button_1);
			RunOnUiThread (() => Image_Button_1.Visibility = ViewStates.Invisible);

			Button Image_Button_2 = FindViewById<Button> (Resource.Id.Image_Button_2);
			RunOnUiThread (() => Image_Button_2.Visibility = ViewStates.Invisible);

			Button Image_Button_3 = FindViewById<Button> (Resource.Id.Image_Button_3);
			RunOnUiThread (() => Image_Button_3.Visibility = ViewStates.Invisible);


			Button Image_Button_4 = FindViewById<Button> (Resource.Id.Image_Button_4);
			RunOnUiThread (() => Image_Button_4.Visibility = ViewStates.Invisible);
		}

		/// <summary>
		/// Every press sends the button's label as a line. If that label is in PhotoCommands and a
		/// camera app can handle ACTION_IMAGE_CAPTURE, it also prepares the picture folder and
		/// starts a capture whose result arrives in OnActivityResult.
		/// </summary>
		private void buttonImage_Click (object sender, EventArgs e)
		{
			btnPressed = ((Button)sender);

			//Verify if a Photo Take button was pressed
			bool Photo_Button = false;
			if (PhotoCommands != null) {
				lock (PhotoCommands) {
					foreach (string photobtn in PhotoCommands) {
						if (photobtn.Equals (btnPressed.Text)) {
							Photo_Button = true;
						}
					}
				}
			}

			if (Photo_Button == true && this.IsThereAnAppToTakePictures ()) {

				eventSender.Write (btnPressed.Text + "\n");
				eventSender.Flush ();

				this.CreateDirectoryForPictures ();


				this.TakeAPicture (sender, e);
			} else {
				eventSender.Write (btnPressed.Text + "\n");
				eventSender.Flush ();
			}
		}

		/// <summary>
		/// Runs when the camera returns. Only an Ok result continues: the file is announced to the
		/// media scanner, decoded at screen size to check it is readable, then sent as the line
		/// "_Photo.&lt;byte count&gt;" followed by the raw file bytes on the same stream.
		/// </summary>
		protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);
			if (resultCode != Result.Ok)
				return;

			// Make it available in the gallery
			Intent mediaScanIntent = new Intent (Intent.ActionMediaScannerScanFile);
			Android.Net.Uri contentUri = Android.Net.Uri.FromFile (App._file);
			mediaScanIntent.SetData (contentUri);
			this.SendBroadcast (mediaScanIntent);

			// We will resize the bitmap to fit the display
			// Loading the full sized image will consume to much memory 
			// and cause the application to crash.
			int height = this.Resources.DisplayMetrics.HeightPixels;
			int width = this.Resources.DisplayMetrics.WidthPixels;
			App.bitmap = App._file.Path.LoadAndResizeBitmap (width, height);
			if (App.bitmap != null) {
				var fileinfo = new FileInfo (App._file.Path);

				eventSender.WriteLine ("_Photo." + fileinfo.Length);
				eventSender.Flush ();
				byte[] buffer  = System.IO.File.ReadAllBytes(App._file.Path);
				stream.Write (buffer, 0, buffer.Length);
				App.bitmap = null;
			}

			// Dispose of the Java side bitmap.
			GC.Collect ();

		}

		/// <summary>
		/// Picture folder under the public Pictures directory; Mkdirs also creates missing parents.
		/// </summary>
		private void CreateDirectoryForPictures ()
		{
			App._dir = new Java.IO.File (
				Android.OS.Environment.GetExternalStoragePublicDirectory (
				Android.OS.Environment.DirectoryPictures), "CameraAppDemo");

			if (!App._dir.Exists ()) {
				App._dir.Mkdirs ();
			}
		}

		/// <summary>
		/// MatchDefaultOnly keeps only activities that accept an implicit intent, so a count of 0
		/// means no camera app is available.
		/// </summary>
		private bool IsThereAnAppToTakePictures ()
		{
			Intent intent = new Intent (Android.Provider.MediaStore.ActionImageCapture);

			IList<Android.Content.PM.ResolveInfo> availableActivities =
				this.PackageManager.QueryIntentActivities (intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
			return availableActivities != null && availableActivities.Count > 0;
		}

		/// <summary>
		/// The format string has no placeholder, so every capture writes Shared.jpg in App._dir,
		/// the same path SendPhoto later reads.
		/// </summary>
		private void TakeAPicture (object sender, EventArgs eventArgs)
		{
			Intent intent = new Intent (Android.Provider.MediaStore.ActionImageCapture);


			App._file = new Java.IO.File (App._dir, String.Format ("Shared.jpg", Guid.NewGuid ()));

			intent.PutExtra (Android.Provider.MediaStore.ExtraOutput, Android.Net.Uri.FromFile (App._file));

			// Request code 0; OnActivityResult checks only the result code.
			StartActivityForResult(intent, 0);
		}


		/// <summary>
		/// Retry upload after a "FOTO" control word, called from the receive thread. It sends
		/// "Photo.&lt;byte count&gt;" and then the bytes of App._file, without the leading
		/// underscore used by OnActivityResult. Errors are shown as a toast.
		/// </summary>
		private void SendPhoto ()
		{
			try {
				// Make it available in the gallery
				Intent mediaScanIntent = new Intent (Intent.ActionMediaScannerScanFile);
				Android.Net.Uri contentUri = Android.Net.Uri.FromFile (App._file);
				mediaScanIntent.SetData (contentUri);
				this.SendBroadcast (mediaScanIntent);

				// We will resize the bitmap to fit the display
				// Loading the full sized image will consume to much memory 
				// and cause the application to crash.
				int height = this.Resources.DisplayMetrics.HeightPixels;
				int width = this.Resources.DisplayMetrics.WidthPixels;
				App.bitmap = App._file.Path.LoadAndResizeBitmap (width, height);
				if (App.bitmap != null) {
					var fileinfo = new FileInfo (App._file.Path);

					eventSender.WriteLine ("Photo." + fileinfo.Length);
					eventSender.Flush ();
					byte[] buffer  = System.IO.File.ReadAllBytes(App._file.Path);
					stream.Write (buffer, 0, buffer.Length);
					stream.Flush ();
					App.bitmap = null;
				}

				// Dispose of the Java side bitmap.
				GC.Collect ();
			}
			catch (Exception e) {
				RunOnUiThread (() => Toast.MakeText (this, e.Message, ToastLength.Short).Show ());
			}
		}
	}


	/// <summary>
	/// NoHistory drops the splash from the back stack, so Back from MainActivity does not return
	/// here.
	/// </summary>
	[Activity(Label = "Zendetix Remote", MainLauncher = true, Icon = "@drawable/zendetix", Theme = "@style/Theme.Splash", NoHistory=true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
	public class SplashScreen : Activity {
		System.Timers.Timer t;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// Elapsed fires on a pool thread, so t_Elapsed posts StartActivity to the UI thread.
			t = new System.Timers.Timer ();
			t.Interval = 4000;
			t.Elapsed += new System.Timers.ElapsedEventHandler (t_Elapsed);
			t.Start ();
		}

		protected void t_Elapsed (object sender, System.Timers.ElapsedEventArgs e)
		{
			// Stopped first so the 4000 ms timer fires only once.
			t.Stop ();
			RunOnUiThread (() => StartActivity (typeof(MainActivity)));
		}
	}
}
