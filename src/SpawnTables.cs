/*
 * Builds weighted creature spawn tables for the run's biomes, which are indexed by their position
 * in s_order. ForBiome scores every biome through RawForBiome on each call, then keeps in the
 * requested biome only creatures that are not clearly at home elsewhere. Parse builds the same
 * kind of table from a setting string, and Pick draws one entry at random in proportion to its
 * weight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>One creature a biome may spawn: its prefab, weight and group size.</summary>
    internal sealed class SpawnEntry
    {
        public GameObject Prefab;
        public string Label = "";
        public float Weight = 1f;
        /// <summary>
        /// Parse always leaves GroupMin at 1; RawForBiome takes it from the first spawn data seen
        /// for the prefab and GroupMax from the largest.
        /// </summary>
        public int GroupMin = 1;
        public int GroupMax = 1;
        public bool Flying;
    }

    internal static class SpawnTables
    {
        internal static readonly Heightmap.Biome[] s_order = new[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        };

        /// <summary>The biome's creatures from the game's spawn lists, without those that belong more to other biomes.</summary>
        public static List<SpawnEntry> ForBiome(int index)
        {
            List<SpawnEntry> result = new List<SpawnEntry>();
            if (index < 0 || index >= s_order.Length) return result;

            // A creature found in four or more biomes stays only where its weights differ enough
            // and it weighs at least half its heaviest; any other stays where it weighs at least
            // a tenth of its heaviest.
            List<SpawnEntry>[] per = new List<SpawnEntry>[s_order.Length];
            // Per prefab: how many biomes list it, and its heaviest and lightest weight among
            // them.
            Dictionary<GameObject, (int biomes, float max, float min)> biomesBy = new Dictionary<GameObject, (int, float, float)>();
            for (int b = 0; b < s_order.Length; b++)
            {
                // Every biome is rebuilt because the filter compares the requested biome with all
                // others; only the requested one is logged.
                per[b] = RawForBiome(b, b == index);
                foreach (SpawnEntry e in per[b])
                    biomesBy[e.Prefab] = biomesBy.TryGetValue(e.Prefab, out var g)
                        ? (g.biomes + 1, Mathf.Max(g.max, e.Weight), Mathf.Min(g.min, e.Weight))
                        : (1, e.Weight, e.Weight);
            }

            List<string> left = new List<string>();
            foreach (SpawnEntry e in per[index])
            {
                var g = biomesBy[e.Prefab];
                // Example: weights 2.0 and 0.15 in two biomes keep the creature only in the first,
                // since 0.15 is below 0.2. A creature weighing 1.0 in each of four biomes fails
                // max >= 2 × min and is dropped from all of them.
                if (g.biomes >= 4 ? g.max >= 2f * g.min && e.Weight >= 0.5f * g.max : e.Weight >= 0.10f * g.max)
                    result.Add(e);
                else
                    left.Add($"{e.Prefab.name} ({g.biomes} biomes)");
            }
            if (left.Count > 0) Plugin.Log.LogInfo($"{s_order[index]}: left out {string.Join(", ", left)}");
            return result;
        }

        private static List<SpawnEntry> RawForBiome(int index, bool log)
        {
            List<SpawnEntry> result = new List<SpawnEntry>();
            List<string> found = new List<string>();
            if (index < 0 || index >= s_order.Length) return result;

            Heightmap.Biome biome = s_order[index];
            Dictionary<GameObject, SpawnEntry> by = new Dictionary<GameObject, SpawnEntry>();
            // Keeps the same spawn data from being counted twice when more than one list holds it.
            HashSet<SpawnSystem.SpawnData> seen = new HashSet<SpawnSystem.SpawnData>();
            // FindObjectsOfTypeAll also returns lists on inactive objects.
            foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                {
                    // Spawn data tied to a persistent event, or whose biome mask covers four or
                    // more of the biomes in s_order, is left out entirely.
                    if (data == null || !seen.Add(data) || !data.m_enabled || data.m_prefab == null
                        || (data.m_biome & biome) == 0 || !string.IsNullOrEmpty(data.m_requiredPersistentEvent)
                        || BiomeCount(data.m_biome) >= 4) continue;
                    Character character = data.m_prefab.GetComponent<Character>();
                    if (character == null || character is Player || character.m_boss) continue;

                    // Meadows takes no greydwarfs, skeletons or trolls.
                    if (biome == Heightmap.Biome.Meadows
                        && (data.m_prefab.name.StartsWith("Greydwarf") || data.m_prefab.name.StartsWith("Skeleton") || data.m_prefab.name.StartsWith("Troll")))
                        continue;

                    // Example: chance 50 and interval 300 give perDay 0.5 × 600 / 300 = 1, square
                    // root 1; with m_maxSpawned 3 the weight is 3. The clamps keep this base
                    // weight between 0.25 and 9.
                    float perDay = Mathf.Max(0.01f, data.m_spawnChance / 100f) * 600f / Mathf.Max(1f, data.m_spawnInterval);
                    float weight = Mathf.Clamp(data.m_maxSpawned, 1, 6) * Mathf.Clamp(Mathf.Sqrt(perDay), 0.25f, 1.5f);
                    if (log) found.Add($"{data.m_prefab.name}(max {data.m_maxSpawned} chance {data.m_spawnChance:0} every {data.m_spawnInterval:0}s group {data.m_groupSizeMin}-{data.m_groupSizeMax}"
                        + (data.m_spawnAtDay ? "" : " night") + (data.m_spawnAtNight ? "" : " day")
                        + (data.m_requiredEnvironments != null && data.m_requiredEnvironments.Count > 0 ? " weather" : "")
                        + (string.IsNullOrEmpty(data.m_requiredGlobalKey) ? "" : " key " + data.m_requiredGlobalKey) + ")");
                    // Night-only, weather-bound and key-gated spawns weigh less.
                    if (!data.m_spawnAtDay) weight *= 0.35f;
                    // The cuts multiply: a night-only spawn that also needs weather and a global
                    // key keeps 0.35 × 0.35 × 0.3 ≈ 0.037 of its weight.
                    if (data.m_requiredEnvironments != null && data.m_requiredEnvironments.Count > 0) weight *= 0.35f;
                    if (!string.IsNullOrEmpty(data.m_requiredGlobalKey)) weight *= 0.3f;

                    if (!by.TryGetValue(data.m_prefab, out SpawnEntry entry))
                    {
                        entry = new SpawnEntry { Prefab = data.m_prefab, Label = Label(data.m_prefab),
                            Weight = 0f, GroupMin = Mathf.Max(1, data.m_groupSizeMin),
                            GroupMax = Mathf.Max(1, data.m_groupSizeMax), Flying = character.m_flying };
                        by[data.m_prefab] = entry;
                    }
                    // Several spawn data for one prefab in the same biome add up, so a creature
                    // with two spawners weighs their sum.
                    entry.Weight += weight;
                    entry.GroupMax = Mathf.Max(entry.GroupMax, data.m_groupSizeMax);
                }
            }

            result.AddRange(by.Values);
            if (log) Plugin.Log.LogInfo($"{s_order[index]} spawn entries: {string.Join(", ", found)}");
            return result;
        }

        private static int BiomeCount(Heightmap.Biome biome)
        {
            int n = 0;
            // Counts how many of the biomes in s_order are set in the flag mask; other flags are
            // not counted.
            foreach (Heightmap.Biome b in s_order) if ((biome & b) != 0) n++;
            return n;
        }

        public static string Label(GameObject prefab)
        {
            Character c = prefab.GetComponent<Character>();
            string name = c != null ? c.m_name : prefab.name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>A setting string: Greydwarf:5:3; Neck:1:1 — name, weight, max group.</summary>
        public static List<SpawnEntry> Parse(string list, List<string> missing)
        {
            List<SpawnEntry> result = new List<SpawnEntry>();
            foreach (string entry in Pictures.SplitList(list))
            {
                // Example: "Greydwarf:5:3" gives weight 5 and groups of 1 to 3; "Neck" alone gives
                // weight 1 and group 1, as does an unreadable weight or group.
                string[] p = entry.Split(':');
                GameObject prefab = Pictures.Monster(p[0].Trim());
                // Unknown names go into the caller's missing list and are skipped.
                if (prefab == null) { missing.Add(p[0].Trim()); continue; }

                float weight = p.Length > 1 && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float w) ? w : 1f;
                int group = p.Length > 2 && int.TryParse(p[2].Trim(), out int g) ? g : 1;
                Character c = prefab.GetComponent<Character>();
                result.Add(new SpawnEntry { Prefab = prefab, Label = Label(prefab), Weight = weight,
                    GroupMin = 1, GroupMax = Mathf.Max(1, group),
                    Flying = c != null && c.m_flying });
            }
            return result;
        }

        public static SpawnEntry Pick(List<SpawnEntry> list)
        {
            if (list.Count == 0) return null;
            float total = 0f;
            foreach (SpawnEntry e in list) total += e.Weight;
            // Example: weights 3 and 1 with a roll of 3.5: subtracting 3 leaves 0.5, subtracting 1
            // goes below zero, so the second entry is chosen. If all weights are zero the roll is
            // zero and the first entry returns.
            float roll = UnityEngine.Random.value * total;
            foreach (SpawnEntry e in list) { roll -= e.Weight; if (roll <= 0f) return e; }
            // Reached when the loop ends with roll still above zero, which float rounding can
            // cause.
            return list[list.Count - 1];
        }

        /// <summary>Whether the list names the prefab.</summary>
        public static bool Contains(string list, GameObject prefab)
        {
            // An entry matches by monster lookup or by the prefab's own name, ignoring case.
            foreach (string e in Pictures.SplitList(list))
                if (Pictures.Monster(e) == prefab || string.Equals(e, prefab.name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
