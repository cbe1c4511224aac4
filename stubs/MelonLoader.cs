// Stand-in for MelonLoader: the mod's hooks, which the host calls, and its logger.
namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger LoggerInstance { get; } = new();

    public abstract void OnInitializeMelon();

    public abstract void OnSceneWasInitialized(int buildIndex, string sceneName);

    public abstract void OnFixedUpdate();

    public abstract void OnUpdate();
}

public class MelonLogger
{
    /// <summary>
    /// Prints bare text; MelonLoader's logger also adds a timestamp and the mod's name.
    /// </summary>
    public void Msg(string txt) => Console.WriteLine(txt);
}
