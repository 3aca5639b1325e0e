// Stand-in for the host mod's loot code (namespace PassiveTree.Loot): rune actions, disenchanting,
// loot materializing and rolling with the affix catalog, item levels, the gear envelope, tags and
// the Lord's Brand ascension with its stat hooks. Plain rules over the item's custom data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.Loot {
  public static class RuneActions {
    public const string IdentifyRune = "PT_RuneIdentify";
    public static bool LastTierUp;
    public static ItemDrop.ItemData LastResult;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Targets(string id) => id == IdentifyRune;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanTarget(string id, ItemDrop.ItemData target) => id == IdentifyRune && Identify.Unidentified(target);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string WhyNot(string id, ItemDrop.ItemData target) => id != IdentifyRune ? "This rune cannot be used." : Identify.Unidentified(target) ? "" : "The item is already identified.";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Apply(string id, ItemDrop.ItemData target, out string why, out string done, Inventory inventory) {
      why = null; done = null; LastTierUp = false; LastResult = null;
      if (!CanTarget(id, target) || inventory == null || !inventory.ContainsItem(target)) { why = WhyNot(id, target); return false; }
      target.m_customData.Remove(Identify.Key);
      LastResult = target; done = "Identified.";
      return true;
    }
  }

  public static class Disenchant {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Can(ItemDrop.ItemData item) => Potential.Eligible(item);
    /// <summary>Gear gives azurite dust by quality, and one more for rare and better.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Returns(ItemDrop.ItemData item, out string reward, out int amount, out int bonus) {
      reward = "PT_AzuriteDust"; amount = 2 * Math.Max(1, item.m_quality); bonus = Rarity.Of(item) >= ItemRarity.Rare ? 1 : 0;
    }
  }

  public static class LootCatalog {
    public sealed class TierDef {
      public string Id;
      public bool Special;
      public float Weight;
      public int MinLevel = 1, MaxLevel;
      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool Allows(int level) => level >= MinLevel && (MaxLevel <= 0 || level <= MaxLevel);
    }
    public sealed class AffixDef {
      public string Id, RandomProfile, BossEssence;
      public bool Generation = true;
      public List<TierDef> Tiers = new List<TierDef>();
    }
    public static List<AffixDef> Affixes = new List<AffixDef>();
  }

  public static class LootDrops {
    public sealed class Context { public Vector3 Pos; public int Level = 1; public string Biome = ""; }
    public sealed class Reward { public string Prefab; public int Stack = 1; public ItemRarity Rarity; }
    /// <summary>Makes each reward's item of its rarity from the item database and rolls it at the context's level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<ItemDrop.ItemData> Materialize(Context context, List<Reward> rewards, System.Random random) {
      var made = new List<ItemDrop.ItemData>();
      foreach (var reward in rewards) {
        var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(reward.Prefab);
        if (prefab == null) continue;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = reward.Stack;
        CustomData.Put(item, Rarity.Key, (int)reward.Rarity);
        LootRoller.Generate(item, context.Level, reward.Rarity, 1f, random, "drop", out _);
        made.Add(item);
      }
      return made;
    }
  }

  public static class LootRoller {
    /// <summary>Writes the level, rarity, potential and one affix per rarity step onto gear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Generate(ItemDrop.ItemData item, int level, ItemRarity rarity, float luck, System.Random random, string source, out string error) {
      error = null;
      if (!Potential.Eligible(item)) { error = "Only gear is rolled."; return false; }
      CustomData.Put(item, "pt.ilvl", level);
      CustomData.Put(item, Rarity.Key, (int)rarity);
      new GearEnvelope { ItemLevel = level }.Write(item);
      Potential.Set(item, 10 + level / 5, 10 + level / 5);
      var picked = new List<string>();
      foreach (var affix in LootCatalog.Affixes.Take((int)rarity)) {
        var tier = PickTier(affix, level, luck, random);
        if (tier != null) picked.Add(affix.Id + ":" + tier.Id);
      }
      item.m_customData["pt.affixes"] = string.Join(",", picked);
      return true;
    }
    /// <summary>One of the tiers allowed at this level, by weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static LootCatalog.TierDef PickTier(LootCatalog.AffixDef affix, int level, float luck, System.Random random) {
      var allowed = affix.Tiers.Where(tier => tier.Allows(level) && tier.Weight > 0f).ToList();
      if (allowed.Count == 0) return null;
      double roll = random.NextDouble() * allowed.Sum(tier => tier.Weight);
      foreach (var tier in allowed) { roll -= tier.Weight; if (roll < 0) return tier; }
      return allowed[allowed.Count - 1];
    }
  }

  public static class CraftLevel {
    /// <summary>The rolled level, else the base level of the prefab raised by quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Of(ItemDrop.ItemData item) {
      if (item == null) return 0;
      int rolled = CustomData.Int(item, "pt.ilvl", 0);
      return rolled > 0 ? rolled : Valheiman.Api.Items.BaseLevel(CustomData.Prefab(item)) + Math.Max(0, item.m_quality - 1);
    }
  }

  public sealed class GearEnvelope {
    private const string Key = "pt.gear";
    public int ItemLevel;
    public static GearEnvelope Of(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(Key, out var text) ? Decode(text) : null;
    public string Encode() => "ilvl=" + ItemLevel.ToString(CultureInfo.InvariantCulture);
    public static GearEnvelope Decode(string text) =>
      text != null && text.StartsWith("ilvl=") && int.TryParse(text.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? new GearEnvelope { ItemLevel = level } : null;
    public void Write(ItemDrop.ItemData item) { item.m_customData[Key] = Encode(); }
  }

  public sealed class ItemTags {
    private readonly string tag;
    private ItemTags(string tag) { this.tag = tag; }
    public static ItemTags Of(ItemDrop.ItemData item) => new ItemTags(item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Tool ? "tool" : ItemAscension.IsArmour(item) ? "armour" : "weapon");
    public bool Has(string name) => tag == name;
  }

  public static class ItemAscension {
    private const string Key = "pt.ascension";
    public sealed class Data {
      public Heightmap.Biome Biome;
      public bool LevelOnly;
      public HitData.DamageTypes D, DL;
      public float Dur, DurL, Block, BlockL, Defl, DeflL;
    }
    /// <summary>Stat scale of each region against the first.</summary>
    public sealed class References { public float[] Scale; }
    /// <summary>Brand ids and the biome each one ascends to.</summary>
    public static readonly Dictionary<string, Heightmap.Biome> Targets = CustomData.Regions.Skip(1).ToDictionary(biome => "PT_LordBrand" + biome, biome => biome);
    /// <summary>The biome each prefab belongs to; others belong to the Meadows.</summary>
    public static readonly Dictionary<string, Heightmap.Biome> BaseBiomes = new Dictionary<string, Heightmap.Biome>();

    public static int Index(Heightmap.Biome biome) => Array.IndexOf(CustomData.Regions, biome);
    public static Heightmap.Biome BaseBiome(string prefab) => prefab != null && BaseBiomes.TryGetValue(prefab, out var biome) ? biome : Heightmap.Biome.Meadows;
    public static Heightmap.Biome OwnBiome(ItemDrop.ItemData item) => Has(item) ? Of(item).Biome : BaseBiome(CustomData.Prefab(item));
    public static bool Eligible(ItemDrop.ItemData item) => item?.m_dropPrefab != null && Potential.Eligible(item);
    public static bool LevelOnlyKind(ItemDrop.ItemData item) => item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Tool;
    public static bool IsArmour(ItemDrop.ItemData item) {
      var type = item?.m_shared?.m_itemType;
      return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
    }
    public static bool Has(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey(Key);
    public static Data Of(ItemDrop.ItemData item) {
      if (!Has(item) || !Enum.TryParse(item.m_customData[Key], out Heightmap.Biome biome)) return null;
      if (LevelOnlyKind(item)) return new Data { Biome = biome, LevelOnly = true };
      return Compute("pt", biome, item, Build(), Index(BaseBiome(CustomData.Prefab(item))), 0);
    }
    public static int Level(ItemDrop.ItemData item) { var data = Of(item); return data == null ? 0 : BiomeLevels.Of(data.Biome); }
    public static References Build() => new References { Scale = CustomData.Regions.Select((biome, index) => 1f + 0.5f * index).ToArray() };
    /// <summary>The prefab's own stats as if it belonged to the given biome, counted from its origin region.</summary>
    public static Data Compute(string source, Heightmap.Biome biome, ItemDrop.ItemData item, References references, int origin, int extraSteps) {
      var shared = item.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
      int target = Math.Min(references.Scale.Length - 1, Index(biome) + extraSteps);
      float factor = references.Scale[target] / references.Scale[Math.Max(0, origin)];
      bool armour = IsArmour(item);
      return new Data {
        Biome = biome,
        D = ScaleCombat(shared.m_damages, factor * ItemBaseRolls.Damage(item)), DL = ScaleCombat(shared.m_damagesPerLevel, factor * ItemBaseRolls.DamagePerLevel(item)),
        Dur = shared.m_maxDurability * factor, DurL = shared.m_durabilityPerLevel * factor,
        Block = (armour ? shared.m_armor : shared.m_blockPower) * factor, BlockL = (armour ? shared.m_armorPerLevel : shared.m_blockPowerPerLevel) * factor,
        Defl = armour ? 0f : shared.m_deflectionForce * factor, DeflL = armour ? 0f : shared.m_deflectionForcePerLevel * factor
      };
    }
    public static HitData.DamageTypes ScaleCombat(HitData.DamageTypes damage, float factor) => Add(default, damage, factor);
    private static HitData.DamageTypes Add(HitData.DamageTypes a, HitData.DamageTypes b, float times) {
      a.m_damage += b.m_damage * times; a.m_blunt += b.m_blunt * times; a.m_slash += b.m_slash * times; a.m_pierce += b.m_pierce * times;
      a.m_chop += b.m_chop * times; a.m_pickaxe += b.m_pickaxe * times; a.m_fire += b.m_fire * times; a.m_frost += b.m_frost * times;
      a.m_lightning += b.m_lightning * times; a.m_poison += b.m_poison * times; a.m_spirit += b.m_spirit * times;
      return a;
    }
    /// <summary>The host's rule for a first brand: eligible gear, not yet ascended, to a higher biome than its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanApply(string target, ItemDrop.ItemData item, ref string message) {
      if (!Targets.TryGetValue(target ?? "", out var biome) || !Eligible(item)) { message = "This brand cannot be used on that item."; return false; }
      if (Has(item)) { message = "The item is already ascended."; return false; }
      if (Index(biome) <= Index(BaseBiome(CustomData.Prefab(item)))) { message = "Use a brand for a higher biome."; return false; }
      return true;
    }
    /// <summary>Stores the ascension and gives the item its own raised shared stats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Apply(string target, ItemDrop.ItemData item, ref string message) {
      if (!CanApply(target, item, ref message)) return false;
      item.m_customData[Key] = Targets[target].ToString();
      var data = Of(item);
      if (!data.LevelOnly) {
        var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(item.m_shared, null);
        shared.m_damages = data.D; shared.m_damagesPerLevel = data.DL; shared.m_maxDurability = data.Dur; shared.m_durabilityPerLevel = data.DurL;
        item.m_shared = shared;
      }
      ItemAffixes.Invalidate(item);
      message = "Ascended.";
      return true;
    }

    public static class Damage {
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result) {
        var data = Of(__instance);
        if (data != null && !data.LevelOnly) __result = Add(data.D, data.DL, Math.Max(0, quality - 1));
      }
    }
    public static class Durability {
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result) {
        var data = Of(__instance);
        if (data != null && !data.LevelOnly) __result = data.Dur + Math.Max(0, quality - 1) * data.DurL;
      }
    }
    public static class Block {
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result) {
        var data = Of(__instance);
        if (data != null && !data.LevelOnly) __result = data.Block + Math.Max(0, quality - 1) * data.BlockL;
      }
    }
    public static class ArmourValue {
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result) {
        var data = Of(__instance);
        if (data != null && !data.LevelOnly) __result = data.Block + Math.Max(0, quality - 1) * data.BlockL;
      }
    }
    public static class Deflection {
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result) {
        var data = Of(__instance);
        if (data != null && !data.LevelOnly) __result = data.Defl + Math.Max(0, quality - 1) * data.DeflL;
      }
    }
    /// <summary>Maximum durability at a quality, ascended or not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float PlainDurability(ItemDrop.ItemData item, int quality) {
      var data = Of(item);
      return data == null || data.LevelOnly
        ? item.m_shared.m_maxDurability + Math.Max(0, quality - 1) * item.m_shared.m_durabilityPerLevel
        : data.Dur + Math.Max(0, quality - 1) * data.DurL;
    }
  }
}
