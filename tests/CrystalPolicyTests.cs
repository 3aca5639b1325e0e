/*
 * Pins the crystal arithmetic in CrystalPolicy. It covers the success chance stored at crafting
 * and the split of a roll into three bands that always total 100000. It also covers the order in
 * which a roll reads those bands, and the limits on rolled increases, the +35 bonus and potential.
 */
using PathofValheimanLevelPlus;
using Xunit;

public class CrystalPolicyTests {
  /// <summary>
  /// Level 0 reads like level 1 and grade 0 like grade 1, both giving 75000. Level 251 already
  /// reaches the 100000 top, and grade 9 at level 400 does not lower it.
  /// </summary>
  [Theory]
  [InlineData(1, 1, 75000)]
  [InlineData(0, 0, 75000)]
  [InlineData(40, 3, 68350)]
  [InlineData(251, 1, 100000)]
  [InlineData(400, 9, 100000)]
  public void StoredChanceGrowsWithLevelAndFallsWithGrade(int level, int grade, int chance) {
    Assert.Equal(chance, CrystalPolicy.StoredChance(level, grade));
  }

  /// <summary>
  /// In every row the bands add up to 100000. 80000 saved with bonus 5 and 3 used gives 72000, 5000
  /// and 23000. A saved 150000 becomes a certain success, and -2 uses add no corruption.
  /// </summary>
  [Theory]
  [InlineData(80000, 5, 3, 72000, 5000, 23000)]
  [InlineData(0, 50, 50, 10000, 0, 90000)]
  [InlineData(100000, 40, -2, 60000, 40000, 0)]
  [InlineData(150000, 0, 0, 100000, 0, 0)]
  public void ChancesSplitTheRollIntoThreeBands(int saved, int bonus, int used, int success, int ordinary, int corruption) {
    var chances = CrystalPolicy.Chances(saved, bonus, used);
    Assert.Equal((success, ordinary, corruption), (chances.Success, chances.OrdinaryFailure, chances.CorruptionFailure));
  }

  /// <summary>
  /// With bands of 72000/5000/23000 the roll meets corruption first. 0 to 22999 corrupts, 23000 to
  /// 27999 fails plainly, and 28000 up succeeds.
  /// </summary>
  [Theory]
  [InlineData(22999, CrystalPolicy.Result.CorruptionFailure)]
  [InlineData(23000, CrystalPolicy.Result.OrdinaryFailure)]
  [InlineData(27999, CrystalPolicy.Result.OrdinaryFailure)]
  [InlineData(28000, CrystalPolicy.Result.Success)]
  public void OutcomeReadsTheBandsInOrder(int roll, CrystalPolicy.Result result) {
    Assert.Equal(result, CrystalPolicy.Chances(80000, 5, 3).Outcome(roll));
  }

  /// <summary>
  /// With 115 points, 0.149 falls under the critical chance and doubles grade 3 to 6, while 0.15
  /// does not. A +4 on a bonus of 33 is trimmed to the 2 left below 35, and a bonus of -3 still
  /// allows the full 4. Potential additions stop at int.MaxValue and the remainder never drops
  /// below 0.
  /// </summary>
  [Fact]
  public void IncreasesAreRolledPerGradeAndCappedAtThirtyFive() {
    Assert.Equal(6, CrystalPolicy.RollIncrease(3, 115, new FixedRandom(0.149)));
    Assert.Equal(3, CrystalPolicy.RollIncrease(3, 115, new FixedRandom(0.15)));
    Assert.Equal(0.035, CrystalPolicy.CriticalChance(-4), 6);
    Assert.Equal(0.15, CrystalPolicy.CriticalChance(500), 6);
    Assert.Equal(2, CrystalPolicy.LimitIncrease(33, 4));
    Assert.Equal(0, CrystalPolicy.LimitIncrease(40, 4));
    Assert.Equal(4, CrystalPolicy.LimitIncrease(-3, 4));
    Assert.Equal(int.MaxValue, CrystalPolicy.AddPotential(int.MaxValue, 5));
    Assert.Equal(0, CrystalPolicy.PotentialRemaining(10, 15));
  }
}
