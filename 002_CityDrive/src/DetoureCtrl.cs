/*
 * Installs and removes the mod's method detours as a group. LoadDetoure initialises CustomLogic
 * and then turns on each detour, while UnloadDetoure restores each one inside its own try so a
 * failure is logged without skipping the rest.
 */
using System;
using ColossalFramework;
using CityDrive.Detour;
namespace CityDrive
{
    public class DetoureCtrl
    {
        public static void LoadDetoure()
        {
            // One try covers every step, so an exception stops the remaining detours from being
            // enabled and is only logged.
            try
            {
                #region CustomUtils
                CustomLogic.Intitialize();
                #endregion

                #region CustomVehicleAI
                // activated is set before enabled because, as CustomCameraInfo's setter shows,
                // enabled installs a detour only when activated is already true.
                CustomVehicleAI.activated = true;
                CustomVehicleAI.enabled = true;

                CustomCarAI.activated = true;
                CustomCarAI.enabled = true;

                CustomPassengerCarAI.activated = true;
                CustomPassengerCarAI.enabled = true;

                CustomCameraInfo.activated = true;
                CustomCameraInfo.enabled = true;
                #endregion
            }
            catch (Exception e)
            {
                Log.AppendText("Could not initialize CustomAI: " + e);
            }
        }

        public static void UnloadDetoure()
        {
            #region CustomVehicleAI
            try
            {
                CustomVehicleAI.Restore();

            }
            catch (Exception e)
            {
                Log.AppendText("!Error: Main > Unloaded > CustomVehicleAI.Restore: " + e);
            }
            #endregion

            #region CustomCarAI
            try
            {
                CustomCarAI.Restore();
            }

            catch (Exception e)
            {
                Log.AppendText("!Error: Main > Unloaded > CustomCarAI.Restore: " + e);
            }
            #endregion

            #region CustomPassengerCarAI
            try
            {
                CustomPassengerCarAI.Restore();
            }

            catch (Exception e)
            {
                Log.AppendText("!Error: Main > Unloaded > CustomPassengerCarAI.Restore: " + e);
            }
            #endregion

            #region CustomCameraInfo
            try
            {
                CustomCameraInfo.Restore();
            }

            catch (Exception e)
            {
                Log.AppendText("!Error: Main > Unloaded > CustomCameraInfo.Restore: " + e);
            }
            #endregion

        }

    }
}
