// Stand-in for the game's own classes that the plugin and its tests use: item and scene databases,
// items, characters and players, inventories and crafting, localization, terrain biomes, network
// objects and world keys. Each member does the game's part plainly, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
  /// <summary>A hash that stays the same between runs, used to key prefabs and saved values.</summary>
  public static int GetStableHashCode(this string text) {
    unchecked {
      int hash = (int)2166136261;
      foreach (char c in text) hash = (hash ^ c) * 16777619;
      return hash;
    }
  }
}

public class ObjectDB : MonoBehaviour {
  public static ObjectDB instance;
  public List<GameObject> m_items = new List<GameObject>();
  public List<Recipe> m_recipes = new List<Recipe>();
  private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() { instance = this; UpdateRegisters(); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void CopyOtherDB(ObjectDB other) {
    m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes);
    UpdateRegisters();
  }
  private void UpdateRegisters() {
    m_itemByHash.Clear();
    foreach (var item in m_items) if (item != null && item.GetComponent<ItemDrop>() != null) m_itemByHash[item.name.GetStableHashCode()] = item;
  }
  public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
  public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;
}

public class ZNetScene : MonoBehaviour {
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = new List<GameObject>();
  private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() { instance = this; foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(prefab => prefab.name).ToList();
  [MethodImpl(MethodImplOptions.NoInlining)]
  public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
  public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}

public class ItemDrop : MonoBehaviour {
  public ItemData m_itemData = new ItemData();
  internal override Component CopyFor(GameObject owner) {
    var copy = (ItemDrop)base.CopyFor(owner);
    copy.m_itemData = m_itemData.Clone();
    return copy;
  }

  public class ItemData {
    /// <summary>
    /// The game's enum has more members and different numeric values, so casting these values to or
    /// from numbers does not match the game.
    /// </summary>
    public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Trophy, Tool, Misc }
    public SharedData m_shared = new SharedData();
    public int m_stack = 1;
    public float m_durability = 100f;
    public int m_quality = 1;
    public bool m_equipped;
    public GameObject m_dropPrefab;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
    public ItemData Clone() {
      var copy = (ItemData)MemberwiseClone();
      copy.m_customData = new Dictionary<string, string>(m_customData);
      return copy;
    }
    public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    /// <summary>
    /// No clamp here, so durability above the maximum gives more than 1; the game clamps the result
    /// to 0 to 1.
    /// </summary>
    public float GetDurabilityPercentage() => GetMaxDurability() <= 0f ? 1f : m_durability / GetMaxDurability();
    /// <summary>
    /// Returns the raw drain, while the game lowers it with the holder's skill.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain <= 0f ? 0f : m_shared.m_attack.m_drawStaminaDrain;

    public class SharedData {
      public string m_name = "", m_description = "";
      public ItemType m_itemType = ItemType.Material;
      public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
      public float m_weight = 1f;
      public Sprite[] m_icons = new Sprite[0];
      public bool m_useDurability;
      public float m_maxDurability, m_durabilityPerLevel;
      public HitData.DamageTypes m_damages, m_damagesPerLevel;
      public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel;
      public Skills.SkillType m_skillType;
      public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
      public PieceTable m_buildPieces;
    }
  }
}

public class HitData {
  public struct DamageTypes {
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
  }
}

public class Attack {
  public string m_attackAnimation = "";
  public float m_attackStamina, m_attackEitr, m_attackHealth, m_drawStaminaDrain;
  public Humanoid m_character;
  public ItemDrop.ItemData m_weapon;
  /// <summary>
  /// The three cost getters return raw values, while the game lowers attack costs with the
  /// wielder's skill.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetAttackStamina() => m_attackStamina <= 0f ? 0f : m_attackStamina;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => Math.Max(0f, m_attackEitr);
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float GetAttackHealth() => m_attackHealth <= 0f ? 0f : m_attackHealth;
}

public class Skills : MonoBehaviour {
  /// <summary>
  /// The game has more skills, and from Crossbows on these numeric values differ from the game's.
  /// </summary>
  public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting }
  public Player m_player;
}

public class Character : MonoBehaviour {
  protected ZNetView m_nview;
  public float m_health = 100f;
  public bool m_tamed, m_dead;
  /// <summary>Called when the character dies, before its drops fall.</summary>
  public Action m_onDeath;
  protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
  public virtual bool IsPlayer() => false;
  public bool IsTamed() => m_tamed;
  public bool IsDead() => m_dead;
  public float GetHealth() => m_health;
}

public class Humanoid : Character {
  protected Inventory m_inventory = new Inventory();
  public ItemDrop.ItemData m_rightItem, m_leftItem;
  public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid {
  public static Player m_localPlayer;
  private static readonly List<Player> s_players = new List<Player>();
  protected override void Awake() { base.Awake(); s_players.Add(this); }
  private void OnDestroy() { s_players.Remove(this); if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null; }
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update() { }
  public static List<Player> GetAllPlayers() => s_players;
  public override bool IsPlayer() => true;
}

public class Inventory {
  private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
  public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
  public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
  /// <summary>
  /// Always appends and succeeds: no grid space check and no merging into existing stacks, as the
  /// game does.
  /// </summary>
  public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }
  public bool RemoveItem(ItemDrop.ItemData item, int amount) {
    if (!m_inventory.Contains(item)) return false;
    item.m_stack -= amount;
    if (item.m_stack <= 0) m_inventory.Remove(item);
    return true;
  }
  public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
  public void RemoveItem(string name, int amount) {
    foreach (var item in m_inventory.Where(item => item.m_shared.m_name == name).ToList()) {
      int taken = Math.Min(amount, item.m_stack);
      RemoveItem(item, taken); amount -= taken;
      if (amount <= 0) return;
    }
  }
}

public class InventoryGrid : MonoBehaviour { }

public class InventoryGui : MonoBehaviour {
  public static InventoryGui instance;
  public Recipe m_craftRecipe;
  public ItemDrop.ItemData m_craftUpgradeItem;
  private void Awake() { instance = this; }
  /// <summary>Takes the selected recipe's resources and makes its item, or raises the quality of the upgraded item.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void DoCrafting(Player player) {
    // Crafting here checks neither the recipe's crafting station, its minimum station level nor
    // m_enabled, all of which the game's crafting requires.
    if (m_craftRecipe == null || player == null) return;
    var inventory = player.GetInventory();
    int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
    foreach (var requirement in m_craftRecipe.m_resources)
      if (inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(quality)) return;
    foreach (var requirement in m_craftRecipe.m_resources)
      inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
    if (m_craftUpgradeItem != null) {
      m_craftUpgradeItem.m_quality = quality; m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
      return;
    }
    var item = m_craftRecipe.m_item.m_itemData.Clone();
    item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
    item.m_stack = m_craftRecipe.m_amount;
    item.m_durability = item.GetMaxDurability();
    inventory.AddItem(item);
  }
}

public class Recipe : ScriptableObject {
  public ItemDrop m_item;
  public int m_amount = 1, m_minStationLevel = 1;
  public bool m_enabled = true;
  public CraftingStation m_craftingStation;
  public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour {
  public class Requirement {
    public ItemDrop m_resItem;
    public int m_amount = 1, m_amountPerLevel = 1;
    public bool m_recover = true;
    public int GetAmount(int quality) => quality <= 1 ? m_amount : (quality - 1) * m_amountPerLevel;
  }
}

public class PieceTable : MonoBehaviour { }

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Container : MonoBehaviour {
  private readonly Inventory m_inventory = new Inventory();
  public Inventory GetInventory() => m_inventory;
}

/// <summary>
/// Nothing is dropped here; the game's CharacterDrop spawns the character's loot.
/// </summary>
public class CharacterDrop : MonoBehaviour {
  /// <summary>The character's death: its callback runs (where the host hands out experience).</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void OnDeath() { GetComponent<Character>()?.m_onDeath?.Invoke(); }
}

/// <summary>
/// Localize here replaces only a whole text that starts with $, where the game replaces each $token
/// inside a text; SetupLanguage only clears words instead of loading the language's.
/// </summary>
public class Localization {
  public static Localization instance { get; set; }
  private string m_language = "English";
  private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
  public string GetSelectedLanguage() => m_language;
  /// <summary>Selects a language; its words are added again by whoever owns them.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetupLanguage(string language) { m_language = language; m_words.Clear(); }
  public void AddWord(string key, string value) { m_words[key] = value; }
  /// <summary>"$key" becomes its word; unknown keys stay as they are.</summary>
  public string Localize(string text) => text != null && text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out var word) ? word : text;
}

public class Heightmap : MonoBehaviour {
  /// <summary>
  /// The game's Biome values are bit flags that can be combined, so these plain sequential values
  /// differ from the game's.
  /// </summary>
  public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
  private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
  public Biome m_biome = Biome.Meadows;
  /// <summary>Width of the square this heightmap covers, centred on its position.</summary>
  public float m_width = 64f;
  private void Awake() { s_heightmaps.Add(this); }
  private void OnDestroy() { s_heightmaps.Remove(this); }
  public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(map =>
    Math.Abs(point.x - map.transform.position.x) <= map.m_width / 2f && Math.Abs(point.z - map.transform.position.z) <= map.m_width / 2f);
  public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.m_biome ?? Biome.None;
}

public class ZDO {
  private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
  public int GetInt(string name, int defaultValue) => GetInt(name.GetStableHashCode(), defaultValue);
  public int GetInt(int hash, int defaultValue) => m_ints.TryGetValue(hash, out var value) ? value : defaultValue;
  public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
  public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZNetView : MonoBehaviour {
  public ZDO m_zdo = new ZDO();
  public bool m_owner = true;
  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => m_owner;
  public ZDO GetZDO() => m_zdo;
}

public class ZoneSystem : MonoBehaviour {
  public static ZoneSystem instance;
  private readonly HashSet<string> m_globalKeys = new HashSet<string>();
  private void Awake() { instance = this; }
  public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
  public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}
