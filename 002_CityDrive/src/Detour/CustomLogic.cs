/*
 * Computes custom speed limits, acceleration, braking and curve target speeds for vehicles,
 * adjusting them by road type, lane and a boost suffix read from the vehicle's instance name.
 * Intitialize must run first so config is set. CalculateTargetSpeed takes a curve-based speed and
 * caps it with GetCustomSpeedLimit. That method and GetCustomAB both parse the name as
 * "label|suffix" and call getRoadInfo, which maps the current segment's name to a road type and
 * reads the lane index. Highway types 1 to 7 pick per-lane factors from dictSpeedMatrix or
 * dictAccelMatrix, while type 0 uses config moderation values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

namespace CityDrive.Detour {
    public class CustomLogic {
        /// <summary>
        /// Set by Intitialize; GetCustomAB, CalculateTargetSpeed and SwayModeration read its
        /// moderation values and would throw while it is still null.
        /// </summary>
        public static ConfigRS config;

        private static string strConfused;


        /// <summary>
        /// Copies the mod instance's configuration and loads a localized status string; call it
        /// before any method that reads config.
        /// </summary>
        public static void Intitialize() {
            config = CityDrive.thisInstance.configRS;
            strConfused = Locale.Get("VEHICLE_STATUS_CONFUSED");
        }

        /// <summary>
        /// Wraps the vehicle ID in an InstanceID and asks InstanceManager for that instance's name;
        /// the driver marker and boost suffix are read from this text.
        /// </summary>
        public static string GetVehicleInstanceName(ushort vehicleID) {
            InstanceID ins;
            ins = default(InstanceID);
            ins.Vehicle = vehicleID;
            return Singleton<InstanceManager>.instance.GetName(ins);
        }

        /// <summary>
        /// Treats the name as pipe-separated and reports a driver only when the first piece is
        /// exactly "D", so "D|x" gives true while null, "" or "Dx|y" give false.
        /// </summary>
        public static bool IsOnDrive(string strCarOnDrive) {
            bool is_driver = false;

            if (strCarOnDrive != null) {
                string[] seps = strCarOnDrive.Split('|');

                if (seps[0] == "D") {
                    is_driver = true;
                }
            }

            return is_driver;
        }


        ///<Summary>
        /// caculate the speed limit, Unit: always meters/second
        /// When the road speed limit is N km/h, our vehicle speed is calculated by
        /// converting the unit of measurement into M/S.
        ///((N km * 1000) m / (60 * 60) s) * 8 = N * 8 *(1000/ 3600) m/s 
        ///
        ///<param name="boost"> it is NAME_BOOST,eg "City Bus|+"
        /// </Summary>
        public static float GetCustomSpeedLimit(ref Vehicle vehicleData, float speedLimit, string boost = null) {
            float ret;
            // The lane limit is scaled by 8, e.g. speedLimit 1.5 gives max_speed 12; the vehicle's
            // own top speed is taken at 80%.
            float max_speed = speedLimit * 8f;
            float vehicle_speed = vehicleData.Info.m_maxSpeed * 0.8f;

            byte roadType;
            byte lane;

            // The name counts as boosted only when it splits into exactly two pieces, e.g. "City
            // Bus|+" yields suffix "+", while "A|B|C" or a name without a pipe stays unboosted.
            string[] seps = new string[2];
            bool isBoost = false;
            if (boost != null) {
                seps = boost.Split('|');
                if (seps.Length == 2) {
                    isBoost = true;
                }
            }

            if (getRoadInfo(ref vehicleData, out roadType, out lane)) {
                if (isBoost) {
                    float boostK = 1.0f;

                    // On non-highway roads the suffix scales both limits by one factor before the
                    // smaller is taken, e.g. max_speed 8, vehicle_speed 16 and "-" give min(6.4,
                    // 12.8) = 6.4; "+++" ignores the road limit and an unknown suffix ignores the
                    // vehicle's top speed.
                    if (roadType == 0) {
                        switch (seps[1]) {
                        case "--":
                            boostK = 0.6f;
                            ret = Math.Min(max_speed * boostK, vehicle_speed * boostK);
                            break;
                        case "-":
                            boostK = 0.8f;
                            ret = Math.Min(max_speed * boostK, vehicle_speed * boostK);
                            break;
                        case "+":
                            boostK = 1.2f;
                            ret = Math.Min(max_speed * boostK, vehicle_speed * boostK);
                            break;
                        case "++":
                            boostK = 1.4f;
                            ret = Math.Min(max_speed * boostK, vehicle_speed * boostK);
                            break;
                        case "+++":
                            ret = vehicle_speed;
                            break;
                        default:
                            ret = max_speed;
                            break;
                        }

                        return ret;
                    }

                    // On highways a plus suffix lets speed climb past the road limit toward the
                    // vehicle's top speed: with max_speed 8 and vehicle_speed 20, "+" gives 8 +
                    // 12/3 = 12 and "++" gives 8 + 12/3*2 = 16; a vehicle slower than the limit
                    // just uses its own top speed.
                    if (seps[1].Contains("+")) {
                        switch (seps[1]) {
                        case "+":
                            if (max_speed >= vehicle_speed) {
                                ret = vehicle_speed;
                            } else {
                                ret = max_speed + (vehicle_speed - max_speed) / 3;
                            }
                            break;
                        case "++":
                            if (max_speed >= vehicle_speed) {
                                ret = vehicle_speed;
                            } else {
                                ret = max_speed + (vehicle_speed - max_speed) / 3 * 2;
                            }
                            break;
                        case "+++":
                            ret = vehicle_speed;
                            break;
                        default:
                            ret = vehicle_speed;
                            break;
                        }
                    } else {
                        // Suffixes without a plus, such as "=", keep boostK at 1; the road limit
                        // is first scaled by the lane's factor, indexed by road type and then
                        // lane.
                        switch (seps[1]) {
                        case "--":
                            boostK = 0.6f;
                            break;
                        case "-":
                            boostK = 0.8f;
                            break;
                        }

                        ret = Math.Min((max_speed * dictSpeedMatrix[roadType][lane]) * boostK,
                                       vehicle_speed * boostK);
                    }
                } else {
                    if (roadType == 0) {
                        ret = Math.Min(max_speed, vehicle_speed);
                    } else {
                        // Unboosted highway vehicles get the per-lane factor, e.g. type 2 lane 0
                        // holds 1.08, so max_speed 8 becomes 8.64 before the cap by vehicle_speed.
                        ret = Math.Min(max_speed * dictSpeedMatrix[roadType][lane], vehicle_speed);
                    }
                }
            } else {
                // When the road cannot be read, the cap uses the unreduced m_maxSpeed rather than
                // the 80% vehicle_speed.
                ret = Math.Min(max_speed, vehicleData.Info.m_maxSpeed);
            }

            return ret;
        }

        /// <summary>
        /// Starts from the vehicle info's acceleration and braking and changes them using the same
        /// suffix parsing and road lookup as GetCustomSpeedLimit; any unmatched case keeps the base
        /// values.
        /// </summary>
        public static void GetCustomAB(ref Vehicle vehicleData, out float acceleration, out float braking, string boost = null) {
            acceleration = vehicleData.Info.m_acceleration;
            braking = vehicleData.Info.m_braking;

            byte roadType;
            byte lane;

            string[] seps = new string[2];
            bool isBoost = false;
            if (boost != null) {
                seps = boost.Split('|');
                if (seps.Length == 2) {
                    isBoost = true;
                }
            }

            if (getRoadInfo(ref vehicleData, out roadType, out lane)) {
                if (isBoost) {
                    // On ordinary roads most suffixes combine the config moderation factors with a
                    // suffix factor, e.g. "--" gives a quarter of the moderated acceleration and
                    // 1.25 times the moderated braking.
                    if (roadType == 0) {
                        switch (seps[1]) {
                        case "--":
                            acceleration = acceleration * config.accelModeration * 0.25f;
                            braking = braking * config.brakeModeration * 1.25f;
                            break;
                        case "-":
                            acceleration = acceleration * config.accelModeration * 0.5f;
                            braking = braking * config.brakeModeration;
                            break;
                        case "=":
                            acceleration = acceleration * config.accelModeration;
                            braking = braking * config.brakeModeration;
                            break;
                        case "+":
                            acceleration = acceleration * config.accelModeration;
                            braking = braking * config.brakeModeration;
                            break;
                        case "++":
                            acceleration = acceleration * config.accelModeration * 1.15f;
                            braking = braking * config.brakeModeration * 1.2f;
                            break;
                        // "+++" skips moderation and grows acceleration with its fourth power: a
                        // base of 2 becomes 2 + 16*0.22 = 5.52.
                        case "+++":
                            acceleration = acceleration + acceleration * acceleration * acceleration * acceleration * 0.22f;
                            braking = braking * 1.5f;
                            break;
                        default:
                            break;
                        }

                        return;
                    }

                    // Highway boosts ignore config moderation; "+" and "=" reach default and keep
                    // the base values, and "++" uses half the fourth-power term of "+++".
                    switch (seps[1]) {
                    case "--":
                        acceleration = acceleration * 0.25f;
                        braking = braking * 1.25f;
                        break;
                    case "-":
                        acceleration = acceleration * 0.5f;
                        braking = braking;
                        break;
                    case "++":
                        acceleration = acceleration + acceleration * acceleration * acceleration * acceleration * 0.11f;
                        braking = braking * 1.25f;
                        break;
                    case "+++":
                        acceleration = acceleration + acceleration * acceleration * acceleration * acceleration * 0.22f;
                        braking = braking * 1.5f;
                        break;
                    default:
                        break;
                    }
                } else {
                    if (roadType == 0) {
                        // Unboosted vehicles on ordinary roads are moderated and then capped at 1
                        // for acceleration and 2 for braking.
                        acceleration = Math.Min(1, acceleration * config.accelModeration);
                        braking = Math.Min(2, braking * config.brakeModeration);
                    } else {
                        // On highways both values are scaled by the same per-lane factor from
                        // dictAccelMatrix.
                        acceleration = acceleration * dictAccelMatrix[roadType][lane];
                        braking = braking * dictAccelMatrix[roadType][lane];
                    }
                }
            } else {
                acceleration = acceleration * 1f;
                braking = braking * 1f;
            }
        }

        //get the target speed from the curve; a sharper curve leads to a smaller target speed
        public static float CalculateTargetSpeed(ushort vehicleID, ref Vehicle data, float speedLimit, float curve) {
            string boost = GetVehicleInstanceName(vehicleID);

            string[] seps = new string[2];
            bool isBoost = false;
            if (boost != null) {
                seps = boost.Split('|');
                if (seps.Length == 2) {
                    isBoost = true;
                }
            }

            // Plus suffixes raise the turning factor so the vehicle takes curves faster; other
            // suffixes and unboosted names keep 1.
            float turning_K = 1f;
            if (isBoost) {
                switch (seps[1]) {
                case "+":
                    turning_K = 1.1f;
                    break;
                case "++":
                    turning_K = 1.2f;
                    break;
                case "+++":
                    turning_K = 1.4f;
                    break;
                default:
                    turning_K = 1.0f;
                    break;
                }
            }

            // A sharper curve enlarges the denominator and lowers the speed: with
            // turningModeration 1, m_turning 10, turning_K 1 and curve 0.01 this gives 1000/(1 +
            // 10/10) + 2 = 502, and at curve 0 it gives 1002; the smaller of this and the custom
            // limit is returned, with the full name passed on so the suffix is parsed again.
            return Mathf.Min(1000 * config.turningModeration / (1 + curve * 1000 / (data.Info.m_vehicleAI.m_info.m_turning * turning_K)) + 2f,
                             GetCustomSpeedLimit(ref data, speedLimit, boost));
        }

        private static bool getRoadInfo(ref Vehicle vehicleData, out byte roadType, out byte laneId) {
            try {

                // Halving m_pathPositionIndex gives the position within the current path unit; the
                // path unit, segment and lane are then read from the game's buffers.
                int index = (int)vehicleData.m_pathPositionIndex >> 1;
                PathUnit.Position position = Singleton<PathManager>.instance.m_pathUnits.
                    m_buffer[(int)vehicleData.m_path].GetPosition(index);

                NetInfo segInfo = Singleton<NetManager>.instance.m_segments.m_buffer[(int)position.m_segment].Info;
                String strRoadName = segInfo.name;

                roadType = GetRoadType(strRoadName);
                laneId = position.m_lane;

                return true;
            } catch {
                roadType = 0;
                laneId = 0;
                return false;
            }
        }

        /// <summary>
        /// Checks run from most to least specific because names overlap: "Small Rural Highway" also
        /// contains "Rural Highway" and every highway name contains "Highway", so reordering would
        /// misclassify them. Names without "Highway" give 0.
        /// </summary>
        private static byte GetRoadType(string segName) {
            byte initial = 0;

            if (segName.Contains("HighwayRamp")) {
                return 1;
            }

            if (segName.Contains("Small Rural Highway")) {
                return 3;
            }

            if (segName.Contains("Rural Highway")) {
                return 4;
            }

            if (segName.Contains("Four-Lane Highway")) {
                return 5;
            }

            if (segName.Contains("Five-Lane Highway")) {
                return 6;
            }

            if (segName.Contains("Large Highway")) {
                return 7;
            }

            if (segName.Contains("Highway")) {
                return 2;
            }

            return initial;
        }

        public static bool EnbaleIntersect() {
            return CityDrive.thisInstance.enbaleIntersect;
        }

        /// <summary>
        /// 摇摆强度计算系数
        /// </summary>
        public static float SwayModeration() {
            // E.g. a swayModeration of 2 gives a sway factor of 1.
            float ret = 0.5f * config.swayModeration;
            return ret;
        }

        /// <summary>
        /// factor of max speed, 1 is highest
        /// </summary>
        private static Dictionary<byte, float[]> dictSpeedMatrix = new Dictionary<byte, float[]> {
            { 1, new [] { 1.0f, 0f, 0f, 0f, 0f, 0f, 0f,0f } },
            { 2, new [] { 1.08f, .98f, .95f, 0f, 0f, 0f, 0f,0f } },
            { 3, new [] { 0f,  0f, .99f, .99f, 0f, 0f ,0f,0f}},
            { 4, new [] { 0f, 0f, 1.05f, .95f, 0f, 0f,0f,0f } },
            { 5, new [] { 1.08f, 1f, .92f, 0f, 0f, 0f, .9f,0f} },
            { 6, new [] { 0f, 0f, 1.08f, 1f, .98f, .95f, .9f,0f } },
            { 7, new [] { 0f, 0f, 1.08f,1.05f, .98f, .95f, .92f, .9f }}
        };

        /// <summary>
        /// factor of acclerate or factor of brake, 1 is highest
        /// </summary>
        private static Dictionary<byte, float[]> dictAccelMatrix = new Dictionary<byte, float[]> {
            { 1, new [] { 0.98f, 0, 0, 0, 0, 0, 0, 0 } },
            { 2, new [] { 0.98f, .92f, .86f, 0, 0, 0, 0,0} },
            { 3, new [] { 0, 0, .98f, .98f, 0, 0, 0,0 }},
            { 4, new [] { 0, 0, 0.98f, .86f, 0, 0, 0,0} },
            { 5, new [] { 0.98f, .92f, .86f, 0, 0, 0, 0.98f,0 } },
            { 6, new [] { 0, 0, .98f, .92f, .92f, .86f, .86f ,0} },
            { 7, new [] { 0, 0, .98f, .98f, .92f, .92f, .86f, .86f }}
        };
    }
}
