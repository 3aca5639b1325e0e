/*
 * Defines five grades of crystal and registers them, with their fragment and ore materials, as
 * items and rune-station recipes. It hooks potential, identification, corruption and disenchant
 * methods found in the assembly holding PassiveTree.Progress, using reflection and Harmony.
 * Initialize must run before anything else, because later calls invoke the reflection handles it
 * resolves without checking them for null. A crafting prefix takes a snapshot of the inventory,
 * and the matching postfix stamps new crystals with the crafting level and success chance. Using a
 * crystal rolls success, ordinary failure or corruption failure, and keeps running totals in the
 * target's custom data, which the Potential.Of postfix adds to maximum potential. Keys and
 * trophies are sent through Extraction into fragments or ore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PathofValheimanLevelPlus
{
    public static class CrystalSystem
    {
        public const string FragmentId = "LP_MysteriousFragment";
        public const string OreId = "LP_UncoloredOre";
        /// <summary>
        /// Custom-data keys that StampCrafted writes onto crafted crystals and SavedChance reads
        /// back. The chance is stored in thousandths of a percent, so 100000 means 100%.
        /// </summary>
        internal const string CraftingLevelKey = "lp.crystal.crafting-level.v1";
        internal const string CraftedKey = "lp.crystal.crafted.v1";
        internal const string ChanceKey = "lp.crystal.success.v1";
        /// <summary>
        /// One crystal grade. Grade feeds the stored success chance, the rolled increase and the
        /// "+grade" line in the tooltip.
        /// </summary>
        private sealed class Definition
        {
            public string Id, Ko, En, LoreKo, LoreEn;
            public int Grade;
            public KeyValuePair<string, int>[] Materials;
        }
        /// <summary>
        /// Ordered from grade 1 to 5. Each recipe needs as many uncolored ores as its grade. Find
        /// searches this array in order.
        /// </summary>
        private static readonly Definition[] Definitions = {
            new Definition{Id="LP_CrystalTrace",Ko="잔흔의 결정",En="Crystal of Traces",Grade=1,
                LoreKo="희미한 빛깔이 감돌기 시작한 원석.\n나이테를 닮은 흔적은 여전히 남아 있으며, 표면의 불규칙한 굴곡은 오랜 세월의 흔적처럼 보인다.",
                LoreEn="A rough stone beginning to show a faint hue.\nTraces resembling growth rings remain, and the uneven surface bears the marks of long years.",
                Materials=Parts(OreId,1,"BoneFragments",15,"Flint",5,"SurtlingCore",1)},
            new Definition{Id="LP_CrystalCondensation",Ko="응집의 결정",En="Crystal of Condensation",Grade=2,
                LoreKo="흩어져 있던 무언가가 결정의 중심으로 모이기 시작했다.\n희미했던 빛깔은 조금씩 선명해지고, 거칠게 갈라진 표면도 서서히 둥글어지고 있다.",
                LoreEn="Something once scattered begins gathering at the crystal's center.\nIts faint colors grow clearer, while the rough, cracked surface slowly becomes rounder.",
                Materials=Parts(OreId,2,"PT_AzuriteDust",40,"BoneFragments",20,"Ooze",5)},
            new Definition{Id="LP_CrystalBinding",Ko="결속의 결정",En="Crystal of Binding",Grade=3,
                LoreKo="서로 어긋나 있던 결들이 하나로 맞물렸다.\n이제는 제법 온전한 구체의 형상을 갖추었으며, 내부에 자리 잡은 빛깔도 쉽게 흐트러지지 않는다.",
                LoreEn="Once-misaligned grains have joined together.\nIt has become an almost complete sphere, and the colors within no longer scatter easily.",
                Materials=Parts(OreId,3,"PT_AzuriteDust",60,"Crystal",3,"FreezeGland",3)},
            new Definition{Id="LP_CrystalResonance",Ko="공명의 결정",En="Crystal of Resonance",Grade=4,
                LoreKo="결정의 내부에서 미세한 울림이 느껴진다.\n표면의 굴곡은 거의 사라졌고, 서로 다른 빛깔이 마치 하나의 흐름처럼 조용히 어우러진다.",
                LoreEn="A faint resonance can be felt inside the crystal.\nIts surface is nearly smooth, and its different colors quietly merge into a single flow.",
                Materials=Parts(OreId,4,"PT_DivineAzuriteDust",40,"Silver",5,"BlackMetal",5)},
            new Definition{Id="LP_CrystalManifestation",Ko="현현의 결정",En="Crystal of Manifestation",Grade=5,
                LoreKo="마침내 모든 굴곡이 사라지고, 티 없이 매끄러운 구체가 되었다.\n유리처럼 맑은 표면 너머로 수많은 빛깔이 감돌지만, 이것이 본래 어떤 것이었는지는 여전히 알 수 없다.",
                LoreEn="Every irregularity has vanished, leaving a flawless sphere.\nCountless colors drift beneath its glass-clear surface, yet its original form remains unknown.",
                Materials=Parts(OreId,5,"PT_CorruptedAzuriteDust",30,"Grausten",30,"GiantBloodSack",10)}
        };

        /// <summary>
        /// Start of the link string that PotentialLink builds and TryGetPotentialTip parses back.
        /// </summary>
        private const string PotentialLinkPrefix = "lp-potential/";
        /// <summary>
        /// Fragment yield for each trophy, matched exactly. Trophies not listed here fall back to
        /// the name-token search in Extraction.
        /// </summary>
        private static readonly Dictionary<string, int> TrophyFragments = new Dictionary<string, int>(StringComparer.Ordinal){
            {"TrophyForestTroll",2},{"TrophyTroll",2},{"TrophyBjorn",2},{"TrophyAbomination",3},
            {"TrophyWrithan",3},{"TrophyRytan",3},{"TrophyRythan",3},{"TrophySGolem",4},{"TrophyCultist",3},
            {"TrophyGoblinBrute",2},{"TrophyGjall",4},{"TrophySeekerBrute",3},{"TrophyFallenValkyrie",4},{"TrophyMorgen",3},
            {"PT_TrophyBear",2},{"TrophyBear",2},{"PT_TrophyVileborn",4},{"TrophyVileborn",4},
            {"PT_TrophyHexen",2},{"TrophyHexen",2},{"PT_TrophyVarka",5},{"TrophyVarka",5},{"TrophyBarka",5},
            {"TrophyJotunWitch",2},{"TrophyBjornUndead",4}
        };
        /// <summary>
        /// Each of these trophies yields one ore instead of fragments.
        /// </summary>
        private static readonly HashSet<string> MiniTrophies = new HashSet<string>(StringComparer.Ordinal){
            "TrophySkeletonHildir","TrophyCultist_Hildir","TrophyGoblinBruteBrosBrute","TrophyGoblinBruteBrosShaman"
        };
        /// <summary>
        /// Boss trophies and the number of ores each one yields.
        /// </summary>
        private static readonly Dictionary<string, int> BossOres = new Dictionary<string, int>(StringComparer.Ordinal){
            {"TrophyEikthyr",1},{"TrophyTheElder",1},{"TrophyBonemass",1},{"TrophyDragonQueen",2},
            {"TrophyGoblinKing",2},{"TrophySeekerQueen",2},{"TrophyFader",2},{"TrophyKall",2},{"PT_TrophyKall",2}
        };
        /// <summary>
        /// Root folder for icon files. While it is null, Icon builds a relative path.
        /// </summary>
        private static string Assets;
        private static bool Initialized;
        /// <summary>
        /// Reflection handles. They stay null until Initialize has resolved all of them.
        /// </summary>
        private static MethodInfo PotentialOf, PotentialRead, PotentialSet, PotentialEligible, Unidentified;
        private static MethodInfo CorruptionIs, CorruptionSet;
        private static PropertyInfo RuneCarverStation;
        private static FieldInfo CraftRecipe;
        /// <summary>
        /// Shared by every crystal use. Apply locks on it because System.Random is not thread-safe.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Resolves every required member and throws MissingMemberException before the Potential.Of
        /// patch is applied. Initialized is set only at the very end, so after any throw a later
        /// call starts again from the top.
        /// </summary>
        public static void Initialize(Harmony harmony, ManualLogSource log, string assetRoot)
        {
            if (Initialized) return;
            Assets = assetRoot;
            NativeItems.Initialize(harmony, log);
            Assembly pov = typeof(PassiveTree.Progress).Assembly;
            Type potential = pov.GetType("PassiveTree.RunicCraft.Potential", true);
            Type identify = pov.GetType("PassiveTree.Identify", true);
            Type item = typeof(ItemDrop.ItemData);
            Type[] oneItem = { item };
            Type[] ofArgs = { item, typeof(int).MakeByRefType(), typeof(int).MakeByRefType() };
            PotentialOf = AccessTools.Method(potential, "Of", ofArgs);
            PotentialRead = AccessTools.Method(potential, "Read", ofArgs);
            PotentialSet = AccessTools.Method(potential, "Set", new[]{item,typeof(int),typeof(int)});
            PotentialEligible = AccessTools.Method(potential, "Eligible", oneItem);
            Unidentified = AccessTools.Method(identify, "Unidentified", oneItem);
            Type corruption = pov.GetType("PassiveTree.ItemCorruption", true);
            CorruptionIs = AccessTools.Method(corruption, "Is", oneItem);
            CorruptionSet = AccessTools.Method(corruption, "Set", oneItem);
            RuneCarverStation = AccessTools.Property(pov.GetType("PassiveTree.RuneCarverTable", false), "StationComponent");
            if (PotentialOf == null || PotentialRead == null || PotentialSet == null || PotentialEligible == null ||
                Unidentified == null || CorruptionIs == null || CorruptionSet == null || RuneCarverStation == null)
                throw new MissingMemberException("PoV 결정 제작·잠재력·타락 연결을 확인하지 못했습니다.");
            // The postfix means every potential read through Of includes the crystal and crafting
            // bonus.
            harmony.Patch(PotentialOf, postfix: new HarmonyMethod(typeof(CrystalSystem), nameof(ExtendPotential)));
            CrystalConsumption.Initialize(harmony, identify);
            // Each rune registration binds its own definition, so the check and apply delegates
            // act on that grade only.
            foreach (Definition definition in Definitions) {
                NativeItems.RegisterRune(definition.Id,
                    (ItemDrop.ItemData source, ItemDrop.ItemData target, out string why) => CanUse(definition, source, target, out why),
                    (Player player, ItemDrop.ItemData source, ItemDrop.ItemData target, Inventory inventory, out string why, out string done) => Apply(definition, player, source, target, out why, out done));
            }
            // A missing Disenchant type or method reaches Patch as null, and Patch throws
            // MissingMethodException.
            var disenchant = pov.GetType("PassiveTree.Loot.Disenchant", false);
            Patch(harmony, AccessTools.Method(disenchant, "Can"), nameof(ExtractCanPrefix));
            MethodInfo returns = AccessTools.Method(disenchant, "Returns", new[]{typeof(ItemDrop.ItemData),typeof(string).MakeByRefType(),typeof(int).MakeByRefType(),typeof(int).MakeByRefType()});
            Patch(harmony, returns, nameof(ExtractReturnsPrefix));
            MethodInfo doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[]{typeof(Player)});
            CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
            if (doCrafting == null || CraftRecipe == null) throw new MissingMemberException("결정 제작 완료 연결을 확인하지 못했습니다.");
            // The postfix runs at Priority.Last, so it comes after other postfixes on DoCrafting
            // and scans the inventory as they left it.
            harmony.Patch(doCrafting,
                prefix: new HarmonyMethod(typeof(CrystalSystem), nameof(CraftBefore)),
                postfix: new HarmonyMethod(typeof(CrystalSystem), nameof(CraftAfter)){priority = Priority.Last});
            Initialized = true;
        }

        /// <summary>
        /// Extraction prefixes run at Priority.First, so they can take over the method before other
        /// prefixes run.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string prefix)
        {
            if (target == null) throw new MissingMethodException("PoV extraction method is unavailable.");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(CrystalSystem), prefix){priority = Priority.First});
        }

        public static bool IsCrystal(ItemDrop.ItemData item)
        {
            return Find(NativeItems.Id(item)) != null;
        }

        internal static bool IsCrystalPrefab(string id)
        {
            return Find(id) != null;
        }

        /// <summary>
        /// Exact string match. An unknown or null id returns null.
        /// </summary>
        private static Definition Find(string id)
        {
            return Definitions.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// An item that already has a positive stored chance is skipped, so a crystal is stamped
        /// only once. The custom data is copied into a new dictionary rather than edited in place.
        /// A crafting level of 0 is clamped to 1, and the chance is StoredChance(1, grade).
        /// </summary>
        private static void StampCrafted(ItemDrop.ItemData item, int craftingLevel)
        {
            Definition definition = Find(NativeItems.Id(item));
            if (definition == null || Saved(item, ChanceKey) > 0) return;
            int level = Math.Max(1, craftingLevel);
            Dictionary<string, string> custom = item.m_customData == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(item.m_customData);
            custom[ChanceKey] = CrystalPolicy.StoredChance(level, definition.Grade).ToString(CultureInfo.InvariantCulture);
            custom[CraftingLevelKey] = level.ToString(CultureInfo.InvariantCulture);
            custom[CraftedKey] = "1";
            item.m_customData = custom;
        }

        /// <summary>
        /// State that Harmony passes from CraftBefore to CraftAfter for a single DoCrafting call.
        /// </summary>
        private sealed class CraftFrame
        {
            internal HashSet<ItemDrop.ItemData> Before;
            internal int Level;
            internal string ItemId;
        }

        /// <summary>
        /// Returns 0 for a null item, missing data, a missing key or text that does not parse, so 0
        /// also means the value is absent.
        /// </summary>
        private static int Saved(ItemDrop.ItemData item, string key)
        {
            string text; int value;
            return item?.m_customData != null && item.m_customData.TryGetValue(key, out text) &&
                int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Total maximum potential added by crystals. Restriction blocks further use once it
        /// reaches 35.
        /// </summary>
        internal const string BonusKey = "lp.potential.crystal.v1";
        internal const string WarningKey = "lp.potential.corruption-warning.v1";
        /// <summary>
        /// Incremented on every use, whatever the outcome, and fed into the chance calculation as
        /// the use count.
        /// </summary>
        internal const string UsesKey = "lp.potential.crystal-uses.v1";

        /// <summary>
        /// Crystals without the crafted flag or a level of at least 1 get the level-1 chance. A
        /// stored chance outside 1..100000 is recomputed from the saved level. For example,
        /// crafted=1, level=4 and chance=0 gives StoredChance(4, grade).
        /// </summary>
        private static int SavedChance(ItemDrop.ItemData item, Definition definition)
        {
            if (Saved(item, CraftedKey) != 1) return CrystalPolicy.StoredChance(1, definition.Grade);
            int level = Saved(item, CraftingLevelKey);
            if (level < 1) return CrystalPolicy.StoredChance(1, definition.Grade);
            int chance = Saved(item, ChanceKey);
            return chance <= 0 || chance > CrystalPolicy.FullChance
                ? CrystalPolicy.StoredChance(level, definition.Grade)
                : chance;
        }

        /// <summary>
        /// The materials and crystals are always created. Recipes are added only when the rune
        /// carver station can be read, so the items can exist without a way to craft them.
        /// </summary>
        public static void Register(ObjectDB db)
        {
            if (db == null) return;
            NativeItems.CreateMaterial(db, FragmentId, "신비한 파편", "Mysterious Fragment",
                "오래된 나무의 나이테를 닮은 문양이 희미하게 새겨진 파편.\n아무리 조각들을 맞춰 보아도 본래의 형상을 짐작할 수 없다.",
                "A fragment faintly etched with rings resembling those of an ancient tree.\nNo arrangement of its pieces reveals its original form.",
                500, Icon(FragmentId), "Amber");
            NativeItems.CreateMaterial(db, OreId, "신비한 무채색 원석", "Mysterious Uncolored Stone",
                "얼기설기 흩어진 파편들을 모아 하나의 원석으로 빚어냈다.\n한때 나무의 화석처럼 보이던 것이, 이제는 평범한 돌이라 해도 믿을 만큼 단단하고 무겁다.",
                "Scattered fragments gathered and shaped into a single rough stone.\nWhat once resembled fossilized wood is now as hard and heavy as an ordinary stone.",
                500, Icon(OreId), "Amber");
            foreach (Definition definition in Definitions)
                NativeItems.CreateMaterial(db, definition.Id, definition.Ko, definition.En, definition.LoreKo,
                    definition.LoreEn, 1, Icon(definition.Id), "Amber");
            // Reads a static property. A null or non-station value skips every recipe.
            CraftingStation station = RuneCarverStation?.GetValue(null, null) as CraftingStation;
            if (station == null) return;
            NativeItems.AddRecipe(db, "LP_RecipeUncoloredOre", OreId, station, Parts(FragmentId,10,"Resin",10,"Stone",5,"BoneFragments",5));
            foreach (Definition definition in Definitions)
                NativeItems.AddRecipe(db, "LP_Recipe_" + definition.Id, definition.Id, station, definition.Materials);
        }

        /// <summary>
        /// For example, the id LP_CrystalTrace becomes &lt;assets&gt;/crystals/LP_CrystalTrace.png.
        /// </summary>
        private static string Icon(string id)
        {
            return Path.Combine(Assets ?? "", "crystals", id + ".png");
        }

        /// <summary>
        /// Takes alternating id and count arguments. Parts("A",1,"B",2) yields two pairs. Integer
        /// division drops an odd trailing element, and a wrong type throws InvalidCastException.
        /// </summary>
        private static KeyValuePair<string, int>[] Parts(params object[] pairs)
        {
            var parts = new KeyValuePair<string, int>[pairs.Length / 2];
            for (int i = 0; i < parts.Length; i++) parts[i] = new KeyValuePair<string, int>((string)pairs[i * 2], (int)pairs[i * 2 + 1]);
            return parts;
        }

        /// <summary>
        /// Negative stored values count as 0.
        /// </summary>
        internal static int CrystalBonus(ItemDrop.ItemData item)
        {
            return Math.Max(0, Saved(item, BonusKey));
        }

        /// <summary>
        /// Combines the crafting-based potential bonus with the crystal bonus, and returns 0 for a
        /// null item.
        /// </summary>
        internal static int PotentialBonus(ItemDrop.ItemData item)
        {
            return item == null ? 0 : CrystalPolicy.AddPotential(Progression.ProgressionSystem.CraftPotentialBonus(item), CrystalBonus(item));
        }

        internal static bool HasWarning(ItemDrop.ItemData item)
        {
            return Saved(item, WarningKey) == 1;
        }

        internal static int CrystalsUsed(ItemDrop.ItemData item)
        {
            return Math.Max(0, Saved(item, UsesKey));
        }

        /// <summary>
        /// Invoke writes the by-ref outputs back into args. Of is patched, so the maximum read here
        /// already includes the bonus.
        /// </summary>
        internal static void ReadPotential(ItemDrop.ItemData item, out int current, out int maximum)
        {
            object[] args = { item, 0, 0 };
            PotentialOf.Invoke(null, args);
            current = (int)args[1]; maximum = (int)args[2];
        }

        /// <summary>
        /// Takes values as ReadPotential returns them and stores them without the bonus, which the
        /// Of postfix adds back.
        /// </summary>
        internal static void WritePotential(ItemDrop.ItemData item, int current, int maximum)
        {
            int bonus = maximum > 0 ? PotentialBonus(item) : 0;
            PotentialSet.Invoke(null, new object[] { item, current - bonus, maximum - bonus });
        }

        /// <summary>
        /// Postfix on Potential.Of, where __1 is the current value and __2 the maximum. Items with
        /// no maximum, or with no bonus, are left unchanged. Read is not patched here, so its
        /// maximum is used alongside the extended maximum to recompute the current value.
        /// </summary>
        private static void ExtendPotential(ItemDrop.ItemData __0, ref int __1, ref int __2)
        {
            if (__2 <= 0) return;
            int bonus = PotentialBonus(__0);
            if (bonus == 0) return;
            object[] args = { __0, 0, 0 };
            PotentialRead.Invoke(null, args);
            __2 = CrystalPolicy.AddPotential(__2, bonus);
            __1 = CrystalPolicy.PotentialRemaining(__2, (int)args[2]);
        }
        /// <summary>
        /// The numeric values travel inside the potential link, and TryGetPotentialTip rejects
        /// anything above AtCap, so reordering the members changes what existing links mean.
        /// </summary>
        private enum Block { None, Unsupported, OptionalDisabled, Unidentified, Corrupted, AtCap }
        /// <summary>
        /// The source must be this grade's crystal, and the target must be another item. After
        /// that, the first restriction found decides the refusal message.
        /// </summary>
        private static bool CanUse(Definition definition, ItemDrop.ItemData source, ItemDrop.ItemData target, out string why)
        {
            if (NativeItems.Id(source) != definition.Id) {
                why = NativeItems.Text("사용할 결정을 확인할 수 없습니다.", "The selected crystal is unavailable.");
                return false;
            }
            if (target == null || ReferenceEquals(target, source)) {
                why = NativeItems.Text("이 장비에는 사용할 수 없습니다.", "This crystal cannot be used on that equipment.");
                return false;
            }
            why = RestrictionText(Restriction(target));
            return why == null;
        }

        /// <summary>
        /// Checks run in order and the first failure wins. The cap of 35 here matches the +35 in
        /// the messages.
        /// </summary>
        private static Block Restriction(ItemDrop.ItemData item)
        {
            if (!Compatibility.OptionalEquipment.Allows(item)) return Block.OptionalDisabled;
            object[] arg = { item };
            if (!(bool)PotentialEligible.Invoke(null, arg)) return Block.Unsupported;
            if ((bool)Unidentified.Invoke(null, arg)) return Block.Unidentified;
            if ((bool)CorruptionIs.Invoke(null, arg)) return Block.Corrupted;
            return CrystalBonus(item) >= CrystalPolicy.MaximumBonus ? Block.AtCap : Block.None;
        }

        private static string RestrictionText(Block block)
        {
            switch (block) {
                case Block.Unsupported: return NativeItems.Text("이 장비에는 사용할 수 없습니다.", "Crystals cannot be used on this equipment.");
                case Block.OptionalDisabled: return NativeItems.Text("이 장비의 선택 연결이 꺼져 있거나 해당 모드를 확인할 수 없습니다.", "Optional support for this equipment is disabled or its mod is unavailable.");
                case Block.Unidentified: return NativeItems.Text("먼저 장비를 감정해 주세요.", "Identify the equipment first.");
                case Block.Corrupted: return NativeItems.Text("타락한 장비에는 결정을 사용할 수 없습니다.", "Crystals cannot be used on corrupted equipment.");
                case Block.AtCap: return NativeItems.Text("이미 결정으로 최대 잠재력을 +35까지 확장했습니다.", "This equipment has already reached the +35 crystal limit.");
                default: return null;
            }
        }

        /// <summary>
        /// The outcome is rolled under the lock and written to a copy of the target's custom data.
        /// The original dictionary is put back while Spend runs. The copy is installed only after
        /// Spend succeeds, so a failed spend leaves the target as it was.
        /// </summary>
        private static bool Apply(Definition definition, Player player, ItemDrop.ItemData source, ItemDrop.ItemData target, out string why, out string done)
        {
            done = null;
            if (!CanUse(definition, source, target, out why)) return false;
            if (!CrystalConsumption.CanSpend(source, target)) {
                why = NativeItems.Text("사용할 결정을 확인할 수 없습니다.", "The selected crystal is unavailable.");
                return false;
            }
            int current = CrystalBonus(target), uses = CrystalsUsed(target);
            // The chances depend on the crystal's saved chance, the target's current bonus and its
            // number of earlier uses.
            CrystalPolicy.RollChances chances = CrystalPolicy.Chances(SavedChance(source, definition), current, uses);
            CrystalPolicy.Result result;
            int increase = 0;
            lock (Random) {
                // The roll is 0..99999, on the same thousandths-of-a-percent scale as the stored
                // chances.
                result = chances.Outcome(Random.Next(CrystalPolicy.FullChance));
                if (result == CrystalPolicy.Result.Success)
                    increase = CrystalPolicy.LimitIncrease(current, CrystalPolicy.RollIncrease(
                        definition.Grade, Progression.ProgressionSystem.NodePoints(player, false), Random));
            }

            Dictionary<string, string> original = target.m_customData;
            Dictionary<string,string> custom = original == null
                ? new Dictionary<string, string>() : new Dictionary<string, string>(original);
            target.m_customData = custom;
            uses = CrystalPolicy.AddPotential(uses, 1);
            if (result == CrystalPolicy.Result.Success) {
                Store(target, BonusKey, current + increase);
                done = NativeItems.Text("최대 잠재력 +", "Maximum potential +") + increase.ToString(CultureInfo.InvariantCulture);
            } else if (result == CrystalPolicy.Result.OrdinaryFailure) {
                done = NativeItems.Text("결정 사용에 실패했습니다.", "The crystal failed.");
            } else if (HasWarning(target)) {
                CorruptionSet.Invoke(null, new object[]{target});
                done = NativeItems.Text("결정 사용 실패. 장비가 타락했습니다.", "Crystal failed. The equipment is corrupted.");
            } else {
                Store(target, WarningKey, 1);
                done = NativeItems.Text("결정 사용 실패. 타락의 전조가 붙었습니다.", "Crystal failed. An omen of corruption appeared.");
            }
            Store(target, UsesKey, uses);
            // Spend sees the target's previous data. The new dictionary goes back only after Spend
            // succeeds.
            target.m_customData = original;

            if (!CrystalConsumption.Spend(source, target)) {
                why = NativeItems.Text("결정을 소비하지 못했습니다.", "The crystal could not be spent.");
                done = null; return false;
            }
            target.m_customData = custom;
            return true;
        }

        /// <summary>
        /// Creates the dictionary if it is missing and writes the value as invariant text.
        /// </summary>
        private static void Store(ItemDrop.ItemData item, string key, int value)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string,string>();
            item.m_customData[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tooltip text for crystal items, and an empty string for any other item. Grade 3 shows
        /// "Maximum potential +3" followed by its base success chance.
        /// </summary>
        internal static string ExtraInfo(ItemDrop.ItemData item)
        {
            Definition definition = Find(NativeItems.Id(item));
            if (definition == null) return "";
            string grade = definition.Grade.ToString(CultureInfo.InvariantCulture);
            return "<color=#6DA7FF>" + NativeItems.Text("최대 잠재력 +", "Maximum potential +") + grade + "</color>\n" +
                   NativeItems.Text("기본 성공률 ", "Base success chance ") + Percent(SavedChance(item, definition)) + "\n" +
                   NativeItems.Text("장비당 결정으로 최대 잠재력 +35까지 확장할 수 있습니다.", "Crystals can add up to +35 maximum potential per item.") + "\n" +
                   NativeItems.Text("일반 실패 시 결정 하나를 소모합니다. 타락 실패 시 전조가 붙거나 장비가 타락할 수 있습니다.", "Ordinary failure consumes the crystal. Corruption failure can add an omen or corrupt the item.");
        }

        /// <summary>
        /// For example, "lp-potential/12/4/0/1" means a bonus of 12, four uses, Block.None and a
        /// warning present.
        /// </summary>
        internal static string PotentialLink(ItemDrop.ItemData item)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}/{3}/{4}",
                PotentialLinkPrefix, CrystalBonus(item), CrystalsUsed(item),
                (int)Restriction(item), HasWarning(item) ? 1 : 0);
        }

        /// <summary>
        /// NumberStyles.None rejects signs, so negative or malformed parts fail. A restricted state
        /// shows its reason. If the armed item is not a crystal, the raw bonus and use count appear
        /// as "+N%p" lines. Otherwise the armed crystal's chances for this target are shown.
        /// </summary>
        internal static bool TryGetPotentialTip(string link, out string body)
        {
            body = null;
            if (link == null || !link.StartsWith(PotentialLinkPrefix, StringComparison.Ordinal)) return false;
            string[] parts = link.Substring(PotentialLinkPrefix.Length).Split('/');
            int bonus, uses, state, warned;
            if (parts.Length != 4 || !ParseLinkValue(parts[0], out bonus) || !ParseLinkValue(parts[1], out uses) ||
                !ParseLinkValue(parts[2], out state) || state > (int)Block.AtCap ||
                !ParseLinkValue(parts[3], out warned) || warned > 1) return false;
            string restriction = RestrictionText((Block)state);
            if (restriction != null) {
                body = NativeItems.Text("현재 결정 사용 불가", "Crystal use is unavailable") + "\n" + restriction;
                return true;
            }
            ItemDrop.ItemData source = NativeItems.ArmedItem();
            Definition definition = Find(NativeItems.Id(source));
            string ordinary = NativeItems.Text("일반 실패 ", "Ordinary failure ");
            string corrupt = NativeItems.Text("타락 실패 ", "Corruption failure ");
            if (definition == null) body = ordinary + "+" + bonus.ToString(CultureInfo.InvariantCulture) + "%p\n" +
                corrupt + "+" + uses.ToString(CultureInfo.InvariantCulture) + "%p";
            else {
                CrystalPolicy.RollChances chances = CrystalPolicy.Chances(SavedChance(source, definition), bonus, uses);
                body = NativeItems.Text("성공 ", "Success ") + Percent(chances.Success) + "\n" + ordinary + Percent(chances.OrdinaryFailure) + "\n" + corrupt + Percent(chances.CorruptionFailure);
            }
            if (warned == 0) body += "\n" + NativeItems.Text("첫 타락 실패 시 타락의 전조가 붙습니다.", "The first corruption failure adds an Omen of Corruption.");
            return true;
        }

        /// <summary>
        /// Converts thousandths to a percentage: 12345 becomes "12.345%" and 50000 becomes "50%".
        /// </summary>
        private static string Percent(int value)
        {
            return (value / 1000d).ToString("0.###", CultureInfo.InvariantCulture) + "%";
        }

        private static bool ParseLinkValue(string value, out int number)
        {
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }
        /// <summary>
        /// Acts only when the selected recipe's product is a crystal. It records a snapshot of the
        /// current item objects and the player's craft score. Otherwise the state stays null and
        /// CraftAfter does nothing.
        /// </summary>
        private static void CraftBefore(InventoryGui __instance, Player __0, out CraftFrame __state)
        {
            __state = null;
            Inventory inventory = __0?.GetInventory();
            if (inventory == null) return;
            ItemDrop.ItemData product = (CraftRecipe.GetValue(__instance) as Recipe)?.m_item?.m_itemData;
            string productId = NativeItems.Id(product);
            if (!IsCrystalPrefab(productId)) return;
            __state = new CraftFrame {
                Before = new HashSet<ItemDrop.ItemData>(inventory.GetAllItems()),
                Level = Progression.ProgressionSystem.CraftScore(__0),
                ItemId = productId
            };
        }

        /// <summary>
        /// Stamps every item with the crafted id that was not in the snapshot, using the level
        /// taken before crafting.
        /// </summary>
        private static void CraftAfter(Player __0, CraftFrame __state)
        {
            if (__0 == null || __state == null) return;
            foreach (ItemDrop.ItemData item in __0.GetInventory().GetAllItems())
                if (!__state.Before.Contains(item) && NativeItems.Id(item) == __state.ItemId)
                    StampCrafted(item, __state.Level);
        }
        /// <summary>
        /// Checks run in order: keys first, whatever their item type, then non-trophies are
        /// rejected, then mini trophies, boss trophies, the fragment table and finally the name
        /// tokens. The amount is multiplied by the stack size, so three TrophyTroll give 6
        /// fragments, and an overflow throws.
        /// </summary>
        private static bool Extraction(ItemDrop.ItemData item, out string reward, out int amount)
        {
            reward = null; amount = 0;
            if (item == null || item.m_shared == null) return false;
            string id = NativeItems.Id(item);
            if (id == "CryptKey" || id == "Wishbone") { reward = FragmentId; amount = 3; }
            else if (id == "DvergrKey") { reward = OreId; amount = 1; }
            else if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return false;
            else if (MiniTrophies.Contains(id)) { reward = OreId; amount = 1; }
            else if (BossOres.TryGetValue(id, out amount)) reward = OreId;
            else {
                reward = FragmentId;
                // Searches both the prefab id and the display name, case-insensitively, and the
                // first token that matches sets the yield. A trophy with no match yields 1
                // fragment.
                if (!TrophyFragments.TryGetValue(id, out amount)) {
                    string text = id + " " + item.m_shared.m_name;
                    if (HasToken(text,"Bear")) amount = 2;
                    else if (HasToken(text,"Writhan","Rytan","Rythan")) amount = 3;
                    else if (HasToken(text,"Vileborn","Vilebone","Bileborn")) amount = 4;
                    else if (HasToken(text,"Hexen")) amount = 2;
                    else if (HasToken(text,"Varka")) amount = 5;
                    else amount = 1;
                }
            }
            amount = checked(amount * Math.Max(1, item.m_stack));
            return true;
        }
        private static bool HasToken(string text, params string[] tokens)
        {
            return tokens.Any(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// For extractable items it forces true and skips the original method. Any other item runs
        /// the original.
        /// </summary>
        private static bool ExtractCanPrefix(ItemDrop.ItemData __0, ref bool __result)
        {
            string reward; int amount;
            if (!Extraction(__0, out reward, out amount)) return true;
            __result = true; return false;
        }
        /// <summary>
        /// Supplies the reward id and amount, sets the third output to 0 and skips the original.
        /// Items that cannot be extracted fall through to the original.
        /// </summary>
        private static bool ExtractReturnsPrefix(ItemDrop.ItemData __0, ref string __1, ref int __2, ref int __3)
        {
            string reward; int amount;
            if (!Extraction(__0, out reward, out amount)) return true;
            __1 = reward; __2 = amount; __3 = 0; return false;
        }
    }
}
