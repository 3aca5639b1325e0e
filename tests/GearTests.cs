// Gear upgrades (J16 ascension glyph, J17 repeated Lord's Brand) and optional equipment (J19),
// started through the host's own calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PathofValheimanLevelPlus.Progression;
using UnityEngine;
using Xunit;

public class GearTests {
  /// <summary>
  /// A craft plan whose only glyph is the ascension glyph, shared by the glyph tests.
  /// </summary>
  private static readonly Craft.Plan Ascension = new Craft.Plan { Main = new Craft.Glyph { Id = Craft.AscensionGlyph } };

  /// <summary>A sword crafted by the player at the workbench, as the game makes it.</summary>
  private static ItemDrop.ItemData Crafted(string name) {
    // A throwaway recipe for a newly registered sword, so the item goes through the host's
    // DoCrafting.
    var recipe = ScriptableObject.CreateInstance<Recipe>();
    recipe.m_item = World.Sword(name).GetComponent<ItemDrop>();
    // Snapshotting the inventory lets Except find exactly the crafted item. The item is then taken
    // out of the inventory so it does not pile up for later tests.
    var before = World.Player.GetInventory().GetAllItems().ToList();
    World.Gui.m_craftRecipe = recipe;
    try { World.Gui.DoCrafting(World.Player); } finally { World.Gui.m_craftRecipe = null; }
    var made = World.Player.GetInventory().GetAllItems().Except(before).Single();
    World.Player.GetInventory().GetAllItems().Remove(made);
    return made;
  }

  /// <summary>A sword dropped as loot where the region level is the context level (above y 3000).</summary>
  private static ItemDrop.ItemData Dropped(string name, int level, Vector3? at = null) {
    // With a Random seeded 1 the rolls repeat from run to run.
    World.Sword(name);
    var context = new LootDrops.Context { Pos = at ?? new Vector3(0f, 5000f, 0f), Level = level };
    return LootDrops.Materialize(context, new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = name } }, new System.Random(1)).Single();
  }

  private static bool Brand(Heightmap.Biome biome, ItemDrop.ItemData item, out string message) {
    message = null;
    // The brand id is the biome's enum name after PT_LordBrand, such as PT_LordBrandSwamp.
    return ItemAscension.Apply("PT_LordBrand" + biome, item, ref message);
  }

  private static int PotentialOf(ItemDrop.ItemData item) { Potential.Of(item, out int current, out _); return current; }

  [Fact]
  public void AscensionGlyphRaisesTheLevelPlusLevelToTheCapAndKeepsTheHostMark() {
    // The shared level cap is lowered to 50 here and restored in finally.
    int cap = ItemMarks.LevelCap;
    try {
      ItemMarks.LevelCap = 50;
      var item = Dropped("GearGlyphSword", 47);
      item.m_customData["pt.rc.level"] = "12";
      // Craft reads the LevelPlus level 47, not the host's mark of 12.
      Assert.Equal(47, Craft.CurrentLevel(item));
      // The glyph stops at the cap, giving 50 rather than 47 plus the +5 seen on crafted items,
      // and the host mark stays 12.
      Assert.True(Craft.DoGlyph(Ascension, item, new System.Random(1), new Craft.Outcome()));
      Assert.Equal(50, CraftLevel.Of(item));
      Assert.Equal("12", item.m_customData["pt.rc.level"]);

      // An item with no LevelPlus levels goes the host's way: its mark rises from 30 to 31.
      var native = World.Item("GearGlyphSword");
      native.m_customData["pt.rc.level"] = "30";
      Assert.True(Craft.DoGlyph(Ascension, native, new System.Random(1), new Craft.Outcome()));
      Assert.Equal("31", native.m_customData["pt.rc.level"]);
    } finally { ItemMarks.LevelCap = cap; }
  }

  [Fact]
  public void GlyphRaisesTheBaseOfCraftedAndBrandedItemsWithoutLeavingAMark() {
    var crafted = Crafted("GearGlyphCrafted");
    int level = CraftLevel.Of(crafted);
    // A crafted item's base rises by 5 and no host mark is created.
    Assert.True(Craft.DoGlyph(Ascension, crafted, new System.Random(1), new Craft.Outcome()));
    Assert.Equal(level + 5, CraftLevel.Of(crafted));
    Assert.False(crafted.m_customData.ContainsKey("pt.rc.level"));

    var native = World.Item("GearGlyphCrafted");
    // After a Black Forest brand (level 19) the glyph gives 19 + 5 = 24, again without a mark.
    Assert.True(Brand(Heightmap.Biome.BlackForest, native, out _));
    Assert.True(Craft.DoGlyph(Ascension, native, new System.Random(1), new Craft.Outcome()));
    Assert.Equal(24, Valheiman.Api.Items.ItemLevel(native));
    Assert.False(native.m_customData.ContainsKey("pt.rc.level"));
  }

  [Fact]
  public void LordBrandRepeatsToHigherBiomesUpToThreeTimes() {
    // Dropped at level 1, then given potential 100/100.
    var item = Dropped("GearBrandSword", 1);
    Potential.Set(item, 100, 100);
    // The first brand sets level 19 and costs no potential.
    Assert.True(Brand(Heightmap.Biome.BlackForest, item, out _));
    Assert.Equal(19, CraftLevel.Of(item));
    Assert.Equal(100, PotentialOf(item));

    // Durability is halved to check that the percentage survives the brand's larger maximum.
    item.m_durability = item.GetMaxDurability() / 2f;
    // The second brand, Swamp, raises the level to 43 for 30 potential, taking it from 100 to 70.
    Assert.True(Brand(Heightmap.Biome.Swamp, item, out string message), message);
    Assert.Equal(43, CraftLevel.Of(item));
    Assert.Equal(70, PotentialOf(item));
    Assert.Equal(0.5f, item.GetDurabilityPercentage(), 3);
    Assert.True(item.GetMaxDurability() > 200f);

    // Going back to a lower biome is refused, since level 43 is not below its target of 19.
    Assert.False(Brand(Heightmap.Biome.BlackForest, item, out message));
    Assert.Equal("Item level 43 must be below the Lord's Brand target level 19.", message);
    // The third brand, Mountain, gives 77 for 60 more potential, leaving 10. A fourth is refused
    // and the level stays at 77.
    Assert.True(Brand(Heightmap.Biome.Mountain, item, out message), message);
    Assert.Equal(77, CraftLevel.Of(item));
    Assert.Equal(10, PotentialOf(item));
    Assert.False(Brand(Heightmap.Biome.Plains, item, out message));
    Assert.Equal("This item has already received three Lord's Brands.", message);
    Assert.Equal(77, CraftLevel.Of(item));
  }

  [Fact]
  public void RepeatBrandNeedsPotentialUnlessOverdraft() {
    // Overdraft is a shared setting, so it is saved here and restored in finally.
    bool overdraft = Craft.Me().Overdraft;
    try {
      var item = Dropped("GearPotentialSword", 1);
      Assert.True(Brand(Heightmap.Biome.BlackForest, item, out _));
      // 20 remaining of 40 is short of the 30 that the second brand costs.
      Potential.Set(item, 20, 40);
      Craft.Me().Overdraft = false;
      Assert.False(Brand(Heightmap.Biome.Swamp, item, out string message));
      Assert.Equal("Not enough potential. Required 30, remaining 20", message);
      Assert.Equal(19, CraftLevel.Of(item));
      Craft.Me().Overdraft = true;
      // With overdraft on, the brand goes through and the remaining potential stops at 0 rather
      // than -10.
      Assert.True(Brand(Heightmap.Biome.Swamp, item, out message), message);
      Assert.Equal(43, CraftLevel.Of(item));
      Assert.Equal(0, PotentialOf(item));
      // Even with overdraft on, the third brand's 60 is refused once nothing remains.
      Assert.False(Brand(Heightmap.Biome.Mountain, item, out message));
      Assert.Equal("Not enough potential. Required 60, remaining 0", message);
    } finally { Craft.Me().Overdraft = overdraft; }
  }

  [Fact]
  public void RepeatBrandChargesThePotentialShownWithTheCraftBonus() {
    ItemDrop.ItemData item = null;
    int maximum = 0;
    // One craft in about fourteen rolls a potential bonus; the crafted sword keeps it.
    for (int i = 0; i < 300 && maximum <= 50; i++) {
      // After setting 50/50, a maximum read back above 50 shows a craft bonus on top.
      item = Crafted("GearBonusSword");
      Potential.Set(item, 50, 50);
      Potential.Of(item, out _, out maximum);
    }
    Assert.True(maximum > 50);
    Assert.True(Brand(Heightmap.Biome.BlackForest, item, out _));
    // The Swamp brand charges its 30 against the current value shown with the bonus and leaves the
    // maximum alone. A bonus of 5, for example, shows 55/55 and leaves 25/55.
    Assert.True(Brand(Heightmap.Biome.Swamp, item, out string message), message);
    Potential.Of(item, out int current, out int after);
    Assert.Equal(maximum, after);
    Assert.Equal(maximum - 30, current);
  }

  [Fact]
  public void ItemAscendedByTheHostCountsAsOneBrand() {
    World.Sword("GearHostBrandSword");
    var item = World.Item("GearHostBrandSword");
    // Ascended to the Swamp by the host alone, with no LevelPlus brand count.
    item.m_customData["pt.ascension"] = "Swamp";
    // The host's Swamp ascension stands in for the first brand. Black Forest is refused as lower,
    // and Mountain is charged as a second brand, 50 to 20, reaching 77.
    Potential.Set(item, 50, 50);
    Assert.False(Brand(Heightmap.Biome.BlackForest, item, out string message));
    Assert.Equal("Use a Lord's Brand for a higher biome.", message);
    Assert.True(Brand(Heightmap.Biome.Mountain, item, out message), message);
    Assert.Equal(77, CraftLevel.Of(item));
    Assert.Equal(20, PotentialOf(item));
  }

  /// <summary>
  /// Serves as a Harmony postfix that makes the patched call fail.
  /// </summary>
  private static void Throw() => throw new InvalidOperationException("host failure");

  [Fact]
  public void ThrowingHostApplyIsRolledBack() {
    var item = Crafted("GearRollbackSword");
    Assert.True(Brand(Heightmap.Biome.BlackForest, item, out _));
    Potential.Set(item, 50, 50);
    item.m_durability = 100f;
    var data = new Dictionary<string, string>(item.m_customData);
    var shared = item.m_shared;
    // A Harmony instance with its own id, so UnpatchAll in finally removes only this patch.
    var harmony = new Harmony("tests.gear.throwing-apply");
    try {
      // The postfix throws after Apply's body has run, yet Brand still answers false with a
      // message.
      harmony.Patch(AccessTools.Method(typeof(ItemAscension), "Apply"), postfix: new HarmonyMethod(typeof(GearTests), nameof(Throw)));
      Assert.False(Brand(Heightmap.Biome.Swamp, item, out string message));
      Assert.Equal("The item could not be ascended.", message);
    } finally { harmony.UnpatchAll(harmony.Id); }
    // Custom data, the shared-data reference, durability and level all match their values from
    // before the call, and the exception text is logged as a warning.
    Assert.Equal(data, item.m_customData);
    Assert.Same(shared, item.m_shared);
    Assert.Equal(100f, item.m_durability);
    Assert.Equal(19, CraftLevel.Of(item));
    Assert.Contains(World.Log, line => line.StartsWith("Warning") && line.Contains("host failure"));
  }

  [Fact]
  public void OptionalItemIsRefusedUntilItsModIsLoadedAndEnabledThenTakesItsOrigin() {
    // Settings in the optional mod's section: Items pairs an item with a biome, and Enabled
    // switches the support.
    var items = World.Plugin.Config.Bind("Therzie.Warfare", "Items", "", "");
    var enabled = World.Plugin.Config.Bind("Therzie.Warfare", "Enabled", true, "");
    var crystal = World.Give("LP_CrystalTrace");
    try {
      items.Value = "GearWarfareSword:Swamp";
      World.Frames(150);
      var loot = Dropped("GearWarfareSword", 30, World.At(Heightmap.Biome.Swamp));
      // While the mod is not loaded, the drop keeps the context level 30, and a crystal is refused
      // without being spent.
      Assert.Equal(30, CraftLevel.Of(loot));
      Identify.ArmedItem = crystal;
      Identify.LastMessage = null;
      Assert.False(Identify.RuneTarget.Prefix(World.Gui, null, loot));
      Assert.Equal("Optional support for this equipment is disabled or its mod is unavailable.", Identify.LastMessage);
      Assert.Equal(1, crystal.m_stack);

      // Registering the plugin info makes the mod count as loaded, yet with Enabled false the
      // refusal stays.
      Chainloader.PluginInfos["Therzie.Warfare"] = new BepInEx.PluginInfo();
      enabled.Value = false;
      Identify.LastMessage = null;
      Identify.RuneTarget.Prefix(World.Gui, null, loot);
      Assert.Equal("Optional support for this equipment is disabled or its mod is unavailable.", Identify.LastMessage);

      enabled.Value = true;
      // Loaded and enabled, a new Swamp drop takes origin 2 and at least 43, the level the Swamp
      // brand sets.
      loot = Dropped("GearWarfareSword", 30, World.At(Heightmap.Biome.Swamp));
      Assert.True(CraftLevel.Of(loot) >= 43);
      Assert.Equal("2", loot.m_customData[ProgressionSystem.OriginKey]);
    } finally {
      // The plugin entry, both settings, the armed crystal and the given crystal are all undone so
      // later tests see the host alone.
      Chainloader.PluginInfos.Remove("Therzie.Warfare");
      items.Value = ""; enabled.Value = true;
      World.Frames(150);
      Identify.ArmedItem = null;
      World.Player.GetInventory().GetAllItems().Remove(crystal);
    }
  }
}
