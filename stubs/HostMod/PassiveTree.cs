// Stand-in for the host mod's core (namespace PassiveTree): character progress and the craft tree,
// biome and creature levels, altar offerings, experience sources and sharing, identification,
// corruption, rarity and the item marks, rolls and locks. State lives in plain static tables that
// the host (here: the example or a test) fills; each member works from those and its inputs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
  internal static class CustomData {
    internal static int Int(ItemDrop.ItemData item, string key, int fallback) =>
      item?.m_customData != null && item.m_customData.TryGetValue(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    internal static void Put(ItemDrop.ItemData item, string key, object value) => item.m_customData[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
    internal static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab == null ? "" : item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
    internal static readonly Heightmap.Biome[] Regions = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
  }

  /// <summary>Stat modifiers that previews apply to costs.</summary>
  public class StatSet { public float CostFactor = 1f; }

  public class Progress {
    private static readonly Dictionary<Player, Progress> All = new Dictionary<Player, Progress>();
    public Progress(Player owner) { Owner = owner; All[owner] = this; }
    public Player Owner { get; }
    public int Level = 1;
    public float Xp;
    public int Revision;
    public CraftProgress Craft = new CraftProgress();
    public static Progress Peek(Player player) => player != null && All.TryGetValue(player, out var progress) ? progress : null;
    /// <summary>Called by the host after every change to this progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AfterChange() { Revision++; }
  }

  public class CraftProgress {
    public int Level = 1;
    public float Xp;
    public HashSet<string> Taken = new HashSet<string>();
    /// <summary>Craft experience, shared by the biome at the place it was earned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddXp(float amount, string source, Vector3? at) { Xp += at.HasValue ? amount * BiomeLevels.ShareAt(at.Value, Level) : amount; }
  }

  public enum NodeSize { Small, Big }

  public static class CraftTree {
    public sealed class CNode { public string Prof; public NodeSize Size; }
    public sealed class Chunk { public string Prof; public List<string> Nodes = new List<string>(); }
    public static Dictionary<string, CNode> Nodes = new Dictionary<string, CNode>();
    public static List<Chunk> Chunks = new List<Chunk>();
    public static int Generation;
    /// <summary>A tree without nodes has not loaded.</summary>
    public static bool Load() => Nodes.Count > 0;
  }

  public static class BiomeAscension {
    public const int Levels = 10;
    public static readonly HashSet<Heightmap.Biome> Ascended = new HashSet<Heightmap.Biome>();
    public static bool Is(Heightmap.Biome biome) => Ascended.Contains(biome);
  }

  public static class BiomeLevels {
    private static readonly int[] Starts = { 1, 19, 43, 77, 97, 130, 181, 246 };
    public static int Of(Heightmap.Biome biome) { int index = Array.IndexOf(CustomData.Regions, biome); return index < 0 ? 1 : Starts[index]; }
    public static int Now(Heightmap.Biome biome) => Of(biome) + (BiomeAscension.Is(biome) ? BiomeAscension.Levels : 0);
    /// <summary>Experience share of a creature level against an area level, from 0.1 to 2.</summary>
    public static float ShareOfLevel(int areaLevel, int level) => Math.Max(0.1f, Math.Min(2f, level / (float)Math.Max(1, areaLevel)));
    public static float Share(Heightmap.Biome biome, int level) => ShareOfLevel(Of(biome), level);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ShareAt(Vector3 at, int level) {
      var biome = Heightmap.FindBiome(at);
      return BiomeAscension.Is(biome) ? ShareOfLevel(Now(biome), level) : Share(biome, level);
    }
  }

  public static class EnemyDifficulty {
    public enum Stage { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth }
    public static Stage StageAt(Vector3 at) => (Stage)Math.Max(0, Array.IndexOf(CustomData.Regions, Heightmap.FindBiome(at)));
    public static Stage CreatureStage(Character creature) => StageAt(creature.transform.position);
  }

  public static class MonsterPower {
    /// <summary>Offering stages made at each region's altar.</summary>
    public static readonly Dictionary<EnemyDifficulty.Stage, int> Offered = new Dictionary<EnemyDifficulty.Stage, int>();
    public static int Offerings(EnemyDifficulty.Stage stage) => Offered.TryGetValue(stage, out var count) ? count : 0;
  }

  public static class CreatureLevels {
    public static readonly int LevelKey = "pt.creature.level".GetStableHashCode();
    /// <summary>Arena centres and radii.</summary>
    public static readonly List<KeyValuePair<Vector3, float>> Arenas = new List<KeyValuePair<Vector3, float>>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int AreaLevel(Vector3 at, bool withEdge) => BiomeLevels.Now(Heightmap.FindBiome(at));
    /// <summary>A level stored on the creature wins; otherwise the current level of its biome.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Of(Character creature) {
      int stored = creature.GetComponent<ZNetView>()?.GetZDO()?.GetInt(LevelKey, 0) ?? 0;
      return stored > 0 ? stored : BiomeLevels.Now(Heightmap.FindBiome(creature.transform.position));
    }
    /// <summary>True inside an arena; the edge adds ten metres to each radius.</summary>
    public static bool ArenaAt(Vector3 at, out Vector3 centre, bool withEdge = false) {
      foreach (var arena in Arenas) {
        float radius = arena.Value + (withEdge ? 10f : 0f);
        if ((at - arena.Key).sqrMagnitude <= radius * radius) { centre = arena.Key; return true; }
      }
      centre = default;
      return false;
    }
  }

  public static class BlightMist {
    public static readonly HashSet<Character> Blighted = new HashSet<Character>();
    public static bool IsBlighted(Character creature) => creature != null && Blighted.Contains(creature);
    /// <summary>Blighted creatures drop no vanilla loot.</summary>
    public static bool NoVanillaLoot(Character creature) => IsBlighted(creature);
  }

  public static class XpSources {
    private const float HitXp = 0.5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float KillXp(Character creature) => creature == null ? 0f : 5f * CreatureLevels.Of(creature);
    /// <summary>Gives the local player the kill's share and sends the kill to the group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Award(Character creature, bool boss) {
      var progress = Progress.Peek(Player.m_localPlayer);
      if (creature == null || progress == null) return;
      int level = CreatureLevels.Of(creature);
      float xp = KillXp(creature);
      progress.Xp += xp * BiomeLevels.ShareAt(creature.transform.position, level);
      SharedXp.Send(creature.transform.position, xp.ToString(CultureInfo.InvariantCulture) + ";" + level.ToString(CultureInfo.InvariantCulture));
    }

    public static class Skills_RaiseSkill {
      /// <summary>Skill use also gives character experience, shared by the place of the hit.</summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool Prefix(Skills __instance, Skills.SkillType skill, float value) {
        Progress progress = Progress.Peek(__instance.m_player);
        float amount = value * HitXp;
        if (progress == null || amount <= 0f) return true;
        amount = SharedXp.LocalShare(amount, __instance.m_player.transform.position, false);
        progress.Xp += amount;
        return true;
      }
    }
  }

  public static class SharedXp {
    /// <summary>What Send put on the wire, oldest first.</summary>
    public static readonly List<string> Outbox = new List<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float LocalShare(float amount, Vector3 at, bool boss) => boss ? amount : amount * BiomeLevels.ShareAt(at, CreatureLevels.AreaLevel(at, false));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Send(Vector3 at, string payload) { Outbox.Add(payload); }
    /// <summary>A peer's kill: "experience;creature level", shared by where the local player stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnAward(long sender, string payload) {
      var player = Player.m_localPlayer; var progress = Progress.Peek(player);
      string[] parts = payload.Split(';');
      if (progress == null || parts.Length != 2) return;
      float xp = float.Parse(parts[0], CultureInfo.InvariantCulture);
      progress.Xp += xp * BiomeLevels.ShareAt(player.transform.position, int.Parse(parts[1], CultureInfo.InvariantCulture));
    }
  }

  public static class Identify {
    public const string Key = "pt.unidentified";
    public static ItemDrop.ItemData ArmedItem { get; set; }
    public static bool ArmedFromChest { get; set; }
    public static readonly Inventory RuneChest = new Inventory();
    /// <summary>The last message shown to the player.</summary>
    public static string LastMessage;
    public static bool Unidentified(ItemDrop.ItemData item) => CustomData.Int(item, Key, 0) == 1;
    /// <summary>Takes one armed rune from the inventory and disarms it when none is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Consume(Inventory inventory) {
      var rune = ArmedItem;
      if (rune == null) return;
      inventory.RemoveItem(rune, 1);
      if (rune.m_stack <= 0) { ArmedItem = null; ArmedFromChest = false; }
    }

    public static class RuneTarget {
      /// <summary>A click on a target while a rune is armed.</summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item) {
        var rune = ArmedItem; var player = Player.m_localPlayer;
        if (rune == null || item == null || player == null) return true;
        string id = CustomData.Prefab(rune);
        if (!RuneActions.Targets(id)) return true;
        if (!RuneActions.CanTarget(id, item)) { LastMessage = RuneActions.WhyNot(id, item); return false; }
        if (!RuneActions.Apply(id, item, out string why, out string done, player.GetInventory())) { LastMessage = why; return false; }
        if (ArmedFromChest) Consume(RuneChest);
        else Consume(player.GetInventory());
        LastMessage = done;
        return false;
      }
    }
  }

  public static class ItemCorruption {
    private const string Key = "pt.corrupted";
    public static bool Is(ItemDrop.ItemData item) => CustomData.Int(item, Key, 0) == 1;
    public static void Set(ItemDrop.ItemData item) => CustomData.Put(item, Key, 1);
  }

  public enum ItemRarity { Common, Magic, Rare, Epic, Legendary, Mythic }

  public static class Rarity {
    public const string Key = "pt.rarity";
    public static ItemRarity Of(ItemDrop.ItemData item) => (ItemRarity)CustomData.Int(item, Key, 0);
  }

  public static class ItemAffixes {
    private const string Key = "pt.affixes.text";
    /// <summary>Drops the item's cached affix text so it is built again.</summary>
    public static void Invalidate(ItemDrop.ItemData item) { item?.m_customData?.Remove(Key); }
  }

  public static class ItemMarks {
    public static int LevelCap = 300;
  }

  public static class ItemLock {
    public static bool Legendary(ItemDrop.ItemData item) => Rarity.Of(item) == ItemRarity.Legendary;
  }

  public static class ItemBaseRolls {
    /// <summary>Base rolls in thousandths, 1000 (x1) when not rolled.</summary>
    public static float Damage(ItemDrop.ItemData item) => CustomData.Int(item, "pt.roll.damage", 1000) / 1000f;
    public static float DamagePerLevel(ItemDrop.ItemData item) => CustomData.Int(item, "pt.roll.damage-per-level", 1000) / 1000f;
  }

  /// <summary>The host's own texts by key, in Korean or English.</summary>
  public static class L {
    public static readonly Dictionary<string, string> Korean = new Dictionary<string, string> {
      { "ui.item.item-level", "아이템 레벨 {0}" }, { "ui.item.potential", "잠재력 {0}" }, { "runic.ui.potential", "잠재력 {0} / {1}" }
    };
    public static string Id(string key, string english) =>
      Localization.instance?.GetSelectedLanguage() == "Korean" && Korean.TryGetValue(key, out var text) ? text : english;
  }

  public static class RuneCarverTable {
    public const string PrefabName = "PT_RuneCarverTable";
    /// <summary>The station of the rune carver prefab in the scene, once the scene has it.</summary>
    public static CraftingStation StationComponent => ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(PrefabName)?.GetComponent<CraftingStation>();
  }

  public static class SecondaryAttacks {
    public static bool Secondary(Attack attack) => attack?.m_weapon?.m_shared != null && ReferenceEquals(attack, attack.m_weapon.m_shared.m_secondaryAttack);
  }

  /// <summary>Cost previews for the stat panel.</summary>
  public static class Preview {
    public static bool IsAlt(ItemDrop.ItemData item, Attack attack) => item?.m_shared != null && ReferenceEquals(attack, item.m_shared.m_secondaryAttack);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float Stamina(ItemDrop.ItemData item, StatSet stats, Attack attack) =>
      attack.m_attackStamina <= 0f ? 0f : Math.Max(attack.m_attackStamina * 0.1f, attack.m_attackStamina * stats.CostFactor);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float Eitr(ItemDrop.ItemData item, StatSet stats, Attack attack) =>
      attack.m_attackEitr <= 0f ? 0f : Math.Max(attack.m_attackEitr * 0.1f, attack.m_attackEitr * stats.CostFactor);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float DrawStamina(ItemDrop.ItemData item, StatSet stats) =>
      item.m_shared.m_attack.m_drawStaminaDrain <= 0f ? 0f : Math.Max(item.m_shared.m_attack.m_drawStaminaDrain * 0.1f, item.m_shared.m_attack.m_drawStaminaDrain * stats.CostFactor);
  }
}
