// Stand-in for the phone: it starts the app as Android does and takes typed lines as the user's hands.
// Arguments (optional): the display's width and height.
using Android;
using Android.Views;
using Android.Widget;
using Remote_Utility;

if (args.Length == 2)
	(Device.Width, Device.Height) = (int.Parse (args [0]), int.Parse (args [1]));
Device.Ended += () => Environment.Exit (0);
Device.Launch (typeof (MainActivity).Assembly);
for (string line; (line = Console.ReadLine ()) != null;) {
	var words = line.Split (' ', StringSplitOptions.RemoveEmptyEntries);
	try {
		switch (words.FirstOrDefault ()) {
		case "camera":
			Device.Camera = words [1];
			break;
		case "tap":
			Device.Run (() => FindView (words [1]).PerformClick ());
			break;
		case "touch":
			Device.Run (() => FindView ("image").DispatchTouchEvent (new MotionEvent (MotionEventActions.Down, float.Parse (words [1]), float.Parse (words [2]))));
			break;
		case "back":
			Device.Run (() => Device.Top.OnBackPressed ());
			break;
		case "screen":
			foreach (var id in typeof (Resource.Id).GetFields ()) {
				var view = FindView (id.Name);
				if (view?.IsShown == true)
					Console.WriteLine (id.Name + view switch { Button b => " \"" + b.Text + "\"", ImageView { Bitmap: { } bm } => $" {bm.Width}x{bm.Height}", _ => "" });
			}
			break;
		default:
			Console.WriteLine ("camera <imagen> | tap <id> | touch <x> <y> | back | screen");
			break;
		}
	} catch (Exception e) {
		Console.WriteLine (e.Message);
	}
}

static View FindView (string id) => Device.Top.FindViewById<View> ((int)typeof (Resource.Id).GetField (id).GetValue (null));
