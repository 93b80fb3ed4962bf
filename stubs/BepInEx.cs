// Stand-in for BepInEx (not the real loader): plug-in base class, attributes, paths, logging and the
// plug-in registry. A plug-in made with GameObject.AddComponent<T>() (or plain `new T()`) gets, in its
// constructor as the loader does it, Logger (named after BepInPlugin.Name), Config (a ConfigFile at
// Paths.ConfigPath/<GUID>.cfg) and Info (its entry in Chainloader.PluginInfos, added if missing).
// Host driving: set Paths.ConfigPath (or Paths.SetRoot) before creating the plug-in; add entries to
// Chainloader.PluginInfos to fake other plug-ins; route log output with Logger.ConsoleWriter / Logger.ConsoleLevels / Logger.Listeners.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            System.Version.TryParse(Version, out Version parsed);
            this.Version = parsed ?? new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>Reads the attributes of a plug-in type.</summary>
    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin), true);
        public static IEnumerable<BepInDependency> GetDependencies(Type pluginType) =>
            pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>();
    }

    /// <summary>Folders the loader knows. The host may set any of them (all public here).</summary>
    public static class Paths
    {
        static string root;
        static string config;

        /// <summary>The game folder; defaults to the current directory.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        /// <summary>Defaults to GameRootPath/BepInEx.</summary>
        public static string BepInExRootPath { get => root ?? Path.Combine(GameRootPath, "BepInEx"); set => root = value; }
        /// <summary>Where plug-in .cfg files go; defaults to BepInExRootPath/config (./BepInEx/config).</summary>
        public static string ConfigPath { get => config ?? Path.Combine(BepInExRootPath, "config"); set => config = value; }

        /// <summary>Points BepInExRootPath at the given folder and ConfigPath at its config subfolder.</summary>
        public static void SetRoot(string bepInExRoot) { root = bepInExRoot; config = null; }
    }

    /// <summary>One loaded (or faked) plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public string Location { get; set; } = "";
        public BaseUnityPlugin Instance { get; set; }
        public string TypeName { get; set; }
        public override string ToString() => Metadata == null ? "(no metadata)" : $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>
    /// Base of every plug-in. Logger, Config and Info are set up in the constructor from the
    /// class's BepInPlugin attribute (a class without one gets its type name as GUID and name).
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = MetadataHelper.GetMetadata(type) ?? new BepInPlugin(type.FullName, type.Name, "0.0");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info == null)
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(type).ToArray(),
                    Location = type.Assembly.Location,
                    TypeName = type.FullName,
                };
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Metadata ??= metadata;
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUID → plug-in. A plug-in adds itself when constructed; the host adds others.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>"[Level: Source] message".</summary>
        public override string ToString() => $"[{Level}: {Source?.SourceName}] {Data}";
    }

    /// <summary>A named log source; every message goes to the console and to Logger.Listeners.</summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>Central log hub: sources, listeners and the console output.</summary>
    public static class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        /// <summary>Extra receivers of every message (e.g. a test collecting log lines).</summary>
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        /// <summary>Where "[Level: Source] message" lines are written; null silences the console.</summary>
        public static TextWriter ConsoleWriter { get; set; } = Console.Out;
        /// <summary>Levels written to ConsoleWriter (all by default).</summary>
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All;
        /// <summary>Every message logged through any source, in order, also handy for hosts and tests.</summary>
        public static event Action<LogEventArgs> Logged;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(LogEventArgs args)
        {
            TextWriter writer = ConsoleWriter;
            if (writer != null && (ConsoleLevels & args.Level) != 0)
                lock (writer) writer.WriteLine(args.ToString());
            foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(args.Source, args);
            Logged?.Invoke(args);
        }
    }
}
