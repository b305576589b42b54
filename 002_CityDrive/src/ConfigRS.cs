/*
 * Holds the mod's driving moderation factors and per-highway speed settings and stores them as XML
 * through XmlSerializer, in a file resolved against the current working directory. Deserialize
 * falls back to defaults when the file can't be read, and both directions pass the object through
 * hooks that return it unchanged.
 */
using System.IO;
using UnityEngine;
using System.Xml.Serialization;

namespace CityDrive
{
    public class ConfigRS
    {
        public static readonly string configPath = "CityDriveRS.xml";
        public float accelModeration = 0.7f;
        public float brakeModeration = 0.7f;
        public float turningModeration = 1f;
        public float swayModeration = 1f;
        //Highway speed default setting.
        public float h1 = 80f;
        /// <summary>
        /// HighwaySetting reads the h1–h7 fields by name through reflection, and XmlSerializer uses
        /// the same names as XML element names, so renaming one breaks both the lookup and existing
        /// saved files.
        /// </summary>
        public float h2 = 100f;
        public float h3 = 100f;
        public float h4 = 100f;
        public float h5 = 100f;
        public float h6 = 100f;
        public float h7 = 100f;

        public ConfigRS OnPreSerialize(ConfigRS config)
        {
            return config;
        }

        public ConfigRS OnPostDeserialize(ConfigRS config)
        {
            return config;
        }

        public static void Serialize(ConfigRS config)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConfigRS));
            using (StreamWriter streamWriter = new StreamWriter(configPath))
            {
                config.OnPreSerialize(config);
                xmlSerializer.Serialize(streamWriter, config);
            }
        }

        /// <summary>
        /// Any exception from opening or parsing is swallowed; a null result or init = true yields
        /// a fresh default instance, so callers always get a non-null config.
        /// </summary>
        public static ConfigRS Deserialize(bool init = false)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConfigRS));
            ConfigRS config = null;
            try
            {
                using (StreamReader streamReader = new StreamReader(configPath))
                {
                    config = (ConfigRS)xmlSerializer.Deserialize(streamReader);
                }
            }
            catch { }

            if (config == null || init)
            {
                config = new ConfigRS();
            }
            config = config.OnPostDeserialize(config);
            return config;
        }

    }
}
