// Stand-in for the game itself, downloaded as GameBase.dll (not rebuilt): shows what reached it.
public class BaseMain : IGamePlugin
{
	public void Start ()
	{
		App.DefaultLoadingMessage = "game started, lang_id:" + BuilderConfig.lang_id + ", tex_quality2:" + App.config.tex_quality2;
	}
}
