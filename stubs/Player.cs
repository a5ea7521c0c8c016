// Stand-in for the Unity player and its scene: the channel the builder would write, and App run in the frame loop.
public static class Player
{
	public static void Main (string[] args)
	{
		if (args.Length > 0)
			BuilderConfig.ly_name = args [0];
		UnityEngine.MonoBehaviour.Run (new App ());
	}
}
