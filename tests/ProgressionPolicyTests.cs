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
  [Theory]
  [InlineData("T1", 0, 1000)] [InlineData("T2", 18, 680)] [InlineData("T1", 42, 80)] [InlineData("T3", 42, 368)]
  [InlineData("T2", 76, 7)] [InlineData("T4", 76, 165)] [InlineData("T3", 96, 400)] [InlineData("T3", 129, 80)]
  [InlineData("T4", 129, 232)] [InlineData("T4", 180, 280)] [InlineData("T5", 180, 110)] [InlineData("T4", 245, 475)]
  [InlineData("T5", 245, 240)] [InlineData("T5", 300, 295)] [InlineData("T6", 300, 20)] [InlineData("T6", 280, 0)] [InlineData("T7", 200, 0)]
  public void TierWeightFollowsTheBracketOfTheLevel(string tier, int level, float weight) =>
    Assert.Equal(weight, ProgressionPolicy.TierWeight(tier, level));

  [Theory]
  [InlineData(30, 50, 42, 42)] [InlineData(60, 50, 42, 60)] [InlineData(0, 0, 18, 1)] [InlineData(1, 300, 300, 250)]
  public void CraftLevelKeepsTheNativeFloorOverTheCap(int native, int craft, int cap, int level) =>
    Assert.Equal(level, ProgressionPolicy.CraftLevel(native, craft, cap));

  [Theory]
  [InlineData(-5, 18)] [InlineData(-1, 18)] [InlineData(0, 42)] [InlineData(6, 250)] [InlineData(9, 250)]
  public void CraftCapIsClampedToTheBossList(int boss, int cap) => Assert.Equal(cap, ProgressionPolicy.CraftCap(boss));

  [Theory]
  [InlineData(13, 0, 0.59, 3)] [InlineData(13, 0, 0.6, 2)] [InlineData(5, 0, 0.99, 1)] [InlineData(1, 1, 0.99, 1)]
  [InlineData(500, 2, 0.5, 35)] [InlineData(0, 0, 0.1, 1)]
  public void FieldBonusAddsTheBracketAndItsChance(int score, int quality, double roll, int bonus) =>
    Assert.Equal(bonus, ProgressionPolicy.FieldBonus(score, quality, roll));

  [Fact]
  public void RegionsLevelsAndRadius() {
    Assert.Equal(new[] { 0, 0, 1, 4, 6, 7, 7 }, new[] { -5, 18, 19, 97, 245, 246, 1000 }.Select(ProgressionPolicy.AtLevel));
    Assert.Equal(-1, ProgressionPolicy.Region(Heightmap.Biome.Ocean));
    Assert.Equal(7, ProgressionPolicy.Region(Heightmap.Biome.DeepNorth));
    Assert.Equal(new[] { true, false, false }, new[] { 1600f, 1600.5f, -1f }.Select(ProgressionPolicy.WithinDropRadius));
    Assert.Equal(new[] { 0.036, 0.086, 0.15, 0.15 }, new[] { -3.0, 50, 114, 500 }.Select(points => System.Math.Round(ProgressionPolicy.FieldChance(points), 6)));
  }

  [Theory]
  [InlineData("3,1,6", 0.35, 1)] [InlineData("3,1,6", 0.0, 0)] [InlineData("3,1,6", 0.9999, 2)] [InlineData("3,1,6", 1.0, -1)]
  [InlineData("3,1,6", -0.1, -1)] [InlineData("3,1,6", double.NaN, -1)] [InlineData("3,0,6", 0.5, -1)] [InlineData("", 0.5, -1)]
  public void WeightedDropPicksByScore(string weights, double roll, int picked) {
    var candidates = weights.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select((weight, index) => new WeightedDropCandidate(int.Parse(weight), index)).ToList();
    Assert.Equal(picked >= 0, WeightedDropPolicy.TrySelect(candidates, roll, out var selected));
    Assert.Equal(picked >= 0 ? picked : 0, selected.Nodes);
    Assert.False(WeightedDropPolicy.TrySelect(new[] { new WeightedDropCandidate(3, -1) }, 0.5, out _));
  }

  [Theory]
  [InlineData(35, 19, 43, 0.5f)] [InlineData(39, 19, 43, 0.75f)] [InlineData(27, 19, 43, 0.25f)] [InlineData(19, 19, 43, 0f)]
  [InlineData(50, 19, 43, 1f)] [InlineData(50, 43, 43, 0f)]
  public void GrowthRatioReachesHalfAtSeventyPercent(int level, int start, int next, float ratio) =>
    Assert.Equal(ratio, GrowthCurvePolicy.Ratio(level, start, next), 5);

  [Theory]
  [InlineData("ArmorRagsChest", 1, 6f)] [InlineData("ArmorRagsLegs", 4, 9f)] [InlineData("HelmetLeather", 1, 8f)]
  [InlineData("ArmorLeatherChest", 4, 9.5f)] [InlineData("ArmorRagsChest", 5, 10f)] [InlineData("ArmorRagsChest", 0, 10f)] [InlineData("ArmorIronChest", 2, 10f)]
  public void StarterArmourAnchorsShrinkInEarlyRegions(string prefab, int region, float value) =>
    Assert.Equal(value, GrowthCurvePolicy.ArmorAnchor(10f, prefab, region), 4);

  [Theory]
  [InlineData(100f, 246, 100f)] [InlineData(180f, 256, 181.8f)] [InlineData(0.25f, 246, 0.3f)] [InlineData(100f, int.MinValue, 100f)] [InlineData(float.NaN, 256, 0f)]
  public void BeyondNorthGrowsAPermillePerLevel(float anchor, int level, float value) =>
    Assert.Equal(value, GrowthCurvePolicy.BeyondNorth(anchor, level));

  [Fact]
  public void BeyondNorthScalesAnchorsTooLargeForDecimal() =>
    Assert.Equal(1.01e30, GrowthCurvePolicy.BeyondNorth(1e30f, 256), 1e25);

  [Theory]
  [InlineData(2, 100, false, false, 2)] [InlineData(0, 200, true, false, 5)] [InlineData(0, 200, true, true, 6)]
  [InlineData(5, 10, false, false, 0)] [InlineData(-3, 19, false, false, 1)] [InlineData(9, 250, false, false, 0)]
  public void CostStepsCountRegionsPastTheOrigin(int origin, int level, bool bow, bool crude, int steps) =>
    Assert.Equal(steps, ResourceCostPolicy.Steps(origin, level, bow, crude));

  [Theory]
  [InlineData(4f, 2, 10f, 5f, true, 5f)] [InlineData(10f, 3, 10f, 0f, false, 13f)] [InlineData(10f, 0, 10f, 0f, false, 10f)]
  [InlineData(10f, 3, 0f, 5f, false, 10f)] [InlineData(10f, 3, 10f, 0f, true, 10f)] [InlineData(float.NaN, 3, 10f, 5f, false, float.NaN)]
  public void CostAddsAStepOrItsShareForTheSecondary(float raw, int steps, float primary, float secondary, bool alternate, float cost) =>
    Assert.Equal(cost, ResourceCostPolicy.Add(raw, steps, primary, secondary, alternate));

  [Theory]
  [InlineData(100f, 3, 115f)] [InlineData(100f, -2, 100f)] [InlineData(0f, 3, 0f)] [InlineData(-5f, 3, -5f)]
  [InlineData(float.NaN, 3, float.NaN)] [InlineData(float.PositiveInfinity, 3, float.PositiveInfinity)] [InlineData(float.MaxValue, 1, float.MaxValue)]
  public void AltarExperienceAddsFivePercentPerStage(float experience, int stages, float result) =>
    Assert.Equal(result, AltarExperiencePolicy.Apply(experience, stages), 3);

  [Fact]
  public void CraftQualityChanceSuccessesAndBonus() {
    Assert.Equal(new[] { 0.035, 0.085, 0.15, 0.15 }, new[] { -5, 50, 115, 200 }.Select(points => System.Math.Round(CraftQualityPolicy.Chance(points), 6)));
    Assert.Equal(1, CraftQualityPolicy.Successes(0.05, 0.1, 0.1));
    Assert.Equal(new[] { 0, 5, 10, 10 }, new[] { -1, 1, 2, 3 }.Select(CraftQualityPolicy.PotentialBonus));
    Assert.Equal(0.18, CraftQualityPolicy.Great(0.1), 6);
    Assert.Equal(0.01, CraftQualityPolicy.Perfect(0.1), 6);
  }
}
