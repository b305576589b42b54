/*
 * Entry point the game uses to list the mod and switch it on and off; Name appears as, for
 * example, "City Drive 1.3".
 */
using ICities;

namespace CityDrive
{
    using UnityEngine;
    using ColossalFramework.Plugins;

    public class Mod : IUserMod
    {
        public string Name
        {
            get { return Config.modName + " " + Config.modVersion; }
        }

        public string Description
        {
            get { return Config.modDescription; }
        }

        public void OnEnabled()
        {
            // Starts a fresh log file before any other lines are appended.
            Log.InitText();
            Log.AppendText("-------------------------------");
            Log.AppendText("OnEnabled mod:");
            CityDrive.Enabled();
        }

        public void OnDisabled()
        {
            Log.AppendText("OnDisabled mod:");
            // CityDrive.Disabled runs only while ModLoad reports a loaded game level.
            if (ModLoad._ingame)
            {
                CityDrive.Disabled();
            }
        }

        public void Update()
        {
            Log.AppendText("Update mod:");
        }
    }
}
