// The API for other plugins (J18) and the quit. This collection runs last, so its test may destroy
// the plugin.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PathofValheimanLevelPlus;
using Valheiman.Api;
using Xunit;

public class QuitTests {
  [Fact]
  public void ApiServesOtherPluginsAndActiveEndsWithTheQuit() {
    var player = World.Player;
    var sword = World.Item("Amber"); var shield = World.Item("Resin"); var belt = World.Item("Stone");
    var loose = World.Item("Flint"); var ring = World.Item("Crystal"); var stored = World.Item("Silver");
    var worn = new Equipment.Cell { Id = "quit.ring", Worn = true };
    var bag = new Equipment.Cell { Id = "quit.bag", Worn = false };
    try {
      // The sword is in a hand field and the inventory, the belt only in the inventory, the ring
      // only in a worn cell; the shield, the loose item and the bag's item are not worn.
      sword.m_equipped = belt.m_equipped = true; player.m_rightItem = sword; player.m_leftItem = shield;
      player.GetInventory().GetAllItems().AddRange(new[] { sword, loose, belt });
      Equipment.Cells.AddRange(new[] { worn, bag });
      Equipment.Put(player, worn.Id, ring); Equipment.Put(player, bag.Id, stored);
      var found = PovBridge.Equipment(player).ToList();
      Assert.Equal(3, found.Count);
      Assert.Equal(new HashSet<ItemDrop.ItemData> { sword, belt, ring }, found.ToHashSet());

      Localization.instance.SetupLanguage("Korean");
      Assert.True(PovBridge.Korean);
      Assert.Equal("검", PovBridge.Text("Sword", "검"));
      Localization.instance.SetupLanguage("English");
      Assert.Equal("Sword", PovBridge.Text("Sword", "검"));
    } finally {
      Localization.instance.SetupLanguage("English");
      player.m_rightItem = player.m_leftItem = null;
      player.GetInventory().GetAllItems().RemoveAll(item => item == sword || item == loose || item == belt);
      Equipment.Cells.RemoveAll(cell => cell == worn || cell == bag);
    }

    Assert.True(Plugin.Active);
    UnityEngine.Object.Destroy(World.Loader);
    Assert.False(Plugin.Active);
    Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
  }
}
