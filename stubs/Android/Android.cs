// Stand-in for Android and Mono.Android, which do not run on these machines: only the members the app calls,
// and a Device (display, camera, storage, UI thread) that the Phone and the tests act through.
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using StbImageSharp;

namespace Android
{
	public static class Device
	{
		public static int Width = 1280, Height = 720;
		public static string Camera;
		public static string Storage = System.IO.Path.Combine (System.IO.Path.GetTempPath (), "sdcard");
		public static readonly ConcurrentQueue<string> Printed = new ();
		public static readonly List<Activity> Activities = new ();
		public static event Action Ended;
		static readonly BlockingCollection<Action> queue = new ();
		internal static readonly Thread Ui = new (() => { foreach (var a in queue.GetConsumingEnumerable ()) a (); }) { IsBackground = true };

		static Device () => Ui.Start ();

		public static Activity Top => Activities.LastOrDefault ();

		public static void Print (string text)
		{
			Printed.Enqueue (text);
			Console.WriteLine (text);
		}

		public static void Post (Action a) => queue.Add (a);

		// Runs on the UI thread and waits for it
		public static void Run (Action a)
		{
			if (Thread.CurrentThread == Ui) {
				a ();
				return;
			}
			var done = new ManualResetEventSlim ();
			Post (() => { try { a (); } finally { done.Set (); } });
			done.Wait ();
		}

		public static void Launch (Assembly app) => Start (app.GetTypes ().First (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true));

		public static void Start (Type type) => Run (() => {
			var a = (Activity)Activator.CreateInstance (type);
			Activities.Add (a);
			Print ("activity: " + type.Name);
			a.Create ();
		});

		internal static void Finish (Activity a)
		{
			Activities.Remove (a);
			if (Activities.Count == 0)
				Ended?.Invoke ();
		}
	}
}

namespace Android.App
{
	public class ActivityAttribute : Attribute
	{
		public string Label, Icon, Theme;
		public bool MainLauncher, NoHistory;
		public ScreenOrientation ScreenOrientation;
	}

	public class Application : Context
	{
		public static Context Context { get; } = new Application ();
		public string PackageName => XDocument.Load (System.IO.Path.Combine (AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root.Attribute ("package").Value;
	}

	public class Activity : Context
	{
		// Nested, so that the app's Result is this one and not ZXing's
		public enum Result { Canceled = 0, Ok = -1 }

		View content;

		public Android.Content.Res.Resources Resources { get; } = new ();
		public Application Application => (Application)Android.App.Application.Context;
		public PackageManager PackageManager { get; } = new ();

		internal void Create () => OnCreate (null);

		protected virtual void OnCreate (Bundle bundle) { }

		protected virtual void OnActivityResult (int requestCode, Result resultCode, Intent data) { }

		/// <summary>
		/// Always true here; on Android the call can return false when the feature is not
		/// supported.
		/// </summary>
		public bool RequestWindowFeature (WindowFeatures feature) => true;

		FieldInfo[] Resource (string kind) => GetType ().Assembly.GetType (GetType ().Namespace + ".Resource+" + kind).GetFields ();

		// Inflates the layout from the output folder, each view by its tag and with the id that Resource.Id holds
		public void SetContentView (int layoutResID)
		{
			string name = Resource ("Layout").First (f => (int)f.GetValue (null) == layoutResID).Name;
			content = Inflate (XElement.Load (System.IO.Path.Combine (AppContext.BaseDirectory, "Resources", "layout", name + ".axml")), null);
		}

		View Inflate (XElement e, ViewGroup parent)
		{
			XNamespace android = "http://schemas.android.com/apk/res/android";
			var view = (View)Activator.CreateInstance (typeof (View).Assembly.GetType ("Android.Widget." + e.Name.LocalName, true));
			string id = (string)e.Attribute (android + "id");
			if (id != null)
				view.Id = (int)Resource ("Id").First (f => "@+id/" + f.Name == id).GetValue (null);
			view.Parent = parent;
			view.LayoutParameters = new ViewGroup.LayoutParams (Size (e.Attribute (android + "layout_width")), Size (e.Attribute (android + "layout_height")));
			if ((string)e.Attribute (android + "visibility") == "gone")
				view.Visibility = ViewStates.Gone;
			foreach (var child in e.Elements ())
				((ViewGroup)view).Children.Add (Inflate (child, (ViewGroup)view));
			return view;
		}

		static int Size (XAttribute size) => (string)size switch { "match_parent" or "fill_parent" => -1, "wrap_content" => -2, var n => int.Parse (n.TrimEnd ('d', 'p', 'x')) };

		public T FindViewById<T> (int id) where T : View => content?.Find (id) as T;

		public void RunOnUiThread (Action action)
		{
			if (Thread.CurrentThread == Device.Ui)
				action ();
			else
				Device.Post (action);
		}

		public void StartActivity (Type type)
		{
			Device.Start (type);
			if (GetType ().GetCustomAttribute<ActivityAttribute> ().NoHistory)
				Finish ();
		}

		// The camera app: it takes the device's camera image into the ExtraOutput file
		public void StartActivityForResult (Intent intent, int requestCode)
		{
			bool taken = System.IO.File.Exists (Device.Camera);
			if (taken)
				System.IO.File.Copy (Device.Camera, intent.Extras [Android.Provider.MediaStore.ExtraOutput].Path, true);
			// The result is posted at once and its data intent is always null here, while on
			// Android it arrives after the camera activity has run.
			Device.Post (() => OnActivityResult (requestCode, taken ? Result.Ok : Result.Canceled, null));
		}

		/// <summary>
		/// Drops the intent; on Android a broadcast reaches the receivers registered for its
		/// action, such as the media scanner.
		/// </summary>
		public void SendBroadcast (Intent intent) { }

		public void Finish () => Device.Finish (this);

		public virtual void OnBackPressed () => Finish ();
	}
}

namespace Android.Content
{
	public abstract class Context
	{
		public const string PowerService = "power";

		public ISharedPreferences GetSharedPreferences (string name, FileCreationMode mode) => new SharedPreferences ();

		/// <summary>
		/// Any name but the power service gives null here, while Android returns a system service
		/// for each name it knows.
		/// </summary>
		public object GetSystemService (string name) => name == PowerService ? new PowerManager () : null;
	}

	public interface ISharedPreferences
	{
		string GetString (string key, string defValue);
	}

	// Nothing is saved in the preferences yet
	class SharedPreferences : ISharedPreferences
	{
		public string GetString (string key, string defValue) => defValue;
	}

	public enum FileCreationMode { Private }

	public class Intent (string action)
	{
		public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";
		public string Action => action;
		internal readonly Dictionary<string, Android.Net.Uri> Extras = new ();

		public Intent PutExtra (string name, Android.Net.Uri value)
		{
			Extras [name] = value;
			return this;
		}

		/// <summary>
		/// Ignores its argument, so the intent keeps no data URI; Android's SetData stores it.
		/// </summary>
		public Intent SetData (Android.Net.Uri data) => this;
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Landscape }

	public enum PackageInfoFlags { MatchDefaultOnly = 65536 }

	public class ResolveInfo { }

	// The device has one camera app
	public class PackageManager
	{
		public IList<ResolveInfo> QueryIntentActivities (Intent intent, PackageInfoFlags flags) =>
			intent.Action == Android.Provider.MediaStore.ActionImageCapture ? [new ResolveInfo ()] : [];
	}
}

namespace Android.Content.Res
{
	public class Resources
	{
		/// <summary>
		/// Density is fixed at 1 here, so dp and pixels are equal; a real device reports its own
		/// density.
		/// </summary>
		public DisplayMetrics DisplayMetrics => new () { WidthPixels = Device.Width, HeightPixels = Device.Height, Density = 1 };
	}
}

namespace Android.Util
{
	public class DisplayMetrics
	{
		public int WidthPixels, HeightPixels;
		public float Density;
	}
}

namespace Android.OS
{
	public class Bundle { }

	public enum WakeLockFlags { Full }

	public enum ThreadPriority { UrgentDisplay }

	public class PowerManager
	{
		public WakeLock NewWakeLock (WakeLockFlags levelAndFlags, string tag) => new ();

		public class WakeLock
		{
			/// <summary>
			/// Acquire and Release do nothing here; on Android a full wake lock keeps the screen
			/// and CPU on until it is released.
			/// </summary>
			public void Acquire () { }

			public void Release () { }
		}
	}

	public static class Process
	{
		/// <summary>
		/// Changes no priority here, unlike Android, which sets the calling thread's priority.
		/// </summary>
		public static void SetThreadPriority (ThreadPriority priority) { }
	}

	// External storage is a folder of the device
	public static class Environment
	{
		public const string DirectoryPictures = "Pictures";

		public static Java.IO.File GetExternalStoragePublicDirectory (string type) => new (System.IO.Path.Combine (Device.Storage, type));
	}
}

namespace Android.Runtime
{
	public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Hardware
{
	class Camera { }
}

namespace Android.Views
{
	public enum WindowFeatures { NoTitle }

	public enum ViewStates { Visible, Invisible, Gone }

	public enum MotionEventActions { Down, Up, Move }

	public class MotionEvent (MotionEventActions action, float x, float y)
	{
		public MotionEventActions Action => action;

		public float GetX () => x;

		public float GetY () => y;
	}

	// With no layout pass, a size below 0 (match or wrap) is the parent's, and the root's is the display's
	public class View
	{
		IOnTouchListener touchListener;
		internal ViewGroup Parent;

		public interface IOnTouchListener
		{
			bool OnTouch (View v, MotionEvent e);
		}

		public int Id { get; set; }
		public ViewStates Visibility { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public int Width => LayoutParameters.Width >= 0 ? LayoutParameters.Width : Parent?.Width ?? Device.Width;
		public int Height => LayoutParameters.Height >= 0 ? LayoutParameters.Height : Parent?.Height ?? Device.Height;
		public bool IsShown => Visibility == ViewStates.Visible && (Parent?.IsShown ?? true);

		public event EventHandler Click;

		public bool PerformClick ()
		{
			Click?.Invoke (this, EventArgs.Empty);
			return Click != null;
		}

		public void SetOnTouchListener (IOnTouchListener l) => touchListener = l;

		/// <summary>
		/// Only the touch listener sees the event here; on Android an event the listener does not
		/// consume also goes to the view's own OnTouchEvent.
		/// </summary>
		public bool DispatchTouchEvent (MotionEvent e) => touchListener?.OnTouch (this, e) ?? false;

		internal View Find (int id) => Id == id ? this : (this as ViewGroup)?.Children.Select (c => c.Find (id)).FirstOrDefault (v => v != null);
	}

	public class ViewGroup : View
	{
		internal readonly List<View> Children = new ();

		public class LayoutParams (int width, int height)
		{
			public int Width = width, Height = height;
		}
	}
}

namespace Android.Widget
{
	public class LinearLayout : ViewGroup { }

	public class Button : View
	{
		public string Text { get; set; }
	}

	public class ImageView : View
	{
		public Bitmap Bitmap { get; private set; }

		public void SetImageBitmap (Bitmap bm) => Bitmap = bm;
	}

	public enum ToastLength { Short, Long }

	public class Toast
	{
		string text;

		// As on a phone, only a thread with a looper (here the UI thread) can make a toast
		public static Toast MakeText (Context context, string text, ToastLength duration) =>
			Thread.CurrentThread == Device.Ui ? new () { text = text } : throw new InvalidOperationException ("Can't toast on a thread that has no looper");

		/// <summary>
		/// Printed to the console and to Device.Printed instead of being shown on screen.
		/// </summary>
		public void Show () => Device.Print ("toast: " + text);
	}
}

namespace Android.Graphics
{
	public class Bitmap (int width, int height)
	{
		public int Width => width;
		public int Height => height;

		public static Bitmap CreateScaledBitmap (Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			ArgumentNullException.ThrowIfNull (src);
			// Returns a new bitmap that only carries the requested size, where Android copies and
			// scales the source's pixels; the filter flag has no effect.
			return new (dstWidth, dstHeight);
		}
	}

	// Decodes for real; a file or data that is not an image gives null
	public static class BitmapFactory
	{
		public class Options
		{
			public bool InJustDecodeBounds;
			public int OutWidth, OutHeight, InSampleSize;
		}

		public static Bitmap DecodeByteArray (byte[] data, int offset, int length) => Decode (() => data [offset..(offset + length)], new Options ());

		public static Bitmap DecodeFile (string pathName, Options opts) => Decode (() => System.IO.File.ReadAllBytes (pathName), opts);

		static Bitmap Decode (Func<byte[]> read, Options opts)
		{
			try {
				if (opts.InJustDecodeBounds) {
					var info = ImageInfo.FromStream (new MemoryStream (read ())).Value;
					(opts.OutWidth, opts.OutHeight) = (info.Width, info.Height);
					return null;
				}
				var image = ImageResult.FromMemory (read ());
				(opts.OutWidth, opts.OutHeight) = (image.Width, image.Height);
				int sample = Math.Max (opts.InSampleSize, 1);
				return new Bitmap (image.Width / sample, image.Height / sample);
			} catch (Exception) {
				return null;
			}
		}
	}
}

namespace Android.Net
{
	public class Uri
	{
		public string Path { get; private init; }

		public static Uri FromFile (Java.IO.File file) => new () { Path = file.Path };
	}
}

namespace Android.Provider
{
	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}
}

namespace Java.IO
{
	public class File (string path)
	{
		public File (File dir, string name) : this (System.IO.Path.Combine (dir.Path, name)) { }

		public string Path => path;

		public bool Exists () => System.IO.Path.Exists (path);

		public bool Mkdirs () => Directory.CreateDirectory (path).Exists;
	}
}
