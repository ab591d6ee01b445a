// Stand-in for the loader (BepInEx): the plug-in attribute, the plug-in base class and its log.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            // The log is named after the plug-in, as the loader names each plug-in's log.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}
