/*
 * Maps creature prefabs to sets of behaviour tags parsed from the creature schemas setting. For
 * re-parses the setting whenever its text differs from the last parsed text, then tries the rules
 * in setting order and caches the result per prefab, misses included, until the next parse.
 * Upgrade is a separate string rewrite that brings an older saved setting up to the current
 * defaults while keeping rules the player changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>
    /// The behaviour tags of a creature, read from the schemas setting.
    /// </summary>
    internal sealed class Schema
    {
        /// <summary>
        /// Case-insensitive, so "Charger" and "charger" are one tag, and a tag repeated in a rule
        /// is stored once.
        /// </summary>
        public readonly HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string tag)
        {
            return Tags.Contains(tag);
        }

        /// <summary>
        /// Picks uniformly among the given options the creature has: with tags "shooter waiter" and
        /// options ("charger", "waiter", "shooter") it returns "waiter" or "shooter" with equal
        /// odds. Returns null when none match, and an option listed twice is twice as likely.
        /// </summary>
        public string PickOf(params string[] options)
        {
            List<string> found = new List<string>();
            foreach (string option in options)
                if (Tags.Contains(option)) found.Add(option);

            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)] : null;
        }
    }

    internal static class Schemas
    {
        /// <summary>
        /// The default behaviours, `Prefab` (or `Prefab*` for every prefab whose name starts
        /// with it) then `: tags`, rules separated by ';'.
        /// </summary>
        public const string Defaults = "Boar: hurdle charger; Neck: hurdle waiter; Greyling: hurdle charger; Deer: crosser; Hare: crosser; Greydwarf: swarm charger; Greydwarf_Elite: sweep stomper waiter; Greydwarf_Shaman: gas2 waiter; Troll: lob smash stomper charger; Skeleton: shooter waiter; Skeleton_NoArcher: waiter; Skeleton_Poison: waiter; Bjorn: charger sweep; Draugr: shooter waiter charger sideline; Draugr_Elite: waiter charger; Draugr_Ranged: shooter waiter sideline; Blob: hurdle gas3 waiter; BlobElite: hurdle gas3 waiter; Leech: hurdle swarm switcher behind; Abomination: ambush smash sweep; Wraith: chaser; Wolf: hurdle switcher swarm charger; Fenring: leaper; Ulv: leaper; Fenring_Cultist: fire waiter; StoneGolem: ambush smash; Hatchling: flyshooter; Goblin: swarm shooter charger line; GoblinArcher: shooter waiter; GoblinBrute: slams stomper waiter; GoblinShaman: fire waiter; Lox: herd stomper charger; Deathsquito: behind; BlobTar: shooter tar hurdle waiter; Unbjorn: charger sweep gas2; Seeker: switcher swarm leaper charger; SeekerBrute: charger sweep; Tick: hurdle swarm headleap charger; Gjall: bomb tickdrop; Charred_Archer: shooter waiter sideline; Charred_Mage: fire waiter; Dverger*: helper talk";

        /// <summary>Old default rules and the current rule that replaces each.</summary>
        private static readonly (string, string)[] s_changed = new (string, string)[]
        {
            ("Draugr: shooter waiter charger", "Draugr: shooter waiter charger sideline"),
            ("Draugr_Ranged: shooter waiter", "Draugr_Ranged: shooter waiter sideline"),
            ("Leech: hurdle swarm waiter", "Leech: hurdle swarm switcher behind"),
            ("Wolf: switcher swarm charger", "Wolf: hurdle switcher swarm charger"),
        };
        private static readonly string[] s_added = new string[]
        {
            "Fenring_Cultist: fire waiter",
            "Charred_Archer: shooter waiter sideline",
            "Charred_Mage: fire waiter",
        };

        /// <summary>
        /// An old custom schemas setting, brought up to date: changed default rules are replaced
        /// and rules for creatures it does not name yet are appended.
        /// </summary>
        public static string Upgrade(string value)
        {
            // Each rule is edited in place, so the player's spacing, order and own rules survive
            // and Join restores the separators.
            List<string> rules = new List<string>(value.Split(';'));
            for (int i = 0; i < rules.Count; i++)
            {
                // Only the whole trimmed rule matching an old default, ignoring case, is replaced:
                // "Wolf: switcher swarm charger" becomes "Wolf: hurdle switcher swarm charger",
                // but a Wolf rule with any tag changed stays as written. Replace swaps the trimmed
                // text inside the untrimmed rule, so surrounding spaces are kept.
                string rule = rules[i].Trim();
                foreach ((string from, string to) in s_changed)
                    if (string.Equals(rule, from, StringComparison.OrdinalIgnoreCase))
                        rules[i] = rules[i].Replace(rule, to);
            }
            foreach (string rule in s_added)
            {
                string key = rule.Substring(0, rule.IndexOf(':')).Trim();
                // A creature counts as named when any rule's text before its first colon, trimmed,
                // equals the key ignoring case; the leading space matches the "; Name: tags"
                // layout of the defaults.
                if (!rules.Exists(p => p.IndexOf(':') > 0 && string.Equals(p.Substring(0, p.IndexOf(':')).Trim(), key, StringComparison.OrdinalIgnoreCase)))
                    rules.Add(" " + rule);
            }
            return string.Join(";", rules);
        }

        /// <summary>
        /// The setting text the rules were last built from; its starting value makes the first For
        /// call parse unless the setting equals it exactly.
        /// </summary>
        private static string s_parsedFrom = "\u0001";
        private static readonly List<(string prefab, bool prefix, Schema schema)> s_rules = new List<(string, bool, Schema)>();
        /// <summary>
        /// Holds null results too, so creatures no rule names are not searched again; Parse empties
        /// it.
        /// </summary>
        private static readonly Dictionary<GameObject, Schema> s_cache = new Dictionary<GameObject, Schema>();

        /// <summary>The creature's tags, null if no rule names it.</summary>
        public static Schema For(GameObject prefab)
        {
            string setting = Plugin.CreatureSchemas.Value;
            if (setting != s_parsedFrom) Parse(setting);

            if (s_cache.TryGetValue(prefab, out Schema cached)) return cached;

            Schema found = null;
            // First match wins, so a prefix rule placed before an exact rule for a prefab it
            // covers decides that prefab.
            foreach ((string name, bool prefix, Schema schema) in s_rules)
            {
                // A prefix rule compares only names, while an exact rule also accepts the prefab
                // that Pictures.Monster returns for the rule's name.
                bool match = prefix
                    ? prefab.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase)
                      || Pictures.Monster(name) == prefab;
                if (match) { found = schema; break; }
            }
            s_cache[prefab] = found;
            return found;
        }

        private static void Parse(string setting)
        {
            s_parsedFrom = setting;
            s_rules.Clear();
            s_cache.Clear();

            foreach (string rule in setting.Split(';'))
            {
                int colon = rule.IndexOf(':');
                if (colon <= 0) continue;
                string name = rule.Substring(0, colon).Trim();
                // TrimEnd removes every trailing star; a name made only of stars ends up empty and
                // the rule is dropped below.
                bool prefix = name.EndsWith("*");
                if (prefix) name = name.TrimEnd('*');

                Schema schema = new Schema();
                // Tags may be separated by spaces, commas or both.
                foreach (string tag in rule.Substring(colon + 1)
                    .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    schema.Tags.Add(tag.Trim());

                if (name.Length > 0 && schema.Tags.Count > 0)
                    s_rules.Add((name, prefix, schema));
            }
        }
    }
}
