// Stand-in for BepInEx, the game's plug-in loader: only what the plugin uses.
using System.Reflection;

namespace BepInEx
{
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string Name => name;
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>().Name);

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Prints to the console, where BepInEx hands entries to log listeners.
        /// </summary>
        public void LogError(object data) => Console.WriteLine($"[Error: {sourceName}] {data}");
    }
}
