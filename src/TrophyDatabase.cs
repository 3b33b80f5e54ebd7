/*
 * Builds an in-memory catalogue of trophy items and boss summoning items from the game's ObjectDB
 * and gives each one a sort order and a biome label. It also keeps case-insensitive alias maps, so
 * other prefab, shared or localized names resolve to one canonical entry. Refresh is the only
 * builder: it clears and refills the list and maps, and AllTrophies calls it lazily while the list
 * is empty. Find, GetCanonicalPrefab, GetAliasesFor and IsTrophyItem only read the maps, so their
 * lookups find nothing until Refresh has succeeded. Ordering comes from the summon table first,
 * then an exact-name table, then keyword matching.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrareZa
{
    /// <summary>
    /// One catalogued item. The BiomeOrder and BiomeName defaults apply only to entries not built
    /// by Refresh, which always sets both. The summon fields stay null or zero unless the item
    /// matched a BossSummonDef.
    /// </summary>
    public class TrophyEntry
    {
        public string PrefabName;
        public string SharedName;
        public string LocalizedName;
        public Sprite Icon;
        /// <summary>
        /// The ItemDrop component of the ObjectDB prefab, not of an item lying in the world.
        /// </summary>
        public ItemDrop Drop;
        public bool IsBossSummon;
        public string BossName;
        public int RequiredSummonCount;
        public string SummonHint;
        public int BiomeOrder = 9999;
        public string BiomeName = "Modded";
    }

    /// <summary>
    /// Fixed description of an item used to summon or reach a boss; in Refresh its BiomeOrder and
    /// BiomeName replace the values the lookup tables would give.
    /// </summary>
    public class BossSummonDef
    {
        public string PrefabName;
        public string BossName;
        public string BiomeName;
        public int RequiredCount;
        public string Hint;
        public int BiomeOrder;
    }

    public static class TrophyDatabase
    {
        /// <summary>
        /// Sorted catalogue returned by AllTrophies; it holds one entry per distinct shared name,
        /// except that summon items always get their own entry.
        /// </summary>
        private static readonly List<TrophyEntry> _allTrophies = new List<TrophyEntry>();
        /// <summary>
        /// Maps an alias to its canonical prefab without regard to case. Each catalogued prefab
        /// maps to itself, and its shared and localized names map to it too.
        /// </summary>
        private static readonly Dictionary<string, string> _aliasToCanonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse of _aliasToCanonical: each canonical prefab maps to every alias registered for
        /// it, including itself.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _canonicalToAliases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a canonical prefab to its entry; Find resolves aliases through _aliasToCanonical
        /// before looking here.
        /// </summary>
        private static readonly Dictionary<string, TrophyEntry> _byPrefab = new Dictionary<string, TrophyEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An item listed here is catalogued even without the Trophy type or a trophy name. Its
        /// BiomeOrder and biome replace the table values; for example, TrophySeekerBrute gets 69
        /// here instead of the 64 in the exact-name table.
        /// </summary>
        public static readonly List<BossSummonDef> KnownBossSummons = new List<BossSummonDef>
        {
            new BossSummonDef { PrefabName = "TrophyDeer", BossName = "Eikthyr", BiomeName = "Meadows", RequiredCount = 2, Hint = "Sacrifice 2 Deer Trophies at the Mystical Altar in the Meadows to summon Eikthyr. \"Hunt his kin.\"", BiomeOrder = 4 },
            new BossSummonDef { PrefabName = "AncientSeed", BossName = "The Elder", BiomeName = "Black Forest", RequiredCount = 3, Hint = "Sacrifice 3 Ancient Seeds at the Mystical Altar in the Black Forest to summon The Elder. \"Burn their young.\"", BiomeOrder = 20 },
            new BossSummonDef { PrefabName = "WitheredBone", BossName = "Bonemass", BiomeName = "Swamp", RequiredCount = 10, Hint = "Sacrifice 10 Withered Bones at the Skull Altar in the Swamp to summon Bonemass. \"Cook their remains.\"", BiomeOrder = 30 },
            new BossSummonDef { PrefabName = "DragonEgg", BossName = "Moder", BiomeName = "Mountain", RequiredCount = 3, Hint = "Offer 3 Dragon Eggs (200kg each) at the Mountain High Altar to summon Moder. \"Offer their children.\"", BiomeOrder = 39 },
            new BossSummonDef { PrefabName = "GoblinTotem", BossName = "Yagluth", BiomeName = "Plains", RequiredCount = 5, Hint = "Place 5 Fuling Totems on the Stone Altar in the Plains to summon Yagluth. \"Offer the symbols of their gods.\"", BiomeOrder = 49 },
            new BossSummonDef { PrefabName = "DvergrKey", BossName = "The Queen", BiomeName = "Mistlands", RequiredCount = 1, Hint = "Crafted from 9 Sealbreaker Fragments. Used to unlock the door of the Infested Citadel in the Mistlands to reach The Queen.", BiomeOrder = 68 },
            new BossSummonDef { PrefabName = "DvergrKeyFragment", BossName = "The Queen", BiomeName = "Mistlands", RequiredCount = 9, Hint = "Found in Infested Mines throughout the Mistlands. 9 fragments are required to craft the Sealbreaker.", BiomeOrder = 68 },
            new BossSummonDef { PrefabName = "TrophySeekerBrute", BossName = "The Queen", BiomeName = "Mistlands", RequiredCount = 3, Hint = "Sacrifice 3 Seeker Soldier Trophies at the throne inside the Infested Citadel to re-summon The Queen.", BiomeOrder = 69 },
            new BossSummonDef { PrefabName = "Bell", BossName = "Fader", BiomeName = "Ashlands", RequiredCount = 3, Hint = "Crafted at a Black Forge from 3 Bell Fragments. Place 3 Bells on the stands at the Altar of Emerald Flame in the Ashlands to summon Fader.", BiomeOrder = 78 },
            new BossSummonDef { PrefabName = "BellFragment", BossName = "Fader", BiomeName = "Ashlands", RequiredCount = 9, Hint = "Raid Charred Fortresses in the Ashlands to collect Bell Fragments. 9 fragments are needed to craft the 3 summoning Bells.", BiomeOrder = 78 },
        };

        /// <summary>
        /// Does a linear, case-insensitive scan on PrefabName only and returns the first match, or
        /// null. A shared name matches only when it equals a listed prefab name.
        /// </summary>
        public static BossSummonDef GetBossSummonDef(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            for (int i = 0; i < KnownBossSummons.Count; i++)
            {
                if (string.Equals(KnownBossSummons[i].PrefabName, prefabName, StringComparison.OrdinalIgnoreCase)) return KnownBossSummons[i];
            }
            return null;
        }

        public static bool IsBossSummonItem(string prefabOrShared)
        {
            return GetBossSummonDef(prefabOrShared) != null;
        }

        /// <summary>
        /// Exact-name sort keys that GetOfficialWikiOrder tries first. Several names share a key,
        /// such as the three troll names at 17, so they sort together and are then ordered by
        /// localized name. The keys fall into the ranges that GetBiomeName labels.
        /// </summary>
        private static readonly Dictionary<string, int> OfficialWikiOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "TrophyBoar", 1 },
            { "TrophyDeer", 2 },
            { "TrophyNeck", 3 },
            { "TrophyEikthyr", 4 },
            { "TrophyGreyling", 10 },
            { "TrophyGreydwarf", 11 },
            { "TrophyGreydwarfBrute", 12 },
            { "TrophyGreydwarfShaman", 13 },
            { "TrophySkeletonPoison", 14 },
            { "TrophySkeleton", 15 },
            { "TrophyGhost", 16 },
            { "TrophyFrostTroll", 17 },
            { "TrophyTroll", 17 },
            { "TrophyForestTroll", 17 },
            { "TrophyBjorn", 18 },
            { "TrophyBear", 18 },
            { "Trophy_Bear", 18 },
            { "TrophySkeletonHildir", 19 },
            { "TrophyBrenna", 19 },
            { "TrophyTheElder", 20 },
            { "TrophyWrithan", 21 },
            { "TrophyAbomination", 22 },
            { "TrophyBlob", 23 },
            { "TrophyDraugr", 24 },
            { "TrophyDraugrFem", 24 },
            { "TrophyDraugrElite", 25 },
            { "TrophyLeech", 26 },
            { "TrophySurtling", 27 },
            { "TrophyWraith", 28 },
            { "TrophyKvastur", 29 },
            { "TrophyBonemass", 30 },
            { "TrophyCultist", 31 },
            { "TrophyHatchling", 32 },
            { "TrophyFenring", 33 },
            { "TrophySGolem", 34 },
            { "TrophyUlv", 35 },
            { "TrophyWolf", 36 },
            { "TrophyBat", 37 },
            { "TrophyCultist_Hildir", 38 },
            { "TrophyGeirrhafa", 38 },
            { "TrophyDragonQueen", 39 },
            { "TrophyDeathsquito", 40 },
            { "TrophyGoblin", 41 },
            { "TrophyGoblinBrute", 42 },
            { "TrophyGoblinShaman", 43 },
            { "TrophyGrowth", 44 },
            { "TrophyLox", 45 },
            { "TrophyBjornUndead", 46 },
            { "TrophyVile", 46 },
            { "TrophyGoblinBruteBrosShaman", 47 },
            { "TrophyZil", 47 },
            { "TrophyGoblinBruteBrosBrute", 48 },
            { "TrophyThungr", 48 },
            { "TrophyGoblinKing", 49 },
            { "TrophySerpent", 50 },
            { "TrophyDvergr", 60 },
            { "TrophyHare", 61 },
            { "TrophyGjall", 62 },
            { "TrophySeeker", 63 },
            { "TrophySeekerBrute", 64 },
            { "TrophyTick", 65 },
            { "TrophySeekerQueen", 69 },
            { "TrophyAsksvin", 70 },
            { "TrophyBonemawSerpent", 71 },
            { "TrophyBonemaw", 71 },
            { "TrophyFallenValkyrie", 72 },
            { "TrophyCharredArcher", 73 },
            { "TrophyMorgen", 74 },
            { "TrophyVolture", 75 },
            { "TrophyCharredMage", 76 },
            { "TrophyCharredMelee", 77 },
            { "TrophyFader", 79 },
            { "TrophyBarka", 90 },
            { "TrophyElaking", 91 },
            { "TrophyEyeless", 92 },
            { "TrophyPolarBear", 93 },
            { "TrophyMammoth", 94 }
        };

        /// <summary>
        /// The getter is lazy: an empty list triggers Refresh, but if ObjectDB has no items yet,
        /// Refresh returns early and the empty list comes back, and the next access tries again.
        /// The internal list is exposed through IReadOnlyList.
        /// </summary>
        public static IReadOnlyList<TrophyEntry> AllTrophies
        {
            get
            {
                if (_allTrophies.Count == 0) { Refresh(); }
                return _allTrophies;
            }
        }

        public static void Refresh()
        {
            // This returns before anything is cleared, so a refresh tried before ObjectDB has
            // items keeps whatever the last successful refresh built.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;

            _allTrophies.Clear();
            _aliasToCanonical.Clear();
            _canonicalToAliases.Clear();
            _byPrefab.Clear();

            // The fixed aliases are registered before the scan, so the scan's own RegisterAlias
            // calls can overwrite them. An alias whose canonical prefab never gets an entry makes
            // Find return null.
            RegisterAlias("TrophyBear", "TrophyBjorn");
            RegisterAlias("Trophy_Bear", "TrophyBjorn");
            RegisterAlias("TrophyBlackBear", "TrophyBjorn");
            RegisterAlias("TrophyGrizzlyBear", "TrophyBjorn");
            RegisterAlias("TrophyBrownBear", "TrophyBjorn");
            RegisterAlias("TrophyVile", "TrophyBjornUndead");
            RegisterAlias("TrophyBrenna", "TrophySkeletonHildir");
            RegisterAlias("TrophyGeirrhafa", "TrophyCultist_Hildir");
            RegisterAlias("TrophyZil", "TrophyGoblinBruteBrosShaman");
            RegisterAlias("TrophyThungr", "TrophyGoblinBruteBrosBrute");
            RegisterAlias("TrophyBonemaw", "TrophyBonemawSerpent");
            RegisterAlias("TrophyTroll", "TrophyFrostTroll");
            RegisterAlias("TrophyForestTroll", "TrophyFrostTroll");
            RegisterAlias("TrophyDraugrFem", "TrophyDraugr");
            RegisterAlias("trophy_horse", "trophy_horse");
            RegisterAlias("TrophyHorse", "trophy_horse");

            // seenPrefabs stops a prefab listed twice from being processed twice; seenSharedNames
            // folds different prefabs with the same shared name into one entry.
            HashSet<string> seenSharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null) continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                var shared = drop.m_itemData.m_shared;
                string prefabName = prefab.name;
                var summonDef = GetBossSummonDef(prefabName);

                // A prefab is kept if any one of these holds: its item type is Trophy, its prefab
                // name or shared name contains "trophy" in any case, or it has a summon
                // definition.
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy &&
                    prefab.name.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) < 0 &&
                    (shared.m_name == null || shared.m_name.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) < 0) &&
                    summonDef == null)
                    continue;

                Sprite icon = drop.m_itemData.GetIcon();
                // Items without an icon are skipped entirely, summon items included.
                if (icon == null) continue;

                if (seenPrefabs.Contains(prefabName)) continue;
                seenPrefabs.Add(prefabName);

                // Without a Localization instance, the raw shared name is used as the display
                // name.
                string localized = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;

                if (string.IsNullOrEmpty(localized) || localized.Trim().Length == 0) continue;
                // Names that begin with '[', end with ']' or still contain the raw item_trophy_
                // key are treated as unusable, and the prefab is dropped.
                if (localized.StartsWith("[") || localized.EndsWith("]") || localized.Contains("item_trophy_")) continue;

                // The shared name is the dedupe key; only when it is empty does the localized text
                // take its place.
                string stableKey = shared.m_name;
                if (string.IsNullOrEmpty(stableKey)) stableKey = localized;

                // A later prefab with an already-seen shared name becomes an alias of the first
                // entry that carries that name, instead of becoming a new entry. Summon items skip
                // this step and are always added.
                if (seenSharedNames.Contains(stableKey) && summonDef == null)
                {
                    foreach (var existing in _allTrophies)
                    {
                        if (string.Equals(existing.SharedName, stableKey, StringComparison.OrdinalIgnoreCase))
                        {
                            RegisterAlias(prefabName, existing.PrefabName);
                            break;
                        }
                    }
                    continue;
                }

                seenSharedNames.Add(stableKey);

                // Worked example: TrophyDeer has a summon definition, so it gets order 4 and
                // "Meadows" from that table rather than 2 from the exact-name table. A prefab
                // absent from both tables falls to keyword matching or 9999, which GetBiomeName
                // labels "Modded".
                int order = summonDef != null ? summonDef.BiomeOrder : GetOfficialWikiOrder(prefabName, shared.m_name, localized);
                string biomeName = summonDef != null ? summonDef.BiomeName : GetBiomeName(order);
                var entry = new TrophyEntry
                {
                    PrefabName = prefabName,
                    SharedName = shared.m_name,
                    LocalizedName = localized,
                    Icon = icon,
                    Drop = drop,
                    BiomeOrder = order,
                    BiomeName = biomeName,
                    IsBossSummon = summonDef != null,
                    BossName = summonDef != null ? summonDef.BossName : null,
                    RequiredSummonCount = summonDef != null ? summonDef.RequiredCount : 0,
                    SummonHint = summonDef != null ? summonDef.Hint : null
                };

                _allTrophies.Add(entry);
                // seenPrefabs already ensures one entry per prefab name, so the indexer never
                // replaces an entry within one refresh.
                _byPrefab[prefabName] = entry;

                // The prefab maps to itself so that GetCanonicalPrefab and Find accept the
                // canonical name. The shared and localized names also resolve here, and a later
                // item with the same localized text takes over that mapping.
                RegisterAlias(prefabName, prefabName);
                if (!string.IsNullOrEmpty(shared.m_name)) RegisterAlias(shared.m_name, prefabName);
                if (!string.IsNullOrEmpty(localized)) RegisterAlias(localized, prefabName);
            }

            // Sorts by BiomeOrder, then puts non-summon entries before summon entries at the same
            // order, then compares localized names in the current culture ignoring case. Example:
            // TrophyEikthyr and TrophyDeer both carry 4, and the deer sorts after it because it is
            // a summon item.
            _allTrophies.Sort((a, b) =>
            {
                if (a.BiomeOrder != b.BiomeOrder) return a.BiomeOrder.CompareTo(b.BiomeOrder);
                if (a.IsBossSummon != b.IsBossSummon) return a.IsBossSummon ? 1 : -1;
                return string.Compare(a.LocalizedName, b.LocalizedName, StringComparison.CurrentCultureIgnoreCase);
            });

            BrareZaPlugin.Log?.LogInfo($"TrophyDatabase refreshed: {_allTrophies.Count} trophies & boss tributes strictly ordered.");
        }

        /// <summary>
        /// The forward map keeps the last canonical set for an alias. The reverse list adds an
        /// alias at most once per canonical, compared without case. Null or empty input on either
        /// side is ignored.
        /// </summary>
        public static void RegisterAlias(string alias, string canonical)
        {
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(canonical)) return;
            _aliasToCanonical[alias] = canonical;
            if (!_canonicalToAliases.TryGetValue(canonical, out var list))
            {
                list = new List<string>();
                _canonicalToAliases[canonical] = list;
            }
            if (!list.Exists(x => string.Equals(x, alias, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(alias);
            }
        }

        /// <summary>
        /// The ranges are inclusive; 80 to 89, anything below 1 and anything above 99, including
        /// the 9999 default, give "Modded". Example: 39 gives "Mountain" and 55 gives "Ocean".
        /// </summary>
        public static string GetBiomeName(int order)
        {
            if (order >= 1 && order <= 9) return "Meadows";
            if (order >= 10 && order <= 20) return "Black Forest";
            if (order >= 21 && order <= 30) return "Swamp";
            if (order >= 31 && order <= 39) return "Mountain";
            if (order >= 40 && order <= 49) return "Plains";
            if (order >= 50 && order <= 59) return "Ocean";
            if (order >= 60 && order <= 69) return "Mistlands";
            if (order >= 70 && order <= 79) return "Ashlands";
            if (order >= 90 && order <= 99) return "Deep North";
            return "Modded";
        }

        public static int GetOfficialWikiOrder(string prefab, string sharedName = null, string locName = null)
        {
            // The exact table, matched without case, wins. Otherwise the three names are joined
            // with spaces and lowercased, null parts becoming empty text, and the first keyword
            // below that matches decides.
            if (!string.IsNullOrEmpty(prefab) && OfficialWikiOrder.TryGetValue(prefab, out int val)) return val;

            string lower = (prefab + " " + sharedName + " " + locName).ToLowerInvariant();
            // Check order matters. In several places a longer name is tested before a substring of
            // it: "greydwarfbrute" returns 12 before the plain "greydwarf" test could return 11,
            // and "draugrelite" returns 25 before "draugr" returns 24.
            if (lower.Contains("eikthyr")) return 4;
            if (lower.Contains("boar")) return 1;
            if (lower.Contains("deer")) return 2;
            if (lower.Contains("neck")) return 3;
            if (lower.Contains("elder")) return 20;
            if (lower.Contains("greyling")) return 10;
            if (lower.Contains("greydwarfbrute")) return 12;
            if (lower.Contains("greydwarfshaman")) return 13;
            if (lower.Contains("greydwarf")) return 11;
            if (lower.Contains("skeletonpoison") || lower.Contains("rancid")) return 14;
            if (lower.Contains("skeletonhildir") || lower.Contains("brenna")) return 19;
            if (lower.Contains("skeleton")) return 15;
            if (lower.Contains("troll")) return 17;
            if (lower.Contains("ghost")) return 16;
            // This test comes before the general bear test, so "bjornundead" yields 46 rather than
            // 18.
            if (lower.Contains("bjornundead") || lower.Contains("vile")) return 46;
            if (lower.Contains("bjorn") || lower.Contains("bear") || lower.Contains("grizzly") || lower.Contains("ursus")) return 18;
            if (lower.Contains("bonemass")) return 30;
            if (lower.Contains("writhan")) return 21;
            if (lower.Contains("abomination")) return 22;
            if (lower.Contains("blob")) return 23;
            if (lower.Contains("draugrelite")) return 25;
            if (lower.Contains("draugr")) return 24;
            if (lower.Contains("leech")) return 26;
            if (lower.Contains("surtling")) return 27;
            if (lower.Contains("wraith")) return 28;
            if (lower.Contains("kvastur")) return 29;
            if (lower.Contains("dragonqueen") || lower.Contains("moder")) return 39;
            if (lower.Contains("wolf")) return 36;
            if (lower.Contains("hatchling") || lower.Contains("drake")) return 32;
            if (lower.Contains("fenring")) return 33;
            if (lower.Contains("cultist_hildir") || lower.Contains("geirrhafa")) return 38;
            if (lower.Contains("cultist")) return 31;
            if (lower.Contains("ulv")) return 35;
            if (lower.Contains("bat")) return 37;
            if (lower.Contains("sgolem") || lower.Contains("stonegolem") || lower.Contains("golem")) return 34;
            if (lower.Contains("goblinking") || lower.Contains("yagluth")) return 49;
            if (lower.Contains("deathsquito")) return 40;
            if (lower.Contains("lox")) return 45;
            if (lower.Contains("goblinbrutebrosshaman") || lower.Contains("zil")) return 47;
            if (lower.Contains("goblinbrutebrosbrute") || lower.Contains("thungr")) return 48;
            if (lower.Contains("goblinbrute") || lower.Contains("berserker")) return 42;
            if (lower.Contains("goblinshaman")) return 43;
            if (lower.Contains("goblin") || lower.Contains("fuling")) return 41;
            if (lower.Contains("growth")) return 44;
            if (lower.Contains("serpent")) return 50;
            if (lower.Contains("seekerqueen")) return 69;
            if (lower.Contains("seekerbrute") || lower.Contains("soldiers")) return 64;
            if (lower.Contains("seeker")) return 63;
            if (lower.Contains("gjall")) return 62;
            if (lower.Contains("tick")) return 65;
            if (lower.Contains("hare")) return 61;
            if (lower.Contains("dvergr")) return 60;
            if (lower.Contains("fader")) return 79;
            if (lower.Contains("asksvin")) return 70;
            if (lower.Contains("bonemaw")) return 71;
            if (lower.Contains("fallenvalkyrie") || lower.Contains("valkyrie")) return 72;
            if (lower.Contains("charredarcher")) return 73;
            if (lower.Contains("morgen")) return 74;
            if (lower.Contains("volture")) return 75;
            if (lower.Contains("charredwarlock") || lower.Contains("charredmage")) return 76;
            if (lower.Contains("charred")) return 77;
            if (lower.Contains("barka")) return 90;
            if (lower.Contains("elaking")) return 91;
            if (lower.Contains("eyeless")) return 92;
            if (lower.Contains("polarbear") || lower.Contains("polar_bear")) return 93;
            if (lower.Contains("mammoth")) return 94;
            // No keyword matched: 9999 sorts after every listed order and maps to "Modded".
            return 9999;
        }

        /// <summary>
        /// Returns true if either name resolves to a catalogued entry, is a summon prefab, or
        /// contains "trophy", "bjorn" or "horse" in any case. The substring tests still work when
        /// Refresh has not filled the maps.
        /// </summary>
        public static bool IsTrophyItem(string sharedName, string prefabName)
        {
            if (Find(prefabName) != null || Find(sharedName) != null) return true;
            if (IsBossSummonItem(prefabName) || IsBossSummonItem(sharedName)) return true;
            if (sharedName != null && (sharedName.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0 || sharedName.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0 || sharedName.IndexOf("horse", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            if (prefabName != null && (prefabName.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0 || prefabName.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0 || prefabName.IndexOf("horse", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            return false;
        }

        /// <summary>
        /// Null and empty input come back unchanged, as does any name with no registered alias.
        /// </summary>
        public static string GetCanonicalPrefab(string prefabOrItemName)
        {
            if (string.IsNullOrEmpty(prefabOrItemName)) return prefabOrItemName;
            if (_aliasToCanonical.TryGetValue(prefabOrItemName, out string canonical)) return canonical;
            return prefabOrItemName;
        }

        /// <summary>
        /// Returns the stored list itself, so callers share it with the registry; returns null when
        /// nothing is registered for the name.
        /// </summary>
        public static List<string> GetAliasesFor(string canonicalPrefab)
        {
            if (string.IsNullOrEmpty(canonicalPrefab)) return null;
            if (_canonicalToAliases.TryGetValue(canonicalPrefab, out var aliases)) return aliases;
            return null;
        }

        /// <summary>
        /// Accepts any registered alias, including shared or localized names, by resolving it to
        /// the canonical prefab first. It returns null before Refresh has run, because Find does
        /// not trigger a refresh.
        /// </summary>
        public static TrophyEntry Find(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            string canonical = GetCanonicalPrefab(prefabName);
            if (_byPrefab.TryGetValue(canonical, out var entry)) return entry;
            return null;
        }
    }
}
