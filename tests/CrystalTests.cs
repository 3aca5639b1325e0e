/*
 * Drives the crystals through the host's own entry points: database activation and copying, the
 * scene and localization, workbench crafting, the rune-targeting prefix that spends crystals,
 * extraction, the tooltip and the anvil window. Items come from World helpers. Clear empties the
 * player's inventory and disarms Identify, so Single() and stack counts see only a test's own
 * items. Tests that activate a database copy set ObjectDB.instance back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using PathofValheimanLevelPlus;
using UnityEngine;
using Xunit;

public class CrystalTests {
  /// <summary>
  /// Custom-data keys read on the target. Warning is present once an omen of corruption has
  /// appeared, Bonus holds the crystal bonus to maximum potential (35 is the limit), and Uses
  /// counts the crystals spent on it.
  /// </summary>
  private const string Warning = "lp.potential.corruption-warning.v1", Bonus = "lp.potential.crystal.v1", Uses = "lp.potential.crystal-uses.v1";

  /// <summary>
  /// Copies the world's item prefabs into a new, inactive ObjectDB, leaving out every LP_ prefab
  /// and any that keep rejects, then appends extra. Because it stays inactive, the crystal prefabs
  /// and recipes the tests count can only come from a later activation or copy.
  /// </summary>
  private static ObjectDB NewDatabase(Func<GameObject, bool> keep, params GameObject[] extra) {
    var owner = new GameObject("ObjectDB copy"); owner.SetActive(false);
    var db = owner.AddComponent<ObjectDB>();
    db.m_items.AddRange(World.Db.m_items.Where(prefab => !prefab.name.StartsWith("LP_") && keep(prefab)));
    db.m_items.AddRange(extra);
    return db;
  }

  /// <summary>A crystal in the player's inventory whose stored success chance is the given one.</summary>
  private static ItemDrop.ItemData Crystal(string id, int stack, int chance) {
    var crystal = World.Give(id, stack);
    // These keys mark the crystal as crafted at crafting level 1 with the given chance, on the
    // StoredChance scale. The tests that pass 100000 expect a certain success.
    crystal.m_customData["lp.crystal.crafted.v1"] = "1";
    crystal.m_customData["lp.crystal.crafting-level.v1"] = "1";
    crystal.m_customData["lp.crystal.success.v1"] = chance.ToString();
    return crystal;
  }

  /// <summary>
  /// Registers a sword prefab named CrystalTarget and gives the player one, with current and
  /// maximum potential both set to maximum. Each call yields a separate fresh item.
  /// </summary>
  private static ItemDrop.ItemData Target(int maximum = 20) {
    World.Sword("CrystalTarget");
    var target = World.Give("CrystalTarget");
    Potential.Set(target, maximum, maximum);
    return target;
  }

  private static void Clear() { World.Player.GetInventory().GetAllItems().Clear(); Identify.ArmedItem = null; Identify.ArmedFromChest = false; }

  [Fact]
  public void NewDatabasesSceneAndLanguageHoldTheCrystals() {
    // Finally sets ObjectDB.instance back to the world's database, whatever the activated copies
    // did to it.
    try {
      var db = NewDatabase(_ => true);
      db.gameObject.SetActive(true); // Awake
      // The copied prefabs were filtered of LP_, so the seven LP_ items and six LP_Recipe recipes
      // all come from activation.
      Assert.Equal(7, db.m_items.Count(prefab => prefab.name.StartsWith("LP_")));
      Assert.Equal(6, db.m_recipes.Count(recipe => recipe.name.StartsWith("LP_Recipe")));
      var copy = NewDatabase(_ => true);
      // CopyOtherDB from another inactive copy also brings the crystals, though neither database
      // was ever activated.
      copy.CopyOtherDB(NewDatabase(_ => true));
      Assert.NotNull(copy.GetItemPrefab("LP_CrystalManifestation"));
      Assert.Equal(6, copy.m_recipes.Count(recipe => recipe.name.StartsWith("LP_Recipe")));

      var trace = ZNetScene.instance.GetPrefab("LP_CrystalTrace");
      // The scene finds the trace crystal both by name and by its stable hash.
      Assert.Same(trace, ZNetScene.instance.GetPrefab("LP_CrystalTrace".GetStableHashCode()));
      Assert.Contains("LP_UncoloredOre", ZNetScene.instance.GetPrefabNames());
      var shared = trace.GetComponent<ItemDrop>().m_itemData.m_shared;
      // Its single icon is a 64-pixel-wide texture named after the crystal.
      Assert.Equal("LP_CrystalTraceIcon", shared.m_icons.Single().name);
      Assert.Equal(64, shared.m_icons[0].texture.width);
      // The name token localizes per language. English is set last so later tests read their
      // English messages.
      Localization.instance.SetupLanguage("Korean");
      Assert.Equal("잔흔의 결정", Localization.instance.Localize(shared.m_name));
      Localization.instance.SetupLanguage("English");
      Assert.Equal("Crystal of Traces", Localization.instance.Localize(shared.m_name));
    } finally { ObjectDB.instance = World.Db; }
  }

  [Fact]
  public void ForeignItemWithACrystalIdAndUnknownIngredientsAreRefused() {
    try {
      // A prefab that is not the mod's but carries the trace crystal's id and an ItemDrop.
      var foreign = new GameObject("LP_CrystalTrace");
      foreign.AddComponent<ItemDrop>();
      var clash = NewDatabase(_ => true, foreign);
      // Awake's exception reaches the test wrapped in TargetInvocationException with the clash
      // wording in its base message. The foreign prefab stays the one the database returns.
      var error = Assert.Throws<TargetInvocationException>(() => clash.gameObject.SetActive(true));
      Assert.Contains("충돌", error.GetBaseException().Message);
      Assert.Same(foreign, clash.GetItemPrefab("LP_CrystalTrace"));

      // Without the Ooze prefab only the condensation recipe is skipped, leaving five, and a
      // warning naming Ooze is logged.
      var noOoze = NewDatabase(prefab => prefab.name != "Ooze");
      noOoze.gameObject.SetActive(true);
      Assert.Equal(5, noOoze.m_recipes.Count(recipe => recipe.name.StartsWith("LP_Recipe")));
      Assert.DoesNotContain(noOoze.m_recipes, recipe => recipe.name == "LP_Recipe_LP_CrystalCondensation");
      Assert.Contains(World.Log, line => line.StartsWith("Warning") && line.Contains("Ooze"));
    } finally { ObjectDB.instance = World.Db; }
  }

  [Fact]
  public void CraftingACrystalStampsTheCrafterLevelAndChance() {
    Clear();
    try {
      // The crafter's level 40 should be stamped on the crystal; finally sets it back to 1.
      World.Progress.Craft.Level = 40;
      // The inventory was emptied first, so the later Single() also shows that every ingredient
      // given here was used up.
      World.Give("LP_UncoloredOre", 3); World.Give("PT_AzuriteDust", 60); World.Give("Crystal", 3); World.Give("FreezeGland", 3);
      World.Gui.m_craftRecipe = World.Db.m_recipes.Single(recipe => recipe.name == "LP_Recipe_LP_CrystalBinding");
      World.Gui.DoCrafting(World.Player);
      var crystal = World.Player.GetInventory().GetAllItems().Single();
      Assert.Equal("LP_CrystalBinding", crystal.m_dropPrefab.name);
      Assert.Equal("40", crystal.m_customData["lp.crystal.crafting-level.v1"]);
      // The binding crystal is stored with StoredChance(40, 3), which CrystalPolicyTests pins at
      // 68350.
      Assert.Equal(CrystalPolicy.StoredChance(40, 3).ToString(), crystal.m_customData["lp.crystal.success.v1"]);
    } finally { World.Gui.m_craftRecipe = null; World.Progress.Craft.Level = 1; Clear(); }
  }

  [Fact]
  public void EachClickSpendsOneCrystalAndLandsItsOutcome() {
    Clear();
    try {
      // 400 crystals at a 50000 chance cover up to 300 clicks, one crystal each.
      var crystal = Crystal("LP_CrystalCondensation", 400, 50000);
      Identify.ArmedItem = crystal;
      var seen = new HashSet<string>();
      var target = Target();
      // A starting bonus of 10 leaves room below the 35 limit for several successes.
      target.m_customData[Bonus] = "10";
      // Clicks go on until all four outcomes (success, plain failure, omen, corruption) have been
      // seen, or until 300 clicks have passed.
      for (int click = 0; click < 300 && seen.Count < 4; click++) {
        int stack = crystal.m_stack, uses = target.m_customData.TryGetValue(Uses, out var text) ? int.Parse(text) : 0, bonus = int.Parse(target.m_customData[Bonus]);
        bool warned = target.m_customData.ContainsKey(Warning);
        Potential.Of(target, out _, out int maximum);
        // The prefix returns false, so the host's own rune handling is skipped. Whatever the
        // outcome, one crystal is spent and one use is counted.
        Assert.False(Identify.RuneTarget.Prefix(World.Gui, null, target));
        Assert.Equal(stack - 1, crystal.m_stack);
        Assert.Equal((uses + 1).ToString(), target.m_customData[Uses]);
        Potential.Of(target, out _, out int after);
        string message = Identify.LastMessage;
        // A success reports its gain, which must match the rise in both the bonus and the maximum;
        // for example, bonus 10 and +3 give 13.
        if (message.StartsWith("Maximum potential +")) {
          int gain = int.Parse(message.Substring("Maximum potential +".Length));
          Assert.InRange(gain, 0, 4);
          Assert.Equal(bonus + gain, int.Parse(target.m_customData[Bonus]));
          Assert.Equal(maximum + gain, after);
          seen.Add("success");
        } else if (message == "The crystal failed.") {
          Assert.Equal(maximum, after);
          seen.Add("ordinary");
        } else if (!warned) {
          Assert.Equal("Crystal failed. An omen of corruption appeared.", message);
          Assert.False(ItemCorruption.Is(target));
          seen.Add("omen");
        } else {
          Assert.Equal("Crystal failed. The equipment is corrupted.", message);
          Assert.True(ItemCorruption.Is(target));
          seen.Add("corrupted");
        }
        // A corrupted or capped target would be refused and spend nothing, which would break the
        // per-click checks. So a fresh target with bonus 10 takes its place.
        if (ItemCorruption.Is(target) || int.Parse(target.m_customData[Bonus]) >= 35) { target = Target(); target.m_customData[Bonus] = "10"; }
      }
      Assert.Equal(4, seen.Count);
    } finally { Clear(); }
  }

  [Theory]
  [InlineData("unidentified", "Identify the equipment first.")]
  [InlineData("corrupted", "Crystals cannot be used on corrupted equipment.")]
  [InlineData("capped", "This equipment has already reached the +35 crystal limit.")]
  [InlineData("itself", "This crystal cannot be used on that equipment.")]
  [InlineData("material", "Crystals cannot be used on this equipment.")]
  public void RefusedTargetsGetTheirMessageAndSpendNothing(string state, string message) {
    Clear();
    try {
      var crystal = Crystal("LP_CrystalTrace", 2, 100000);
      Identify.ArmedItem = crystal;
      // "itself" aims the crystal at its own stack and "material" at a stone; the other states
      // alter a fresh target.
      var target = state == "itself" ? crystal : state == "material" ? World.Give("Stone") : Target();
      // Identify.Key set to 1 marks the target as unidentified.
      if (state == "unidentified") target.m_customData[Identify.Key] = "1";
      if (state == "corrupted") ItemCorruption.Set(target);
      if (state == "capped") target.m_customData[Bonus] = "35";
      Assert.False(Identify.RuneTarget.Prefix(World.Gui, null, target));
      Assert.Equal(message, Identify.LastMessage);
      // The stack of 2 is untouched and no Uses key is written.
      Assert.Equal(2, crystal.m_stack);
      Assert.False(target.m_customData.ContainsKey(Uses));
    } finally { Clear(); }
  }

  [Fact]
  public void TheLastCrystalOfAStackIsDisarmedAndNoOtherIsTaken() {
    Clear();
    try {
      // Both crystals carry chance 100000, so the single click is a certain success.
      var crystal = Crystal("LP_CrystalTrace", 1, 100000);
      var other = Crystal("LP_CrystalTrace", 1, 100000);
      Identify.ArmedItem = crystal;
      Identify.RuneTarget.Prefix(World.Gui, null, Target());
      Assert.StartsWith("Maximum potential +", Identify.LastMessage);
      // Spending the last crystal disarms Identify and removes the emptied stack. The other stack
      // with the same id is not drawn on.
      Assert.Null(Identify.ArmedItem);
      Assert.Equal(1, other.m_stack);
      Assert.DoesNotContain(crystal, World.Player.GetInventory().GetAllItems());
    } finally { Clear(); }
  }

  [Fact]
  public void ChestCrystalIsTakenFromTheChestOnce() {
    Clear();
    try {
      // World.Item makes the crystal without giving it to the player, so it exists only in the
      // rune chest.
      var crystal = World.Item("LP_CrystalTrace", 2);
      Identify.RuneChest.AddItem(crystal);
      Identify.ArmedItem = crystal; Identify.ArmedFromChest = true;
      var target = Target();
      Identify.RuneTarget.Prefix(World.Gui, null, target);
      // One click takes one crystal from the chest's stack of 2 and records a single use.
      Assert.Equal(1, crystal.m_stack);
      Assert.Equal("1", target.m_customData[Uses]);
    } finally { Identify.RuneChest.GetAllItems().Clear(); Clear(); }
  }

  [Fact]
  public void HostRunesAndUnknownIdsKeepTheHostAnswer() {
    var target = World.Item("Stone");
    target.m_customData[Identify.Key] = "1";
    // The host's identify rune can still target an unidentified stone. An unknown rune id targets
    // nothing and gets the host's generic refusal.
    Assert.True(RuneActions.CanTarget(RuneActions.IdentifyRune, target));
    Assert.False(RuneActions.Targets("PT_Unknown"));
    Assert.Equal("This rune cannot be used.", RuneActions.WhyNot("PT_Unknown", target));
  }

  [Theory]
  [InlineData("TrophyTroll", ItemDrop.ItemData.ItemType.Trophy, 3, "LP_MysteriousFragment", 6)]
  [InlineData("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy, 1, "LP_UncoloredOre", 1)]
  [InlineData("TrophyDragonQueen", ItemDrop.ItemData.ItemType.Trophy, 2, "LP_UncoloredOre", 4)]
  [InlineData("TrophySkeletonHildir", ItemDrop.ItemData.ItemType.Trophy, 1, "LP_UncoloredOre", 1)]
  [InlineData("TrophyCaveBear", ItemDrop.ItemData.ItemType.Trophy, 1, "LP_MysteriousFragment", 2)]
  [InlineData("TrophyNeck", ItemDrop.ItemData.ItemType.Trophy, 2, "LP_MysteriousFragment", 2)]
  [InlineData("CryptKey", ItemDrop.ItemData.ItemType.Misc, 1, "LP_MysteriousFragment", 3)]
  [InlineData("DvergrKey", ItemDrop.ItemData.ItemType.Misc, 1, "LP_UncoloredOre", 1)]
  public void KeysAndTrophiesExtractByTheTables(string prefab, ItemDrop.ItemData.ItemType type, int stack, string reward, int amount) {
    // Each row registers the prefab with its item type. The amount follows the stack, for example
    // three troll trophies give 6 fragments at 2 each, and no row yields an extra.
    World.Prefab(prefab, type);
    var item = World.Item(prefab, stack);
    Assert.True(Disenchant.Can(item));
    Disenchant.Returns(item, out string got, out int count, out int extra);
    Assert.Equal((reward, amount, 0), (got, count, extra));
  }

  [Fact]
  public void OtherItemsKeepTheHostsExtraction() {
    World.Sword("ExtractSword");
    // A quality-2 sword keeps the host's answer of 4 azurite dust, and a stone cannot be extracted
    // at all.
    var sword = World.Item("ExtractSword"); sword.m_quality = 2;
    Disenchant.Returns(sword, out string reward, out int amount, out _);
    Assert.Equal(("PT_AzuriteDust", 4), (reward, amount));
    Assert.False(Disenchant.Can(World.Item("Stone")));
  }

  [Fact]
  public void TooltipShowsSplitLevelsPotentialAndSections() {
    var item = Target(15);
    // Base level 12 and drop bonus 3 are shown apart as 12+3 rather than summed.
    item.m_customData[PathofValheimanLevelPlus.Progression.ProgressionSystem.BaseKey] = "12";
    item.m_customData["levelplus.drop.bonus.v3"] = "3";
    // The crystal bonus of 5 goes into the link and splits the maximum into 15+5, while the
    // current value shows 20.
    item.m_customData[Bonus] = "5";
    var model = ItemTooltip.Build(item);
    Assert.Contains("Item level 12+3", model.Kind);
    Assert.Contains("<link=\"lp-potential/5/0/0/0\">Potential <color=#b58cff>20 / 15+5</color></link>", model.Kind);
    var sheet = new ItemTooltip.Sheet();
    ItemTooltip.Show(sheet, model);
    // Only the title and level lines appear: without an omen or corruption no further line is
    // added.
    Assert.Equal(2, sheet.Lines.Count);

    // The Warning key adds an Omen of Corruption line, and once the item is corrupted that line is
    // gone.
    item.m_customData[Warning] = "1";
    sheet = new ItemTooltip.Sheet();
    ItemTooltip.Show(sheet, ItemTooltip.Build(item));
    Assert.Contains(sheet.Lines, line => line.Contains("Omen of Corruption"));
    ItemCorruption.Set(item);
    sheet = new ItemTooltip.Sheet();
    ItemTooltip.Show(sheet, ItemTooltip.Build(item));
    Assert.DoesNotContain(sheet.Lines, line => line.Contains("Omen"));

    sheet = new ItemTooltip.Sheet();
    // A crystal's tooltip lists its gain and base chance, 62.5% for the binding, in a second
    // section.
    ItemTooltip.Show(sheet, ItemTooltip.Build(World.Item("LP_CrystalBinding")));
    Assert.Contains(sheet.Lines, line => line.Contains("Maximum potential +3") && line.Contains("Base success chance 62.5%"));
    Assert.Equal(2, sheet.Sections);
  }

  [Fact]
  public void AnvilSplitsPotentialAndPotentialLinksShowChances() {
    Clear();
    try {
      var anvil = new GameObject("Anvil").AddComponent<Container>();
      var item = Target(15);
      item.m_customData[Bonus] = "5";
      anvil.GetInventory().AddItem(item);
      // The anvil window splits the bonus off the maximum the same way the tooltip does.
      RunicAnvilWindow.Draw(anvil);
      Assert.Equal("Potential 20 / 15+5", RunicAnvilWindow.potentialText.text);

      var tip = new ItemTooltip.WikiTip();
      // A potential link reads bonus/used/refusal/mode, the first two being the bonus and use
      // count that CrystalPolicy.Chances takes. Mode 1 lists how much bonus 5 and 3 uses add to
      // the two failure bands, in percentage points.
      tip.ShowWikiTip("lp-potential/5/3/0/1", default);
      Assert.Equal(("Crystal use chances", "Ordinary failure +5%p\nCorruption failure +3%p"), (tip.Title, tip.Body));
      // Mode 0 uses the armed crystal: its stored 80000 with bonus 5 and 3 uses gives the 72/5/23
      // split from Chances.
      Identify.ArmedItem = Crystal("LP_CrystalTrace", 1, 80000);
      tip.ShowWikiTip("lp-potential/5/3/0/0", default);
      Assert.Equal("Success 72%\nOrdinary failure 5%\nCorruption failure 23%\nThe first corruption failure adds an Omen of Corruption.", tip.Body);
      // A non-zero third field replaces the chances with a refusal; 3 gives the unidentified
      // message.
      tip.ShowWikiTip("lp-potential/0/0/3/0", default);
      Assert.Equal("Crystal use is unavailable\nIdentify the equipment first.", tip.Body);
      // A third field of 6, a mode of 2, a negative bonus or a missing field are not read as
      // potential links, so the tip keeps the link as its title.
      foreach (string link in new[] { "lp-potential/5/3/6/0", "lp-potential/5/3/0/2", "lp-potential/-5/3/0/0", "lp-potential/5/3/0" }) {
        tip.ShowWikiTip(link, default);
        Assert.Equal(link, tip.Title);
      }
    } finally { Clear(); }
  }
}
