/*
 * Connects custom items to an existing targeted-use system and to the game's item and network
 * registries. Initialize must run first. It finds the RuneActions and Identify types by reflection
 * and installs prefixes on Targets, CanTarget, WhyNot and Apply. For any prefab id given to
 * RegisterRune, those prefixes run the registered delegates, and every other id falls through to
 * the original code. The rune source is always the item Identify reports as armed, and it is
 * matched by prefab id. CreateMaterial clones a template prefab, gives it localized words and
 * registers it, and AddRecipe then makes such items craftable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathofValheimanLevelPlus
{
    public static class NativeItems
    {
        /// <summary>
        /// Returns whether source may be used on target. CanTargetPrefix discards the reason in
        /// why, while WhyNotPrefix returns it.
        /// </summary>
        public delegate bool RuneCheck(ItemDrop.ItemData source, ItemDrop.ItemData target, out string why);
        /// <summary>
        /// A false return or a throw makes ApplyPrefix restore the target's custom data and
        /// shared-data reference, so an implementation may change them before failing.
        /// </summary>
        public delegate bool RuneApply(Player player, ItemDrop.ItemData source, ItemDrop.ItemData target, Inventory holder, out string why, out string done);
        private sealed class ActionEntry { public RuneCheck Check; public RuneApply Apply; }

        private static ManualLogSource Log;
        /// <summary>
        /// Keyed by exact prefab id with ordinal comparison; registering the same id again replaces
        /// the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, ActionEntry> Actions = new Dictionary<string, ActionEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the prefabs this class created, so CreateMaterial can tell its own earlier
        /// registration from an unrelated item with the same id.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a localization key to a two-element array, Korean text at index 0 and English at 1,
        /// which is replayed whenever the language is set up.
        /// </summary>
        private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Inactive parent that persists across scene loads; cloned templates live under it, so
        /// they stay inactive in the scene.
        /// </summary>
        private static GameObject Shelf;
        /// <summary>
        /// Prevents patching twice, although Log is replaced on every call.
        /// </summary>
        private static bool Patched;
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static Type Identify;
        private static PropertyInfo ArmedItemProperty;
        private static FieldInfo LastTierUpField;
        private static FieldInfo LastResultField;

        public static void Initialize(Harmony harmony, ManualLogSource log)
        {
            Log = log;
            if (Patched) return;
            var assembly = typeof(PassiveTree.Progress).Assembly;
            var type = assembly.GetType("PassiveTree.Loot.RuneActions", false);
            Identify = assembly.GetType("PassiveTree.Identify", false);
            if (type == null || Identify == null) throw new InvalidOperationException("PoV targeted-use adapter is unavailable.");
            ArmedItemProperty = Identify.GetProperty("ArmedItem", Flags);
            LastTierUpField = AccessTools.Field(type, "LastTierUp");
            LastResultField = AccessTools.Field(type, "LastResult");
            // Any missing type or member throws before a single patch is installed, and Patched
            // stays false, so a later call retries the whole lookup.
            if (ArmedItemProperty == null || LastTierUpField == null || LastResultField == null)
                throw new MissingMemberException("PoV 소비품 선택·소비 결과 연결을 확인하지 못했습니다.");
            Patch(harmony, type, "Targets", "TargetsPrefix");
            Patch(harmony, type, "CanTarget", "CanTargetPrefix");
            Patch(harmony, type, "WhyNot", "WhyNotPrefix");
            Patch(harmony, type, "Apply", "ApplyPrefix");
            var setup = AccessTools.Method(typeof(Localization), "SetupLanguage");
            // The language hook is optional; without SetupLanguage, words are added only when they
            // are registered.
            if (setup != null) harmony.Patch(setup, postfix: new HarmonyMethod(typeof(NativeItems), nameof(LanguageChanged)));
            Patched = true;
        }

        private static void Patch(Harmony harmony, Type type, string target, string prefix)
        {
            var method = AccessTools.Method(type, target);
            if (method == null) throw new MissingMethodException(type.FullName, target);
            // Priority.First puts these prefixes ahead of other patches' prefixes on the same
            // methods.
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(NativeItems), prefix) { priority = Priority.First });
        }

        public static void RegisterRune(string prefabId, RuneCheck check, RuneApply apply)
        {
            if (string.IsNullOrEmpty(prefabId) || check == null || apply == null) throw new ArgumentException("Invalid custom rune registration.");
            Actions[prefabId] = new ActionEntry { Check = check, Apply = apply };
        }

        /// <summary>
        /// Strips the "(Clone)" suffix that Unity adds to instantiated objects, so an instance and
        /// its prefab give the same id; an item without a drop prefab gives an empty string.
        /// </summary>
        public static string Id(ItemDrop.ItemData item) { return item == null || item.m_dropPrefab == null ? "" : item.m_dropPrefab.name.Replace("(Clone)", "").Trim(); }
        public static ItemDrop.ItemData ArmedItem() { return ArmedItemProperty?.GetValue(null, null) as ItemDrop.ItemData; }
        /// <summary>
        /// Returns the armed item only when its id equals the rune id, so a prefix for one rune
        /// never uses a different armed rune as its source.
        /// </summary>
        private static ItemDrop.ItemData Source(string id) { var item = ArmedItem(); return Id(item) == id ? item : null; }

        /// <summary>
        /// For a registered id this reports true and skips the original; a null or unregistered id
        /// runs the original.
        /// </summary>
        private static bool TargetsPrefix(string __0, ref bool __result)
        {
            if (!Actions.ContainsKey(__0 ?? "")) return true;
            __result = true;
            return false;
        }

        private static bool CanTargetPrefix(string __0, ItemDrop.ItemData __1, ref bool __result)
        {
            ActionEntry entry;
            if (!Actions.TryGetValue(__0 ?? "", out entry)) return true;
            string why;
            // Source is null when no matching rune is armed, and the delegate receives it as is.
            __result = Check(entry, Source(__0), __1, out why);
            return false;
        }

        private static bool WhyNotPrefix(string __0, ItemDrop.ItemData __1, ref string __result)
        {
            ActionEntry entry;
            if (!Actions.TryGetValue(__0 ?? "", out entry)) return true;
            string why;
            // Runs the same check only to obtain its reason; the bool result is ignored and a null
            // reason becomes an empty string.
            Check(entry, Source(__0), __1, out why);
            __result = why ?? "";
            return false;
        }

        private static bool Check(ActionEntry entry, ItemDrop.ItemData source, ItemDrop.ItemData target, out string why)
        {
            // A check that throws counts as a refusal with a localized not-ready message, so
            // exceptions from these queries are never propagated.
            try { return entry.Check(source, target, out why); }
            catch (Exception ex) { Log?.LogWarning("자체 소모품 대상 조회 실패: " + ex.Message); why = Text("아이템 정보를 아직 읽을 수 없습니다.", "The item information is not ready."); return false; }
        }

        /// <summary>
        /// __1 is the target, __2 the failure reason, __3 the success text and __4 the inventory
        /// that must hold the target; for registered ids the original never runs.
        /// </summary>
        private static bool ApplyPrefix(string __0, ItemDrop.ItemData __1, ref string __2, ref string __3, Inventory __4, ref bool __result)
        {
            ActionEntry entry;
            if (!Actions.TryGetValue(__0 ?? "", out entry)) return true;
            // Outputs are cleared first, so every early return reports failure with no stale text.
            __2 = null; __3 = null; __result = false;
            var source = Source(__0);
            var player = Player.m_localPlayer;
            if (player == null || source == null || __1 == null || __4 == null || !__4.ContainsItem(__1))
            {
                __2 = Text("선택한 아이템을 확인할 수 없습니다.", "The selected item is unavailable."); return false;
            }

            // The custom data is copied into a new dictionary, but only the reference to the
            // shared data is kept, so a rollback restores that same shared object.
            var oldData = __1.m_customData == null ? null : new Dictionary<string, string>(__1.m_customData);
            var oldShared = __1.m_shared;
            try
            {
                string why;
                // The check is repeated here, so Apply never runs on a target the check refuses at
                // this moment.
                if (!Check(entry, source, __1, out why)) { __2 = why; return false; }
                __result = entry.Apply(player, source, __1, __4, out __2, out __3);
            }
            catch (Exception ex)
            {
                Log?.LogError("자체 소모품 적용 실패: " + ex);
                __result = false; __2 = Text("적용하지 못했습니다. 아이템은 소비하지 않습니다.", "Application failed. The consumable was not spent.");
            }
            // Every failure path, whether a refused check, a false Apply or an exception, ends
            // here and puts the snapshot back on the target.
            if (!__result) { __1.m_customData = oldData; __1.m_shared = oldShared; }
            // Tier-up is always reported as false, and the result item is set only on success; an
            // error while writing these is logged and does not change __result.
            try { LastTierUpField?.SetValue(null, false); LastResultField?.SetValue(null, __result ? __1 : null); }
            catch (Exception ex) { Log?.LogWarning("자체 소모품의 화면 결과 기록 실패: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Compares exactly against "Korean"; without a Localization instance, English is chosen.
        /// </summary>
        public static bool Korean { get { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean"; } }
        public static string Text(string ko, string en) { return Korean ? ko : en; }
        /// <summary>
        /// Stores both texts so LanguageChanged can re-add the key later, and adds the text for the
        /// current language right away.
        /// </summary>
        public static void Word(string key, string ko, string en) { Words[key] = new[] { ko, en }; AddWord(key, Text(ko, en)); }
        private static void AddWord(string key, string value)
        {
            if (Localization.instance == null) return;
            // AddWord is looked up on every call and invoked statically or on the instance,
            // depending on how it is declared; if it is not found, nothing is added.
            var method = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
            if (method != null) method.Invoke(method.IsStatic ? null : Localization.instance, new object[] { key, value });
        }
        /// <summary>
        /// Runs after SetupLanguage and re-adds every stored word in the newly selected language.
        /// </summary>
        private static void LanguageChanged() { if (Localization.instance != null) foreach (var item in Words) AddWord(item.Key, Text(item.Value[0], item.Value[1])); }

        public static GameObject CreateMaterial(ObjectDB db, string id, string koName, string enName, string koDescription, string enDescription, int maxStack, string iconPath, string sourceId = "Amber")
        {
            // An id already in the database is accepted only if it is the same prefab this class
            // created; any other item with that id throws.
            var existing = db.GetItemPrefab(id);
            if (existing != null)
            {
                GameObject known;
                if (!Prefabs.TryGetValue(id, out known) || existing != known) throw new InvalidOperationException("새 아이템 식별자가 다른 등록과 충돌합니다: " + id);
            }
            // Words are written on every call, even when the prefab already exists, so a later
            // call can change the texts.
            Word(id.ToLowerInvariant() + "_name", koName, enName);
            Word(id.ToLowerInvariant() + "_description", koDescription, enDescription);
            GameObject prefab;
            if (!Prefabs.TryGetValue(id, out prefab))
            {
                // Falls back to Amber when sourceId is unknown; if neither exists it returns null,
                // although the words above stay registered.
                var source = db.GetItemPrefab(sourceId) ?? db.GetItemPrefab("Amber");
                if (source == null) return null;
                if (Shelf == null) { Shelf = new GameObject("LevelPlusItemTemplates"); Shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(Shelf); }
                prefab = UnityEngine.Object.Instantiate(source, Shelf.transform);
                prefab.name = id;
                prefab.SetActive(true);
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) { UnityEngine.Object.Destroy(prefab); return null; }
                // The clone points its drop prefab at itself, so Id() on its items returns this
                // id.
                drop.m_itemData.m_dropPrefab = prefab;
                drop.m_itemData.m_customData = new Dictionary<string, string>();
                // A memberwise copy gives the new item its own shared-data object, so the edits
                // below apply to that copy and not to the object the clone received.
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(drop.m_itemData.m_shared, null);
                var shared = drop.m_itemData.m_shared;
                shared.m_name = "$" + id.ToLowerInvariant() + "_name";
                shared.m_description = "$" + id.ToLowerInvariant() + "_description";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = maxStack;
                shared.m_maxQuality = 1;
                shared.m_weight = 0.1f;
                shared.m_value = 0;
                var icon = LoadIcon(id, iconPath);
                // Without a loadable icon, the template's icons are kept.
                if (icon != null) shared.m_icons = new[] { icon };
                Prefabs.Add(id, prefab);
            }
            // Adding to the list and the hash map is idempotent, so calling again with another
            // ObjectDB registers the same prefab there as well.
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            var itemByHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as IDictionary;
            if (itemByHash != null) itemByHash[id.GetStableHashCode()] = prefab;
            RegisterNetwork(prefab);
            return prefab;
        }

        private static Sprite LoadIcon(string id, string path)
        {
            // A missing path or file gives null, and the caller then keeps the template icon.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            Texture2D loaded = null, icon = null;
            bool ownsIcon = false;
            try
            {
                loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(loaded, File.ReadAllBytes(path))) return null;
                loaded.wrapMode = TextureWrapMode.Clamp;
                // A 64 by 64 image is used directly. Any other size is resampled to 64 by 64 at
                // each target pixel's centre; for example, x=0 samples u=0.5/64.
                if (loaded.width == 64 && loaded.height == 64)
                {
                    icon = loaded;
                }
                else
                {
                    icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                    var pixels = new Color[64 * 64];
                    for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                        pixels[y * 64 + x] = loaded.GetPixelBilinear((x + 0.5f) / 64f, (y + 0.5f) / 64f);
                    icon.SetPixels(pixels);
                }
                icon.name = id + "Icon";
                icon.wrapMode = TextureWrapMode.Clamp;
                icon.filterMode = FilterMode.Bilinear;
                // Passing true uploads the pixels and releases the CPU copy, so the texture can no
                // longer be read afterwards.
                icon.Apply(false, true);
                var sprite = Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
                // The sprite keeps the icon texture only when it was created; otherwise the
                // finally block destroys the texture.
                ownsIcon = sprite != null;
                return sprite;
            }
            catch (Exception ex) { Log?.LogWarning("아이콘 준비 실패: " + id + " / " + ex.Message); return null; }
            finally
            {
                // A loaded texture that was resampled is always destroyed, including on success,
                // while one used directly as the icon is kept.
                if (loaded != null && loaded != icon) UnityEngine.Object.Destroy(loaded);
                if (!ownsIcon && icon != null) UnityEngine.Object.Destroy(icon);
            }
        }

        public static void RegisterNetwork(GameObject prefab)
        {
            var scene = ZNetScene.instance; if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as IDictionary;
            // The name-hash map is written directly, replacing any earlier prefab with the same
            // hash.
            if (named != null) named[prefab.name.GetStableHashCode()] = prefab;
        }

        public static bool AddRecipe(ObjectDB db, string name, string itemId, CraftingStation station, params KeyValuePair<string, int>[] ingredients)
        {
            if (station == null || db.GetItemPrefab(itemId) == null) return false;
            // A recipe with the same name counts as already added and returns true without
            // comparing its contents.
            if (db.m_recipes.Exists(r => r != null && r.name == name)) return true;
            var resources = new List<Piece.Requirement>();
            foreach (var ingredient in ingredients)
            {
                var prefab = db.GetItemPrefab(ingredient.Key);
                // One unknown ingredient aborts the whole recipe before anything is added to the
                // database.
                if (prefab == null) { Log?.LogWarning("제작 재료 미등록: " + ingredient.Key); return false; }
                resources.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = ingredient.Value, m_amountPerLevel = 0, m_recover = false });
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = db.GetItemPrefab(itemId).GetComponent<ItemDrop>();
            // Always yields one item and requires station level 1.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 1;
            recipe.m_craftingStation = station;
            recipe.m_resources = resources.ToArray();
            db.m_recipes.Add(recipe);
            return true;
        }
    }
}
