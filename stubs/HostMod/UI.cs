// Stand-in for the host mod's item tooltip and runic anvil window (namespace PassiveTree.UI). No
// rendering: a Sheet keeps the lines it was given, and the wiki tip keeps what it shows.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI {
  /// <summary>
  /// Build turns an item into a title, a kind line and a corrupted flag, adding the potential only
  /// when the item's maximum is above zero. Show then opens a Sheet section and stacks the lines,
  /// raising Y by each line's height (font size × 1.2 × line count; 16 × 1.2 × 1 gives 19.2) and
  /// adding 4 at the end. RunicAnvilWindow writes the anvil target's potential into a label it
  /// creates on first use.
  /// </summary>
  public static class ItemTooltip {
    public sealed class Model { public string Title, Kind; public bool Corrupted; }

    public sealed class Sheet {
      public float F = 16f, W = 320f, Y;
      public readonly List<string> Lines = new List<string>();
      public int Sections;
      public void Open() { Sections++; }
      public TextMeshProUGUI Line(string text, float size, Color color, TextAlignmentOptions align, float x, float width, float y) {
        Lines.Add(text);
        var label = new TextMeshProUGUI { text = text };
        label.rectTransform.sizeDelta = new Vector2(width, size * 1.2f * text.Split('\n').Length);
        return label;
      }
      public void Done() { Y += 4f; }
    }

    public sealed class WikiTip {
      /// <summary>Wiki pages by link.</summary>
      public static readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
      public string Title, Body;
      [MethodImpl(MethodImplOptions.NoInlining)]
      public void ShowWikiTip(string link, Vector2 at) { Plain(link, Pages.TryGetValue(link ?? "", out var page) ? page : "", at); }
      public void Plain(string title, string body, Vector2 at) { Title = title; Body = body; }
    }

    /// <summary>Kind holds the item level and, for items with potential, "current / maximum".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Model Build(ItemDrop.ItemData item) {
      Potential.Of(item, out int current, out int maximum);
      string kind = string.Format(CultureInfo.InvariantCulture, L.Id("ui.item.item-level", "Item level {0}"), CraftLevel.Of(item));
      if (maximum > 0) kind += "  ·  " + string.Format(L.Id("ui.item.potential", "Potential {0}"), "<color=#b58cff>" + current + " / " + maximum + "</color>");
      string title = Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
      return new Model { Title = title, Kind = kind, Corrupted = ItemCorruption.Is(item) };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Show(Sheet sheet, Model model) {
      sheet.Open();
      Add(sheet, model.Title);
      Add(sheet, model.Kind);
      if (model.Corrupted) Add(sheet, "<color=#ff4040>Corrupted</color>");
      sheet.Done();
    }

    private static void Add(Sheet sheet, string text) {
      sheet.Y += sheet.Line(text, sheet.F, new Color(1f, 1f, 1f, 1f), TextAlignmentOptions.Center, 0f, sheet.W, sheet.Y).rectTransform.sizeDelta.y;
    }

    /// <summary>The costs of the item's main attack, as the stat panel lists them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string MainStats(StatSet stats, ItemDrop.ItemData item) {
      var attack = item.m_shared.m_attack;
      var parts = new List<string>();
      if (attack.m_attackStamina > 0f) parts.Add("Stamina " + attack.m_attackStamina.ToString("0.#", CultureInfo.InvariantCulture));
      if (attack.m_attackEitr > 0f) parts.Add("Eitr " + attack.m_attackEitr.ToString("0.#", CultureInfo.InvariantCulture));
      if (attack.m_attackHealth > 0f) parts.Add("Health " + attack.m_attackHealth.ToString("0.#", CultureInfo.InvariantCulture));
      if (attack.m_drawStaminaDrain > 0f) parts.Add("Draw " + attack.m_drawStaminaDrain.ToString("0.#", CultureInfo.InvariantCulture));
      return string.Join("  ·  ", parts);
    }
  }

  public static class RunicAnvilWindow {
    public static TMP_Text potentialText;
    /// <summary>Writes the potential of the anvil's target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Draw(Container container) {
      if (potentialText == null) potentialText = new TextMeshProUGUI();
      var target = Anvil.Target(container);
      if (target == null) { potentialText.text = ""; return; }
      Potential.Of(target, out int current, out int maximum);
      potentialText.text = string.Format(L.Id("runic.ui.potential", "Potential {0} / {1}"), current, maximum);
    }
  }
}
