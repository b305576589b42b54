/*
 * Holds the mod's settings and saves and loads them as XML at configPath. XmlSerializer skips the
 * per-vehicle dictVehicle, so Serialize first calls OnPreSerialize to copy it into arrVehicle,
 * which is the array that gets written. Deserialize reads the file and falls back to a fresh
 * Config when reading fails or init is set. It then calls OnPostDeserialize to rebuild dictVehicle
 * from arrVehicle and add an entry for each vehicle name passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using UnityEngine;

namespace CityDrive
{
    [Serializable]
    [XmlTypeAttribute("CityDrive")]
    public class Config
    {
        /// <summary>
        /// Global switch: every Log method returns without output while this is false.
        /// </summary>
        [XmlIgnoreAttribute]
        public static readonly bool debug = false;

        [XmlAttribute("modName")]
        public static readonly string modName = "City Drive";

        [XmlAttribute("modDescription")]
        public static readonly string modDescription = "( ° o °) !";

        [XmlAttribute("modVersion")]
        public static readonly string modVersion = "1.3";

        public static readonly string configPath = "CityDrive.xml";
        public static readonly string logPath = "CityDrive.log";

        // Основные настройки:
        public bool hideUi = false;

        // Дополнительные параметры мыши:
        public bool invertYAxis = true;

        // Глобальные параметры камеры:
        public float fieldOfView = 40f;
        public float nearClipOnFpv = 0.17f;
        public float cameraSensitivity = 1f;
        public uint viewMode = 1u;
        public bool viewChOnlyHorOnVeh = false;
        public float avpBalance = 0.3f;

        // Настройки ходьбы на автомате:
        public float walkingSpeed = 1f;
        public float groundOffset = 1.8f;
        public bool enableControlOnFollow = false;
        public uint avpStep = 0u;

        // Настройки для ходьбы на целях цели:
        public bool wTargetOnRoad = true;
        public bool wTargetMetro = false;
        public bool wTargetTrain = true;
        public bool wTargetShip = true;
        public bool wTargetPlane = true;
        public bool wTargetBicycle = false;
        public bool wTargetCitizen = false;
        public bool wTargetAnimal = false;
        public bool walkthroughModeManual = false;
        public float walkthroughModeTimer = 30f;
        public bool showRouteLine = false;

        // Дополнительные параметры:
        public uint driveCarId = 1u;
        public string driveCarName = "";

        /// <summary>
        /// Keyed by vehicle name and excluded from XML because XmlSerializer cannot write
        /// dictionaries; arrVehicle carries its contents to and from the file.
        /// </summary>
        [XmlIgnoreAttribute]
        public Dictionary<string, ObjVehicle> dictVehicle = new Dictionary<string, ObjVehicle>();

        /// <summary>
        /// Per-vehicle entry with a name, a three-element offset and a color that defaults to white
        /// with zero alpha. The public parameterless constructor lets XmlSerializer create
        /// instances while reading.
        /// </summary>
        public class ObjVehicle
        {
            [XmlAttribute("name")]
            public string name;
            [XmlElement("offset")]
            public float[] offset = new float[3];
            [XmlElement("color")]
            public Color color = new Color(1f, 1f, 1f, 0f);
            public ObjVehicle() { }
        }

        /// <summary>
        /// Serialized mirror of dictVehicle, filled by OnPreSerialize before saving and read back
        /// by OnPostDeserialize after loading.
        /// </summary>
        public Config.ObjVehicle[] arrVehicle;
        /// <summary>
        /// Rebuilds arrVehicle with one element per dictionary key, naming each element after its
        /// key. The offset array is shared by reference, while Color, a struct, is copied. Any
        /// exception is logged and the config is still returned, possibly with a partly filled
        /// array.
        /// </summary>
        public Config OnPreSerialize(Config config)
        {
            try
            {
                config.arrVehicle = new Config.ObjVehicle[config.dictVehicle.Count];
                int i = 0;
                foreach (KeyValuePair<string, Config.ObjVehicle> entry in config.dictVehicle)
                {
                    config.arrVehicle[i] = new Config.ObjVehicle
                    {
                        name = entry.Key,
                        offset = config.dictVehicle[entry.Key].offset,
                        color = config.dictVehicle[entry.Key].color
                    };
                    i += 1;
                }
            }
            catch (Exception _err)
            {
                Log.AppendText("!Error > OnPreSerialize: " + _err);
            }
            return config;
        }
        /// <summary>
        /// Copies arrVehicle into dictVehicle, skipping names already present, so a duplicated name
        /// keeps its first occurrence. Each name in v_names still missing then gets a default
        /// entry. Example: the file holds A and B and v_names is B and C, so A and B keep their
        /// saved values and C gets offset 0,0,0.
        /// </summary>
        public Config OnPostDeserialize(Config config, string[] v_names)
        {
            try
            {
                if (config.arrVehicle != null)
                {
                    for (uint i = 0; i < config.arrVehicle.Length; i += 1)
                    {
                        string v_name = config.arrVehicle[i].name;
                        if (!config.dictVehicle.ContainsKey(v_name))
                        {
                            config.dictVehicle.Add(v_name, new Config.ObjVehicle());
                            config.dictVehicle[v_name].offset = config.arrVehicle[i].offset;
                            config.dictVehicle[v_name].color = config.arrVehicle[i].color;
                        }
                    }
                }
                for (uint i = 0; i < v_names.Length; i += 1)
                {
                    if (!config.dictVehicle.ContainsKey(v_names[i]))
                    {
                        config.dictVehicle.Add(v_names[i], new Config.ObjVehicle());
                    }
                }
            }
            catch (Exception _err)
            {
                Log.AppendText("!Error > OnPostDeserialize: " + _err);
            }
            return config;
        }

        // Сохранение настроек в XML:
        public static void Serialize(Config config)
        {
            // Must run before serializing so that arrVehicle reflects the current dictionary.
            config = config.OnPreSerialize(config);
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            using (StreamWriter writer = new StreamWriter(configPath))
            {
                serializer.Serialize(writer, config);
            }
        }
        // Загрузка настроек из XML:
        public static Config Deserialize(string[] v_names, bool init = false, Config curr_config = null)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            Config config = null;
            try
            {
                using (StreamReader reader = new StreamReader(configPath))
                {
                    config = (Config)serializer.Deserialize(reader);
                }
            }
            catch { }
            // A missing or unreadable file leaves config null through the empty catch above, which
            // gives defaults. With init set, the file's values are also discarded and dictVehicle
            // becomes a shallow copy of curr_config's, sharing its ObjVehicle objects; curr_config
            // must then be non-null.
            if (config == null || init)
            {
                // CityDrive.xml (файл настроек) не существует, или инициализация:
                config = new Config();
                if (init)
                {
                    // Инициализация (подтягиваем доступнные на данный момент авто):
                    config.dictVehicle = curr_config.dictVehicle.ToDictionary(entry => entry.Key, entry => entry.Value);
                }
            }
            // Обработка настроек:
            config = config.OnPostDeserialize(config, v_names);
            return config;
        }
    }
}
