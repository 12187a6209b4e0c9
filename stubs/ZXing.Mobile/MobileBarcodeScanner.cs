// Stand-in for ZXing.Net.Mobile, which no registry serves: the scanner reads the device's camera image with ZXing.Net.
using Android;
using StbImageSharp;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats { get; set; }
	}

	public class MobileBarcodeScanner
	{
		public static void Initialize (Android.App.Application app) { }

		// null when the camera sees no code
		public Task<Result> Scan (MobileBarcodeScanningOptions options)
		{
			if (!File.Exists (Device.Camera))
				return Task.FromResult<Result> (null);
			var image = ImageResult.FromMemory (File.ReadAllBytes (Device.Camera), ColorComponents.RedGreenBlueAlpha);
			return Task.FromResult (new BarcodeReaderGeneric { Options = { PossibleFormats = options.PossibleFormats } }.Decode (new RGBLuminanceSource (image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32)));
		}
	}
}
