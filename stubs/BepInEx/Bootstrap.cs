// A plain stand-in for BepInEx's chainloader: finds the [BepInPlugin] types of an assembly and
// puts each on a GameObject of its own (Awake runs there), leaving it to the frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                var info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                var host = new GameObject("BepInEx_" + info.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                loaded.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return loaded;
        }
    }
}
