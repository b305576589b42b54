/*
 * Forwards the game's loading lifecycle to CityDrive and records in _ingame whether a saved or new
 * game level is loaded.
 */
using ICities;

namespace CityDrive
{
    using ColossalFramework;
    using ColossalFramework.Plugins;
    using ColossalFramework.UI;
    using UnityEngine;
    using System;
    using Object = UnityEngine.Object;

    public class ModLoad : LoadingExtensionBase
    {
        public static bool _ingame = false;

        public override void OnLevelLoaded(LoadMode mode)
        {
            Log.AppendText("OnLevelLoaded mod:" + mode);
            // Any mode other than loading or starting a game returns before setting _ingame, so
            // CityDrive.Loaded is skipped.
            if (mode != LoadMode.LoadGame && mode != LoadMode.NewGame)
            {
                // Из игры:
                return;
            }

            _ingame = true;
            CityDrive.Loaded();
        }
        public override void OnLevelUnloading()
        {
            Log.AppendText("OnLevelUnloading mod:");

            // Unloaded runs while _ingame is still true; the flag clears only after it returns.
            CityDrive.Unloaded();
            _ingame = false;
        }
        public override void OnCreated(ILoading loading)
        {
            Log.AppendText("OnCreated mod:" + _ingame.ToString());
            CityDrive.Created(loading);
        }
        public override void OnReleased()
        {
            Log.AppendText("OnReleased mod:");
            CityDrive.Released();
        }
    }
}
