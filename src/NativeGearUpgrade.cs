/*
 * Reworks the host mod's gear crafting so the ascension glyph raises LevelPlus levels and the
 * biome brand can be applied more than once. Initialize resolves host static methods by exact
 * signature and attaches the hooks. The glyph's level read is redirected to the LevelPlus glyph
 * base; a prefix computes the new level and a postfix restores the host's level mark, then writes
 * that level. For brands, CanRepeatBrand replaces the host check, BeforeBrand snapshots the item,
 * AfterBrand records level, potential cost and brand count, and a finalizer rolls the snapshot
 * back if Apply throws. Each prefix hands its snapshot to the matching postfix through Harmony's
 * __state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PathofValheimanLevelPlus.Compatibility;
using PathofValheimanLevelPlus.Progression;
using UnityEngine;
namespace PathofValheimanLevelPlus {
  internal static class NativeGearUpgrade {
    private const string AscensionGlyph = "PT_GlyphAscension";
    private const string NativeLevelMark = "pt.rc.level";
    private const string BrandCountKey = "levelplus.lord-brand.count.v1";
    private const int GlyphGain = 5;
    private const int MaximumBrands = 3;
    /// <summary>
    /// Bound once in Initialize; these hooks assume Initialize has already run.
    /// </summary>
    private static Func<ItemDrop.ItemData, bool> Eligible;
    private static Func<Heightmap.Biome, int> BiomeIndex;
    internal static void Initialize(Harmony harmony) {
      var item = typeof(ItemDrop.ItemData);
      // Parameter list shared by CanApply and Apply: target id, item, and a by-ref message string.
      var apply = new[] { typeof(string), item, typeof(string).MakeByRefType() };
      Eligible = (Func<ItemDrop.ItemData, bool>)Required(typeof(ItemAscension), "Eligible", typeof(bool), item).CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>));
      BiomeIndex = (Func<Heightmap.Biome, int>)Required(typeof(ItemAscension), "Index", typeof(int), typeof(Heightmap.Biome)).CreateDelegate(typeof(Func<Heightmap.Biome, int>));
      harmony.Patch(Required(typeof(Craft), "CurrentLevel", typeof(int), item), postfix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(GlyphLevel)));
      harmony.Patch(Required(typeof(Craft), "DoGlyph", typeof(bool), typeof(Craft.Plan), item, typeof(System.Random), typeof(Craft.Outcome)), prefix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(BeforeGlyph)), postfix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(AfterGlyph)));
      harmony.Patch(Required(typeof(ItemAscension), "CanApply", typeof(bool), apply), prefix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(CanRepeatBrand)));
      harmony.Patch(Required(typeof(ItemAscension), "Apply", typeof(bool), apply), prefix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(BeforeBrand)), postfix: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(AfterBrand)) { priority = Priority.Last }, finalizer: new HarmonyMethod(typeof(NativeGearUpgrade), nameof(RestoreFailedBrand)));
    }
    /// <summary>
    /// Throws instead of returning null, so a changed host signature makes Initialize fail. A
    /// method that is not static or has another return type counts as missing.
    /// </summary>
    private static MethodInfo Required(Type owner, string name, Type result, params Type[] args) {
      var method = AccessTools.DeclaredMethod(owner, name, args);
      if (method == null || !method.IsStatic || method.ReturnType != result) throw new MissingMethodException(owner.FullName, name);
      return method;
    }
    /// <summary>
    /// Only items on LevelPlus levels are redirected; all others keep the host's value.
    /// </summary>
    private static void GlyphLevel(ItemDrop.ItemData __0, ref int __result) { if (ProgressionSystem.UsesLevelPlusLevels(__0)) __result = ProgressionSystem.GetGlyphBase(__0); }
    private sealed class GlyphChange { internal int NewLevel; internal bool HadMark; internal string PreviousMark; }
    private static void BeforeGlyph(Craft.Plan __0, ItemDrop.ItemData __1, out GlyphChange __state) {
      __state = null;
      // Only the ascension glyph on a LevelPlus item is handled. Anything else leaves __state
      // null, and the postfix then does nothing.
      if (__0?.Main?.Id != AscensionGlyph || !ProgressionSystem.UsesLevelPlusLevels(__1)) return;
      int current = ProgressionSystem.GetGlyphBase(__1), ceiling = ItemMarks.LevelCap;
      if (current >= ceiling) return;
      string previous = null;
      // Example: base 47 with a cap of 50 gives min(50, 52) = 50. The current level mark is saved,
      // or its absence noted, so the postfix can restore it exactly.
      __state = new GlyphChange { NewLevel = Math.Min(ceiling, current + GlyphGain), HadMark = __1.m_customData != null && __1.m_customData.TryGetValue(NativeLevelMark, out previous), PreviousMark = previous };
    }
    private static void AfterGlyph(ItemDrop.ItemData __1, bool __result, GlyphChange __state) {
      // Nothing changes when the glyph failed or the prefix skipped the item.
      if (!__result || __state == null) return;
      // Puts the mark back to its pre-glyph state before storing the new level through
      // ProgressionSystem.
      if (__state.HadMark) __1.m_customData[NativeLevelMark] = __state.PreviousMark; else __1.m_customData?.Remove(NativeLevelMark);
      ProgressionSystem.SetGlyphBase(__1, __state.NewLevel);
    }
    private static int BrandCount(ItemDrop.ItemData item) {
      if (!ItemAscension.Has(item)) return 0;
      // An ascended item without a readable positive count is counted as one brand; an item with
      // no ascension counts as zero.
      if (!item.m_customData.TryGetValue(BrandCountKey, out var raw) || !int.TryParse(raw, out var value) || value <= 0) return 1;
      return value;
    }
    /// <summary>
    /// Snapshot of everything Apply may change, used both to finish a brand and to undo a failed
    /// one.
    /// </summary>
    private sealed class BrandChange {
      internal int Count;
      internal int Level;
      internal int Potential;
      internal int Maximum;
      internal int Quality;
      internal float Durability;
      internal float WearRatio;
      internal ItemDrop.ItemData.SharedData Shared;
      internal Dictionary<string, string> Data;
    }
    /// <summary>
    /// Returning true lets the host's CanApply run. Returning false replaces its result with
    /// __result and the message in __2.
    /// </summary>
    private static bool CanRepeatBrand(string __0, ItemDrop.ItemData __1, ref string __2, ref bool __result) {
      Heightmap.Biome biome;
      // Unknown targets and items that are disallowed or ineligible fall through to the host's own
      // check.
      if (__1 == null || string.IsNullOrEmpty(__0) || !ItemAscension.Targets.TryGetValue(__0, out biome) || !OptionalEquipment.Allows(__1) || !Eligible(__1)) return true;
      if (ItemLock.Legendary(__1)) return true;
      int current = ProgressionSystem.DisplayedLevel(__1), required = BiomeLevels.Of(biome);
      // Level gate: GrowthCurvePolicy compares the item's displayed level with the biome's target
      // level.
      if (!GrowthCurvePolicy.CanApplyLordBrand(current, required)) {
        __result = false; __2 = NativeItems.Text($"장비 레벨 {current}은(는) 낙인 대상 레벨 {required}보다 낮아야 합니다.", $"Item level {current} must be below the Lord's Brand target level {required}."); return false;
      }
      if (!ItemAscension.Has(__1)) return true;
      var data = ItemAscension.Of(__1); if (data == null) return true;
      // From here on, an already ascended item never reaches the host check.
      int count = BrandCount(__1); __result = false;
      // Refusals are checked in this order: brand limit, then whether the target biome ranks above
      // the current one, then potential.
      if (count >= MaximumBrands) __2 = NativeItems.Text("이 장비는 이미 군주 낙인으로 세 번 승격했습니다.", "This item has already received three Lord's Brands.");
      else if (BiomeIndex(biome) <= BiomeIndex(data.Biome)) __2 = NativeItems.Text("현재 승격 지역보다 높은 지역의 군주 낙인을 사용해야 합니다.", "Use a Lord's Brand for a higher biome.");
      else {
        int cost = GrowthCurvePolicy.LordBrandCost(count); CrystalSystem.ReadPotential(__1, out int potential, out _);
        // Example: cost 10 with potential 7 is refused unless overdraft is on. Overdraft still
        // needs potential above zero, so potential 0 is always refused.
        __result = potential >= cost || potential > 0 && Craft.Me().Overdraft;
        __2 = __result ? null : NativeItems.Text($"잠재력이 부족합니다. 필요 {cost}, 남은 양 {potential}", $"Not enough potential. Required {cost}, remaining {potential}");
      }
      return false;
    }
    private static void BeforeBrand(string __0, ItemDrop.ItemData __1, out BrandChange __state) {
      __state = null;
      // Same filters as CanRepeatBrand. Any miss leaves __state null, so neither the postfix nor
      // the finalizer touches the item.
      if (__1 == null || string.IsNullOrEmpty(__0) || !ItemAscension.Targets.TryGetValue(__0, out var biome) || !OptionalEquipment.Allows(__1) || !Eligible(__1) || ItemLock.Legendary(__1)) return;
      // Custom data is copied so it can be restored even if Apply edits the dictionary in place.
      // The wear ratio is clamped to 0..1 and set to 1 for items without durability.
      __state = new BrandChange { Count = BrandCount(__1), Level = BiomeLevels.Of(biome), Quality = __1.m_quality, Durability = __1.m_durability, WearRatio = __1.m_shared?.m_useDurability == true ? Mathf.Clamp01(__1.GetDurabilityPercentage()) : 1f, Shared = __1.m_shared, Data = __1.m_customData == null ? null : new Dictionary<string, string>(__1.m_customData) };
      // Potential is read only for a repeat brand still under the limit, because a first brand
      // costs nothing.
      if (__state.Count > 0 && __state.Count < MaximumBrands) CrystalSystem.ReadPotential(__1, out __state.Potential, out __state.Maximum);
    }
    private static void AfterBrand(ItemDrop.ItemData __1, bool __result, BrandChange __state) {
      if (!__result || __state == null) return;
      var data = ItemAscension.Of(__1);
      // Throws when the host stored no ascension for the same target level. Control then goes to
      // the finalizer, which rolls the item back.
      if (data == null || BiomeLevels.Of(data.Biome) != __state.Level) throw new InvalidOperationException("PoV에 같은 대상 지역의 승격 기록이 저장되지 않았습니다.");
      ProgressionSystem.SetAscendedLevel(__1, __state.Level);
      // Example: potential 12 with a cost of 5 leaves 7. The result never drops below zero, and
      // the maximum is written back unchanged.
      if (__state.Count > 0) CrystalSystem.WritePotential(__1, Math.Max(0, __state.Potential - GrowthCurvePolicy.LordBrandCost(__state.Count)), __state.Maximum);
      // Invariant culture keeps the stored counter parseable under any locale.
      __1.m_customData[BrandCountKey] = (__state.Count + 1).ToString(CultureInfo.InvariantCulture);
      // Keeps the same share of durability against the new maximum, e.g. a wear ratio of 0.5 at a
      // new maximum of 300 gives 150.
      if (__1.m_shared?.m_useDurability == true && !data.LevelOnly) __1.m_durability = __state.WearRatio * __1.GetMaxDurability();
    }
    /// <summary>
    /// Acts only when Apply threw and a snapshot exists. Returning null swallows the exception.
    /// </summary>
    private static Exception RestoreFailedBrand(Exception __exception, ItemDrop.ItemData __1, ref string __2, ref bool __result, BrandChange __state) {
      if (__exception == null || __state == null) return __exception;
      // Restores every snapshotted field, including the copied custom data and shared data, then
      // calls ItemAffixes.Invalidate for the item.
      __1.m_customData = __state.Data; __1.m_quality = __state.Quality; __1.m_durability = __state.Durability; __1.m_shared = __state.Shared; ItemAffixes.Invalidate(__1);
      // The caller sees an ordinary failed result with a localized message.
      __result = false; __2 = NativeItems.Text("장비를 승격하지 못했습니다.", "The item could not be ascended.");
      Plugin.Log?.LogWarning("군주 낙인 적용 복구: " + __exception.GetBaseException().Message);
      return null;
    }
  }
}
