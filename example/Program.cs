// The start: builds a small world as the game would (item database, scene with the rune carver,
// a local player, localization), starts the plugin as the mod loader does, runs a few seconds of
// frames, prints what the plugin registered, and quits.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using PathofValheimanLevelPlus;
using UnityEngine;

public static class Program {
  private sealed class LogPrinter : ILogListener {
    public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.WriteLine(eventArgs);
  }

  /// <summary>An item prefab as the game has it: a GameObject with an ItemDrop pointing back at it.</summary>
  public static GameObject Item(string name) {
    var prefab = new GameObject(name);
    var drop = prefab.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
    drop.m_itemData.m_dropPrefab = prefab;
    return prefab;
  }

  /// <summary>The game's world: an item database, the network scene with the host mod's rune carver and a local player.</summary>
  public static void BuildWorld() {
    Localization.instance = new Localization();
    var database = new GameObject("ObjectDB"); database.SetActive(false);
    var db = database.AddComponent<ObjectDB>();
    foreach (string name in new[] { "Amber", "Resin", "Stone", "BoneFragments", "Flint", "SurtlingCore", "PT_AzuriteDust", "Ooze", "Crystal", "FreezeGland",
      "PT_DivineAzuriteDust", "Silver", "BlackMetal", "PT_CorruptedAzuriteDust", "Grausten", "GiantBloodSack" }) db.m_items.Add(Item(name));
    database.SetActive(true);
    var network = new GameObject("ZNetScene"); network.SetActive(false);
    var carver = new GameObject(PassiveTree.RuneCarverTable.PrefabName);
    carver.AddComponent<CraftingStation>().m_name = "$piece_runecarver";
    network.AddComponent<ZNetScene>().m_prefabs.Add(carver);
    network.SetActive(true);
    var body = new GameObject("Player");
    body.AddComponent<ZNetView>();
    Player.m_localPlayer = body.AddComponent<Player>();
  }

  private static void Main() {
    BepInEx.Logging.Logger.Listeners.Add(new LogPrinter());
    BuildWorld();
    // The mod loader: a new GameObject with the plugin (Awake), then Start and a frame loop.
    var loader = new GameObject("BepInEx_Manager");
    loader.AddComponent<Plugin>();
    loader.SendMessage("Start");
    for (int frame = 0; frame < 240; frame++) { Time.unscaledTime += 1f / 60f; loader.SendMessage("Update"); }

    System.Console.WriteLine("Plugin.Active: " + Plugin.Active);
    System.Console.WriteLine("Items:");
    foreach (var prefab in ObjectDB.instance.m_items.Where(prefab => prefab.name.StartsWith("LP_")))
      System.Console.WriteLine("  " + prefab.name + ": " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
    System.Console.WriteLine("Recipes:");
    foreach (var recipe in ObjectDB.instance.m_recipes.Where(recipe => recipe.name.StartsWith("LP_Recipe")))
      System.Console.WriteLine("  " + recipe.name + " at " + recipe.m_craftingStation.m_name + ": " + string.Join(", ", recipe.m_resources.Select(part => part.m_amount + " " + part.m_resItem.name)));
    UnityEngine.Object.Destroy(loader);
    System.Console.WriteLine("Plugin.Active after quit: " + Plugin.Active);
  }
}
