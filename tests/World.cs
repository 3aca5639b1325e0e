// Test helper: the small world the example builds, and the plugin started in it once per run as
// the mod loader starts it. A first start with the companion plugin loaded is refused and kept.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PathofValheimanLevelPlus;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("QuitLast", "LevelPlus.Tests")]

public sealed class QuitLast : ITestCollectionOrderer {
  public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
    collections.OrderBy(collection => collection.DisplayName.EndsWith("QuitTests")).ThenBy(collection => collection.DisplayName, StringComparer.Ordinal);
}

public static class World {
  private sealed class Listener : ILogListener {
    public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Log) Log.Add(eventArgs.Level + " " + eventArgs.Data); }
  }
  public static readonly List<string> Log = new List<string>();
  public static readonly List<string> RefusedLog;
  public static readonly bool RefusedActive;
  public static readonly int RefusedPatches;
  public static readonly GameObject Loader;
  public static readonly Plugin Plugin;
  public static readonly ObjectDB Db;
  public static readonly Player Player;
  public static readonly InventoryGui Gui;
  public static readonly PassiveTree.Progress Progress;
  private static readonly Heightmap.Biome[] Regions = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };

  static World() {
    BepInEx.Logging.Logger.Listeners.Add(new Listener());
    // The companion plugin is loaded: the plugin must refuse to start.
    Chainloader.PluginInfos["belnevan.pov.companion"] = new BepInEx.PluginInfo();
    var refused = new GameObject("Refused").AddComponent<Plugin>();
    refused.gameObject.SendMessage("Start");
    RefusedActive = Plugin.Active;
    RefusedPatches = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
    RefusedLog = Log.ToList(); Log.Clear();
    Chainloader.PluginInfos.Remove("belnevan.pov.companion");
    UnityEngine.Object.Destroy(refused.gameObject);

    // The example's world (item database, scene with the rune carver, a local player), then terrain,
    // world keys and the crafting window.
    Program.BuildWorld();
    Db = ObjectDB.instance;
    new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
    for (int i = 0; i < Regions.Length; i++) {
      var map = new GameObject("Heightmap " + Regions[i]); map.SetActive(false);
      map.transform.position = new Vector3(1000f * i, 0f, 0f);
      map.AddComponent<Heightmap>().m_biome = Regions[i];
      map.SetActive(true);
    }
    Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
    Player = Player.m_localPlayer;
    Progress = new PassiveTree.Progress(Player);

    // The mod loader starts the plugin, then frames run.
    Loader = new GameObject("BepInEx_Manager");
    Plugin = Loader.AddComponent<Plugin>();
    Loader.SendMessage("Start");
    Frames(60);
  }

  /// <summary>Runs frames of one sixtieth of a second each.</summary>
  public static void Frames(int count) {
    for (int i = 0; i < count; i++) { Time.unscaledTime += 1f / 60f; Loader.SendMessage("Update"); }
  }

  /// <summary>Centre of the test terrain of a biome.</summary>
  public static Vector3 At(Heightmap.Biome biome, float y = 0f) => new Vector3(1000f * Array.IndexOf(Regions, biome), y, 0f);

  /// <summary>The database's prefab of that name, made and indexed first when it is new.</summary>
  public static GameObject Prefab(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, Action<ItemDrop.ItemData.SharedData> setup = null) {
    var prefab = Db.GetItemPrefab(name);
    if (prefab != null) return prefab;
    prefab = Program.Item(name);
    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_itemType = type;
    setup?.Invoke(shared);
    Db.m_items.Add(prefab);
    Db.CopyOtherDB(Db);
    return prefab;
  }

  /// <summary>A new item of a prefab, as a drop or a craft makes it.</summary>
  public static ItemDrop.ItemData Item(string prefab, int stack = 1) {
    var made = Db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
    made.m_dropPrefab = Db.GetItemPrefab(prefab);
    made.m_stack = stack;
    return made;
  }

  /// <summary>A new item put into the local player's inventory.</summary>
  public static ItemDrop.ItemData Give(string prefab, int stack = 1) {
    var made = Item(prefab, stack);
    Player.GetInventory().AddItem(made);
    return made;
  }

  /// <summary>A one-handed sword of the given base biome with plain stats and costs.</summary>
  public static GameObject Sword(string name, Heightmap.Biome biome = Heightmap.Biome.Meadows) {
    PassiveTree.Loot.ItemAscension.BaseBiomes[name] = biome;
    return Prefab(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, shared => {
      shared.m_damages.m_slash = 40f; shared.m_damagesPerLevel.m_slash = 4f;
      shared.m_useDurability = true; shared.m_maxDurability = 200f; shared.m_durabilityPerLevel = 50f;
      shared.m_blockPower = 10f; shared.m_deflectionForce = 20f; shared.m_skillType = Skills.SkillType.Swords;
      shared.m_attack = new Attack { m_attackAnimation = "swing", m_attackStamina = 10f, m_attackEitr = 4f };
      shared.m_secondaryAttack = new Attack { m_attackAnimation = "stab", m_attackStamina = 20f };
    });
  }

  public static bool Patched(System.Reflection.MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Id) == true;
}
