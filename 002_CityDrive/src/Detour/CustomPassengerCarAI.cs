/*
 * Replaces PassengerCarAI.SimulationStep with a version that removes congested cars unless they
 * are player-driven. The enabled setter applies a change through Intitialize only once activated
 * is true. Intitialize redirects or reverts the method to match enabled, and _detoured keeps it
 * from redirecting twice. Restore undoes any redirection and clears all state, so a later
 * Intitialize looks the methods up again.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Permissions;
using ColossalFramework;
using UnityEngine;

namespace CityDrive.Detour
{
    public class CustomPassengerCarAI
    {
        private class Redirection
        {
            /// <summary>
            /// Holds what RedirectCalls returns; Revert needs it to put the original method back.
            /// </summary>
            public RedirectCallsState state;

            public MethodInfo original;
            public MethodInfo detour;

            public void Redirect()
            {
                state = RedirectionHelper.RedirectCalls(original, detour);
            }

            public void Revert()
            {
                RedirectionHelper.RevertRedirect(original, state);
            }
        }

        private static bool _enabled = false;
        private static bool _detoured = false;

        private static Redirection customSimulationStep;

        public static bool activated = false;

        public static bool enabled
        {
            get { return _enabled; }
            set
            {
                // Setting the same value does nothing; a change before activation is only recorded
                // and takes effect on the next Intitialize.
                if (_enabled != value)
                {
                    _enabled = value;
                    if (activated)
                    {
                        Intitialize();
                    }
                }
            }
        }

        public static void Intitialize()
        {
            if (_enabled && !_detoured)
            {
                if (customSimulationStep == null)
                {
                    // Both methods are looked up by the exact (ushort, ref Vehicle, Vector3)
                    // signature; the Redirection is built once and reused across enable and
                    // disable.
                    customSimulationStep = new Redirection
                    {
                        original = typeof(PassengerCarAI).GetMethod("SimulationStep",
                                                                    new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) }),

                        detour = typeof(PassengerCarAIDetour).GetMethod("SimulationStep",
                                                                        new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) })
                    };
                }

                customSimulationStep.Redirect();
                _detoured = true;
            }
            else if (!_enabled && _detoured)
            {
                customSimulationStep.Revert();
                _detoured = false;
            }
        }

        public static void Restore()
        {
            if (customSimulationStep != null && _detoured)
            {
                customSimulationStep.Revert();
                _detoured = false;
            }

            customSimulationStep = null;
            _enabled = false;
            activated = false;
        }

        internal class PassengerCarAIDetour : CarAI
        {
            public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
            {
                // A vehicle whose name starts with "D|" is treated as player-driven.
                bool playerOnDrive = CustomLogic.IsOnDrive(CustomLogic.GetVehicleInstanceName(vehicleID));

                // not work,player driving
                if ((data.m_flags & Vehicle.Flags.Congestion) != ((Vehicle.Flags)0) && !playerOnDrive)
                {
                    // Congested cars not driven by the player are removed instead of simulated;
                    // all other cars run CarAI's SimulationStep through base.
                    Singleton<VehicleManager>.instance.ReleaseVehicle(vehicleID);
                }
                else
                {
                    base.SimulationStep(vehicleID, ref data, physicsLodRefPos);
                }
            }
        }
    }
}
