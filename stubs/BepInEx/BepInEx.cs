// A plain stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in base
// class, its attribute, and the folder that config files live in.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }
    }

    public static class Paths
    {
        private static string _configPath;

        /// <summary>BepInEx/config under the working directory, as in a game folder.</summary>
        public static string ConfigPath
        {
            get
            {
                if (_configPath == null) _configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(_configPath);
                return _configPath;
            }
            set { _configPath = value; }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }
    }
}
