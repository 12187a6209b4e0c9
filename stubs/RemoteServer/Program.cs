// Stand-in for the desktop server that the app controls: it listens on 127.0.0.1, writes its QR code as a PNG,
// checks the PIN, sends the command buttons and its screen image, prints what the phone sends and saves its photos.
// Arguments: port (0 for a free one), PIN, button texts (#-separated, photo* for a photo button), screen image, QR PNG.
// Typed lines: screen <image file>, foto, exit.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StbImageSharp;
using ZXing;

var server = new RemoteServer (int.Parse (args [0]), args [1], args [2], args [3], args [4]);
for (string line; (line = Console.ReadLine ()) != null;) {
	try {
		if (line.StartsWith ("screen "))
			server.SendScreen (line [7..]);
		else if (line is "foto" or "exit")
			server.Send (Encoding.ASCII.GetBytes (line.ToUpper ()));
	} catch (Exception e) {
		Console.WriteLine (e.Message);
	}
}

public class RemoteServer
{
	public readonly BlockingCollection<string> Said = new ();
	readonly TcpListener listener;
	readonly string pin, buttons, photoFile;
	readonly Timer screenTimer;
	string screen;
	NetworkStream stream;

	public RemoteServer (int port, string pin, string buttons, string screen, string qrFile)
	{
		(this.pin, this.buttons, this.screen) = (pin, buttons, screen);
		photoFile = Path.Combine (Path.GetDirectoryName (Path.GetFullPath (qrFile)), "foto.jpg");
		listener = new TcpListener (IPAddress.Loopback, port);
		listener.Start ();
		port = ((IPEndPoint)listener.LocalEndpoint).Port;
		string photoCommand = buttons.Split ('#').FirstOrDefault (b => b.StartsWith ("photo*"))?[6..];
		WriteQr ($"127.0.0.1#{port}#{pin}#{photoCommand}", qrFile);
		Say ($"127.0.0.1:{port} PIN {pin} QR {qrFile}");
		new Thread (Serve) { IsBackground = true }.Start ();
		// The phone drops a session that sends nothing for 15 s: the screen goes on being sent
		screenTimer = new Timer (_ => { try { SendScreen (this.screen); } catch (Exception) { } }, null, 5000, 5000);
	}

	public static void WriteQr (string text, string file)
	{
		// Black and white pixels: BGRA is written as RGBA
		var qr = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = { Width = 300, Height = 300 } }.Write (text);
		using var png = File.Create (file);
		new StbImageWriteSharp.ImageWriter ().WritePng (qr.Pixels, qr.Width, qr.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
	}

	void Say (string text)
	{
		Said.Add (text);
		Console.WriteLine (text);
	}

	// A frame: its length (Int32, little-endian) and its bytes
	public void Send (byte[] data, NetworkStream to = null)
	{
		lock (this) {
			to ??= stream;
			to.Write (BitConverter.GetBytes (data.Length));
			to.Write (data);
		}
	}

	public void SendScreen (string file)
	{
		screen = file;
		Send (File.ReadAllBytes (file));
	}

	static string ReadLine (Stream s)
	{
		var line = new List<byte> ();
		for (int b; (b = s.ReadByte ()) != '\n'; line.Add ((byte)b))
			if (b < 0)
				return null;
		return Encoding.UTF8.GetString (line.ToArray ());
	}

	void Serve ()
	{
		while (true) {
			using var client = listener.AcceptTcpClient ();
			var s = client.GetStream ();
			string line = ReadLine (s);
			if (line != "PIN=" + pin) {
				Say ("PIN incorrecto: " + line);
				Send ("NO"u8.ToArray (), s);
				continue;
			}
			Say ($"PIN {pin} aceptado");
			lock (this) {
				stream = s;
				Send ("OK"u8.ToArray ());
				Send ("BTNS"u8.ToArray ());
				Send (Encoding.UTF8.GetBytes (buttons));
				SendScreen (screen);
			}
			try {
				while ((line = ReadLine (s)) != null) {
					var words = line.Split ('#', '.');
					if (words [0] == "LCLICK") {
						using var image = File.OpenRead (screen);
						var size = ImageInfo.FromStream (image).Value;
						Say ($"{line} ({int.Parse (words [1]) * size.Width / 1000}, {int.Parse (words [2]) * size.Height / 1000})");
					} else if (words [0] is "_Photo" or "Photo") {
						var photo = new byte [int.Parse (words [1])];
						s.ReadExactly (photo);
						File.WriteAllBytes (photoFile, photo);
						Say ($"{line}: {photo.Length} bytes en {photoFile}");
					} else
						Say (line);
				}
			} catch (IOException) {
			}
			stream = null;
			Say ("conexion cerrada");
		}
	}
}
