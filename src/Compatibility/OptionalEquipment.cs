/*
 * Equipment from optional mods that the plugin soft-depends on. Each mod gets a config section
 * named by its id with Enabled and Items ("Prefab:Biome" pairs separated by commas). A listed
 * item is refused while its mod is switched off or not loaded, and otherwise starts in the region
 * of its configured biome. The table is rebuilt only when an Items value changed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PathofValheimanLevelPlus.Progression;

namespace PathofValheimanLevelPlus.Compatibility {
  internal static class OptionalEquipment {
    private static readonly string[] Mods = { "Therzie.Warfare", "Therzie.Armory", "Therzie.Wizardry", "Therzie.Monstrum" };
    private sealed class Source { internal string Mod, Built; internal ConfigEntry<bool> Enabled; internal ConfigEntry<string> Items; }
    private sealed class Listing { internal Source Source; internal int Region; }
    private static readonly List<Source> Sources = new List<Source>();
    private static Dictionary<string, Listing> Listed = new Dictionary<string, Listing>(StringComparer.Ordinal);
    internal static void Initialize(Harmony harmony, ConfigFile config) {
      Shutdown();
      foreach (string mod in Mods)
        Sources.Add(new Source { Mod = mod, Enabled = config.Bind(mod, "Enabled", true, "Supports this mod's listed items."), Items = config.Bind(mod, "Items", "", "Prefab:Biome pairs separated by commas, e.g. SwordIron:Swamp.") });
      EnsureRegistered();
    }
    internal static void EnsureRegistered() {
      if (Sources.TrueForAll(source => source.Built == source.Items.Value)) return;
      var listed = new Dictionary<string, Listing>(StringComparer.Ordinal);
      foreach (var source in Sources) {
        source.Built = source.Items.Value;
        foreach (string pair in (source.Built ?? "").Split(',')) {
          if (pair.Trim().Length == 0) continue;
          string[] parts = pair.Split(':');
          // A biome must parse and name a region; anything else skips this pair only.
          if (parts.Length != 2 || !Enum.TryParse(parts[1].Trim(), true, out Heightmap.Biome biome) || ProgressionPolicy.Region(biome) < 0) {
            Plugin.Log?.LogWarning("선택 장비 지역을 읽지 못했습니다 / Unknown biome for optional item: " + pair.Trim());
            continue;
          }
          listed[parts[0].Trim()] = new Listing { Source = source, Region = ProgressionPolicy.Region(biome) };
        }
      }
      Listed = listed;
    }
    internal static bool Allows(ItemDrop.ItemData item) {
      return !Listed.TryGetValue(NativeItems.Id(item), out var listing) || listing.Source.Enabled.Value && Chainloader.PluginInfos.ContainsKey(listing.Source.Mod);
    }
    internal static bool TryOrigin(ItemDrop.ItemData item, out int origin) {
      origin = 0;
      if (!Listed.TryGetValue(NativeItems.Id(item), out var listing) || !Allows(item)) return false;
      origin = listing.Region;
      return true;
    }
    internal static void Shutdown() { Sources.Clear(); Listed = new Dictionary<string, Listing>(StringComparer.Ordinal); }
  }
}
