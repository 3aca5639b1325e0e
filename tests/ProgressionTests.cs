// Jobs J7 to J15: drop levels, affix tiers, level queries, crafted gear, creature levels,
// experience, the published drop score, attack costs and growth stats, each started by its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using PathofValheimanLevelPlus.Progression;
using UnityEngine;
using Xunit;
using Stage = PassiveTree.EnemyDifficulty.Stage;

/// <summary>Saves the host state these tests set and puts it back on Dispose.</summary>
internal sealed class HostState : IDisposable {
  /// <summary>
  /// Each field initializer runs before the constructor body, so these fields capture the host
  /// state as it was before the constructor swaps anything. Dispose writes them back.
  /// </summary>
  private readonly Vector3 position = World.Player.transform.position;
  private readonly ZDO zdo;
  private readonly ZoneSystem zones = ZoneSystem.instance;
  /// <summary>
  /// This keeps the old list object itself. The constructor installs a new list, so the affixes a
  /// test adds never reach the saved one.
  /// </summary>
  private readonly List<LootCatalog.AffixDef> affixes = LootCatalog.Affixes;
  private readonly int level = World.Progress.Level;
  private readonly CraftProgress craft = World.Progress.Craft;
  /// <summary>
  /// ToList copies the items into a separate list. Dispose can then refill the live inventory after
  /// a test has crafted or been given items.
  /// </summary>
  private readonly List<ItemDrop.ItemData> items = World.Player.GetInventory().GetAllItems().ToList();

  public HostState() {
    var view = World.Player.GetComponent<ZNetView>();
    // The player gets an empty ZDO, so values a test publishes (as J13 reads) start from nothing
    // and the original object is never written.
    zdo = view.m_zdo; view.m_zdo = new ZDO();
    // Global keys set by a test (the boss keys in J10) go to this throwaway zone system and vanish
    // when Dispose puts the old instance back.
    ZoneSystem.instance = new GameObject("Zones").AddComponent<ZoneSystem>();
    LootCatalog.Affixes = new List<LootCatalog.AffixDef>();
    World.Progress.Craft = new CraftProgress();
    // With the tree emptied, FieldNodes decides the only nodes that exist.
    CraftTree.Nodes.Clear(); CraftTree.Chunks.Clear();
    // The clock moves 10 seconds ahead, more than the half-second interval J13 measures, so that
    // test's first Update falls outside any interval started before it.
    Time.unscaledTime += 10f;
  }

  /// <summary>A craft tree that loads, with the local player holding big field nodes.</summary>
  public void FieldNodes(params string[] taken) {
    // The root is a small node of another profession. Only the ids passed in become big miner
    // nodes, and each of those is also marked as taken. J13 publishes 2 after two such nodes.
    CraftTree.Nodes["root"] = new CraftTree.CNode { Prof = "smith", Size = NodeSize.Small };
    foreach (string id in taken) { CraftTree.Nodes[id] = new CraftTree.CNode { Prof = "miner", Size = NodeSize.Big }; World.Progress.Craft.Taken.Add(id); }
  }

  /// <summary>
  /// Only x changes. J7 uses it to stand the player 5 m from a drop, and J11 uses it to place a
  /// creature and an arena centre along one line.
  /// </summary>
  public static Vector3 East(Vector3 at, float metres) => new Vector3(at.x + metres, at.y, at.z);

  /// <summary>
  /// With view set to false the creature has no ZNetView. The default keeps one, so
  /// CreatureLevels.Of can read a level stored on its ZDO, as J11 does.
  /// </summary>
  public static Character Creature(Vector3 at, bool view = true) {
    var body = new GameObject("Creature");
    if (view) body.AddComponent<ZNetView>();
    var creature = body.AddComponent<Character>();
    creature.transform.position = at;
    return creature;
  }

  public void Dispose() {
    World.Player.transform.position = position;
    World.Player.GetComponent<ZNetView>().m_zdo = zdo;
    ZoneSystem.instance = zones;
    LootCatalog.Affixes = affixes;
    World.Progress.Level = level; World.Progress.Craft = craft;
    // GetAllItems is the live list, so clearing it and adding the saved items back restores the
    // inventory in place.
    var inventory = World.Player.GetInventory().GetAllItems();
    inventory.Clear(); inventory.AddRange(items);
    // The crafting fields are cleared so a later DoCrafting call does not reuse another test's
    // recipe or upgrade target.
    World.Gui.m_craftRecipe = null; World.Gui.m_craftUpgradeItem = null;
    // These static collections outlive a single test, so every offering, ascension, arena,
    // blighted creature, queued share and craft node a test adds is emptied here.
    MonsterPower.Offered.Clear(); BiomeAscension.Ascended.Clear(); CreatureLevels.Arenas.Clear();
    BlightMist.Blighted.Clear(); SharedXp.Outbox.Clear(); CraftTree.Nodes.Clear(); CraftTree.Chunks.Clear();
  }
}

/// <summary>A random source whose draws are all the given value.</summary>
internal sealed class FixedRandom : System.Random {
  private readonly double value;
  public FixedRandom(double value) { this.value = value; }
  /// <summary>
  /// Only NextDouble is overridden. A weighted pick that scales this value by its total weight
  /// lands at a fixed point, such as 0.5 * 1340 = 670 in J8.
  /// </summary>
  public override double NextDouble() => value;
}

public class ProgressionTests {
  /// <summary>
  /// It throws if the key is absent or not an integer, so a missing stamp fails the test loudly.
  /// </summary>
  private static int Int(ItemDrop.ItemData item, string key) => int.Parse(item.m_customData[key]);
  /// <summary>
  /// Harmony postfixes must be static methods, so the roll to run is parked in a static field. It
  /// is null outside J7, which makes the postfix do nothing.
  /// </summary>
  private static Action rollWhileCrafting;
  private static void RollCrafted() => rollWhileCrafting?.Invoke();

  /// <summary>
  /// GetItemPrefab must find the prefab; otherwise GetComponent is called on null and throws.
  /// </summary>
  internal static Recipe Recipe(string prefab) {
    var recipe = ScriptableObject.CreateInstance<Recipe>();
    recipe.m_item = World.Db.GetItemPrefab(prefab).GetComponent<ItemDrop>();
    return recipe;
  }

  [Fact]
  public void J7_DropLevelIsRegionLevelPlusTheBonusOfANearbyScoredPlayer() {
    // UnpatchAll with this id removes only the test's own postfix in the finally block, leaving
    // the plugin's patches in place.
    var harmony = new Harmony("levelplus.tests.craft-roll");
    using var host = new HostState();
    try {
      World.Sword("J7Sword", Heightmap.Biome.Plains);
      MonsterPower.Offered[Stage.Plains] = 2;
      World.Progress.Level = 100; host.FieldNodes("field1");
      var at = World.At(Heightmap.Biome.Plains);
      World.Player.transform.position = HostState.East(at, 5f);
      var context = new LootDrops.Context { Pos = at, Level = 7 };
      var rewards = new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = "J7Sword" } };

      // Every roll uses the seed 1, so the nearby and lone drops differ only by the player's
      // position.
      var near = LootDrops.Materialize(context, rewards, new System.Random(1)).Single();
      Assert.Equal(97 + 2, ProgressionSystem.RegionLevel(Heightmap.Biome.Plains));
      Assert.True(ProgressionSystem.TryGetDropLevels(near, out int basis, out int bonus));
      // The basis is the region level, 97 + 2 = 99, and not the context level of 7.
      Assert.Equal(99, basis);
      Assert.InRange(bonus, 20, 21); // score 100: bracket 19, its fifth level always +1, quality up to +2
      Assert.Equal(99 + bonus, Int(near, "pt.ilvl"));
      Assert.Equal(99, Int(near, ProgressionSystem.BornKey));
      Assert.Equal(4, Int(near, ProgressionSystem.OriginKey));

      World.Player.transform.position = World.At(Heightmap.Biome.Meadows);
      var alone = LootDrops.Materialize(context, rewards, new System.Random(1)).Single();
      Assert.True(ProgressionSystem.TryGetDropLevels(alone, out basis, out bonus));
      Assert.Equal((99, 0, 99), (basis, bonus, Int(alone, "pt.ilvl")));
      var mythic = new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = "J7Sword", Rarity = ItemRarity.Mythic } };
      // A mythic reward keeps the context level 7 instead of taking the region level.
      Assert.Equal(7, Int(LootDrops.Materialize(context, mythic, new System.Random(1)).Single(), "pt.ilvl"));

      // The host rolls gear made at a crafting station: that keeps the host's level.
      ItemDrop.ItemData crafted = null;
      rollWhileCrafting = () => crafted = LootDrops.Materialize(context, rewards, new System.Random(1)).Single();
      // The postfix runs inside the patched DoCrafting call, so the roll happens while a craft is
      // under way.
      harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), postfix: new HarmonyMethod(typeof(ProgressionTests), nameof(RollCrafted)));
      World.Gui.m_craftRecipe = Recipe("J7Sword");
      World.Gui.DoCrafting(World.Player);
      Assert.Equal(7, Int(crafted, "pt.ilvl"));
      // The crafted item carries no drop levels, so TryGetDropLevels reports false.
      Assert.False(ProgressionSystem.TryGetDropLevels(crafted, out _, out _));
    } finally { rollWhileCrafting = null; harmony.UnpatchAll(harmony.Id); }
  }

  /// <summary>
  /// Weights fall from 1000 to 5 down the list. Only T1 and T5 set level bounds here, and Boss is
  /// flagged special.
  /// </summary>
  internal static LootCatalog.AffixDef General(string id) => new LootCatalog.AffixDef {
    Id = id,
    Tiers = new List<LootCatalog.TierDef> {
      new LootCatalog.TierDef { Id = "T1", Weight = 1000f, MinLevel = 1, MaxLevel = 42 }, new LootCatalog.TierDef { Id = "T2", Weight = 700f },
      new LootCatalog.TierDef { Id = "T3", Weight = 400f }, new LootCatalog.TierDef { Id = "T4", Weight = 180f },
      new LootCatalog.TierDef { Id = "T5", Weight = 60f, MinLevel = 130 }, new LootCatalog.TierDef { Id = "Boss", Weight = 5f, Special = true }
    }
  };

  [Fact]
  public void J8_GeneralAffixTiersAreWeightedByLevelAndTheCatalogKeepsItsOwn() {
    using var host = new HostState();
    var general = General("J8General");
    var special = General("J8Profiled"); special.RandomProfile = "boss";
    LootCatalog.Affixes.AddRange(new[] { general, special });
    // Level 150 weighs T4 at 180 + 2 * 20 = 220 and T5 at 60 + 20 = 80; the special tier is not allowed.
    var low = LootRoller.PickTier(general, 150, 1f, new FixedRandom(209.0 / 300));
    var high = LootRoller.PickTier(general, 150, 1f, new FixedRandom(221.0 / 300));
    Assert.Equal(("T4", 220f), (low.Id, low.Weight));
    Assert.Equal(("T5", 80f), (high.Id, high.Weight));
    // The picks returned the scaled weights 220 and 80, yet the catalog's tiers still hold 180 and
    // 60. This means PickTier hands back copies and never rewrites the catalog.
    Assert.Equal(new[] { 1000f, 700f, 400f, 180f, 60f, 5f }, general.Tiers.Select(tier => tier.Weight));
    // The profiled affix keeps the host's weights: T2..T5 allowed, 700 + 400 + 180 + 60 = 1340.
    Assert.Same(special.Tiers[1], LootRoller.PickTier(special, 150, 1f, new FixedRandom(0.5)));

    var gear = World.Item(World.Sword("J8Sword").name);
    Assert.True(LootRoller.Generate(gear, 150, ItemRarity.Magic, 1f, new FixedRandom(0.1), "test", out _));
    // The chosen affix is stored as "Id:Tier". A draw of 0.1 over the 300 total is 30, which falls
    // in T4.
    Assert.Equal("J8General:T4", gear.m_customData["pt.affixes"]);
    Assert.Equal(new[] { false, false, false, true, true, true },
      general.Tiers.Select(tier => tier.Allows(150)));
    Assert.True(general.Tiers[0].Allows(30));
    Assert.False(special.Tiers[0].Allows(150));
    Assert.True(special.Tiers[2].Allows(150));
  }

  /// <summary>
  /// When a base is set, the base plus the bonus wins over pt.ilvl. Without one, pt.ilvl is used.
  /// CraftLevel.Of and the public API must agree in both cases.
  /// </summary>
  [Theory]
  [InlineData("40", 42)] // base 40 + display bonus 2
  [InlineData(null, 10)] // the host's pt.ilvl
  public void J9_LevelQueriesReportTheDisplayedLevelOfLevelPlusItems(string basis, int expected) {
    var item = World.Item(World.Sword("J9Sword").name);
    item.m_customData["pt.ilvl"] = "10";
    if (basis != null) { item.m_customData[ProgressionSystem.BaseKey] = basis; item.m_customData[ProgressionSystem.BonusKey] = "2"; }
    Assert.Equal(expected, CraftLevel.Of(item));
    Assert.Equal(expected, Valheiman.Api.Items.ItemLevel(item));
  }

  [Fact]
  public void J10_CraftedGearIsStampedAndUpgradesAreNot() {
    using var host = new HostState();
    World.Sword("J10Sword", Heightmap.Biome.BlackForest);
    // Both boss keys land on the zone system that HostState installed.
    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr"); ZoneSystem.instance.SetGlobalKey("defeated_gdking");
    World.Progress.Craft.Level = 100;
    World.Gui.m_craftRecipe = Recipe("J10Sword");
    World.Gui.DoCrafting(World.Player);
    // The test takes the crafted sword to be the last item appended to the inventory.
    var made = World.Player.GetInventory().GetAllItems().Last();
    // Native floor 19, craft score 100, cap 76 after the second boss: 76.
    Assert.Equal(76, Int(made, ProgressionSystem.BaseKey));
    Assert.Equal(76, Int(made, ProgressionSystem.BornKey));
    // Crafted gear records origin 1, where J7's dropped sword recorded 4.
    Assert.Equal(1, Int(made, ProgressionSystem.OriginKey));
    // The potential is rolled, so any of the three values passes.
    Assert.Contains(Int(made, "levelplus.craft.potential.v3"), new[] { 0, 5, 10 });
    Assert.Equal(76, Int(made, "pt.ilvl"));
    Assert.Equal(76, CraftLevel.Of(made));

    var old = World.Give("J10Sword");
    World.Gui.m_craftUpgradeItem = old;
    World.Gui.DoCrafting(World.Player);
    // The upgrade raises the sword's quality to 2 but stamps no base level on it.
    Assert.Equal(2, old.m_quality);
    Assert.False(old.m_customData.ContainsKey(ProgressionSystem.BaseKey));
  }

  [Fact]
  public void J11_CreatureLevelsRiseByTheOfferingStages() {
    using var host = new HostState();
    MonsterPower.Offered[Stage.Swamp] = 3;
    var swamp = World.At(Heightmap.Biome.Swamp);
    Assert.Equal(46, CreatureLevels.AreaLevel(swamp, false));
    Assert.Equal(46, Valheiman.Api.Creatures.BiomePlaceLevel(Heightmap.Biome.Swamp));
    Assert.Equal(46, CreatureLevels.Of(HostState.Creature(swamp)));
    Assert.Equal(43, CreatureLevels.AreaLevel(World.At(Heightmap.Biome.Swamp, 3000f), false));
    Assert.Equal(43, CreatureLevels.Of(HostState.Creature(World.At(Heightmap.Biome.Swamp, 3000f))));
    var tamed = HostState.Creature(swamp); tamed.m_tamed = true;
    Assert.Equal(43, CreatureLevels.Of(tamed));
    World.Player.transform.position = swamp;
    Assert.Equal(43, CreatureLevels.Of(World.Player));
    var stored = HostState.Creature(swamp); stored.GetComponent<ZNetView>().GetZDO().Set(CreatureLevels.LevelKey, 50);
    // A level already stored on the creature's ZDO beats the area level.
    Assert.Equal(50, CreatureLevels.Of(stored));
    // An arena is added 15 m east with a value of 10. When AreaLevel's second argument is false,
    // the arena is ignored and the spot still reads 46.
    CreatureLevels.Arenas.Add(new KeyValuePair<Vector3, float>(HostState.East(swamp, 15f), 10f));
    Assert.Equal(46, CreatureLevels.AreaLevel(swamp, false));
    Assert.Equal(43, CreatureLevels.AreaLevel(swamp, true)); // the edge reaches it
    // A creature 10 m east is inside the arena and reads 43, without the offering.
    Assert.Equal(43, CreatureLevels.Of(HostState.Creature(HostState.East(swamp, 10f))));
  }

  [Fact]
  public void J12_ExperienceScalesByStagesAndMistDeathsShareOne() {
    using var host = new HostState();
    MonsterPower.Offered[Stage.Swamp] = 3;
    var swamp = World.At(Heightmap.Biome.Swamp);
    World.Player.transform.position = swamp;
    var progress = World.Progress;

    // The expected kill reward is 5 * 46 * 1.15 = 264.5.
    Assert.Equal(5f * 46 * 1.15f, XpSources.KillXp(HostState.Creature(swamp)), 3);
    var skills = new GameObject("Skills").AddComponent<Skills>(); skills.m_player = World.Player;
    float before = progress.Xp;
    XpSources.Skills_RaiseSkill.Prefix(skills, Skills.SkillType.Swords, 10f);
    Assert.Equal(5f * 1.15f, progress.Xp - before, 3); // shared at area level 46 - 3 = 43: 1

    // The expected shares at level 50 are 47/43 ≈ 1.0930 in plain swamp and 47/53 ≈ 0.8868 once
    // the swamp is ascended. The ascension is cleared again before the blight step.
    Assert.Equal(47f / 43f, BiomeLevels.ShareAt(swamp, 50), 4);
    BiomeAscension.Ascended.Add(Heightmap.Biome.Swamp);
    Assert.Equal(47f / 53f, BiomeLevels.ShareAt(swamp, 50), 4);
    BiomeAscension.Ascended.Clear();

    var blighted = HostState.Creature(swamp);
    BlightMist.Blighted.Add(blighted);
    // Dying through the CharacterDrop path is expected to award the experience. A blighted
    // creature is paid at 43: 5 * 43 * 1.15 = 247.25.
    blighted.m_onDeath = () => XpSources.Award(blighted, false);
    float kill = 5f * 43 * 1.15f;
    before = progress.Xp;
    blighted.gameObject.AddComponent<CharacterDrop>().OnDeath();
    Assert.Equal(kill, progress.Xp - before, 3);
    string payload = SharedXp.Outbox.Last();
    before = progress.Xp;
    // Replaying the outbox payload of a mist death gives the same 247.25, so it is shared at a
    // factor of 1.
    SharedXp.OnAward(7, payload);
    Assert.Equal(kill, progress.Xp - before, 3);
    before = progress.Xp;
    SharedXp.OnAward(7, "247.25;43"); // an ordinary kill shares 40 / 43 here
    // The payload is an amount and a level separated by a semicolon. 247.25 * 40 / 43 ≈ 230.0.
    Assert.Equal(247.25f * 40f / 43f, progress.Xp - before, 3);

    progress.Craft.Level = 46;
    progress.Craft.AddXp(10f, "smith", swamp);
    // Craft experience scales by the craft level over the area's 43: 10 * 46 / 43 ≈ 10.70.
    Assert.Equal(10f * 46f / 43f, progress.Craft.Xp, 3);
  }

  [Fact]
  public void J13_TheLocalPlayerPublishesItsDropScoreEveryHalfSecondAndOnChange() {
    using var host = new HostState();
    host.FieldNodes("field1", "field2");
    World.Progress.Level = 20;
    var zdo = World.Player.GetComponent<ZNetView>().GetZDO();
    (int, int) Published() => (zdo.GetInt("levelplus.character-level.v2", 0), zdo.GetInt("levelplus.field-nodes.v2", -1));
    World.Player.gameObject.SendMessage("Update");
    Assert.Equal((20, 2), Published());
    World.Progress.Level = 25;
    Time.unscaledTime += 0.3f;
    World.Player.gameObject.SendMessage("Update");
    // Only 0.3 s have passed since the last publish, so the new level 25 is not sent yet.
    Assert.Equal((20, 2), Published());
    Time.unscaledTime += 0.3f;
    World.Player.gameObject.SendMessage("Update");
    // After 0.6 s in total the half second has elapsed, and the level 25 is published.
    Assert.Equal((25, 2), Published());
    World.Progress.Level = 30;
    World.Progress.AfterChange();
    // AfterChange publishes at once, without waiting for an Update.
    Assert.Equal((30, 2), Published());
  }

  internal static ItemDrop.ItemData Managed(GameObject prefab, int level) {
    var item = World.Item(prefab.name);
    // Only the base key is set, which is enough to make the item level-managed at the given level.
    item.m_customData[ProgressionSystem.BaseKey] = level.ToString();
    return item;
  }

  /// <summary>
  /// The cost getters read the weapon and the wielder from the attack itself, so both must be set
  /// first.
  /// </summary>
  internal static Attack Wield(Attack attack, ItemDrop.ItemData item) { attack.m_weapon = item; attack.m_character = World.Player; return attack; }

  [Fact]
  public void J14_ManagedWeaponsCostMoreByTheirStepsAndPreviewsAgree() {
    var sword = World.Sword("J14Sword");
    sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackHealth = 5f;
    var item = Managed(sword, 100); // Meadows origin, level 100 in region 4: 4 steps
    var primary = Wield(item.m_shared.m_attack, item);
    var secondary = Wield(item.m_shared.m_secondaryAttack, item);
    Assert.Equal(14f, primary.GetAttackStamina());
    Assert.Equal(8f, primary.GetAttackEitr(World.Player, item));
    // Health rises from 5 to 9, and the secondary attack's stamina rises from 20 to 28. A kick,
    // the excluded staffs and the bow attack stay at 10.
    Assert.Equal(9f, primary.GetAttackHealth());
    Assert.Equal(20f + 4 * 20f / 10f, secondary.GetAttackStamina());
    Assert.Equal(10f, Wield(new Attack { m_attackAnimation = "Kick_Left", m_attackStamina = 10f }, item).GetAttackStamina());
    foreach (string excluded in new[] { "StaffShield", "PT_StaffBloodSeal" }) {
      var staff = Managed(World.Sword(excluded), 100);
      Assert.Equal(10f, Wield(staff.m_shared.m_attack, staff).GetAttackStamina());
    }
    var bow = Managed(World.Prefab("J14Bow", ItemDrop.ItemData.ItemType.Bow, shared => {
      shared.m_skillType = Skills.SkillType.Bows; shared.m_attack = new Attack { m_attackStamina = 10f, m_drawStaminaDrain = 6f };
    }), 200);
    Assert.Equal(10f, Wield(bow.m_shared.m_attack, bow).GetAttackStamina());
    Assert.Equal(6f + 5f, bow.GetDrawStaminaDrain()); // region 6 stops at 5 for bows

    var stats = new StatSet();
    // Each preview must equal its getter: 14, 28, 8 and 11.
    Assert.Equal(14f, Preview.Stamina(item, stats, primary));
    Assert.Equal(28f, Preview.Stamina(item, stats, secondary));
    Assert.Equal(8f, Preview.Eitr(item, stats, primary));
    Assert.Equal(11f, Preview.DrawStamina(bow, stats));
    Assert.Equal("Stamina 14  ·  Eitr 8  ·  Health 9", PassiveTree.UI.ItemTooltip.MainStats(stats, item));
    Assert.Equal("Stamina 10  ·  Draw 11", PassiveTree.UI.ItemTooltip.MainStats(stats, bow));
  }

  /// <summary>
  /// The shared values are copied into locals, so running the postfixes directly changes only the
  /// copies and leaves the prefab untouched. Durability for the last entry is asked at quality 2.
  /// </summary>
  internal static float[] Stats(ItemDrop.ItemData item) {
    var damage = item.m_shared.m_damages;
    ItemAscension.Damage.Postfix(item, 1, 0f, ref damage);
    float durability = item.m_shared.m_maxDurability, block = item.m_shared.m_blockPower, deflection = item.m_shared.m_deflectionForce;
    ItemAscension.Durability.Postfix(item, 1, ref durability);
    ItemAscension.Block.Postfix(item, 1, ref block);
    ItemAscension.Deflection.Postfix(item, 1, ref deflection);
    return new[] { damage.m_slash, durability, block, deflection, ItemAscension.PlainDurability(item, 2) };
  }

  [Fact]
  public void J15_ManagedStatsBlendBetweenRegionAnchorsAndGrowPast246() {
    var sword = World.Sword("J15Sword");
    // Level 30 lies between the anchors of regions 1 (x1.5) and 2 (x2): ratio 0.5 * 11 / 16.
    Assert.Equal(new[] { 66.9f, 334.4f, 16.7f, 33.4f, 418f }, Stats(Managed(sword, 30)));
    // Level 256: the region 7 anchor (x4.5), its damage grown by 1.0%.
    Assert.Equal(new[] { 181.8f, 900f, 45f, 90f, 1125f }, Stats(Managed(sword, 256)));
    // An unmanaged sword keeps its base values. Level 30's multiplier is 1.5 + 0.5 * 0.34375 =
    // 1.671875: 40 gives 66.875 → 66.9, and 250 gives 417.97 → 418.
    Assert.Equal(new[] { 40f, 200f, 10f, 20f, 250f }, Stats(World.Item(sword.name)));
    var chest = Managed(World.Prefab("J15Chest", ItemDrop.ItemData.ItemType.Chest, shared => { shared.m_armor = 20f; shared.m_armorPerLevel = 2f; }), 30);
    float armour = 20f;
    ItemAscension.ArmourValue.Postfix(chest, 1, 0f, ref armour);
    // The chest's armour 20 scales by the same level-30 multiplier: 20 * 1.671875 = 33.4375 →
    // 33.4.
    Assert.Equal(33.4f, armour);
  }
}
