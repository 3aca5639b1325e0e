// Stand-in for the BepInEx mod loader: the plugin base class with its logger, config and info,
// the plugin attributes, the loaded-plugin table and an in-memory config file.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string Name { get; }
    /// <summary>
    /// Only the name is kept here, while BepInEx's attribute also exposes the GUID and Version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
  }

  public class PluginInfo {
    public string Location { get; internal set; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
      var metadata = GetType().GetCustomAttribute<BepInPlugin>();
      Info = new PluginInfo { Location = GetType().Assembly.Location };
      Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
      Config = new ConfigFile();
    }
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    /// <summary>Loaded plugins by id; the mod loader fills it before plugins start.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
  }
}

namespace BepInEx.Configuration {
  /// <summary>
  /// Entries live only in memory and are never written to a .cfg file as BepInEx does.
  /// </summary>
  public class ConfigFile {
    private readonly Dictionary<string, object> entries = new Dictionary<string, object>();
    /// <summary>Binding a key again returns the entry already bound to it.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      if (entries.TryGetValue(section + "\n" + key, out var known)) return (ConfigEntry<T>)known;
      var entry = new ConfigEntry<T>(defaultValue);
      entries[section + "\n" + key] = entry;
      return entry;
    }
  }

  public sealed class ConfigEntry<T> {
    internal ConfigEntry(T value) { Value = value; }
    public T Value { get; set; }
  }
}

namespace BepInEx.Logging {
  public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

  public sealed class LogEventArgs : EventArgs {
    public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    public object Data { get; } public LogLevel Level { get; } public ManualLogSource Source { get; }
    public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
  }

  public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

  public static class Logger {
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
  }

  public class ManualLogSource {
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    public void Log(LogLevel level, object data) {
      var args = new LogEventArgs(data, level, this);
      // Every source reaches every listener directly here, while in BepInEx a source reaches
      // listeners only once it is in Logger.Sources.
      foreach (var listener in new List<ILogListener>(Logger.Listeners)) listener.LogEvent(this, args);
    }
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
  }
}
