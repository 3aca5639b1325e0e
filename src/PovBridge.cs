/*
 * Helpers the add-on uses to reach the host mod, plus the startup compatibility check. Equipment
 * gathers equipped items from three sources into one set: ItemData fields on Humanoid, the
 * inventory, and the worn, open cells of the host's equipment API. PovCompatibility.Check looks up
 * each required host method by a text signature. It passes only when exactly one declared method
 * matches each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace PathofValheimanLevelPlus {
  public static class PovBridge {
    public static IEnumerable<ItemDrop.ItemData> Equipment(Player player) {
      // A HashSet drops an item found through more than one source; the order of the result is not
      // kept.
      var found = new HashSet<ItemDrop.ItemData>();
      if (player == null) return found;
      foreach (var field in EquipmentItemFields) {
        // Uses fields found by reflection on Humanoid, keeping only items flagged as equipped.
        if (field.GetValue(player) is ItemDrop.ItemData item && item.m_equipped) found.Add(item);
      }
      foreach (var item in player.GetInventory().GetAllItems())
        if (item.m_equipped) found.Add(item);
      foreach (var cell in Valheiman.Api.Equipment.Cells) {
        // Skips cells that are not worn or not open for this player.
        if (!cell.Worn || !Valheiman.Api.Equipment.IsOpen(player, cell.Id)) continue;
        var item = Valheiman.Api.Equipment.ItemIn(player, cell.Id);
        if (item != null) found.Add(item);
      }
      return found;
    }
    public static bool Korean {
      // Only the "Korean" language selects Korean; a missing Localization instance falls back to
      // English.
      get { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean"; }
    }
    public static string Text(string english, string korean) {
      return Korean ? korean : english;
    }
    public static bool HasCompatibleApi() {
      return HasCompatibleApi(out _);
    }
    internal static bool HasCompatibleApi(out string reason) {
      return PovCompatibility.Check(out reason);
    }
    public static string PrefabName(ItemDrop.ItemData item) {
      // Strips Unity's clone suffix, e.g. "Amber(Clone)" becomes "Amber". Returns an empty string
      // when the item or its drop prefab is null.
      return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.Replace("(Clone)", "").Trim() : "";
    }
    /// <summary>
    /// Computed once when the class is initialized, and includes non-public fields.
    /// </summary>
    private static readonly FieldInfo[] EquipmentItemFields = Array.FindAll(
      typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
      field => field.FieldType == typeof(ItemDrop.ItemData));
  }

  internal static class PovCompatibility {
    private const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Each entry lists the declaring type, method name, 1 for static or 0 for instance, return
    /// type, and parameter types joined by "~". Nested types use "/", and by-ref parameters end in
    /// "&amp;".
    /// </summary>
    private static readonly string[] RequiredMethods = {
      "PassiveTree.BiomeLevels|Now|1|System.Int32|Heightmap/Biome",
      "PassiveTree.BiomeLevels|ShareAt|1|System.Single|UnityEngine.Vector3~System.Int32",
      "PassiveTree.BiomeLevels|ShareOfLevel|1|System.Single|System.Int32~System.Int32",
      "PassiveTree.CreatureLevels|AreaLevel|1|System.Int32|UnityEngine.Vector3~System.Boolean",
      "PassiveTree.MonsterPower|Offerings|1|System.Int32|PassiveTree.EnemyDifficulty/Stage",
      "PassiveTree.Loot.ItemAscension|Level|1|System.Int32|ItemDrop/ItemData",
      "PassiveTree.Loot.LootDrops|Materialize|1|System.Collections.Generic.List`1<ItemDrop/ItemData>|PassiveTree.Loot.LootDrops/Context~System.Collections.Generic.List`1<PassiveTree.Loot.LootDrops/Reward>~System.Random",
      "PassiveTree.Loot.LootRoller|Generate|1|System.Boolean|ItemDrop/ItemData~System.Int32~PassiveTree.ItemRarity~System.Single~System.Random~System.String~System.String&",
      "PassiveTree.Loot.LootRoller|PickTier|1|PassiveTree.Loot.LootCatalog/TierDef|PassiveTree.Loot.LootCatalog/AffixDef~System.Int32~System.Single~System.Random",
      "PassiveTree.Loot.LootCatalog/TierDef|Allows|0|System.Boolean|System.Int32",
      "PassiveTree.Loot.RuneActions|Apply|1|System.Boolean|System.String~ItemDrop/ItemData~System.String&~System.String&~Inventory",
      "PassiveTree.RunicCraft.Potential|Of|1|System.Void|ItemDrop/ItemData~System.Int32&~System.Int32&",
      "PassiveTree.RunicCraft.Potential|Set|1|System.Void|ItemDrop/ItemData~System.Int32~System.Int32",
      "PassiveTree.UI.ItemTooltip|Build|1|PassiveTree.UI.ItemTooltip/Model|ItemDrop/ItemData",
      "PassiveTree.UI.ItemTooltip|Show|1|System.Void|PassiveTree.UI.ItemTooltip/Sheet~PassiveTree.UI.ItemTooltip/Model",
      "Valheiman.Api.Items|BaseLevel|1|System.Int32|System.String"
    };
    internal static bool Check(out string reason) {
      try {
        // Host types are resolved from the assembly that contains Progress.
        var assembly = typeof(Progress).Assembly;
        foreach (var required in RequiredMethods) {
          var parts = required.Split('|');
          // "/" becomes "+" to match reflection's nested-type names. throwOnError makes a missing
          // type jump straight to the catch.
          var owner = assembly.GetType(parts[0].Replace('/', '+'), true);
          int matches = owner.GetMethods(Flags).Count(method =>
            method.Name == parts[1] &&
            method.IsStatic == (parts[2] == "1") &&
            NameOf(method.ReturnType) == parts[3] &&
            string.Join("~", method.GetParameters().Select(parameter => NameOf(parameter.ParameterType))) == parts[4]);
          // Zero matches and several matches both fail, so an ambiguous overload is treated like a
          // missing method.
          if (matches != 1) throw new MissingMethodException(owner.FullName, parts[1]);
        }
        reason = null;
        return true;
      } catch (Exception failure) {
        // Only the first failure is reported, using the innermost exception's message.
        reason = failure.GetBaseException().Message;
        return false;
      }
    }
    /// <summary>
    /// Builds the same text form as RequiredMethods, e.g. a List of ItemData becomes
    /// "System.Collections.Generic.List`1&lt;ItemDrop/ItemData&gt;" and an out int becomes
    /// "System.Int32&amp;".
    /// </summary>
    private static string NameOf(Type type) {
      if (type.IsByRef) return NameOf(type.GetElementType()) + "&";
      if (type.IsGenericType) return type.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<" + string.Join(",", type.GetGenericArguments().Select(NameOf)) + ">";
      return type.FullName.Replace('+', '/');
    }
  }
}
