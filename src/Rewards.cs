using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>Run rewards: skill gain, biome food, dungeon loot and boss drops, each on a cooldown.</summary>
    internal static class Rewards
    {
    private const string LastFoodKey = "SnakewaySurfer_LastFoodUtc";
    private const string LastLootKey = "SnakewaySurfer_LastLootUtc";
    private const string LastBossDropKey = "SnakewaySurfer_LastBossDropUtc";

    /// <summary>
    /// The same payout as the dungeon loot, under its own cooldown key.
    /// </summary>
    public static string GiveBossDrop(Player player, string items, int amount)
    {
        // Same payout and rules as the dungeon loot. The separate key keeps the timestamps apart,
        // but both run on the food cooldown length that Cooldown uses.
        return GiveDungeonLoot(player, items, amount, LastBossDropKey);
    }

    /// <summary>
    /// The first existing item of the list, `amount` times, into the inventory or dropped in front
    /// of the player when it is full. Paid under the given cooldown key.
    /// </summary>
    public static string GiveDungeonLoot(Player player, string items, int amount, string key = LastLootKey)
    {
        // Player is checked before Cooldown reads its custom data. On any early return no stamp is
        // written, so the cooldown is not spent.
        if (player == null || amount <= 0 || Cooldown(player, key) > TimeSpan.Zero) return null;
        GameObject item = null;
        // The first name that resolves wins; later names are only fallbacks.
        foreach (string name in Pictures.SplitList(items.Replace('|', ','))) { item = Pictures.Item(name); if (item != null) break; }
        if (item == null || item.GetComponent<ItemDrop>() == null) return null;

        Inventory inv = player.GetInventory();
        for (int i = 0; i < amount; i++)
        {
            // Each unit is checked on its own, so a nearly full inventory takes what fits and only
            // the rest is dropped. Each dropped unit spawns 0.3 higher than the one before it,
            // e.g. the third at 1.6 above.
            if (inv.CanAddItem(item, 1)) inv.AddItem(item, 1);
            else UnityEngine.Object.Instantiate(item, player.transform.position + player.transform.forward
                + Vector3.up * (1f + 0.3f * i), Quaternion.identity);
        }
        // The stamp is written only after paying out. Invariant ticks match the invariant parse in
        // Cooldown.
        player.m_customData[key] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        string itemName = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // E.g. amount 3 gives "Name x3"; a single unit gets no suffix.
        return (Localization.instance != null ? Localization.instance.Localize(itemName) : itemName) + (amount > 1 ? $" x{amount}" : "");
    }

    public static TimeSpan LootCooldownLeft(Player player)
    {
        return Cooldown(player, LastLootKey);
    }

        /// <summary>
        /// Skill gain, run length on the books, food from the run just finished.
        /// Returns the summary line, or "" when there is nothing to report.
        /// </summary>
        public static string Grant(Player player, float distance, int highestBiome, float seconds,
            List<BiomeDef> biomes, float blockRaise = 0f, float dodgeRaise = 0f,
            ICollection<int> biomesRun = null)
        {
            List<string> lines = new List<string>();

            // A cap of zero or below means no cap. E.g. a 300 s run with a 120 s cap counts as 120
            // s.
            float capped = Plugin.MaxRunXpSeconds.Value > 0f
                ? Mathf.Min(seconds, Plugin.MaxRunXpSeconds.Value) : seconds;
            float amount = capped * Plugin.RunXpPerSecond.Value;
            if (amount > 0.001f)
            {
                float gained = AddSkillXp(player, Skills.SkillType.Run, amount);
                if (gained > 0.001f) lines.Add($"Run skill +{gained:0.00} levels");
            }

            // Blocking and dodging come from being shot at, not from how long the run lasted.
            foreach ((Skills.SkillType type, float raise, string label) in new[] {
                (Skills.SkillType.Blocking, blockRaise, "Blocking"),
                (Skills.SkillType.Dodge, dodgeRaise, "Dodge") })
            {
                if (raise <= 0.001f) continue;
                float gained = AddSkillXp(player, type, raise);
                if (gained > 0.001f) lines.Add($"{label} skill +{gained:0.00} levels");
            }

            // A short run neither checks nor restarts the food cooldown.
            if (seconds < Plugin.MinRunSecondsForFood.Value)
                lines.Add($"Run at least {Plugin.MinRunSecondsForFood.Value:0} seconds to earn food");
            else
            {
                TimeSpan cooldown = FoodCooldownLeft(player);
                if (cooldown > TimeSpan.Zero)
                    lines.Add($"Next food reward in {Math.Ceiling(cooldown.TotalMinutes):0} min");
                else
                {
                    // One food from each biome the run crossed, lowest index first. Without any,
                    // one from the highest biome, or the first lower one that has food.
                    List<string> gave = new List<string>();

                        string fallbackGift = null;
                        if (biomesRun != null && biomesRun.Count > 0)
                        {
                            // The collection is copied so sorting does not reorder the caller's
                            // collection.
                            List<int> runOrder = new List<int>(biomesRun);
                            runOrder.Sort();
                            foreach (int biome in runOrder)
                            {
                                // Without fallBack only that biome is tried, so a crossed biome
                                // with no resolvable food gives nothing.
                                string gift = GiveFood(player, biome, biomes, false);
                                if (gift != null) gave.Add(gift);
                            }
                        }
                        // The highest-biome fallback only runs when no crossed biome gave
                        // anything.
                        if (gave.Count == 0)
                        {
                            fallbackGift = GiveFood(player, highestBiome, biomes, true);
                            if (fallbackGift != null) gave.Add(fallbackGift);
                        }

                        if (gave.Count > 0)
                        {
                            // The cooldown starts only when some food was given; a run that found
                            // none leaves the timer as it was.
                            player.m_customData[LastFoodKey] = DateTime.UtcNow.Ticks.ToString(
                                System.Globalization.CultureInfo.InvariantCulture);
                            lines.Add("Found along the way: " + string.Join(", ", gave) + "!");
                        }
                }
            }

            string delivered = SurferShoes.TryDeliver(player);
            if (delivered != null) lines.Add(delivered);

            // With no lines this joins to "".
            return string.Join("\n", lines);
        }

    // ---- skill -------------------------------------------------------

    /// <summary>
    /// Raises the skill by `raise` factors, one level threshold at a time, and returns the
    /// (fractional) levels gained.
    /// </summary>
    private static float AddSkillXp(Player player, Skills.SkillType type, float raise)
    {
        Skills skills = player.m_skills;
        if (skills == null) return 0f;

        Skills.Skill skill = skills.GetSkill(type);
        // Skill points one raise factor is worth. Zero or less would make the threshold division
        // below meaningless.
        float perRaise = skill.m_info.m_increseStep * Game.m_skillGainRate;
        if (perRaise <= 0f) return 0f;

        // Fractional level, e.g. level 10 with 3 of 12 points gives 10.25.
        float startLevel = skill.m_level + skill.m_accumulator / Mathf.Max(0.0001f, skill.GetNextLevelRequirement());
        float remaining = raise;
        // Stops at level 100, or after 200 threshold steps at most.
        for (int guard = 0; remaining > 0.0001f && skill.m_level < 100f && guard < 200; guard++)
        {
            float required = skill.GetNextLevelRequirement();
            if (required <= 0f) break;
            // E.g. 12 needed, 3 held, 1.5 per raise gives 6 raises.
            float neededRaises = Mathf.Max(0f, required - skill.m_accumulator) / perRaise;

            // The extra epsilon carries this raise past the level threshold, so RaiseSkill
            // itself levels the skill up.
            if (remaining >= neededRaises)
            {
                skills.RaiseSkill(type, neededRaises + 0.0001f);
                // The epsilon is not charged against the remaining raise.
                remaining -= neededRaises;
            }
            else
            {
                skills.RaiseSkill(type, remaining);
                remaining = 0f;
            }
        }

        // Read again after the loop, against the requirement of the new level.
        float end = skill.m_level + skill.m_accumulator / Mathf.Max(0.0001f, skill.GetNextLevelRequirement());
        return end - startLevel;
    }

    // ---- food --------------------------------------------------------

    /// <summary>A random food from the biome's list; with fallBack, lower biomes down to the first are tried too.</summary>
    private static string GiveFood(Player player, int highestBiome, List<BiomeDef> biomes, bool fallBack)
    {
        // An index outside the list uses the nearest end.
        int from = Mathf.Clamp(highestBiome, 0, biomes.Count - 1);
        int to = fallBack ? 0 : from;
        for (int b = from; b >= to; b--)
        {
            List<GameObject> pool = new List<GameObject>();
            foreach (string name in Pictures.SplitList(biomes[b].Foods))
            {
                GameObject item = Pictures.Item(name);
                if (item != null) pool.Add(item);
            }

            // A biome whose food names all fail to resolve is skipped.
            if (pool.Count == 0) continue;

            GameObject gift = pool[UnityEngine.Random.Range(0, pool.Count)];
            Inventory inv = player.GetInventory();
            if (inv.CanAddItem(gift, 1)) inv.AddItem(gift, 1);
            else UnityEngine.Object.Instantiate(gift, player.transform.position + player.transform.forward + Vector3.up,
                Quaternion.identity);
            string itemName = gift.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(itemName) : itemName;
        }
        return null;
    }

    // ---- shared cooldown timer --------------------------------------

    private static TimeSpan Cooldown(Player player, string key)
    {
        // A missing or unparsable stamp means no cooldown.
        if (!player.m_customData.TryGetValue(key, out string ticks)
            || !long.TryParse(ticks, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t))
            return TimeSpan.Zero;

        DateTime last = new DateTime(t, DateTimeKind.Utc);
        // Every key uses FoodCooldownMinutes. E.g. a stamp 10 min old with a 60 min cooldown
        // leaves 50 min; an expired one gives a negative span.
        TimeSpan left = last.AddMinutes(Plugin.FoodCooldownMinutes.Value) - DateTime.UtcNow;
        // A stamp in the future means the system clock changed — do not lock the player out.
        return left.TotalMinutes > Plugin.FoodCooldownMinutes.Value ? TimeSpan.Zero : left;
    }

    private static TimeSpan FoodCooldownLeft(Player player)
    {
        return Cooldown(player, LastFoodKey);
    }
    }
}
