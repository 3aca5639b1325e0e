/*
 * Hooks Harmony patches into the PassiveTree loot, crafting, creature-level, experience,
 * item-growth and attack-cost code so that each follows this add-on's progression rules.
 * Initialize installs every patch once. Crafting and loot-generation hooks stamp integer
 * custom-data keys onto items (origin, born, base, drop bonus, craft potential), and
 * DisplayedLevel, GrowthStats and the resource-cost helpers later read those keys back as levels.
 * Thread-static fields carry context from a prefix to nested calls: the current craft frame, the
 * loot drop context, mist death and craft experience. Each matching finalizer restores the
 * previous value, so nested or failing calls leave no stale state. The local player publishes a
 * drop score to its ZDO, which drop generation reads for nearby players, and growth stats and the
 * node-to-profession map are cached until their inputs change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree;
using PassiveTree.Loot;
using PathofValheimanLevelPlus.Compatibility;

namespace PathofValheimanLevelPlus.Progression
{
    public static class ProgressionSystem
    {
        /// <summary>
        /// The exact SharedXp.LocalShare(float, Vector3, bool) overload that
        /// AltarHitExperienceTranspiler searches for; AltarHitLocalShare takes the same arguments
        /// and returns float, so swapping the call operand leaves the evaluation stack unchanged.
        /// </summary>
        private static readonly System.Reflection.MethodInfo NativeHitLocalShare = AccessTools.Method(
            typeof(PassiveTree.SharedXp),
            "LocalShare",
            new[] { typeof(float), typeof(UnityEngine.Vector3), typeof(bool) });
        private static readonly System.Reflection.MethodInfo AltarHitLocalShare = AccessTools.Method(
            typeof(ProgressionSystem),
            nameof(ShareAltarHitExperience));

        /// <summary>
        /// Innermost craft frame on this thread. CraftPrefix pushes it with Previous pointing at
        /// the outer frame and CraftFinalizer pops it. While it is non-null, GeneratePrefix leaves
        /// loot levels native.
        /// </summary>
        [ThreadStatic] private static CraftFrame crafting;
        /// <summary>
        /// Loot context set by MaterializePrefix for the duration of LootDrops.Materialize;
        /// GeneratePrefix reads its position, biome and level to pick a field level.
        /// </summary>
        [ThreadStatic] private static PassiveTree.Loot.LootDrops.Context drop;
        /// <summary>
        /// True while the death or award being processed belongs to a character that
        /// BlightMist.NoVanillaLoot reports; ExperiencePrefix then forces the experience share to
        /// 1.
        /// </summary>
        [ThreadStatic] private static bool mistDeath;
        /// <summary>
        /// True inside CraftProgress.AddXp, so ExperiencePrefix leaves crafting experience to the
        /// native share.
        /// </summary>
        [ThreadStatic] private static bool craftExperience;
        /// <summary>
        /// Set for the length of LootRoller.Generate when OptionalEquipment disallows the item;
        /// both tier prefixes then fall through to native behaviour.
        /// </summary>
        [ThreadStatic] private static bool optionalRollBlocked;
        /// <summary>
        /// Shared by every thread that stamps crafted items; every use is under lock because
        /// System.Random is not thread-safe.
        /// </summary>
        private static readonly System.Random craftRandom = new System.Random();
        /// <summary>
        /// InventoryGui's upgrade-target field; a non-null value when crafting starts marks the
        /// craft as an upgrade, which CraftPostfix never stamps.
        /// </summary>
        private static readonly System.Reflection.FieldInfo UpgradeItem =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        /// <summary>
        /// Weak-keyed per Player, so a destroyed player's clock does not keep the player alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, DropScoreClock> scoreClocks =
            new ConditionalWeakTable<Player, DropScoreClock>();
        /// <summary>
        /// One cache per item instance, held weakly so it disappears with the item.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, GrowthCache> GrowthCacheByItem =
            new ConditionalWeakTable<ItemDrop.ItemData, GrowthCache>();
        /// <summary>
        /// Replaced as a whole and never mutated after publication, so a reader that holds a
        /// reference always sees one consistent map.
        /// </summary>
        private static NodeProfessionMap nodeProfessionMap;

        /// <summary>
        /// Reflection handles and delegates into ItemAscension, filled by InstallGrowthStats. The
        /// transpiled stat methods that reach GrowthOrNative are only patched after all of them are
        /// set.
        /// </summary>
        private static MethodInfo GrowthBuild;
        private static MethodInfo GrowthCompute;
        private static MethodInfo GrowthNativeOf;
        private static MethodInfo GrowthStatOf;
        private static Func<string, Heightmap.Biome> GrowthBaseBiome;
        private static Func<ItemDrop.ItemData, bool> GrowthEligible;
        private static Func<ItemDrop.ItemData, bool> GrowthLevelOnly;
        private static Func<ItemDrop.ItemData, bool> GrowthIsArmour;
        private static Func<HitData.DamageTypes, float, HitData.DamageTypes> GrowthScaleCombat;
        /// <summary>
        /// Makes GrowthOrNative log a growth failure only once per session.
        /// </summary>
        private static bool growthFailureLogged;
        /// <summary>
        /// First argument passed to ItemAscension.Compute for every regional stat lookup.
        /// </summary>
        private const string GrowthSource = "levelplus";

        /// <summary>
        /// Snapshot of the node-to-profession lookup. The chunk list reference, the tree generation
        /// and the chunk count are stored with it, and NodeProfession rebuilds it when any of the
        /// three differ.
        /// </summary>
        private sealed class NodeProfessionMap
        {
            internal List<PassiveTree.CraftTree.Chunk> Chunks;
            internal int Generation;
            internal int Count;
            internal Dictionary<string, string> Professions;
        }

        /// <summary>
        /// Unscaled time before which DropScoreTick will not publish again; it starts at 0, so the
        /// first tick always publishes.
        /// </summary>
        private sealed class DropScoreClock
        {
            internal float Next;
        }

        /// <summary>
        /// Inputs and result of the last GrowthStats call for one item; Stats is reused only when
        /// every stored input matches the current one.
        /// </summary>
        private sealed class GrowthCache
        {
            internal int Level;
            internal int Origin;
            internal int ItemCount;
            internal float DamageRoll;
            internal float DamagePerQualityRoll;
            internal ObjectDB Database;
            internal ItemDrop.ItemData.SharedData Shared;
            internal PassiveTree.Loot.ItemAscension.Data Stats;
        }

        /// <summary>
        /// Attack fields used both as patterns in the cost transpilers and to fetch the weapon and
        /// character from an attack that has no item or actor passed in.
        /// </summary>
        private static readonly FieldInfo CostWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly FieldInfo CostCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo StaminaField = AccessTools.Field(typeof(Attack), "m_attackStamina");
        private static readonly FieldInfo EitrField = AccessTools.Field(typeof(Attack), "m_attackEitr");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(Attack), "m_attackHealth");
        private static readonly FieldInfo DrawField = AccessTools.Field(typeof(Attack), "m_drawStaminaDrain");
        /// <summary>
        /// Resolved with throwOnError, so a missing SecondaryAttacks or Preview type fails this
        /// class's static initialization instead of yielding a null handle.
        /// </summary>
        private static readonly MethodInfo NativeSecondary = AccessTools.Method(
            typeof(PassiveTree.Progress).Assembly.GetType("PassiveTree.SecondaryAttacks", true),
            "Secondary",
            new[] { typeof(Attack) });
        private static readonly Type PreviewType = typeof(PassiveTree.Progress).Assembly.GetType("PassiveTree.Preview", true);
        private static readonly MethodInfo NativePreviewAlt = AccessTools.Method(
            PreviewType,
            "IsAlt",
            new[] { typeof(ItemDrop.ItemData), typeof(Attack) });
        /// <summary>
        /// All custom-data integers are written and parsed with the invariant culture, so values
        /// round-trip the same on every machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Adds a postfix to XpSources.KillXp(Character). Unless the target is static and returns
        /// float and the CreatureStage handle resolved, it throws, and the exception propagates out
        /// of Initialize.
        /// </summary>
        private static void InstallAltarExperience(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(
                typeof(PassiveTree.XpSources),
                "KillXp",
                new[] { typeof(Character) });
            if (target == null ||
                target.ReturnType != typeof(float) ||
                !target.IsStatic ||
                NativeCreatureStage == null)
            {
                throw new MissingMethodException(
                    "LevelPlus 제단 경험치의 원본 연결 구조가 다릅니다.");
            }

            harmony.Patch(
                target,
                postfix: new HarmonyMethod(
                    typeof(ProgressionSystem), nameof(AltarExperiencePostfix)));
        }

        /// <summary>
        /// Scales kill experience by the altar offerings of the creature's difficulty stage.
        /// Players, tamed creatures and non-positive results pass through, and so does any stage
        /// that does not index ProgressionPolicy.Biomes.
        /// </summary>
        private static void AltarExperiencePostfix(Character __0, ref float __result)
        {
            if (__0 == null ||
                __0.IsPlayer() ||
                __0.IsTamed() ||
                __result <= 0f)
            {
                return;
            }
            // Invoke returns a boxed Stage, so it is unboxed as the enum before being converted to
            // int.
            int stage = (int)(PassiveTree.EnemyDifficulty.Stage)NativeCreatureStage.Invoke(null, new object[] { __0 });
            if (stage < 0 || stage >= ProgressionPolicy.Biomes.Length)
            {
                return;
            }
            __result = AltarExperiencePolicy.Apply(
                __result,
                PassiveTree.MonsterPower.Offerings((PassiveTree.EnemyDifficulty.Stage)stage));
        }
        /// <summary>
        /// The patched method is the Prefix of the nested type XpSources+Skills_RaiseSkill. It must
        /// be static, take (Skills, SkillType, float) and return bool, and both LocalShare handles
        /// must exist; otherwise it throws before patching.
        /// </summary>
        private static void InstallAltarHitExperience(Harmony harmony)
        {
            Type target = AccessTools.TypeByName("PassiveTree.XpSources+Skills_RaiseSkill");
            MethodInfo method = target == null
                ? null
                : AccessTools.Method(
                    target,
                    "Prefix",
                    new[] { typeof(Skills), typeof(Skills.SkillType), typeof(float) });
            if (method == null ||
                !method.IsStatic ||
                method.ReturnType != typeof(bool) ||
                NativeHitLocalShare == null ||
                AltarHitLocalShare == null)
            {
                throw new InvalidOperationException(
                    "LevelPlus 전투 행동 경험치 연결 형태가 검토한 PoV와 다릅니다.");
            }
            harmony.Patch(
                method,
                transpiler: new HarmonyMethod(
                    typeof(ProgressionSystem), nameof(AltarHitExperienceTranspiler)));
        }

        /// <summary>
        /// Rewrites exactly one call to LocalShare inside the skill-raise prefix. The call counts
        /// only if it appears once and sits in the expected shape: ldloc.1 amount, ldarg.0, ldfld
        /// m_player, the transform and position getters, ldc.i4.0 (boss false), the call, then
        /// stloc.1 storing the result back into the same local. Any other count or shape throws and
        /// the prefix stays unpatched.
        /// </summary>
        private static IEnumerable<CodeInstruction> AltarHitExperienceTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            int site = -1, count = 0;
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index].opcode == OpCodes.Call &&
                    Equals(list[index].operand, NativeHitLocalShare))
                {
                    site = index;
                    count++;
                }
            }

            FieldInfo player = AccessTools.Field(typeof(Skills), "m_player");
            var transformGetter = AccessTools.PropertyGetter(typeof(Component), "transform");
            var positionGetter = AccessTools.PropertyGetter(typeof(Transform), "position");
            if (count != 1 ||
                site < 6 || site + 1 >= list.Count ||
                list[site - 6].opcode != OpCodes.Ldloc_1 ||
                list[site - 5].opcode != OpCodes.Ldarg_0 ||
                list[site - 4].opcode != OpCodes.Ldfld ||
                !Equals(list[site - 4].operand, player) ||
                list[site - 3].opcode != OpCodes.Callvirt ||
                !Equals(list[site - 3].operand, transformGetter) ||
                list[site - 2].opcode != OpCodes.Callvirt ||
                !Equals(list[site - 2].operand, positionGetter) ||
                list[site - 1].opcode != OpCodes.Ldc_I4_0 ||
                list[site + 1].opcode != OpCodes.Stloc_1)
            {
                throw new InvalidOperationException(
                    "LevelPlus 전투 행동 경험치 분기에서 검토한 지역 공유 호출 1개를 찾지 못했습니다.");
            }
            // Only the call operand changes; the arguments already pushed and the stloc.1 after
            // the call stay valid because both methods take (float, Vector3, bool) and return
            // float.
            list[site].operand = AltarHitLocalShare;
            return list;
        }

        /// <summary>
        /// Applies the same offering multiplier that AltarExperiencePostfix uses for kills to
        /// skill-action experience. The stage is taken from the share position, and the result is
        /// then handed to the native LocalShare.
        /// </summary>
        private static float ShareAltarHitExperience(
            float amount, UnityEngine.Vector3 at, bool boss)
        {
            amount = AltarExperiencePolicy.Apply(
                amount,
                PassiveTree.MonsterPower.Offerings(PassiveTree.EnemyDifficulty.StageAt(at)));
            return PassiveTree.SharedXp.LocalShare(amount, at, boss);
        }
        /// <summary>
        /// Scans the boss keys from last to first and uses the index of the first key that is set,
        /// so the highest defeated boss decides the cap. For example, with keys 0 through 2 set,
        /// the loop returns CraftCap(2). With none set, or with no ZoneSystem instance, it uses
        /// CraftCap(-1).
        /// </summary>
        private static int WorldCraftCap()
        {
            for (int index = BossKeys.Length - 1; ZoneSystem.instance != null && index >= 0; index--)
            {
                if (ZoneSystem.instance.GetGlobalKey(BossKeys[index]))
                {
                    return ProgressionPolicy.CraftCap(index);
                }
            }
            return ProgressionPolicy.CraftCap(-1);
        }
        /// <summary>
        /// Runs even when DoCrafting throws. It pops this frame back to its predecessor and returns
        /// the exception unchanged, so the error still propagates.
        /// </summary>
        private static Exception CraftFinalizer(Exception __exception, CraftFrame __state)
        {
            if (__state != null) crafting = __state.Previous;
            return __exception;
        }
        /// <summary>
        /// Stamps a newly crafted item once. Items that already carry a base key and Mythic items
        /// are skipped. Quality successes come from two uniform draws against a chance derived from
        /// the crafter's big non-field node count. The level comes from the item's native floor,
        /// the crafter's craft score and the world cap from defeated bosses. Born and base both
        /// receive that level, and WriteNativeLevel mirrors it into the native level fields.
        /// </summary>
        private static void StampCrafted(ItemDrop.ItemData item, CraftFrame frame)
        {
            if (IsManaged(item) || PassiveTree.Rarity.Of(item) == ItemRarity.Mythic) return;
            int quality;
            double chance = CraftQualityPolicy.Chance(frame.Points);
            lock (craftRandom)
            {
                quality = CraftQualityPolicy.Successes(
                    craftRandom.NextDouble(), craftRandom.NextDouble(), chance);
            }
            int region = OriginRegion(item);
            int level = ProgressionPolicy.CraftLevel(
                NativeCraftFloor(item), frame.Score, WorldCraftCap());
            // The writes that follow go into a new dictionary built from the existing entries,
            // which replaces the item's reference; a null dictionary is created later by Put.
            if (item.m_customData != null) item.m_customData = new Dictionary<string, string>(item.m_customData);
            Put(item, CraftPotentialKey, CraftQualityPolicy.PotentialBonus(quality));
            Put(item, OriginKey, region);
            Put(item, BornKey, level);
            Put(item, BaseKey, level);
            WriteNativeLevel(item, level);
        }
        /// <summary>
        /// Counts an item as a tool when any one check holds: the item has a tool tag or the Tool
        /// item type, it deals pickaxe or chop damage, or it has build pieces. Eligible accepts
        /// such items even when native ascension eligibility says no.
        /// </summary>
        private static bool Tool(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (PassiveTree.Loot.ItemTags.Of(item).Has("tool") || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                item.m_shared.m_damages.m_pickaxe > 0f || item.m_shared.m_damages.m_chop > 0f ||
                item.m_shared.m_buildPieces != null);
        }
        /// <summary>
        /// Returns the node's own profession if it has one. Otherwise it looks the id up in a map
        /// built from CraftTree.Chunks. An id listed under two chunks with different professions
        /// becomes ambiguous and maps to an empty string for the life of that map. For example, n1
        /// under miner and then under hunter is removed and blocked, so a later miner listing of n1
        /// is ignored as well. Repeats within the same profession are harmless. A null or empty id
        /// returns an empty string.
        /// </summary>
        private static string NodeProfession(string id, PassiveTree.CraftTree.CNode node)
        {
            if (node != null && !string.IsNullOrEmpty(node.Prof)) return node.Prof;
            if (string.IsNullOrEmpty(id)) return "";
            var chunks = PassiveTree.CraftTree.Chunks;
            int generation = PassiveTree.CraftTree.Generation;
            int count = chunks?.Count ?? 0;
            var map = nodeProfessionMap;
            if (map == null || !ReferenceEquals(map.Chunks, chunks) ||
                map.Generation != generation || map.Count != count)
            {
                var professions = new Dictionary<string, string>(StringComparer.Ordinal);
                var ambiguous = new HashSet<string>(StringComparer.Ordinal);
                if (chunks != null)
                {
                    foreach (var chunk in chunks)
                    {
                        if (chunk == null || string.IsNullOrEmpty(chunk.Prof) || chunk.Nodes == null) continue;
                        foreach (string nodeId in chunk.Nodes)
                        {
                            if (string.IsNullOrEmpty(nodeId) || ambiguous.Contains(nodeId)) continue;
                            if (professions.TryGetValue(nodeId, out string existing) && existing != chunk.Prof)
                            {
                                professions.Remove(nodeId);
                                ambiguous.Add(nodeId);
                            }
                            else professions[nodeId] = chunk.Prof;
                        }
                    }
                }
                map = new NodeProfessionMap
                {
                    Chunks = chunks, Generation = generation, Count = count, Professions = professions
                };
                nodeProfessionMap = map;
            }
            return map.Professions.TryGetValue(id, out string value) ? value : "";
        }
        /// <summary>
        /// Managed means OptionalEquipment allows the item and it carries a positive LevelPlus
        /// base. Crafting, stamping and attack costs use this narrower test.
        /// </summary>
        public static bool IsManaged(ItemDrop.ItemData item)
        {
            return OptionalEquipment.Allows(item)
                && Read(item, BaseKey, 0) > 0;
        }

        /// <summary>
        /// Also accepts native items that were given a branded base by SetAscendedLevel. Display,
        /// growth stats and the level postfixes use this wider test.
        /// </summary>
        internal static bool UsesLevelPlusLevels(ItemDrop.ItemData item)
        {
            return OptionalEquipment.Allows(item)
                && (Read(item, BaseKey, 0) > 0 || Read(item, NativeBrandedBaseKey, 0) > 0);
        }

        /// <summary>
        /// Succeeds only for items with a drop bonus of 0 or more, which GeneratePostfix and
        /// SetAscendedLevel write. The basis falls back from BaseKey to the branded base and then
        /// to 1.
        /// </summary>
        public static bool TryGetDropLevels(ItemDrop.ItemData item, out int basis, out int bonus)
        {
            basis = 0;
            bonus = 0;
            int stored = Read(item, DropBonusKey, -1);
            if (stored < 0 || !UsesLevelPlusLevels(item)) return false;
            basis = Read(item, BaseKey, Read(item, NativeBrandedBaseKey, 1));
            bonus = stored;
            return true;
        }
        /// <summary>
        /// Precedence: managed base, then the branded base, then the gear envelope level, then the
        /// pt.ilvl key, then CraftLevel.Of with a floor of 1. The LevelPostfix on CraftLevel.Of
        /// leaves the value alone here, because every item that reaches this point fails
        /// UsesLevelPlusLevels.
        /// </summary>
        public static int BaseLevel(ItemDrop.ItemData item)
        {
            if (item is null) return 0;
            if (IsManaged(item))
            {
                return Read(item, BaseKey, 1);
            }
            int branded = Read(item, NativeBrandedBaseKey, 0);
            if (branded > 0 && OptionalEquipment.Allows(item)) return branded;
            var envelope = PassiveTree.Loot.GearEnvelope.Of(item);
            if (envelope != null && envelope.ItemLevel > 0) return envelope.ItemLevel;
            int ilvl = Read(item, "pt.ilvl", 0);
            return ilvl > 0 ? ilvl : Math.Max(1, PassiveTree.Loot.CraftLevel.Of(item));
        }
        /// <summary>
        /// Drop items show basis plus bonus, and unmanaged items show BaseLevel. Crafted items that
        /// have a potential key show their base alone. Other managed items show a stored legacy
        /// level if there is one, or else the sum of base, display bonus, legacy quality bonus and
        /// native glyph level clamped to 0..13. For example, base 40, bonus 2, a legacy bonus of 3
        /// and glyph 20 clamped to 13 give 58.
        /// </summary>
        public static int DisplayedLevel(ItemDrop.ItemData item)
        {
            if (TryGetDropLevels(item, out int basis, out int drop))
            {
                return basis + drop;
            }
            if (!IsManaged(item)) return Math.Max(1, BaseLevel(item));
            int managed = Read(item, BaseKey, 1);
            if (Read(item, CraftPotentialKey, -1) >= 0) return managed;
            int legacyLevel = Read(item, LegacyGlyphLevelKey, 0);
            int legacyQuality = ProgressionPolicy.LegacyQualityBonus(Read(item, LegacyQualityKey, 0));
            int nativeGlyph = Math.Max(0, Math.Min(13, Read(item, NativeGlyphKey, 0)));
            return legacyLevel > 0
                ? legacyLevel
                : Math.Max(1, managed + Read(item, BonusKey, 0) + legacyQuality + nativeGlyph);
        }

        /// <summary>
        /// Stored potential clamped to 0..10; unmanaged items always return 0.
        /// </summary>
        public static int CraftPotentialBonus(ItemDrop.ItemData item)
        {
            if (!IsManaged(item)) return 0;
            return Math.Max(0, Math.Min(10, Read(item, CraftPotentialKey, 0)));
        }

        /// <summary>
        /// Drop items report their basis without the drop bonus; every other item reports its
        /// displayed level.
        /// </summary>
        public static int GetGlyphBase(ItemDrop.ItemData item)
        {
            return TryGetDropLevels(item, out int basis, out _) ? basis : DisplayedLevel(item);
        }

        /// <summary>
        /// Stores the new glyph base under the key that DisplayedLevel reads for this kind of item.
        /// Branded items use the branded base. Drop and crafted items use BaseKey, so a drop bonus
        /// still adds on top. Other managed items use the legacy level, which DisplayedLevel
        /// returns directly. The native level is then resynchronised from the resulting displayed
        /// level. Levels below 1 and items without LevelPlus levels are ignored.
        /// </summary>
        public static void SetGlyphBase(ItemDrop.ItemData item, int level)
        {
            if (!UsesLevelPlusLevels(item) || level < 1) return;
            item.m_customData = new Dictionary<string, string>(item.m_customData);
            if (Read(item, NativeBrandedBaseKey, 0) > 0)
            {
                Put(item, NativeBrandedBaseKey, level);
            }
            else if (Read(item, DropBonusKey, -1) >= 0 || Read(item, CraftPotentialKey, -1) >= 0)
            {
                Put(item, BaseKey, level);
            }
            else
            {
                Put(item, LegacyGlyphLevelKey, level);
            }
            WriteNativeLevel(item, DisplayedLevel(item));
        }

        /// <summary>
        /// Keeps native readers in step: writes pt.ilvl and, only when the envelope's level
        /// differs, sets ItemLevel on an envelope decoded from the encoded form and writes that
        /// back. Affix data is then invalidated so it is rebuilt for the new level.
        /// </summary>
        private static void WriteNativeLevel(ItemDrop.ItemData item, int level)
        {
            Put(item, "pt.ilvl", level);
            var envelope = PassiveTree.Loot.GearEnvelope.Of(item);
            if (envelope != null && envelope.ItemLevel != level)
            {
                var updated = PassiveTree.Loot.GearEnvelope.Decode(envelope.Encode());
                updated.ItemLevel = level;
                updated.Write(item);
            }
            PassiveTree.ItemAffixes.Invalidate(item);
        }
        /// <summary>
        /// Managed items keep the level in BaseKey, while native items get the branded base, which
        /// makes UsesLevelPlusLevels true for them. A drop bonus of 0 makes TryGetDropLevels report
        /// exactly this level from then on.
        /// </summary>
        internal static void SetAscendedLevel(ItemDrop.ItemData item, int level)
        {
            if (IsManaged(item)) Put(item, BaseKey, level);
            else Put(item, NativeBrandedBaseKey, level);
            Put(item, DropBonusKey, 0);
            WriteNativeLevel(item, level);
        }
        /// <summary>
        /// Requires a drop prefab, which Eligible guarantees for crafted items; the API base level
        /// is floored at 1.
        /// </summary>
        private static int NativeCraftFloor(ItemDrop.ItemData item)
        {
            return Math.Max(1, Valheiman.Api.Items.BaseLevel(item.m_dropPrefab.name));
        }
        /// <summary>
        /// Publishes the drop score from a throttled Player.Update postfix and also right after
        /// every PassiveTree progress change.
        /// </summary>
        private static void InstallDropScoreSync(Harmony harmony)
        {
            Patch(harmony, AccessTools.Method(typeof(Player), "Update"), null, nameof(DropScoreTick), null);
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Progress), "AfterChange"), null, nameof(DropScoreChanged), null);
        }

        /// <summary>
        /// Only the local player publishes, at most every half second of unscaled time, so pausing
        /// or time scaling does not change the rate.
        /// </summary>
        private static void DropScoreTick(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            var clock = scoreClocks.GetValue(__instance, _ => new DropScoreClock());
            if (Time.unscaledTime < clock.Next) return;
            clock.Next = Time.unscaledTime + 0.5f;
            PublishDropScore(__instance);
        }

        private static void DropScoreChanged(PassiveTree.Progress __instance)
        {
            if (__instance != null && __instance.Owner == Player.m_localPlayer) PublishDropScore(__instance.Owner);
        }

        /// <summary>
        /// Writes the character-level score and the exploration node count to the player's own ZDO,
        /// and only when the values changed and this client owns the view. It returns the score
        /// even when nothing was written. It returns 0 when craft progress is missing or the tree
        /// fails to load, and TryNearbyDropSelection treats 0 as failure.
        /// </summary>
        private static int PublishDropScore(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return 0;
            var progress = PassiveTree.Progress.Peek(player);
            if (progress?.Craft == null || !PassiveTree.CraftTree.Load()) return 0;
            int level = ProgressionPolicy.PlayerScore(progress.Level, 0);
            var view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                var zdo = view.GetZDO();
                if (zdo.GetInt(DropScoreKey, 0) != level)
                {
                    zdo.Set(DropScoreKey, level);
                }
                int fieldNodes = NodePoints(player, true);
                if (zdo.GetInt(FieldNodeKey, -1) != fieldNodes)
                {
                    zdo.Set(FieldNodeKey, fieldNodes);
                }
            }
            return level;
        }
        /// <summary>
        /// Builds weighted candidates from living players inside the drop radius that have valid
        /// net views. An in-range player without a published score or node count makes the whole
        /// selection fail, so no drop bonus is rolled, instead of that player being skipped. The
        /// local player republishes first so its entry is current. Node counts are capped at 114
        /// before the weighted draw.
        /// </summary>
        private static bool TryNearbyDropSelection(
            UnityEngine.Vector3 position, out WeightedDropCandidate selected)
        {
            selected = default;
            var candidates = new List<WeightedDropCandidate>();
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate.IsDead() || candidate.GetHealth() <= 0f) continue;
                var distance = candidate.transform.position - position;
                if (!ProgressionPolicy.WithinDropRadius(distance.sqrMagnitude)) continue;
                var view = candidate.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (candidate == Player.m_localPlayer && PublishDropScore(candidate) <= 0) return false;
                var zdo = view.GetZDO();
                if (zdo == null) return false;
                int score = zdo.GetInt(DropScoreKey, 0);
                int fieldNodes = zdo.GetInt(FieldNodeKey, -1);
                if (score <= 0 || fieldNodes < 0) return false;
                candidates.Add(new WeightedDropCandidate(score, Math.Min(114, fieldNodes)));
            }
            if (candidates.Count == 0) return false;
            lock (dropRandom)
            {
                return WeightedDropPolicy.TrySelect(candidates, dropRandom.NextDouble(), out selected);
            }
        }
        /// <summary>
        /// Resolves every ItemAscension member it needs and throws on any missing or non-static
        /// one, then caches fast delegates for the per-item checks. Compute is looked up with
        /// Build's actual return type as its fourth parameter. Finally, each of the six stat
        /// methods is transpiled so that its single ItemAscension.Of call goes to GrowthOrNative
        /// instead.
        /// </summary>
        private static void InstallGrowthStats(Harmony harmony)
        {
            Type ascension = typeof(PassiveTree.Loot.ItemAscension);
            Type item = typeof(ItemDrop.ItemData);
            GrowthBuild = RequireGrowthMethod(ascension, "Build", Type.EmptyTypes);
            GrowthCompute = RequireGrowthMethod(ascension, "Compute", new[]
            {
                typeof(string), typeof(Heightmap.Biome), item, GrowthBuild.ReturnType,
                typeof(int), typeof(int)
            });
            GrowthNativeOf = RequireGrowthMethod(ascension, "Of", new[] { item });
            GrowthStatOf = RequireGrowthMethod(
                typeof(ProgressionSystem),
                nameof(GrowthOrNative),
                new[] { item });
            GrowthBaseBiome = GrowthDelegate<Func<string, Heightmap.Biome>>(
                ascension, "BaseBiome", new[] { typeof(string) });
            GrowthEligible = GrowthDelegate<Func<ItemDrop.ItemData, bool>>(
                ascension, "Eligible", new[] { item });
            GrowthLevelOnly = GrowthDelegate<Func<ItemDrop.ItemData, bool>>(
                ascension, "LevelOnlyKind", new[] { item });
            GrowthIsArmour = GrowthDelegate<Func<ItemDrop.ItemData, bool>>(
                ascension, "IsArmour", new[] { item });
            GrowthScaleCombat = GrowthDelegate<Func<HitData.DamageTypes, float, HitData.DamageTypes>>(
                ascension, "ScaleCombat", new[] { typeof(HitData.DamageTypes), typeof(float) });

            var stats = new[]
            {
                RequireGrowthMethod(
                    AccessTools.Inner(ascension, "Damage"),
                    "Postfix",
                    new[] { item, typeof(int), typeof(float), typeof(HitData.DamageTypes).MakeByRefType() }),
                RequireGrowthMethod(
                    AccessTools.Inner(ascension, "Durability"),
                    "Postfix",
                    new[] { item, typeof(int), typeof(float).MakeByRefType() }),
                RequireGrowthMethod(
                    AccessTools.Inner(ascension, "Block"),
                    "Postfix",
                    new[] { item, typeof(int), typeof(float).MakeByRefType() }),
                RequireGrowthMethod(
                    AccessTools.Inner(ascension, "ArmourValue"),
                    "Postfix",
                    new[] { item, typeof(int), typeof(float), typeof(float).MakeByRefType() }),
                RequireGrowthMethod(
                    AccessTools.Inner(ascension, "Deflection"),
                    "Postfix",
                    new[] { item, typeof(int), typeof(float).MakeByRefType() }),
                RequireGrowthMethod(
                    ascension,
                    "PlainDurability",
                    new[] { item, typeof(int) })
            };
            var transpiler = new HarmonyMethod(
                typeof(ProgressionSystem), nameof(ReadGrowthForStats));
            foreach (var method in stats)
            {
                harmony.Patch(
                    method,
                    transpiler: transpiler);
            }
        }

        /// <summary>
        /// Uses DeclaredMethod, so inherited members do not match. A null owner, which is what a
        /// missing inner type produces, throws with ItemAscension's name.
        /// </summary>
        private static MethodInfo RequireGrowthMethod(Type owner, string name, params Type[] args)
        {
            var method = owner == null ? null : AccessTools.DeclaredMethod(owner, name, args);
            if (method == null || !method.IsStatic)
            {
                throw new MissingMethodException(
                    owner?.FullName ?? typeof(PassiveTree.Loot.ItemAscension).FullName, name);
            }
            return method;
        }

        /// <summary>
        /// Binds a static method to a delegate of type T; CreateDelegate throws if the signature
        /// does not match T exactly.
        /// </summary>
        private static T GrowthDelegate<T>(Type owner, string name, params Type[] args) where T : Delegate
        {
            return (T)RequireGrowthMethod(owner, name, args).CreateDelegate(typeof(T));
        }

        /// <summary>
        /// Requires exactly one call to ItemAscension.Of in each stat method and throws, naming the
        /// method, when there are none or several.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReadGrowthForStats(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            var list = new List<CodeInstruction>(instructions);
            int replaced = 0;
            foreach (var instruction in list)
            {
                if (instruction.Calls(GrowthNativeOf))
                {
                    instruction.operand = GrowthStatOf;
                    replaced++;
                }
            }
            if (replaced != 1)
            {
                throw new InvalidOperationException(
                    __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name +
                    "의 장비 성장 조회 위치가 달라졌습니다.");
            }
            return list;
        }

        /// <summary>
        /// Uses LevelPlus growth only for items with a drop prefab and LevelPlus levels that are
        /// ascension-eligible and not of a level-only kind. A null from GrowthStats or any
        /// exception falls back to the native data; the first failure is logged and later ones stay
        /// silent.
        /// </summary>
        private static PassiveTree.Loot.ItemAscension.Data GrowthOrNative(ItemDrop.ItemData item)
        {
            if (item?.m_shared != null && item.m_dropPrefab != null && UsesLevelPlusLevels(item))
            {
                try
                {
                    if (GrowthEligible(item) && !GrowthLevelOnly(item))
                    {
                        var managed = GrowthStats(item);
                        if (managed != null) return managed;
                    }
                }
                catch (Exception error)
                {
                    if (!growthFailureLogged)
                    {
                        growthFailureLogged = true;
                        Plugin.Log?.LogWarning("LevelPlus 장비 성장 계산 실패: " +
                            error.GetBaseException().Message);
                    }
                }
            }
            return PassiveTree.Loot.ItemAscension.Of(item);
        }

        /// <summary>
        /// Returns null, which means native stats, when there is no ObjectDB or the displayed level
        /// is not above the start of the item's origin region. Otherwise it anchors the stats at
        /// the region reached by the capped level, AtLevel, and blends them toward the next region
        /// by the curve ratio. Levels above 246 are extrapolated from the lower anchor. The result
        /// is cached against the database, its item count, the shared data, the level, the origin
        /// and both base rolls.
        /// </summary>
        private static PassiveTree.Loot.ItemAscension.Data GrowthStats(ItemDrop.ItemData item)
        {
            ObjectDB database = ObjectDB.instance;
            if (database == null) return null;
            int region = GrowthOrigin(item);
            int level = DisplayedLevel(item);
            if (level <= ProgressionPolicy.Starts[region]) return null;

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            float damageRoll = ItemBaseRolls.Damage(item);
            float qualityRoll = ItemBaseRolls.DamagePerLevel(item);
            var cache = GrowthCacheByItem.GetValue(
                item,
                _ => new GrowthCache());
            if (cache.Database == database &&
                cache.ItemCount == database.m_items.Count &&
                ReferenceEquals(cache.Shared, shared) &&
                cache.Level == level && cache.Origin == region &&
                cache.DamageRoll == damageRoll &&
                cache.DamagePerQualityRoll == qualityRoll)
            {
                return cache.Stats;
            }

            // The cap keeps region lookup and blending inside the table; any level above 246 is
            // handled by the BeyondNorth step below.
            int cappedLevel = Math.Min(GrowthCurvePolicy.DeepNorthLevel, level);
            int lower = ProgressionPolicy.AtLevel(cappedLevel);
            // In the last region lower equals upper, so the ratio is 0 and no blending happens.
            int upper = Math.Min(ProgressionPolicy.Biomes.Length - 1, lower + 1);
            bool armour = GrowthIsArmour(item);
            float ratio = lower == upper
                ? 0f
                : GrowthCurvePolicy.Ratio(
                    cappedLevel,
                    ProgressionPolicy.Starts[lower],
                    ProgressionPolicy.Starts[upper]);

            // Reference data is built only when Compute will run: when the lower anchor lies past
            // the origin or blending is needed. If lower falls below the origin, the references
            // stay null, RegionalGrowthStats returns null, and the native stats are used.
            object references = lower > region || ratio > 0f
                ? GrowthBuild.Invoke(null, null)
                : null;
            // When the anchor is the origin region itself, its own shared stats scaled by the
            // item's base rolls are used instead of Compute.
            var lowerStats = lower == region
                ? OriginalGrowthStats(shared, armour, damageRoll, qualityRoll)
                : RegionalGrowthStats(item, references, region, lower, armour);
            if (lowerStats == null) return null;

            var stats = lowerStats;
            if (ratio > 0f)
            {
                var upperStats = RegionalGrowthStats(item, references, region, upper, armour);
                if (upperStats == null) return null;
                stats = InterpolateGrowth(lowerStats, upperStats, ratio, armour);
            }
            // Damage, and Block for armour only, are recomputed from the lower anchor for the
            // actual uncapped level; all other fields keep their anchor or blended values.
            if (level > GrowthCurvePolicy.DeepNorthLevel)
            {
                stats.D = BeyondNorthDamage(lowerStats.D, level);
                if (armour) stats.Block = GrowthCurvePolicy.BeyondNorth(lowerStats.Block, level);
            }

            cache.Database = database;
            cache.ItemCount = database.m_items.Count;
            cache.Shared = shared;
            cache.Level = level;
            cache.Origin = region;
            cache.DamageRoll = damageRoll;
            cache.DamagePerQualityRoll = qualityRoll;
            return cache.Stats = stats;
        }

        /// <summary>
        /// Prefers OptionalEquipment's origin, then a stored origin that indexes Biomes, then the
        /// region of the prefab's base biome floored at 0. Unlike OriginRegion, it rejects a stored
        /// origin that is out of range and uses BaseBiome instead of OwnBiome.
        /// </summary>
        private static int GrowthOrigin(ItemDrop.ItemData item)
        {
            if (OptionalEquipment.TryOrigin(item, out int optionalOrigin)) return optionalOrigin;
            int stored = Read(item, OriginKey, -1);
            if (stored >= 0 && stored < ProgressionPolicy.Biomes.Length) return stored;
            return Math.Max(
                0,
                ProgressionPolicy.Region(GrowthBaseBiome(item.m_dropPrefab.name)));
        }

        /// <summary>
        /// Damage and per-level damage are scaled by the item's rolls. For armour, Block reads the
        /// armor fields and deflection is zero; for other items, Block reads block power.
        /// </summary>
        private static PassiveTree.Loot.ItemAscension.Data OriginalGrowthStats(
            ItemDrop.ItemData.SharedData shared,
            bool armour,
            float roll,
            float rollPerQuality)
        {
            return new PassiveTree.Loot.ItemAscension.Data
            {
                D = GrowthScaleCombat(shared.m_damages, roll),
                DL = GrowthScaleCombat(shared.m_damagesPerLevel, rollPerQuality),
                Dur = shared.m_maxDurability,
                DurL = shared.m_durabilityPerLevel,
                Block = armour ? shared.m_armor : shared.m_blockPower,
                BlockL = armour ? shared.m_armorPerLevel : shared.m_blockPowerPerLevel,
                Defl = armour ? 0f : shared.m_deflectionForce,
                DeflL = armour ? 0f : shared.m_deflectionForcePerLevel
            };
        }

        /// <summary>
        /// Computes the item's stats as if they belonged to the target region, with its real origin
        /// and a final argument of 0. For armour, Block is then passed through ArmorAnchor for that
        /// prefab and region.
        /// </summary>
        private static PassiveTree.Loot.ItemAscension.Data RegionalGrowthStats(
            ItemDrop.ItemData item,
            object references,
            int origin,
            int region,
            bool armour)
        {
            if (references == null) return null;
            var stats = (PassiveTree.Loot.ItemAscension.Data)GrowthCompute.Invoke(null, new object[]
            {
                GrowthSource,
                ProgressionPolicy.Biomes[region],
                item,
                references,
                origin,
                0
            });
            if (stats != null && armour)
                stats.Block = GrowthCurvePolicy.ArmorAnchor(
                    stats.Block, item.m_dropPrefab.name, region);
            return stats;
        }

        /// <summary>
        /// Blends field by field with the curve ratio; armour keeps the lower per-level Block value
        /// instead of blending it.
        /// </summary>
        private static PassiveTree.Loot.ItemAscension.Data InterpolateGrowth(
            PassiveTree.Loot.ItemAscension.Data lower,
            PassiveTree.Loot.ItemAscension.Data upper,
            float ratio,
            bool armour)
        {
            return new PassiveTree.Loot.ItemAscension.Data
            {
                D = InterpolateDamage(lower.D, upper.D, ratio),
                DL = InterpolateDamage(lower.DL, upper.DL, ratio),
                Dur = GrowthCurvePolicy.Interpolate(lower.Dur, upper.Dur, ratio),
                DurL = GrowthCurvePolicy.Interpolate(lower.DurL, upper.DurL, ratio),
                Block = GrowthCurvePolicy.Interpolate(lower.Block, upper.Block, ratio),
                BlockL = armour ? lower.BlockL
                                : GrowthCurvePolicy.Interpolate(lower.BlockL, upper.BlockL, ratio),
                Defl = GrowthCurvePolicy.Interpolate(lower.Defl, upper.Defl, ratio),
                DeflL = GrowthCurvePolicy.Interpolate(lower.DeflL, upper.DeflL, ratio)
            };
        }

        /// <summary>
        /// The lower value is modified and returned. Only the nine listed damage kinds are blended,
        /// so any other fields keep the lower anchor's values.
        /// </summary>
        private static HitData.DamageTypes InterpolateDamage(
            HitData.DamageTypes lower,
            HitData.DamageTypes upper,
            float ratio)
        {
            lower.m_damage = GrowthCurvePolicy.Interpolate(lower.m_damage, upper.m_damage, ratio);
            lower.m_blunt = GrowthCurvePolicy.Interpolate(lower.m_blunt, upper.m_blunt, ratio);
            lower.m_slash = GrowthCurvePolicy.Interpolate(lower.m_slash, upper.m_slash, ratio);
            lower.m_pierce = GrowthCurvePolicy.Interpolate(lower.m_pierce, upper.m_pierce, ratio);
            lower.m_fire = GrowthCurvePolicy.Interpolate(lower.m_fire, upper.m_fire, ratio);
            lower.m_frost = GrowthCurvePolicy.Interpolate(lower.m_frost, upper.m_frost, ratio);
            lower.m_lightning = GrowthCurvePolicy.Interpolate(lower.m_lightning, upper.m_lightning, ratio);
            lower.m_poison = GrowthCurvePolicy.Interpolate(lower.m_poison, upper.m_poison, ratio);
            lower.m_spirit = GrowthCurvePolicy.Interpolate(lower.m_spirit, upper.m_spirit, ratio);
            return lower;
        }

        /// <summary>
        /// Same nine damage kinds as InterpolateDamage, each extrapolated for the uncapped level.
        /// </summary>
        private static HitData.DamageTypes BeyondNorthDamage(
            HitData.DamageTypes damage, int level)
        {
            damage.m_damage = GrowthCurvePolicy.BeyondNorth(damage.m_damage, level);
            damage.m_blunt = GrowthCurvePolicy.BeyondNorth(damage.m_blunt, level);
            damage.m_slash = GrowthCurvePolicy.BeyondNorth(damage.m_slash, level);
            damage.m_pierce = GrowthCurvePolicy.BeyondNorth(damage.m_pierce, level);
            damage.m_fire = GrowthCurvePolicy.BeyondNorth(damage.m_fire, level);
            damage.m_frost = GrowthCurvePolicy.BeyondNorth(damage.m_frost, level);
            damage.m_lightning = GrowthCurvePolicy.BeyondNorth(damage.m_lightning, level);
            damage.m_poison = GrowthCurvePolicy.BeyondNorth(damage.m_poison, level);
            damage.m_spirit = GrowthCurvePolicy.BeyondNorth(damage.m_spirit, level);
            return damage;
        }

        /// <summary>
        /// Checks every reflected field and native method, including bool returns, before patching
        /// anything. It then transpiles the four runtime cost getters, which must be instance
        /// methods returning float, and the four static preview or tooltip methods.
        /// </summary>
        private static void InstallResourceCosts(Harmony harmony)
        {
            if (CostWeapon == null || CostCharacter == null ||
                StaminaField == null || EitrField == null || HealthField == null || DrawField == null ||
                NativeSecondary == null || NativeSecondary.ReturnType != typeof(bool) ||
                NativePreviewAlt == null || NativePreviewAlt.ReturnType != typeof(bool))
            {
                throw new MissingMemberException("무기 자원 비용 연결에 필요한 원본 선언을 확인하지 못했습니다.");
            }
            MethodInfo[] runtime =
            {
                AccessTools.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes),
                AccessTools.Method(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) }),
                AccessTools.Method(typeof(Attack), "GetAttackHealth", Type.EmptyTypes),
                AccessTools.Method(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain", Type.EmptyTypes)
            };
            foreach (var method in runtime)
            {
                if (method == null || method.ReturnType != typeof(float) || method.IsStatic)
                    throw new MissingMethodException("무기 자원 비용의 원본 함수가 달라 연결을 중단했습니다.");
                harmony.Patch(method, transpiler: new HarmonyMethod(
                    typeof(ProgressionSystem), nameof(ResourceCostTranspiler)));
            }
            MethodInfo[] previews =
            {
                AccessTools.Method(PreviewType, "Stamina", new[] { typeof(ItemDrop.ItemData), typeof(PassiveTree.StatSet), typeof(Attack) }),
                AccessTools.Method(PreviewType, "Eitr", new[] { typeof(ItemDrop.ItemData), typeof(PassiveTree.StatSet), typeof(Attack) }),
                AccessTools.Method(PreviewType, "DrawStamina", new[] { typeof(ItemDrop.ItemData), typeof(PassiveTree.StatSet) }),
                AccessTools.Method(typeof(PassiveTree.Progress).Assembly.GetType("PassiveTree.UI.ItemTooltip", true), "MainStats")
            };
            foreach (var method in previews)
            {
                if (method == null || !method.IsStatic) throw new MissingMethodException("무기 자원 비용 미리보기 접점이 다릅니다.");
                harmony.Patch(method, transpiler: new HarmonyMethod(
                    typeof(ProgressionSystem), nameof(ResourcePreviewTranspiler)));
            }
        }

        /// <summary>
        /// Chooses the cost field from the method. The draw getter lives on ItemData, stamina and
        /// health are matched by name, and anything else is eitr. The field must be loaded exactly
        /// twice, or once for eitr. After each load, the transpiler pushes this (and the character
        /// and item arguments for eitr) and calls the matching helper, so the loaded raw value is
        /// replaced in place by the adjusted one. Because this is an iterator, the count check
        /// throws when Harmony enumerates the result.
        /// </summary>
        private static IEnumerable<CodeInstruction> ResourceCostTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var list = instructions.ToList();
            bool draw = __originalMethod.DeclaringType == typeof(ItemDrop.ItemData);
            FieldInfo field = draw ? DrawField
                : __originalMethod.Name == "GetAttackStamina" ? StaminaField
                : __originalMethod.Name == "GetAttackHealth" ? HealthField
                : EitrField;
            int expected = field == EitrField ? 1 : 2;
            if (list.Count(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, field)) != expected)
                throw new InvalidOperationException("원본 비용 기본값 조회 구조가 달라졌습니다: " + __originalMethod.Name);
            string helper = draw ? nameof(ResourceDraw)
                : field == StaminaField ? nameof(ResourceStamina)
                : field == HealthField ? nameof(ResourceHealth)
                : nameof(ResourceEitr);
            var call = AccessTools.Method(typeof(ProgressionSystem), helper);
            foreach (var instruction in list)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, field)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                if (field == EitrField)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldarg_2);
                }
                yield return new CodeInstruction(OpCodes.Call, call);
            }
        }

        /// <summary>
        /// Checks the order of resource-field reads: MainStats needs pairs of stamina, eitr, health
        /// and draw (optionally three stamina reads), and each preview needs three reads of one
        /// field. Each read is replaced. The attack already on the stack stays, then the item
        /// argument (argument 1 in MainStats, 0 otherwise) and the resource index are pushed and
        /// ResourcePreview is called. The original read is dropped. Its labels and exception blocks
        /// move to the first inserted instruction, so branches that targeted the read still land at
        /// the right place.
        /// </summary>
        private static IEnumerable<CodeInstruction> ResourcePreviewTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            var list = instructions.ToList();
            bool main = __originalMethod.Name == "MainStats";
            var order = list.Where(i => i.opcode == OpCodes.Ldfld || i.opcode == OpCodes.Ldflda)
                .Select(i => ResourceField(i.operand as FieldInfo))
                .Where(i => i >= 0)
                .ToArray();
            bool sequence = main
                ? order.SequenceEqual(new[] { 0, 0, 1, 1, 2, 2, 3, 3 })
                    || order.SequenceEqual(new[] { 0, 0, 0, 1, 1, 2, 2, 3, 3 })
                : order.Length == 3 && order.All(i => i == order[0]);
            if (!sequence)
                throw new InvalidOperationException("원본 비용 미리보기 조회 구조가 달라졌습니다: " + __originalMethod.Name);
            var helper = ((Func<Attack, ItemDrop.ItemData, int, float>)ResourcePreview).Method;
            var addressValue = generator.DeclareLocal(typeof(float));
            foreach (var instruction in list)
            {
                var field = instruction.operand as FieldInfo;
                int resource = ResourceField(field);
                bool read = instruction.opcode == OpCodes.Ldfld || instruction.opcode == OpCodes.Ldflda;
                if (!read || resource < 0) { yield return instruction; continue; }
                var argument = new CodeInstruction(main ? OpCodes.Ldarg_1 : OpCodes.Ldarg_0);
                argument.labels.AddRange(instruction.labels);
                argument.blocks.AddRange(instruction.blocks);
                yield return argument;
                yield return new CodeInstruction(OpCodes.Ldc_I4, resource);
                yield return new CodeInstruction(OpCodes.Call, helper);
                // Code that expected a field address gets the address of one shared local that
                // holds the adjusted value.
                if (instruction.opcode == OpCodes.Ldflda)
                {
                    yield return new CodeInstruction(OpCodes.Stloc, addressValue);
                    yield return new CodeInstruction(OpCodes.Ldloca, addressValue);
                }
            }
        }

        /// <summary>
        /// Maps Attack's four cost fields to indexes 0 through 3. Both the sequence check and
        /// ResourcePreview's resource argument use this mapping, and any other field gives -1.
        /// </summary>
        private static int ResourceField(FieldInfo field)
        {
            if (field == null || field.DeclaringType != typeof(Attack)) return -1;
            switch (field.Name)
            {
                case "m_attackStamina": return 0;
                case "m_attackEitr": return 1;
                case "m_attackHealth": return 2;
                case "m_drawStaminaDrain": return 3;
                default: return -1;
            }
        }

        /// <summary>
        /// Tooltip counterpart of ResourceAttack. It follows the same exclusions but has no
        /// local-player check, and the Preview.IsAlt call decides whether the shown attack is the
        /// alternate one. Draw drain goes through ResourceDraw.
        /// </summary>
        private static float ResourcePreview(Attack source, ItemDrop.ItemData item, int resource)
        {
            if (source is null) return 0f;
            float raw = resource == 2 ? source.m_attackHealth
                : resource == 1 ? source.m_attackEitr
                : resource == 0 ? source.m_attackStamina
                : source.m_drawStaminaDrain;
            if (resource == 3)
            {
                return ResourceDraw(raw, item);
            }
            if (raw <= 0f || Kick(source) || !IsManaged(item) || item?.m_shared is null ||
                NoResourceGrowth(item) || item.m_shared.m_skillType == Skills.SkillType.Bows)
                return raw;
            var primary = item.m_shared.m_attack;
            var secondary = item.m_shared.m_secondaryAttack;
            if (primary is null) return raw;
            bool alternate = (bool)NativePreviewAlt.Invoke(null, new object[] { item, source });
            // The base costs of both attacks for this resource are passed so that
            // ResourceCostPolicy.Add can pick or combine them by the alternate flag.
            float basePrimary = resource == 1 ? primary.m_attackEitr
                : resource == 0 ? primary.m_attackStamina
                : primary.m_attackHealth;
            float baseSecondary = secondary is null ? 0f
                : resource == 1 ? secondary.m_attackEitr
                : resource == 0 ? secondary.m_attackStamina
                : secondary.m_attackHealth;
            int steps = ResourceCostPolicy.Steps(OriginRegion(item), DisplayedLevel(item));
            return ResourceCostPolicy.Add(raw, steps, basePrimary, baseSecondary, alternate);
        }

        /// <summary>
        /// These two native ids never get level-scaled costs.
        /// </summary>
        private static bool NoResourceGrowth(ItemDrop.ItemData item)
        {
            string native = NativeItems.Id(item);
            return native == "StaffShield" || native == "PT_StaffBloodSeal";
        }

        /// <summary>
        /// Any attack whose animation name contains kick, in any case, keeps its native cost.
        /// </summary>
        private static bool Kick(Attack attack)
        {
            return attack != null &&
                !string.IsNullOrEmpty(attack.m_attackAnimation) &&
                attack.m_attackAnimation.IndexOf("kick", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// These wrappers match the stack the transpiler leaves, (raw, attack), and fix the
        /// resource index at 0 for stamina, 2 for health and 1 for eitr.
        /// </summary>
        private static float ResourceStamina(float raw, Attack attack)
        {
            return ResourceAttack(raw, attack, null, null, 0);
        }

        private static float ResourceHealth(float raw, Attack attack)
        {
            return ResourceAttack(raw, attack, null, null, 2);
        }

        private static float ResourceEitr(
            float raw, Attack attack, Character actor, ItemDrop.ItemData item)
        {
            return ResourceAttack(raw, attack, actor, item, 1);
        }

        /// <summary>
        /// Unchanged cost when raw is not positive or the attack is a kick. A missing item or actor
        /// is read from the attack's weapon and character fields. Only the local player's managed,
        /// non-bow items outside the two excluded ids grow their costs. The steps come from origin
        /// region and displayed level, and NativeSecondary reports whether this attack is the
        /// alternate one.
        /// </summary>
        private static float ResourceAttack(
            float raw, Attack attack, Character actor, ItemDrop.ItemData item, int resource)
        {
            if (attack is null || raw <= 0f || Kick(attack)) return raw;
            if (item is null) item = CostWeapon.GetValue(attack) as ItemDrop.ItemData;
            if (actor == null) actor = CostCharacter.GetValue(attack) as Character;
            if (actor == null || actor != Player.m_localPlayer || !IsManaged(item) ||
                item?.m_shared == null || NoResourceGrowth(item) ||
                item.m_shared.m_skillType == Skills.SkillType.Bows) return raw;
            Attack primary = item.m_shared.m_attack;
            Attack secondary = item.m_shared.m_secondaryAttack;
            if (primary == null) return raw;
            bool alternate = (bool)NativeSecondary.Invoke(null, new object[] { attack });
            float basePrimary = resource == 1 ? primary.m_attackEitr
                : resource == 0 ? primary.m_attackStamina
                : primary.m_attackHealth;
            float baseSecondary = secondary == null ? 0f
                : resource == 1 ? secondary.m_attackEitr
                : resource == 0 ? secondary.m_attackStamina
                : secondary.m_attackHealth;
            int steps = ResourceCostPolicy.Steps(OriginRegion(item), DisplayedLevel(item));
            return ResourceCostPolicy.Add(raw, steps, basePrimary, baseSecondary, alternate);
        }

        /// <summary>
        /// Draw drain scales only on managed bows. The base passed to Add is the raw drain itself,
        /// with no secondary. The two extra Steps arguments mark this as draw and say whether the
        /// native id is Bow.
        /// </summary>
        private static float ResourceDraw(float raw, ItemDrop.ItemData item)
        {
            if (raw <= 0f || !IsManaged(item) || item?.m_shared == null ||
                item.m_shared.m_skillType != Skills.SkillType.Bows) return raw;
            int steps = ResourceCostPolicy.Steps(
                OriginRegion(item), DisplayedLevel(item), true,
                NativeItems.Id(item) == "Bow");
            return ResourceCostPolicy.Add(raw, steps, raw, 0f, false);
        }

        /// <summary>
        /// Guards against patching twice; it is set before any patch is attempted.
        /// </summary>
        private static bool installed;

        /// <summary>
        /// Patches installed through Patch are optional and are skipped with a warning if their
        /// target is missing. The Install helpers that follow are strict and throw when the
        /// expected shape is not found.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            if (installed) return;
            installed = true;
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Loot.LootRoller), "Generate"),
                nameof(GeneratePrefix), nameof(GeneratePostfix), nameof(GenerateFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Loot.LootDrops), "Materialize"), nameof(MaterializePrefix), null, nameof(MaterializeFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Loot.LootRoller), "PickTier"), nameof(TierPrefix), null, null);
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Loot.LootCatalog.TierDef), "Allows"),
                nameof(TierAllowsPrefix), null, null);
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.Loot.CraftLevel), nameof(PassiveTree.Loot.CraftLevel.Of), new[] { typeof(ItemDrop.ItemData) }),
                null, nameof(LevelPostfix), null);
            Patch(harmony, AccessTools.Method(typeof(Valheiman.Api.Items), "ItemLevel", new[] { typeof(ItemDrop.ItemData) }),
                null, nameof(LevelPostfix), null);
            Patch(harmony, AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) }),
                nameof(CraftPrefix), nameof(CraftPostfix), nameof(CraftFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.CreatureLevels), "AreaLevel", new[] { typeof(UnityEngine.Vector3), typeof(bool) }), null, nameof(AreaPostfix), null);
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.CreatureLevels), "Of", new[] { typeof(Character) }), null, nameof(WorldCreaturePostfix), null);
            Patch(harmony, AccessTools.Method(typeof(Valheiman.Api.Creatures), "BiomePlaceLevel", new[] { typeof(Heightmap.Biome) }),
                null, nameof(BiomePlacePostfix), null);
            Patch(harmony, AccessTools.Method(typeof(CharacterDrop), "OnDeath"), nameof(DeathPrefix), null, nameof(DeathFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.XpSources), "Award", new[] { typeof(Character), typeof(bool) }),
                nameof(AwardPrefix), null, nameof(DeathFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.SharedXp), "Send"),
                nameof(SharedSendPrefix), null, null);
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.SharedXp), "OnAward"),
                nameof(SharedAwardPrefix), null, nameof(DeathFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.CraftProgress), "AddXp",
                    new[] { typeof(float), typeof(string), typeof(UnityEngine.Vector3?) }),
                nameof(CraftExperiencePrefix), null, nameof(CraftExperienceFinalizer));
            Patch(harmony, AccessTools.Method(typeof(PassiveTree.BiomeLevels), "ShareAt", new[] { typeof(UnityEngine.Vector3), typeof(int) }), nameof(ExperiencePrefix), null, null);
            InstallAltarExperience(harmony);
            InstallAltarHitExperience(harmony);
            InstallDropScoreSync(harmony);
            InstallResourceCosts(harmony);
            InstallGrowthStats(harmony);
        }

        /// <summary>
        /// A null target logs a warning and returns; the fourth argument, the transpiler slot, is
        /// always null here.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string prefix, string postfix, string finalizer)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning("LevelPlus 성장 연결 메서드를 찾지 못해 해당 연결을 생략했습니다.");
                return;
            }
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(ProgressionSystem), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(ProgressionSystem), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(ProgressionSystem), finalizer));
        }

        /// <summary>
        /// A null item, null dictionary, missing key or unparsable text all return the fallback.
        /// Callers use -1 to tell an absent key from a stored 0.
        /// </summary>
        private static int Read(ItemDrop.ItemData item, string key, int fallback)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(key, out string raw)) return fallback;
            return int.TryParse(raw, NumberStyles.Integer, Inv, out int value) ? value : fallback;
        }
        /// <summary>
        /// Creates the dictionary if needed and stores the value as invariant-culture text.
        /// </summary>
        private static void Put(ItemDrop.ItemData item, string key, int value)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = value.ToString(Inv);
        }

        /// <summary>
        /// Counts only big craft-tree nodes the player has taken. With exploration set it counts
        /// the field professions and the two listed ids; otherwise it counts all other big nodes.
        /// Unknown ids are skipped, and the totals are capped at 114 and 115 respectively.
        /// </summary>
        public static int NodePoints(Player player, bool exploration)
        {
            var progress = player == null ? null : PassiveTree.Progress.Peek(player);
            if (progress?.Craft == null || !PassiveTree.CraftTree.Load()) return 0;
            int count = 0;
            foreach (string id in progress.Craft.Taken)
            {
                if (!(PassiveTree.CraftTree.Nodes.TryGetValue(id, out var node) && node.Size == PassiveTree.NodeSize.Big)) continue;
                string profession = NodeProfession(id, node);
                bool field = profession == "pathfinder" || profession == "hunter" || profession == "delver" ||
                    profession == "road3" || profession == "forager" || profession == "shipwright" ||
                    profession == "miner" || profession == "woodcutter" ||
                    id == "own2371" || id == "own2375";
                if (field == exploration) count++;
            }
            return Math.Min(exploration ? 114 : 115, count);
        }

        /// <summary>
        /// Craft level floored at 1, and 1 when there is no player or no progress.
        /// </summary>
        public static int CraftScore(Player player)
        {
            var progress = player == null ? null : PassiveTree.Progress.Peek(player);
            return Math.Max(1, progress?.Craft?.Level ?? 1);
        }
        /// <summary>
        /// Prefers OptionalEquipment's origin, then any non-negative stored origin, then the region
        /// of the item's own biome floored at 0. A null item or prefab gives 0.
        /// </summary>
        private static int OriginRegion(ItemDrop.ItemData item)
        {
            if (OptionalEquipment.TryOrigin(item, out int optionalOrigin)) return optionalOrigin;
            int stored = Read(item, OriginKey, -1);
            if (stored >= 0) return stored;
            return item == null || item.m_dropPrefab == null ? 0 :
                Math.Max(0, ProgressionPolicy.Region((Heightmap.Biome)NativeOwnBiome.Invoke(null, new object[] { item })));
        }

        /// <summary>
        /// Requires a drop prefab and OptionalEquipment permission, plus native ascension
        /// eligibility or the Tool test.
        /// </summary>
        private static bool Eligible(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && OptionalEquipment.Allows(item) &&
                ((bool)NativeEligible.Invoke(null, new object[] { item }) || Tool(item));
        }

        /// <summary>
        /// Saves the outer drop context in __state, and the finalizer restores it, so nested or
        /// failing Materialize calls do not leak their context.
        /// </summary>
        private static void MaterializePrefix(PassiveTree.Loot.LootDrops.Context __0, out PassiveTree.Loot.LootDrops.Context __state)
        {
            __state = drop; drop = __0;
        }
        private static Exception MaterializeFinalizer(Exception __exception, PassiveTree.Loot.LootDrops.Context __state)
        {
            drop = __state; return __exception;
        }

        /// <summary>
        /// Carries state from the Generate prefix to its postfix and finalizer: the previous
        /// blocked flag, the field basis (0 means untouched) and the rolled bonus.
        /// </summary>
        private sealed class GenerateFrame
        {
            internal bool PreviousOptionalBlocked;
            internal int Basis;
            internal int Bonus;
        }

        /// <summary>
        /// Saves the blocked flag before any early return so the finalizer can always restore it.
        /// Managed items regenerate at their displayed level. Items generated while crafting,
        /// without a drop context, or of Mythic rarity keep the native level. Otherwise the level
        /// argument becomes field basis plus a bonus rolled from a weighted nearby player. For
        /// example, basis 40 and a bonus of 3 make Generate run at 43.
        /// </summary>
        private static void GeneratePrefix(ItemDrop.ItemData __0, ref int __1, out GenerateFrame __state)
        {
            __state = new GenerateFrame { PreviousOptionalBlocked = optionalRollBlocked };
            optionalRollBlocked = !OptionalEquipment.Allows(__0);
            EnsureTierRegistry();
            if (!Eligible(__0)) return;
            if (IsManaged(__0))
            {
                __1 = DisplayedLevel(__0); return;
            }
            if (crafting != null || drop is null || PassiveTree.Rarity.Of(__0) == ItemRarity.Mythic) return;
            int basis = FieldBasis(drop);
            if (basis <= 0) return;
            __state.Basis = basis;
            // If no nearby player can be selected, the bonus stays 0 and the item is generated at
            // the basis alone.
            if (TryNearbyDropSelection(drop.Pos, out WeightedDropCandidate selected))
            {
                double chance = ProgressionPolicy.FieldChance(selected.Nodes);
                lock (dropRandom)
                {
                    int success = CraftQualityPolicy.Successes(
                        dropRandom.NextDouble(), dropRandom.NextDouble(), chance);
                    __state.Bonus = ProgressionPolicy.FieldBonus(
                        selected.Level, success, dropRandom.NextDouble());
                }
            }
            __1 = __state.Basis + __state.Bonus;
        }

        /// <summary>
        /// Runs only when Generation succeeded and a basis was chosen. It records the origin, born
        /// and base at the basis and the bonus separately, so TryGetDropLevels can later return
        /// basis and bonus as separate values.
        /// </summary>
        private static void GeneratePostfix(ItemDrop.ItemData __0, bool __result, GenerateFrame __state)
        {
            if (!__result || __state.Basis <= 0) return;
            Put(__0, OriginKey, OriginRegion(__0));
            Put(__0, BornKey, __state.Basis);
            Put(__0, BaseKey, __state.Basis);
            Put(__0, DropBonusKey, __state.Bonus);
            WriteNativeLevel(__0, __state.Basis + __state.Bonus);
        }

        private static Exception GenerateFinalizer(
            Exception __exception, GenerateFrame __state)
        {
            if (__state != null) optionalRollBlocked = __state.PreviousOptionalBlocked;
            return __exception;
        }

        /// <summary>
        /// Makes both the PassiveTree and the API level queries report DisplayedLevel for items
        /// with LevelPlus levels.
        /// </summary>
        private static void LevelPostfix(ItemDrop.ItemData __0, ref int __result)
        {
            if (UsesLevelPlusLevels(__0)) __result = DisplayedLevel(__0);
        }
        /// <summary>
        /// Snapshots the inventory by reference before the craft so CraftPostfix can find the new
        /// items. The score and node points are captured at craft start, and the frame links to any
        /// outer frame.
        /// </summary>
        private static void CraftPrefix(InventoryGui __instance, Player __0, out CraftFrame __state)
        {
            __state = __0 == null ? null : new CraftFrame
            {
                Player = __0,
                Before = new HashSet<ItemDrop.ItemData>(__0.GetInventory().GetAllItems()),
                Previous = crafting,
                Score = CraftScore(__0),
                Points = NodePoints(__0, false),
                Upgrading = UpgradeItem.GetValue(__instance) != null
            };
            if (__state != null) crafting = __state;
        }
        /// <summary>
        /// Done makes stamping run at most once per frame. Upgrades stamp nothing. Every item
        /// absent from the snapshot that passes Eligible is stamped.
        /// </summary>
        private static void CraftPostfix(CraftFrame __state)
        {
            if (__state == null || __state.Done) return;
            __state.Done = true;
            if (__state.Upgrading) return;
            foreach (var item in __state.Player.GetInventory().GetAllItems())
            {
                if (!__state.Before.Contains(item) && Eligible(item))
                {
                    StampCrafted(item, __state);
                }
            }
        }
        /// <summary>
        /// object.MemberwiseClone, called by reflection to make shallow copies of affix and tier
        /// definitions.
        /// </summary>
        private static readonly MethodInfo MemberClone = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly MethodInfo NativeOwnBiome = AccessTools.Method(
            typeof(PassiveTree.Loot.ItemAscension), "OwnBiome");
        private static readonly MethodInfo NativeEligible = AccessTools.Method(
            typeof(PassiveTree.Loot.ItemAscension), "Eligible");
        private static readonly MethodInfo NativeCreatureStage = AccessTools.Method(
            typeof(PassiveTree.EnemyDifficulty), "CreatureStage");
        private static readonly MethodInfo NativeNoVanillaLoot = AccessTools.Method(
            typeof(PassiveTree.BlightMist), "NoVanillaLoot");
        private static readonly FieldInfo CharacterNetView = AccessTools.Field(typeof(Character), "m_nview");
        private static readonly FieldInfo CreatureLevelKey = AccessTools.Field(
            typeof(PassiveTree.CreatureLevels), "LevelKey");
        private static readonly FieldInfo CatalogAffixes = AccessTools.Field(
            typeof(PassiveTree.Loot.LootCatalog), "Affixes");
        /// <summary>
        /// Tiers of recognised general affixes whose weights LevelPlus overrides; the sets only
        /// grow.
        /// </summary>
        private static readonly HashSet<LootCatalog.TierDef> commonTiers = new HashSet<LootCatalog.TierDef>();
        /// <summary>
        /// Tier clones made by TierPrefix, held weakly so they vanish together with the cloned
        /// affix.
        /// </summary>
        private static readonly ConditionalWeakTable<LootCatalog.TierDef, Marker> temporaryTiers = new ConditionalWeakTable<LootCatalog.TierDef, Marker>();
        private static readonly HashSet<LootCatalog.AffixDef> commonAffixes = new HashSet<LootCatalog.AffixDef>();
        private static readonly System.Random dropRandom = new System.Random();
        /// <summary>
        /// The order matters: the index of the highest defeated key is what CraftCap receives.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static readonly MethodInfo NativeShareOfLevel = AccessTools.Method(typeof(PassiveTree.BiomeLevels), "ShareOfLevel", new[] { typeof(int), typeof(int) });
        /// <summary>
        /// Bound once at type initialization; creating the delegate throws if ShareOfLevel is
        /// missing or its signature differs.
        /// </summary>
        private static readonly Func<int, int, float> ShareOfLevel = (Func<int, int, float>)Delegate.CreateDelegate(typeof(Func<int, int, float>), NativeShareOfLevel);

        /// <summary>
        /// Recognises a standard generated affix. It has no random profile and no boss essence, at
        /// least five tiers, and T1 through T5 with exactly the listed weights, with level bounds
        /// on T1 and T5. Only affixes that match get their tier weights rewritten.
        /// </summary>
        private static bool General(LootCatalog.AffixDef affix)
        {
            return affix != null && affix.Generation && string.IsNullOrEmpty(affix.RandomProfile) &&
                string.IsNullOrEmpty(affix.BossEssence) && affix.Tiers != null && affix.Tiers.Count >= 5 &&
                Standard(affix, "T1", 1000f, 1, 42) && Standard(affix, "T2", 700f) &&
                Standard(affix, "T3", 400f) && Standard(affix, "T4", 180f) && Standard(affix, "T5", 60f, 130);
        }

        /// <summary>
        /// Looks for the first non-special tier with this id. The weight must match within 0.001,
        /// and the minimum and maximum level are checked only when they are given as non-negative
        /// values.
        /// </summary>
        private static bool Standard(LootCatalog.AffixDef affix, string id,
            float weight, int min = -1, int max = -1)
        {
            var tier = affix.Tiers.Find(candidate => candidate.Id == id && !candidate.Special);
            return tier != null && Math.Abs(tier.Weight - weight) <= 0.001 &&
                (min < 0 || tier.MinLevel == min) && (max < 0 || tier.MaxLevel == max);
        }

        /// <summary>
        /// Only non-special tiers whose ids run from T1 to T8 get level-based weights.
        /// </summary>
        private static bool OverridesWeight(LootCatalog.TierDef tier)
        {
            return !tier.Special && tier.Id?.Length == 2 && tier.Id[0] == 'T' &&
                tier.Id[1] >= '1' && tier.Id[1] <= '8';
        }

        /// <summary>
        /// Reads the static LootCatalog.Affixes list and does nothing if it is not a list. Newly
        /// seen general affixes and their overridable tiers are added; affixes already registered
        /// are skipped.
        /// </summary>
        private static void EnsureTierRegistry()
        {
            if (!(CatalogAffixes.GetValue(null) is List<LootCatalog.AffixDef> affixes)) return;
            foreach (var affix in affixes)
            {
                if (commonAffixes.Contains(affix) || !General(affix)) continue;
                commonAffixes.Add(affix);
                foreach (var tier in affix.Tiers)
                {
                    if (OverridesWeight(tier)) commonTiers.Add(tier);
                }
            }
        }

        /// <summary>
        /// Returning false skips the native Allows. Clones made by TierPrefix are allowed whenever
        /// their level-specific weight is positive. Registered common tiers are allowed when
        /// TierWeight for this level is positive, which replaces the native range check. All other
        /// tiers, and everything while rolling is blocked, use the native check.
        /// </summary>
        private static bool TierAllowsPrefix(
            LootCatalog.TierDef __instance, int __0, ref bool __result)
        {
            if (optionalRollBlocked) return true;
            if (temporaryTiers.TryGetValue(__instance, out _))
            {
                __result = __instance.Weight > 0f;
                return false;
            }
            if (commonTiers.Count == 0) EnsureTierRegistry();
            if (!commonTiers.Contains(__instance)) return true;
            __result = ProgressionPolicy.TierWeight(__instance.Id, __0) > 0f;
            return false;
        }
        /// <summary>
        /// Swaps the affix argument for a shallow clone whose overridable tiers are clones weighted
        /// by TierWeight for this level; all other tiers are shared. The catalog's own definitions
        /// are never reweighted. Each clone is registered so TierAllowsPrefix uses its new weight.
        /// </summary>
        private static void TierPrefix(ref LootCatalog.AffixDef __0, int __1)
        {
            if (optionalRollBlocked || (!commonAffixes.Contains(__0) && !General(__0))) return;
            var cloned = (LootCatalog.AffixDef)MemberClone.Invoke(__0, null);
            cloned.Tiers = new List<LootCatalog.TierDef>();
            foreach (var source in __0.Tiers)
            {
                if (!OverridesWeight(source)) { cloned.Tiers.Add(source); continue; }
                var tier = (LootCatalog.TierDef)MemberClone.Invoke(source, null);
                tier.Weight = ProgressionPolicy.TierWeight(tier.Id, __1);
                temporaryTiers.Add(tier, new Marker());
                cloned.Tiers.Add(tier);
            }
            __0 = cloned;
        }
        /// <summary>
        /// A biome that is not a region, or a negative offering count, gives 0 stages.
        /// </summary>
        private static int OfferingStages(Heightmap.Biome biome)
        {
            int region = ProgressionPolicy.Region(biome);
            return region < 0 ? 0 : Math.Max(0, PassiveTree.MonsterPower.Offerings((PassiveTree.EnemyDifficulty.Stage)region));
        }
        /// <summary>
        /// The region's current native level raised by one level per offering stage.
        /// </summary>
        public static int RegionLevel(Heightmap.Biome biome)
        {
            return PassiveTree.BiomeLevels.Now(biome) + OfferingStages(biome);
        }
        /// <summary>
        /// Above y 3000 or in an arena, the drop keeps the context level, floored at 1. Otherwise
        /// the region comes from the position's biome, falling back to the context's biome name
        /// parsed without regard to case. When neither gives a region, the result is 0, and
        /// GeneratePrefix then leaves the level native.
        /// </summary>
        private static int FieldBasis(PassiveTree.Loot.LootDrops.Context context)
        {
            if (context.Pos.y >= 3000f || PassiveTree.CreatureLevels.ArenaAt(context.Pos, out _))
            {
                return Math.Max(1, context.Level);
            }
            var biome = Heightmap.FindBiome(context.Pos);
            if (ProgressionPolicy.Region(biome) < 0 && !Enum.TryParse(context.Biome, true, out biome)) return 0;
            return ProgressionPolicy.Region(biome) >= 0 ? RegionLevel(biome) : 0;
        }
        /// <summary>
        /// Raises area creature levels by the offering stages except above y 3000 or inside an
        /// arena; the bool argument is forwarded to ArenaAt.
        /// </summary>
        private static void AreaPostfix(UnityEngine.Vector3 __0, bool __1, ref int __result)
        {
            if (__0.y >= 3000f) return;
            int stages = OfferingStages(Heightmap.FindBiome(__0));
            if (stages > 0 && !PassiveTree.CreatureLevels.ArenaAt(__0, out _, __1)) __result += stages;
        }
        /// <summary>
        /// Adds the offering stages to the API's biome place level unconditionally.
        /// </summary>
        private static void BiomePlacePostfix(Heightmap.Biome __0, ref int __result)
        {
            __result += OfferingStages(__0);
        }
        /// <summary>
        /// Adds the offering stages to a world creature's level. Players, tamed or blighted
        /// creatures, creatures above y 3000 or in arenas, and creatures whose ZDO already stores a
        /// positive level under CreatureLevels' key are skipped.
        /// </summary>
        private static void WorldCreaturePostfix(Character __0, ref int __result)
        {
            if (__0 == null || __0.IsPlayer() || __0.IsTamed() || PassiveTree.BlightMist.IsBlighted(__0)) return;
            var position = __0.transform.position;
            if (position.y >= 3000f) return;
            int stages = OfferingStages(Heightmap.FindBiome(position));
            if (stages <= 0 || PassiveTree.CreatureLevels.ArenaAt(position, out _)) return;
            if (CharacterNetView.GetValue(__0) is ZNetView view && view.IsValid() &&
                view.GetZDO().GetInt((int)CreatureLevelKey.GetValue(null), 0) > 0) return;
            __result += stages;
        }
        /// <summary>
        /// The death and award prefixes save the outer flag, and DeathFinalizer restores it after
        /// the call, even on exceptions.
        /// </summary>
        private static void DeathPrefix(CharacterDrop __instance, out bool __state)
        {
            __state = mistDeath;
            mistDeath = IsMist(__instance == null ? null : __instance.GetComponent<Character>());
        }
        private static bool IsMist(Character character)
        {
            return character != null && NativeNoVanillaLoot != null && (bool)NativeNoVanillaLoot.Invoke(null, new object[] { character });
        }
        private static void AwardPrefix(Character __0, out bool __state)
        {
            __state = mistDeath;
            mistDeath = IsMist(__0);
        }
        /// <summary>
        /// Prepends the marker to the outgoing shared-experience string during a mist death, once
        /// only, so the receiving peer can tell.
        /// </summary>
        private static void SharedSendPrefix(ref string __1)
        {
            if (mistDeath && __1 != null && !__1.Contains(MistXpMarker)) __1 = MistXpMarker + __1;
        }
        /// <summary>
        /// On receipt, the marker sets the mist flag and is stripped before the native handler sees
        /// the string. It only ever sets the flag to true, so an outer true is kept.
        /// </summary>
        private static void SharedAwardPrefix(ref string __1, out bool __state)
        {
            __state = mistDeath;
            if (__1 != null && __1.Contains(MistXpMarker))
            {
                mistDeath = true;
                __1 = __1.Replace(MistXpMarker, "");
            }
        }
        private static Exception DeathFinalizer(Exception __exception, bool __state)
        {
            mistDeath = __state;
            return __exception;
        }
        /// <summary>
        /// Marks the span of CraftProgress.AddXp; the finalizer restores the outer value.
        /// </summary>
        private static void CraftExperiencePrefix(out bool __state)
        {
            __state = craftExperience;
            craftExperience = true;
        }

        private static Exception CraftExperienceFinalizer(
            Exception __exception, bool __state)
        {
            craftExperience = __state;
            return __exception;
        }

        /// <summary>
        /// Returning false replaces the native share. A mist death outside crafting gives a share
        /// of 1. Craft experience, positions above y 3000 and positions with no heightmap stay
        /// native, as do positions with no offering stages or inside an arena. Otherwise the stages
        /// that the level postfixes add are removed again, with a floor of 1. For example, level 45
        /// with 3 stages becomes 42, and the share is computed from 42 against the current biome
        /// level when the biome is ascended, or from the biome's own share table when it is not.
        /// </summary>
        private static bool ExperiencePrefix(UnityEngine.Vector3 __0, int __1, ref float __result)
        {
            if (mistDeath && !craftExperience) { __result = 1f; return false; }
            if (craftExperience || __0.y >= 3000f || Heightmap.FindHeightmap(__0) == null) return true;
            var biome = Heightmap.FindBiome(__0);
            int stages = OfferingStages(biome);
            if (stages == 0 || PassiveTree.CreatureLevels.ArenaAt(__0, out _)) return true;
            int native = Math.Max(1, __1 - stages);
            __result = PassiveTree.BiomeAscension.Is(biome) ? ShareOfLevel(PassiveTree.BiomeLevels.Now(biome), native) : PassiveTree.BiomeLevels.Share(biome, native);
            return false;
        }
        /// <summary>
        /// Item and ZDO keys are persisted in saves; changing any of these strings leaves values
        /// already stored under the old key unread.
        /// </summary>
        private const string DropBonusKey = "levelplus.drop.bonus.v3";
        private const string CraftPotentialKey = "levelplus.craft.potential.v3";
        private const string LegacyGlyphLevelKey = "levelplus.legacy.current-level.v3";
        private const string LegacyQualityKey = "levelplus.quality.v2";
        private const string NativeGlyphKey = "pt.rc.level";
        private const string NativeBrandedBaseKey = "levelplus.lord-brand.base.v1";
        /// <summary>
        /// These two keys live in the player's ZDO, not in item custom data.
        /// </summary>
        private const string DropScoreKey = "levelplus.character-level.v2";
        private const string FieldNodeKey = "levelplus.field-nodes.v2";
        public const string BaseKey = "levelplus.base.v1";
        public const string BornKey = "levelplus.born.v1";
        public const string BonusKey = "levelplus.display.v1";
        public const string OriginKey = "levelplus.origin.v1";
        /// <summary>
        /// Carried inside the shared-experience string only between SharedSendPrefix and
        /// SharedAwardPrefix, which removes it again.
        /// </summary>
        private const string MistXpMarker = "\u2063LP_MIST\u2063";

        /// <summary>
        /// Per-craft state: the crafter, the inventory snapshot, the outer frame, the captured
        /// score and node points, whether stamping already ran and whether this is an upgrade.
        /// </summary>
        private sealed class CraftFrame
        {
            internal Player Player;
            internal HashSet<ItemDrop.ItemData> Before;
            internal CraftFrame Previous;
            internal int Score, Points;
            internal bool Done, Upgrading;
        }

        /// <summary>
        /// Empty class for the values of the temporaryTiers table, which needs a reference type.
        /// </summary>
        private sealed class Marker { }
    }
}
