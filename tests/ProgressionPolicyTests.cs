// The rules J7 to J15 rest on: the policies' arithmetic, and the branches of the progression
// system reached through the host calls.
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;
using PathofValheimanLevelPlus.Progression;
using UnityEngine;
using Xunit;

public class ProgressionPolicyTests {
  /// <summary>
  /// Each tier's weight follows the bracket its level falls in. T1 has 1000 at level 0 but 80 by
  /// 42, when T3 has 368. T6 is still 0 at 280 and 20 at 300, and T7 is 0 at 200.
  /// </summary>
  [Theory]
  [InlineData("T1", 0, 1000)] [InlineData("T2", 18, 680)] [InlineData("T1", 42, 80)] [InlineData("T3", 42, 368)]
  [InlineData("T2", 76, 7)] [InlineData("T4", 76, 165)] [InlineData("T3", 96, 400)] [InlineData("T3", 129, 80)]
  [InlineData("T4", 129, 232)] [InlineData("T4", 180, 280)] [InlineData("T5", 180, 110)] [InlineData("T4", 245, 475)]
  [InlineData("T5", 245, 240)] [InlineData("T5", 300, 295)] [InlineData("T6", 300, 20)] [InlineData("T6", 280, 0)] [InlineData("T7", 200, 0)]
  public void TierWeightFollowsTheBracketOfTheLevel(string tier, int level, float weight) =>
    Assert.Equal(weight, ProgressionPolicy.TierWeight(tier, level));

  /// <summary>
  /// The smaller of craft and cap, raised to the native level when that is higher, and at least 1.
  /// So (30, 50, 42) gives 42, (60, 50, 42) gives 60, and (1, 300, 300) is held to 250.
  /// </summary>
  [Theory]
  [InlineData(30, 50, 42, 42)] [InlineData(60, 50, 42, 60)] [InlineData(0, 0, 18, 1)] [InlineData(1, 300, 300, 250)]
  public void CraftLevelKeepsTheNativeFloorOverTheCap(int native, int craft, int cap, int level) =>
    Assert.Equal(level, ProgressionPolicy.CraftLevel(native, craft, cap));

  /// <summary>
  /// A boss index of -1 or below gives the no-boss cap of 18, 0 gives 42, and indexes past the last
  /// boss give 250.
  /// </summary>
  [Theory]
  [InlineData(-5, 18)] [InlineData(-1, 18)] [InlineData(0, 42)] [InlineData(6, 250)] [InlineData(9, 250)]
  public void CraftCapIsClampedToTheBossList(int boss, int cap) => Assert.Equal(cap, ProgressionPolicy.CraftCap(boss));

  /// <summary>
  /// A score of 13 gives 2, and a roll below 0.6 adds one more. Score 0 still gives 1, and score
  /// 500 reaches 35.
  /// </summary>
  [Theory]
  [InlineData(13, 0, 0.59, 3)] [InlineData(13, 0, 0.6, 2)] [InlineData(5, 0, 0.99, 1)] [InlineData(1, 1, 0.99, 1)]
  [InlineData(500, 2, 0.5, 35)] [InlineData(0, 0, 0.1, 1)]
  public void FieldBonusAddsTheBracketAndItsChance(int score, int quality, double roll, int bonus) =>
    Assert.Equal(bonus, ProgressionPolicy.FieldBonus(score, quality, roll));

  [Fact]
  public void RegionsLevelsAndRadius() {
    // Levels up to 18 are region 0, 19 starts region 1, 97 lies in 4, 245 in 6, and 246 starts 7.
    // The ocean has no region (-1) and the Deep North is 7.
    Assert.Equal(new[] { 0, 0, 1, 4, 6, 7, 7 }, new[] { -5, 18, 19, 97, 245, 246, 1000 }.Select(ProgressionPolicy.AtLevel));
    Assert.Equal(-1, ProgressionPolicy.Region(Heightmap.Biome.Ocean));
    Assert.Equal(7, ProgressionPolicy.Region(Heightmap.Biome.DeepNorth));
    // The drop radius includes 1600 itself and rejects negative distances.
    Assert.Equal(new[] { true, false, false }, new[] { 1600f, 1600.5f, -1f }.Select(ProgressionPolicy.WithinDropRadius));
    // The field chance is 0.036 plus 0.001 per point, with negatives read as 0, and tops out at
    // 0.15 from 114 points.
    Assert.Equal(new[] { 0.036, 0.086, 0.15, 0.15 }, new[] { -3.0, 50, 114, 500 }.Select(points => System.Math.Round(ProgressionPolicy.FieldChance(points), 6)));
  }

  [Theory]
  [InlineData("3,1,6", 0.35, 1)] [InlineData("3,1,6", 0.0, 0)] [InlineData("3,1,6", 0.9999, 2)] [InlineData("3,1,6", 1.0, -1)]
  [InlineData("3,1,6", -0.1, -1)] [InlineData("3,1,6", double.NaN, -1)] [InlineData("3,0,6", 0.5, -1)] [InlineData("", 0.5, -1)]
  public void WeightedDropPicksByScore(string weights, double roll, int picked) {
    // Weights 3, 1 and 6 sum to 10, and the roll is scaled by that sum. So 0.35 gives 3.5, past
    // the first band of 3, which picks index 1. A roll of 1.0, below 0 or NaN fails, as does an
    // empty list or any zero weight.
    var candidates = weights.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select((weight, index) => new WeightedDropCandidate(int.Parse(weight), index)).ToList();
    Assert.Equal(picked >= 0, WeightedDropPolicy.TrySelect(candidates, roll, out var selected));
    // On failure, selected keeps its default, so Nodes reads 0.
    Assert.Equal(picked >= 0 ? picked : 0, selected.Nodes);
    // A candidate whose second value is negative is refused.
    Assert.False(WeightedDropPolicy.TrySelect(new[] { new WeightedDropCandidate(3, -1) }, 0.5, out _));
  }

  /// <summary>
  /// From start 19 to next 43, level 35 (two thirds of the way) gives 0.5, 39 gives 0.75 and 27
  /// gives 0.25. The ratio is held between 0 and 1, and a zero span gives 0.
  /// </summary>
  [Theory]
  [InlineData(35, 19, 43, 0.5f)] [InlineData(39, 19, 43, 0.75f)] [InlineData(27, 19, 43, 0.25f)] [InlineData(19, 19, 43, 0f)]
  [InlineData(50, 19, 43, 1f)] [InlineData(50, 43, 43, 0f)]
  public void GrowthRatioReachesHalfAtSeventyPercent(int level, int start, int next, float ratio) =>
    Assert.Equal(ratio, GrowthCurvePolicy.Ratio(level, start, next), 5);

  /// <summary>
  /// In regions 1 to 4, starter pieces get part of the anchor 10, rags less than leather (rags
  /// chest 6 and leather helmet 8 in region 1). Regions 0 and 5, and other armour, keep the full
  /// 10.
  /// </summary>
  [Theory]
  [InlineData("ArmorRagsChest", 1, 6f)] [InlineData("ArmorRagsLegs", 4, 9f)] [InlineData("HelmetLeather", 1, 8f)]
  [InlineData("ArmorLeatherChest", 4, 9.5f)] [InlineData("ArmorRagsChest", 5, 10f)] [InlineData("ArmorRagsChest", 0, 10f)] [InlineData("ArmorIronChest", 2, 10f)]
  public void StarterArmourAnchorsShrinkInEarlyRegions(string prefab, int region, float value) =>
    Assert.Equal(value, GrowthCurvePolicy.ArmorAnchor(10f, prefab, region), 4);

  /// <summary>
  /// Past level 246 the anchor grows 0.1% per level, so 180 at 256 becomes 181.8. At 246, 0.25
  /// comes out as 0.3, int.MinValue leaves the anchor as it is, and NaN gives 0.
  /// </summary>
  [Theory]
  [InlineData(100f, 246, 100f)] [InlineData(180f, 256, 181.8f)] [InlineData(0.25f, 246, 0.3f)] [InlineData(100f, int.MinValue, 100f)] [InlineData(float.NaN, 256, 0f)]
  public void BeyondNorthGrowsAPermillePerLevel(float anchor, int level, float value) =>
    Assert.Equal(value, GrowthCurvePolicy.BeyondNorth(anchor, level));

  [Fact]
  public void BeyondNorthScalesAnchorsTooLargeForDecimal() =>
    Assert.Equal(1.01e30, GrowthCurvePolicy.BeyondNorth(1e30f, 256), 1e25);

  /// <summary>
  /// Level 100 lies in region 4, two past origin 2. An origin above the level's region gives 0, and
  /// a negative origin counts from 0, so (-3, 19) gives 1. At level 200 with a bow, crude adds one
  /// more step, 5 to 6.
  /// </summary>
  [Theory]
  [InlineData(2, 100, false, false, 2)] [InlineData(0, 200, true, false, 5)] [InlineData(0, 200, true, true, 6)]
  [InlineData(5, 10, false, false, 0)] [InlineData(-3, 19, false, false, 1)] [InlineData(9, 250, false, false, 0)]
  public void CostStepsCountRegionsPastTheOrigin(int origin, int level, bool bow, bool crude, int steps) =>
    Assert.Equal(steps, ResourceCostPolicy.Steps(origin, level, bow, crude));

  /// <summary>
  /// At primary 10 each step adds one, so three steps take 10 to 13. The alternate adds the
  /// secondary's share per step, 5 of 10 being half, so two steps take 4 to 5. A zero weight or
  /// zero steps leave the raw cost, and NaN stays NaN.
  /// </summary>
  [Theory]
  [InlineData(4f, 2, 10f, 5f, true, 5f)] [InlineData(10f, 3, 10f, 0f, false, 13f)] [InlineData(10f, 0, 10f, 0f, false, 10f)]
  [InlineData(10f, 3, 0f, 5f, false, 10f)] [InlineData(10f, 3, 10f, 0f, true, 10f)] [InlineData(float.NaN, 3, 10f, 5f, false, float.NaN)]
  public void CostAddsAStepOrItsShareForTheSecondary(float raw, int steps, float primary, float secondary, bool alternate, float cost) =>
    Assert.Equal(cost, ResourceCostPolicy.Add(raw, steps, primary, secondary, alternate));

  /// <summary>
  /// Three stages add 15%, taking 100 to 115. Negative stages, zero or negative experience, NaN and
  /// infinity come back unchanged, and float.MaxValue does not overflow to infinity.
  /// </summary>
  [Theory]
  [InlineData(100f, 3, 115f)] [InlineData(100f, -2, 100f)] [InlineData(0f, 3, 0f)] [InlineData(-5f, 3, -5f)]
  [InlineData(float.NaN, 3, float.NaN)] [InlineData(float.PositiveInfinity, 3, float.PositiveInfinity)] [InlineData(float.MaxValue, 1, float.MaxValue)]
  public void AltarExperienceAddsFivePercentPerStage(float experience, int stages, float result) =>
    Assert.Equal(result, AltarExperiencePolicy.Apply(experience, stages), 3);

  [Fact]
  public void CraftQualityChanceSuccessesAndBonus() {
    // The quality chance is 0.035 plus 0.001 per point, negatives read as 0, up to 0.15. The
    // potential bonus is 0 at -1, 5 at 1, and held at 10 from 2 on.
    Assert.Equal(new[] { 0.035, 0.085, 0.15, 0.15 }, new[] { -5, 50, 115, 200 }.Select(points => System.Math.Round(CraftQualityPolicy.Chance(points), 6)));
    Assert.Equal(1, CraftQualityPolicy.Successes(0.05, 0.1, 0.1));
    Assert.Equal(new[] { 0, 5, 10, 10 }, new[] { -1, 1, 2, 3 }.Select(CraftQualityPolicy.PotentialBonus));
  }

  [Theory]
  [InlineData(0f, 3000f, 7, "", 7)] // above y 3000: the context level
  [InlineData(0f, 0f, 0, "", 1)] // in an arena: the context level, at least 1
  [InlineData(-5000f, 0f, 7, "plains", 99)] // no terrain: the context's biome
  [InlineData(-5000f, 0f, 7, "Ocean", -7)] // no region at all: the host's level, no keys
  public void DropBasisComesFromHeightArenaOrContextBiome(float x, float y, int level, string biome, int basis) {
    using var host = new HostState();
    World.Sword("DropBasisSword");
    // Two Plains stages are offered, and the arena entry at the Plains point carries 20 only in
    // the level-0 row.
    MonsterPower.Offered[EnemyDifficulty.Stage.Plains] = 2;
    var at = World.At(Heightmap.Biome.Plains, y); at.x += x;
    CreatureLevels.Arenas.Add(new KeyValuePair<Vector3, float>(World.At(Heightmap.Biome.Plains), level == 0 ? 20f : 0f));
    var context = new LootDrops.Context { Pos = at, Level = level, Biome = biome };
    var item = LootDrops.Materialize(context, new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = "DropBasisSword" } }, new System.Random(2)).Single();
    // A positive basis means drop levels were stored and equals the host's pt.ilvl. A negative one
    // means none were stored, and its absolute value is pt.ilvl.
    Assert.Equal(basis > 0, ProgressionSystem.TryGetDropLevels(item, out _, out _));
    Assert.Equal(System.Math.Abs(basis), int.Parse(item.m_customData["pt.ilvl"]));
  }

  [Fact]
  public void DropBonusNeedsEveryNearbyPlayerScoredAndManagedGearKeepsItsLevel() {
    var other = new GameObject("Other player");
    using var host = new HostState();
    try {
      World.Sword("DropBonusSword", Heightmap.Biome.Plains);
      // The local player is level 100 with a field node, but the second player nearby has none. So
      // the bonus stays 0 while the basis is 97.
      World.Progress.Level = 100; host.FieldNodes("field1");
      var at = World.At(Heightmap.Biome.Plains);
      World.Player.transform.position = at;
      other.AddComponent<ZNetView>(); other.AddComponent<Player>().transform.position = at;
      var context = new LootDrops.Context { Pos = at, Level = 7 };
      var rewards = new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = "DropBonusSword" } };
      var made = LootDrops.Materialize(context, rewards, new System.Random(2)).Single();
      Assert.True(ProgressionSystem.TryGetDropLevels(made, out int basis, out int bonus));
      Assert.Equal((97, 0), (basis, bonus));
      // A managed level-60 sword rerolled by the host keeps pt.ilvl 60 instead of the context's 7.
      var managed = ProgressionTests.Managed(World.Sword("DropBonusSword"), 60);
      LootRoller.Generate(managed, 7, ItemRarity.Common, 1f, new System.Random(2), "reroll", out _);
      Assert.Equal("60", managed.m_customData["pt.ilvl"]);
    } finally { Object.Destroy(other); }
  }

  [Theory]
  [InlineData("base=40;display=2;quality=1;glyph=20", 57)] [InlineData("base=40;glyph=-5", 40)] [InlineData("base=40;display=2;legacy=70", 70)]
  [InlineData("base=40;display=2;potential=5", 40)] [InlineData("base=40;drop=3", 43)] [InlineData("brand=120", 120)] [InlineData("base=0;pt.ilvl=9", 9)]
  public void DisplayedLevelReadsTheKeysOfEachKindOfItem(string keys, int level) {
    var names = new Dictionary<string, string> {
      { "base", ProgressionSystem.BaseKey }, { "display", ProgressionSystem.BonusKey }, { "quality", "levelplus.quality.v2" }, { "glyph", "pt.rc.level" },
      { "legacy", "levelplus.legacy.current-level.v3" }, { "potential", "levelplus.craft.potential.v3" }, { "drop", "levelplus.drop.bonus.v3" },
      { "brand", "levelplus.lord-brand.base.v1" }, { "pt.ilvl", "pt.ilvl" } };
    var item = World.Item(World.Sword("DisplayedSword").name);
    foreach (var pair in keys.Split(';').Select(entry => entry.Split('='))) item.m_customData[names[pair[0]]] = pair[1];
    Assert.Equal(level, CraftLevel.Of(item));
  }

  [Theory]
  [InlineData("", 300, Heightmap.Biome.Meadows, 18)] [InlineData("defeated_eikthyr", 300, Heightmap.Biome.Meadows, 42)]
  [InlineData("defeated_bonemass", 300, Heightmap.Biome.Meadows, 96)] [InlineData("defeated_eikthyr,defeated_queen", 300, Heightmap.Biome.Meadows, 245)]
  [InlineData("defeated_fader", 300, Heightmap.Biome.Meadows, 250)] [InlineData("", 10, Heightmap.Biome.Mountain, 77)]
  public void CraftedLevelIsCappedByTheHighestBossAndFloorsAtTheNativeLevel(string keys, int craft, Heightmap.Biome biome, int level) {
    using var host = new HostState();
    string name = "CraftCapSword" + biome;
    World.Sword(name, biome);
    foreach (string key in keys.Split(',', System.StringSplitOptions.RemoveEmptyEntries)) ZoneSystem.instance.SetGlobalKey(key);
    World.Progress.Craft.Level = craft;
    World.Gui.m_craftRecipe = ProgressionTests.Recipe(name);
    World.Gui.DoCrafting(World.Player);
    // Last() is the sword just crafted, and its base key holds the capped level.
    Assert.Equal(level.ToString(), World.Player.GetInventory().GetAllItems().Last().m_customData[ProgressionSystem.BaseKey]);
  }

  [Theory]
  [InlineData(0f, 3000f, false, 3, 50f / 43f)] [InlineData(0f, 0f, true, 3, 50f / 43f)] [InlineData(0f, 0f, false, 0, 50f / 43f)]
  [InlineData(-5000f, 0f, false, 3, 2f)]
  public void ExperienceShareStaysNativeAboveArenasOffTerrainOrWithoutStages(float x, float y, bool arena, int stages, float share) {
    using var host = new HostState();
    MonsterPower.Offered[EnemyDifficulty.Stage.Swamp] = stages;
    var at = World.At(Heightmap.Biome.Swamp, y); at.x += x;
    if (arena) CreatureLevels.Arenas.Add(new KeyValuePair<Vector3, float>(at, 5f));
    Assert.Equal(share, BiomeLevels.ShareAt(at, 50), 4);
  }

  [Fact]
  public void CostsStayNativeForOtherCharactersAndUnmanagedItems() {
    var sword = World.Sword("NativeCostSword");
    var managed = ProgressionTests.Managed(sword, 100);
    var other = new GameObject("Stranger").AddComponent<Humanoid>();
    // The managed level-100 sword costs 14 stamina only when wielded through Wield. A stranger
    // holding it, or an unmanaged copy, pays the plain 10.
    Assert.Equal(10f, new Attack { m_attackStamina = 10f, m_weapon = managed, m_character = other }.GetAttackStamina());
    var plain = World.Item(sword.name);
    Assert.Equal(10f, ProgressionTests.Wield(new Attack { m_attackStamina = 10f }, plain).GetAttackStamina());
    Assert.Equal(14f, ProgressionTests.Wield(new Attack { m_attackStamina = 10f }, managed).GetAttackStamina());
  }

  [Fact]
  public void FieldNodesCountBigNodesOfFieldProfessionsAndDropAmbiguousOnes() {
    using var host = new HostState();
    foreach (string id in new[] { "a", "b", "c", "own2371", "small" }) {
      // All five nodes are taken: a, b and c are big with no profession, own2371 has the smith
      // profession, and small is the only small node. b sits in chunks of two professions.
      CraftTree.Nodes[id] = new CraftTree.CNode { Prof = id == "own2371" ? "smith" : null, Size = id == "small" ? NodeSize.Small : NodeSize.Big };
      World.Progress.Craft.Taken.Add(id);
    }
    CraftTree.Chunks.Add(new CraftTree.Chunk { Prof = "miner", Nodes = { "a", "b", "small" } });
    CraftTree.Chunks.Add(new CraftTree.Chunk { Prof = "hunter", Nodes = { "b" } });
    CraftTree.Chunks.Add(new CraftTree.Chunk { Prof = "miner", Nodes = { "b", "c" } });
    Assert.Equal((3, 1), (ProgressionSystem.NodePoints(World.Player, true), ProgressionSystem.NodePoints(World.Player, false)));
    CraftTree.Chunks.RemoveAt(1); CraftTree.Generation++;
    Assert.Equal((4, 0), (ProgressionSystem.NodePoints(World.Player, true), ProgressionSystem.NodePoints(World.Player, false)));
  }

  [Theory]
  [InlineData(1, 1000, 40f, 200f)] // at the origin's start: the host's stats
  [InlineData(10, 1100, 52.3f, 237.5f)] // the origin's own stats times the roll, blended toward region 1
  [InlineData(19, 1000, 60f, 300f)] // region 1's anchor
  public void GrowthAnchorsAtTheOriginWithItsRoll(int level, int roll, float slash, float durability) {
    // Stats gives slash damage first and durability second, and pt.roll.damage carries the row's
    // roll.
    var item = ProgressionTests.Managed(World.Sword("GrowthOriginSword"), level);
    item.m_customData["pt.roll.damage"] = roll.ToString();
    var stats = ProgressionTests.Stats(item);
    Assert.Equal((slash, durability), (stats[0], stats[1]));
  }

  [Fact]
  public void StarterArmourGrowsFromItsShrunkenAnchors() {
    var chest = ProgressionTests.Managed(World.Prefab("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, shared => shared.m_armor = 20f), 30);
    float armour = 20f;
    // The postfix receives the host's armour 20 by ref and replaces it.
    ItemAscension.ArmourValue.Postfix(chest, 1, 0f, ref armour);
    Assert.Equal(27.4f, armour); // 30 * 16 / 20 = 24 toward 40 * 17 / 20 = 34 by 11 / 32
  }
}
