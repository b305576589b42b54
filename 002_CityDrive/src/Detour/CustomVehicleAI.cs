/*
 * Replaces VehicleAI's non-public CalculateTargetSpeed with a version that sends car AIs to
 * CustomLogic and keeps a plain curve formula for other vehicles. The enabled, activated and
 * _detoured flags, Intitialize and Restore follow the same rules as in CustomPassengerCarAI:
 * changes apply only once activated, the redirect is applied at most once until reverted, and
 * Restore clears everything.
 */
using System.Reflection;
using ColossalFramework;
using UnityEngine;

namespace CityDrive.Detour
{
    public class CustomVehicleAI
    {
        private class Redirection
        {
            public RedirectCallsState state;

            public MethodInfo original;
            public MethodInfo detour;

            public void Redirect() {
                state = RedirectionHelper.RedirectCalls(original, detour);
            }

            public void Revert() {
                RedirectionHelper.RevertRedirect(original, state);
            }
        }

        private static bool _enabled = false;
        private static bool _detoured = false;

        private static Redirection customCalculateTargetSpeed;

        public static bool activated = false;

        public static bool enabled {
            get { return _enabled; }
            set {
                if (_enabled != value) {
                    _enabled = value;
                    if (activated) {
                        Intitialize();
                    }
                }
            }
        }

        public static void Intitialize() {
            if (_enabled && !_detoured) {
                if (customCalculateTargetSpeed == null) {
                    // GetMethod with these flags throws AmbiguousMatchException if more than one
                    // non-public instance overload shares the name.
                    customCalculateTargetSpeed = new Redirection {
                        original = typeof(VehicleAI).GetMethod("CalculateTargetSpeed",
                                                               BindingFlags.Instance | BindingFlags.NonPublic),
                        detour = typeof(VehicleAIDetour).GetMethod("CalculateTargetSpeed",
                                                                   BindingFlags.Instance |
                                                                   BindingFlags.NonPublic)
                    };
                }

                customCalculateTargetSpeed.Redirect();
                _detoured = true;
            } else if (!_enabled && _detoured) {
                customCalculateTargetSpeed.Revert();
                _detoured = false;
            }
        }

        public static void Restore() {
            if (customCalculateTargetSpeed != null && _detoured) {
                customCalculateTargetSpeed.Revert();
                _detoured = false;
            }

            customCalculateTargetSpeed = null;
            _enabled = false;
            activated = false;
        }

        internal class VehicleAIDetour : VehicleAI
        {
            protected override float CalculateTargetSpeed(ushort vehicleID, ref Vehicle data, float speedLimit,
                                                 float curve) {
                // The is check matches any AI deriving from CarAI, and those take the custom path
                // with boosts and road factors.
                if (data.Info.m_vehicleAI is global::CarAI) {
                    return CustomLogic.CalculateTargetSpeed(vehicleID, ref data, speedLimit, curve);
                }

                // Other vehicles get no turningModeration or boost factor: with m_turning 10 and
                // curve 0.01 this is 1000/(1 + 1) + 2 = 502, then it is capped by 8 times the lane
                // limit and by the vehicle's m_maxSpeed.
                float a = 1000f / (1f + curve * 1000f / (base.m_info.m_turning)) + 2f;
                float b = 8f * speedLimit;
                return Mathf.Min(Mathf.Min(a, b), base.m_info.m_maxSpeed);
            }
        }
    }
}
