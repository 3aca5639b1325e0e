/*
 * Starting the plugin in the shared test world should patch the game and mod methods and, on later
 * frames, register its crafting recipes again after the game drops them. A start made while the
 * companion plugin is loaded should be refused and leave no patch.
 */
using System.Linq;
using HarmonyLib;
using PathofValheimanLevelPlus;
using Xunit;

public class StartTests {
  [Fact]
  public void StartPatchesTheHostAndUpdateRegistersTheCrystals() {
    // Reading World.Log runs World's static constructor once per run, which makes the refused
    // start first and then the real start followed by sixty frames.
    var log = World.Log; // starts the world and the plugin
    Assert.True(Plugin.Active);
    Assert.Contains(log, line => line.StartsWith("Info") && line.Contains("초기화 완료"));
    Assert.DoesNotContain(log, line => line.Contains("연결 실패"));
    foreach (var method in new[] {
      AccessTools.Method(typeof(ObjectDB), "Awake"), AccessTools.Method(typeof(InventoryGui), "DoCrafting"), AccessTools.Method(typeof(Attack), "GetAttackStamina"),
      AccessTools.Method(typeof(PassiveTree.Loot.LootRoller), "Generate"), AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "Show"),
      AccessTools.Method(typeof(PassiveTree.Identify.RuneTarget), "Prefix"), AccessTools.Method(typeof(PassiveTree.RunicCraft.Craft), "DoGlyph") })
      Assert.True(World.Patched(method), method.Name);

    // The game rebuilt its recipe list: the next registration pass, two seconds on, adds them again.
    World.Db.m_recipes.RemoveAll(recipe => recipe.name.StartsWith("LP_Recipe"));
    // At one sixtieth of a second per frame, 150 frames advance unscaled time by 2.5 seconds, past
    // the two-second pass.
    World.Frames(150);
    Assert.Equal(6, World.Db.m_recipes.Count(recipe => recipe.name.StartsWith("LP_Recipe")));
    Assert.Equal(7, World.Db.m_items.Count(prefab => prefab.name.StartsWith("LP_")));
    Assert.Contains(World.Db.m_recipes, recipe => recipe.name == "LP_Recipe_LP_CrystalTrace" && recipe.m_craftingStation.m_name == "$piece_runecarver");
  }

  [Fact]
  public void CompanionPluginRefusesTheStartAndLeavesNoPatch() {
    _ = World.Log;
    // These values were captured before the log was cleared and the real start ran, so they
    // describe only the refused attempt.
    Assert.False(World.RefusedActive);
    Assert.Equal(0, World.RefusedPatches);
    Assert.Contains(World.RefusedLog, line => line.StartsWith("Error") && line.Contains("연결 실패") && line.Contains("pov_rotp"));
  }
}
