/*
 * Applies the per-highway speed settings from ConfigRS to the game's road prefabs. The constructor
 * captures the main CityDrive instance in a static field and at once applies every configured
 * speed. setHighwaySpeed can later be called with one key such as "h5" to reapply just that type
 * and save the config. Each loaded NetInfo prefab is matched to a key by substrings of its name,
 * and the configured value, divided by 50, is written to its vehicle lanes' speed limits and to
 * its average vehicle lane speed.
 */
using System;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;

namespace CityDrive
{
    public class HighwaySetting
    {
        public static CityDrive mainInstance;

        /// <summary>
        /// Maps each ConfigRS field name to the text searched for in prefab names; several values
        /// contain one another, which is why the order of the checks below matters.
        /// </summary>
        private static Dictionary<string, string> dictHighwayNames = new Dictionary<string, string>()
        {
            { "h1", "HighwayRamp"},{ "h2", "Highway"},{ "h3", "Small Rural Highway"},{ "h4", "Rural Highway"},
            { "h5", "Four-Lane Highway"},{ "h6", "Five-Lane Highway"},{ "h7", "Large Highway"}
        };
        public HighwaySetting()
        {
            // mainInstance is static, so constructing another HighwaySetting replaces it for every
            // caller.
            mainInstance = CityDrive.thisInstance;
            setHighwaySpeed();
        }

        /// <summary>
        /// Search networkInfo and set highway speed form the config file.
        /// </summary>
        /// <param name="key"></param>
        public void setHighwaySpeed(string key = null)
        {
            int prefabCount = PrefabCollection<NetInfo>.PrefabCount();
            for (int i = 0; i < prefabCount; ++i)
            {
                // Errors are caught per prefab, so a failing prefab is logged and the scan goes on
                // with the next.
                try
                {
                    // Stays empty when a prefab matches no requested type, and such prefabs are
                    // left untouched.
                    string hwName = "";
                    NetInfo item = PrefabCollection<NetInfo>.GetPrefab((uint)i);

                    if (item == null) { continue; }

                    #region Search highway id
                    if (key == null)
                    {
                        // Names are tested from most to least specific: "Highway" is contained in
                        // every other name and comes last, and "Small Rural Highway" comes before
                        // "Rural Highway", which it contains, so it lands on h3 rather than h4 or
                        // h2.
                        if (item.name.Contains(dictHighwayNames["h1"]))
                        {
                            // 1 = HighwayRamp
                            hwName = "h1";
                        }
                        else if (item.name.Contains(dictHighwayNames["h3"]))
                        {
                            // 3 = Small Rural Highway
                            hwName = "h3";
                        }
                        else if (item.name.Contains(dictHighwayNames["h4"]))
                        {
                            // 4 = Rural Highway
                            hwName = "h4";
                        }
                        else if (item.name.Contains(dictHighwayNames["h5"]))
                        {
                            // 5 = Four-Lane Highway
                            hwName = "h5";
                        }
                        else if (item.name.Contains(dictHighwayNames["h6"]))
                        {
                            // 6 = Five-Lane Highway
                            hwName = "h6";
                        }
                        else if (item.name.Contains(dictHighwayNames["h7"]))
                        {
                            // 7 = Large Highway
                            hwName = "h7";
                        }
                        else if (item.name.Contains(dictHighwayNames["h2"]))
                        {
                            // 2 = Highway
                            hwName = "h2";
                        }
                        else { continue; }
                    }
                    else {
                        if (key == "h2")
                        {
                            // Only when the name matches plain "Highway" and none of the other highway types, apply speed config.
                            if (!item.name.Contains(dictHighwayNames["h1"]) &&
                                !item.name.Contains(dictHighwayNames["h3"]) &&
                                !item.name.Contains(dictHighwayNames["h4"]) &&
                                !item.name.Contains(dictHighwayNames["h5"]) &&
                                !item.name.Contains(dictHighwayNames["h6"]) &&
                                !item.name.Contains(dictHighwayNames["h7"]) &&
                                item.name.Contains(dictHighwayNames["h2"])) {
                                hwName = "h2";
                            }
                        }
                        else {
                            // A key missing from the dictionary throws KeyNotFoundException, which
                            // is caught and logged once per prefab. As in the full scan, "h4" (Rural
                            // Highway) leaves the "h3" Small Rural Highway alone.
                            if (item.name.Contains(dictHighwayNames[key]) && !(key == "h4" && item.name.Contains(dictHighwayNames["h3"])))
                            {
                                hwName = key;
                            }
                        }
                    }

                    #endregion
                    if (hwName != "")
                    {
                        // A matched prefab without lanes is skipped entirely, including its
                        // average lane speed.
                        if (item.m_lanes == null) { continue; }

                        // Get highway speed settings
                        float hwSpeed = float.Parse(typeof(ConfigRS).GetField(hwName).GetValue(mainInstance.configRS).ToString()) / 50f;
                        #region set speedLimite
                        foreach (NetInfo.Lane lane in item.m_lanes)
                        {
                            if (lane != null)
                            {
                                // Only vehicle lanes get the new limit; lanes of other types keep
                                // theirs.
                                if (lane.m_laneType == NetInfo.LaneType.Vehicle)
                                {
                                    // set speed res by config
                                    lane.m_speedLimit = hwSpeed;
                                }
                            }
                        }
                        #endregion
                        #region set averageVLSpeed
                        // set speed by config file
                        item.m_averageVehicleLaneSpeed = hwSpeed;
                        #endregion
                        #region save highway RS config
                        // When the key has a value, the highway RS setting should be saved.
                        if (key != null)
                        {
                            // Saving happens inside the prefab loop, so it runs once for every
                            // prefab that matches the key.
                            mainInstance.SaveConfigRS();
                        }
                        #endregion

                    }
                }
                catch (Exception e)
                {
                    Log.AppendText("Failed to get highway info. " + e.Message + System.Environment.NewLine + e.StackTrace);
                }
            }
        }
    }
}
