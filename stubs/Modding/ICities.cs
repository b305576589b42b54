// Stand-in for the game's modding interface: what the game finds in an add-on and calls.
// A plain replacement, not the real thing.
namespace ICities
{
    public enum LoadMode { NewGame, LoadGame, NewMap, LoadMap, NewAsset, LoadAsset, NewTheme, LoadTheme, NewScenario, LoadScenario }

    public interface IUserMod
    {
        string Name { get; }
        string Description { get; }
    }

    public interface ILoading { }

    public interface IAreas
    {
        int maxAreaCount { get; set; }
    }

    public class LoadingExtensionBase
    {
        public ILoading loadingManager;
        public virtual void OnCreated(ILoading loading) { loadingManager = loading; }
        public virtual void OnLevelLoaded(LoadMode mode) { }
        public virtual void OnLevelUnloading() { }
        public virtual void OnReleased() { }
    }

    public class AreasExtensionBase
    {
        public IAreas areaManager;
        public virtual void OnCreated(IAreas areas) { areaManager = areas; }
    }
}
