// Stand-in for the host mod's public API for other plugins (namespace Valheiman.Api): item and
// creature levels, and the extra equipment cells a player can open and wear items in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PassiveTree;
using PassiveTree.Loot;

namespace Valheiman.Api {
  public static class Items {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ItemLevel(ItemDrop.ItemData item) => CraftLevel.Of(item);
    /// <summary>The level of the biome the prefab belongs to.</summary>
    public static int BaseLevel(string prefab) => BiomeLevels.Of(ItemAscension.BaseBiome(prefab));
  }

  public static class Creatures {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int BiomePlaceLevel(Heightmap.Biome biome) => BiomeLevels.Now(biome);
  }

  public static class Equipment {
    public sealed class Cell { public string Id; public bool Worn; }
    public static readonly List<Cell> Cells = new List<Cell>();
    private static readonly Dictionary<Player, Dictionary<string, ItemDrop.ItemData>> Open = new Dictionary<Player, Dictionary<string, ItemDrop.ItemData>>();
    /// <summary>Opens a cell for the player and puts an item in it (null leaves it empty).</summary>
    public static void Put(Player player, string id, ItemDrop.ItemData item) {
      if (!Open.TryGetValue(player, out var cells)) Open[player] = cells = new Dictionary<string, ItemDrop.ItemData>();
      cells[id] = item;
    }
    public static bool IsOpen(Player player, string id) => player != null && Open.TryGetValue(player, out var cells) && cells.ContainsKey(id);
    public static ItemDrop.ItemData ItemIn(Player player, string id) => IsOpen(player, id) ? Open[player][id] : null;
  }
}
