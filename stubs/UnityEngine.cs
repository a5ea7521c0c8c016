// Stand-in for the Unity engine (a host, not rebuilt): the members the loader calls, and the
// player's frame loop, whose GUI is the console: labels are printed, a control is clicked by typing its text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class Coroutine
	{
		public IEnumerator routine;
		public bool done;

		public void Step ()
		{
			Coroutine wait = routine.Current as Coroutine;
			if (wait == null || wait.done)
				done = !routine.MoveNext ();
		}
	}

	public class MonoBehaviour
	{
		static List<Coroutine> running = new List<Coroutine> ();
		bool started;

		public Coroutine StartCoroutine (IEnumerator routine)
		{
			Coroutine c = new Coroutine { routine = routine };
			running.Add (c);
			c.Step ();
			return c;
		}

		void Call (string name)
		{
			GetType ().GetMethod (name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke (this, null);
		}

		// The frame loop: Start once, then each frame the coroutines and OnGUI; ends when nothing runs or waits, or input ends.
		public static void Run (MonoBehaviour b)
		{
			if (!b.started) {
				b.started = true;
				b.Call ("Start");
			}
			while (true) {
				foreach (Coroutine c in running.ToArray ())
					c.Step ();
				running.RemoveAll (c => c.done);
				string click = GUI.click;
				GUI.controls.Clear ();
				b.Call ("OnGUI");
				GUI.click = null;
				if (GUI.controls.Count == 0 && running.Count == 0)
					return;
				if (GUI.controls.Count > 0 && click == null) {
					Console.WriteLine ("> " + string.Join ("  ", GUI.controls));
					if ((GUI.click = Console.ReadLine ()) == null)
						return;
				}
				Thread.Sleep (10);
			}
		}
	}

	public struct Rect
	{
		public float x, y, width, height;
		public float yMax { get { return y + height; } }

		public Rect (float x, float y, float width, float height)
		{
			this.x = x; this.y = y; this.width = width; this.height = height;
		}
	}

	public static class Screen
	{
		/// <summary>
		/// Fixed at 1280 by 720 here, whereas Unity reports the actual screen or window size.
		/// </summary>
		public static int width = 1280, height = 720;
	}

	public static class Application
	{
		/// <summary>
		/// A writable field pointing to a folder under the working directory here; Unity's path is
		/// read-only and chosen per platform.
		/// </summary>
		public static string persistentDataPath = Directory.CreateDirectory ("persistent").FullName;
	}

	public static class Debug
	{
		public static void Log (object msg) { Console.WriteLine (msg); }
	}

	public static class GUI
	{
		public static List<string> controls = new List<string> ();
		public static string click;
		static string label;

		public static void Label (Rect rc, string text)
		{
			if (text != label)
				Console.WriteLine (label = text);
		}

		public static bool Button (Rect rc, string text)
		{
			controls.Add ("[" + text + "]");
			return text == click;
		}

		public static bool Toggle (Rect rc, bool value, string text)
		{
			controls.Add ((value ? "[x]" : "[ ]") + text);
			return text == click ? !value : value;
		}
	}

	public class WWW
	{
		static HttpClient http = new HttpClient ();
		public volatile bool isDone;
		public string error;
		public byte[] bytes;
		public string text { get { return Encoding.UTF8.GetString (bytes); } }

		public WWW (string url)
		{
			Uri uri = new Uri (url);
			Task.Run (async () => {
				try {
					bytes = uri.IsFile ? File.ReadAllBytes (uri.LocalPath) : await http.GetByteArrayAsync (uri);
				} catch (Exception e) {
					error = e.Message;
				}
				isDone = true;
			});
		}

		public void Dispose () {}
	}
}
