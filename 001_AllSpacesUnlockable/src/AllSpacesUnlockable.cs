/*
 * Declares the mod to the game through IUserMod, while an areas extension raises the allowed area
 * count when the game creates its areas.
 */
using ICities;

namespace AllSpacesUnlockable
{
    public class AllSpacesUnlockable : IUserMod
    {
        public string Name => "25格区域";
        public string Description => "可以解锁全部25个区域";

        public void OnLoad()
        {
        }

        public void OnUnload()
        {
        }
    }

    public class AllSpacesUnlockableArea : AreasExtensionBase
    {
        public override void OnCreated(IAreas areas)
        {
            base.OnCreated(areas);
            // The limit is written after the base setup has run, and it replaces the game's value.
            areas.maxAreaCount = 36;
        }
    }
}
