// Stand-in for the host mod's runic crafting (namespace PassiveTree.RunicCraft): item potential,
// the anvil's target and glyph crafting with its level mark.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree.Loot;

namespace PassiveTree.RunicCraft {
  public static class Potential {
    private const string MaximumKey = "pt.potential.max", SpentKey = "pt.potential.spent";
    /// <summary>What is left of the maximum, and the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Of(ItemDrop.ItemData item, out int current, out int maximum) {
      Read(item, out maximum, out int spent);
      current = Math.Max(0, maximum - spent);
    }
    /// <summary>The stored maximum and the part of it already spent.</summary>
    public static void Read(ItemDrop.ItemData item, out int maximum, out int spent) {
      maximum = CustomData.Int(item, MaximumKey, 0); spent = CustomData.Int(item, SpentKey, 0);
    }
    public static void Set(ItemDrop.ItemData item, int current, int maximum) {
      CustomData.Put(item, MaximumKey, maximum); CustomData.Put(item, SpentKey, Math.Max(0, maximum - current));
    }
    /// <summary>Weapons, shields, armour and tools carry potential.</summary>
    public static bool Eligible(ItemDrop.ItemData item) {
      var type = item?.m_shared?.m_itemType;
      return type != null && type != ItemDrop.ItemData.ItemType.None && type != ItemDrop.ItemData.ItemType.Material && type != ItemDrop.ItemData.ItemType.Consumable &&
        type != ItemDrop.ItemData.ItemType.Trophy && type != ItemDrop.ItemData.ItemType.Misc;
    }
  }

  public static class Anvil {
    /// <summary>The item lying on the anvil.</summary>
    public static ItemDrop.ItemData Target(Container container) => container?.GetInventory().GetAllItems().FirstOrDefault();
  }

  public static class Craft {
    public const string AscensionGlyph = "PT_GlyphAscension";
    private const string LevelMark = "pt.rc.level";
    public sealed class Glyph { public string Id; }
    public sealed class Plan { public Glyph Main; }
    public sealed class Outcome { public bool Success; public string Message; }
    public sealed class State { public bool Overdraft; }
    private static readonly State Local = new State();
    /// <summary>The local crafter's runic state.</summary>
    public static State Me() => Local;
    /// <summary>The level mark, or the item's level when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CurrentLevel(ItemDrop.ItemData item) { int mark = CustomData.Int(item, LevelMark, 0); return mark > 0 ? mark : CraftLevel.Of(item); }
    /// <summary>Applies the plan's main glyph; the ascension glyph raises the level mark by one up to the cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DoGlyph(Plan plan, ItemDrop.ItemData item, System.Random random, Outcome outcome) {
      outcome.Success = false;
      if (plan?.Main?.Id != AscensionGlyph || item == null) { outcome.Message = "Nothing to apply."; return false; }
      int level = CurrentLevel(item);
      if (level >= ItemMarks.LevelCap) { outcome.Message = "The item is at the level cap."; return false; }
      CustomData.Put(item, LevelMark, level + 1);
      outcome.Success = true; outcome.Message = "Level raised.";
      return true;
    }
  }
}
