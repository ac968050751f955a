using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SnakewaySurfer
{
    // The minigame's progress logic, shared by the start menu and the "surfsup" chat command.
    // Three things: which biomes the world lets you reach (one past the last boss beaten),
    // where your checkpoints are (each boss beaten in the minigame is one, saved in the player file per world),
    // and a start point that is one of them - or "<biome> <stars>" to pick one.
    internal static class Progress
    {
        // Each biome in the run's order and the boss that waits at its end. Keys are the game's own
        // global keys for a defeated boss.
        public static readonly BossDef[] Bosses =
        {
            new BossDef { Biome = 0, Name = "Eikthyr", Prefab = "Eikthyr", Key = "defeated_eikthyr", Item = "TrophyDeer", Amount = 2,
                HitItem = "SpearFlint|SpearBronze|Thunderstone", HitVerb = "The spear strikes",
                Throw = true,
                Mode = "run", Distance = 24f, MaxHeight = 4f, Location = "Eikthyrnir", Walls = 4f,
                Torch = "piece_groundtorch_blue",
                Tint = new Color(0.4f, 0.7f, 1f),
                Env = "Eikthyr|ThunderStorm",
                Storm = true, StormSound = "sfx_thunder",
                StrikeFx = "fx_Lightning|lightningAOE", StrikeSfx = "sfx_thunder|sfx_eikthyr_attack",
                Moves = new[] { new[] { "shot", "shot", "strike1" }, new[] { "shot", "stomp", "strike1" },
                    new[] { "stomp", "shot", "jumprow", "strike2" } },
                StarMoves = new[] { "dash", "shot2", "minions:deer" } },
            new BossDef { Biome = 1, Name = "The Elder", Prefab = "gd_king", Key = "defeated_gdking", Item = "AncientSeed", Amount = 3,
                HitItem = "SurtlingCore|Resin", HitVerb = "The surtling core bursts on",
                Mode = "stand", Distance = 46f, MaxHeight = 9f, Location = "GDKing", Walls = 7f,
                Torch = "piece_groundtorch_green",
                Tint = new Color(0.45f, 0.75f, 0.2f),
                Env = "GDKing|DeepForest Mist",
                StrikeFx = "fx_gdking_rootspawn|vfx_gdking_stomp", StrikeSfx = "sfx_tentaroot_attack|sfx_gdking_stomp",
                Vines = "TentaRoot",
                Moves = new[] { new[] { "strike1", "strike2", "wall" }, new[] { "branches", "strike1", "strike2" },
                    new[] { "branches", "slide", "gap", "strike2" } },
                StarMoves = new[] { "minions:greydwarf", "lob2", "branches" } },
            new BossDef { Biome = 2, Name = "Bonemass", Prefab = "Bonemass", Key = "defeated_bonemass", Item = "WitheredBone", Amount = 10,
                HitItem = "MaceIron|MaceBronze|Club", HitVerb = "The mace smashes",
                Mode = "side", Distance = 14f, MaxHeight = 7f, Minion = "skeleton", Location = "Bonemass",
                BackdropTurn = 180f, BackdropSize = 1.9f,    // her back to the camera, a little bigger
                Walls = 2.5f, Torch = "piece_groundtorch_green",
                Tint = new Color(0.45f, 0.75f, 0.2f),
                Env = "Bonemass|SwampRain",
                StrikeFx = "fx_Bonemass_aoe_start", StrikeSfx = "sfx_Bonemass_throw_trigger|sfx_Bonemass_punch_start",
                Moves = new[] { new[] { "blobs" }, new[] { "minions", "blobs" }, new[] { "stomp", "blobs", "minions" } },
                StarMoves = new[] { "gaswall", "minions:blob", "dash" } },
            new BossDef { Biome = 3, Name = "Moder", Prefab = "Dragon", Key = "defeated_dragon", Item = "DragonEgg", Amount = 3,
                HitItem = "ArrowObsidian|ArrowIron|ArrowFlint", HitVerb = "The obsidian arrow strikes",
                Mode = "fly", Distance = 46f, Fly = 7f, MaxHeight = 6f, Aim = true, Location = "Dragonqueen", Walls = 9f,
                Torch = "piece_groundtorch_blue",
                Tint = new Color(0.6f, 0.85f, 1f),
                Env = "Moder|SnowStorm",
                Moves = new[] { new[] { "icevolley", "icevolley", "land" }, new[] { "icevolley", "icewide", "land" },
                    new[] { "icewide", "icevolley", "land", "icewide" } },
                StarMoves = new[] { "minions:drake", "meteors", "gap" } },
            new BossDef { Biome = 4, Name = "Yagluth", Prefab = "GoblinKing", Key = "defeated_goblinking", Item = "GoblinTotem", Amount = 5,
                HitItem = "ArrowFrost|StaffIceShards|FreezeGland", HitVerb = "The frost bites",
                Mode = "stand", Distance = 50f, MaxHeight = 9f, Aim = true, Location = "GoblinKing", Walls = 3f,
                Torch = "piece_groundtorch_wood",
                Tint = new Color(1f, 0.35f, 0.05f),
                Env = "GoblinKing|Heath clear",
                Moves = new[] { new[] { "meteors", "totembeam" }, new[] { "totembeam", "meteors", "beam" },
                    new[] { "lob2", "totembeam", "meteors", "totembeam" } },
                StarMoves = new[] { "minions:goblin", "firewall", "sweep" } },
            new BossDef { Biome = 5, Name = "The Queen", Prefab = "SeekerQueen", Key = "defeated_queen", Item = "DvergrKeyFragment", Amount = 3,
                HitItem = "BombLava|BombBile|StaffLightning", HitVerb = "The blast rocks",
                Mode = "side", Distance = 16f, MaxHeight = 8f, Minion = "seeker", Location = "Mistlands_DvergrBossEntrance1", Walls = 6f,
                Torch = "piece_groundtorch_mist",
                Tint = new Color(0.7f, 0.5f, 1f),
                Env = "Queen|Mistlands_thunder",
                Moves = new[] { new[] { "grab" }, new[] { "lob2", "minions", "grab" }, new[] { "slide", "grab", "lob2" } },
                StarMoves = new[] { "minions:tick", "branches", "dash" } },
            new BossDef { Biome = 6, Name = "Fader", Prefab = "Fader", Key = "defeated_fader", Item = "BellFragment|Bell|FlametalNew|Flametal", Amount = 3,
                HitItem = "SwordDyrnwyn|SwordNiedhogg|SwordMistwalker|FreezeGland", HitVerb = "The blade strikes",
                Mode = "stand", Distance = 52f, MaxHeight = 10f, Minion = "charred_melee", Location = "FaderLocation", Walls = 6f,
                Torch = "piece_groundtorch_wood",
                Tint = new Color(1f, 0.4f, 0.1f),
                Env = "Fader|Ashlands_storm|Ashlands_ashrain",
                Moves = new[] { new[] { "meteors", "lava" }, new[] { "firewall", "meteors", "lava" },
                    new[] { "lava", "firewall", "meteors", "lava" } },
                StarMoves = new[] { "minions:charred_melee", "minions:charred_archer", "sweep" } }
        };

        // The "first time here" nudge: one per character, not per world.
        public const string FirstRunKey = "SnakewaySurfer.FirstRun";

        // The band index that "ocean", "sea" and "crossing" stand for.
        private const int SeaBiome = 4;

        private static string WorldId()
        {
            try
            {
                if (ZNet.instance != null)
                {
                    string name = ZNet.instance.GetWorldName();
                    // The world name is preferred over the UID, so records are keyed by name.
                    // Worlds with the same name share checkpoints, resume and finish data.
                    if (!string.IsNullOrEmpty(name)) return name;
                    long uid = ZNet.instance.GetWorldUID();
                    if (uid != 0L) return uid.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { }
            // Used when there is no ZNet, no name and no UID, or when reading them throws. Every
            // such case shares this one key.
            return "world";
        }

        // The boss that ends a biome, or null for biomes the minigame doesn't cover.
        public static BossDef BossOf(int biome)
        {
            // Negative or too-large biome indices give null instead of throwing.
            return biome >= 0 && biome < Bosses.Length ? Bosses[biome] : null;
        }

        // The furthest boss this world has beaten (the world's own status: any character counts),
        // or -1 if none.
        public static int FurthestBoss()
        {
            int furthest = -1;
            for (int i = 0; i < Bosses.Length; i++)
            {
                // This loop does not stop at gaps: the highest beaten index wins even if earlier
                // bosses are unbeaten.
                if (Beaten(Bosses[i])) furthest = i;
            }
            return furthest;
        }

        public static bool Beaten(BossDef boss)
        {
            try
            {
                // The world's global key is checked first; if it is missing, the local player's
                // own unique key for the same boss also counts.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(boss.Key)) return true;
                return Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(boss.Key);
            }
            catch (Exception ex)
            {
                // If the key can't be read, the boss counts as not beaten, which keeps the gate
                // closed.
                Plugin.Log.LogWarning("Couldn't read world key " + boss.Key + ": " + ex.Message);
                return false;
            }
        }

        // How many biomes a run here can reach: one past the last boss beaten, so the first pass has the
        // meadows (and only those). "Ignore Boss Gate" lets it reach all of them anyway.
        public static int AllowedBiomes(int lap)
        {
            if (Plugin.IgnoreBossGate.Value) return lap;
            // Worked numbers: nothing beaten gives -1 + 2 = 1, so Meadows only; the first boss
            // (index 0) gives 2; all seven give 8, clamped down to lap.
            return Mathf.Clamp(FurthestBoss() + 2, 1, lap);
        }

        // Per character, per world.
        private static string Key()
        {
            return "SnakewaySurfer.Checkpoints." + WorldId();
        }

        // Every checkpoint as "biome:stars". The meadows start is always there, so the menu is never empty.
        public static List<(int, int)> Checkpoints(Player player)
        {
            // The meadows start is never stored; it is added here on every read.
            var list = new List<(int, int)> { (0, 0) };
            string blob;
            if (player.m_customData.TryGetValue(Key(), out blob))
            {
                foreach (string entry in blob.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split(':');
                    int b, s;
                    // Entries that are malformed or already listed are skipped silently.
                    if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out b)
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out s)
                        && !list.Contains((b, s))) list.Add((b, s));
                }
            }
            return list;
        }

        // Record a boss fight won in the minigame: that biome's fight is behind you, so the next time
        // start there, the way past it is open.
        public static void SaveCheckpoint(Player player, int biome, int stars)
        {
            var list = Checkpoints(player);
            if (list.Contains((biome, stars))) return;
            list.Add((biome, stars));
            var parts = new List<string>();
            foreach (var c in list)
            {
                // Skips (0,0) because Checkpoints always adds it back on read, so storing it would
                // only duplicate it.
                if (c.Item1 != 0 || c.Item2 != 0)
                    parts.Add(c.Item1.ToString(CultureInfo.InvariantCulture) + ":" + c.Item2.ToString(CultureInfo.InvariantCulture));
            }
            player.m_customData[Key()] = string.Join(",", parts);
        }

        // The most advanced checkpoint this character can start from in this world: more stars win,
        // and on a tie the further biome.
        public static (int, int) Latest(Player player, int allowed)
        {
            var best = (0, 0);
            foreach (var c in Checkpoints(player))
            {
                // Checkpoints at or past allowed are skipped. (0,0) always passes because allowed
                // is at least 1, so the result is never empty.
                if (c.Item1 >= allowed) continue;
                // More stars beat a further biome. For example, (1,1) beats (6,0), and (3,1) beats
                // (1,1).
                if (c.Item2 > best.Item2 || (c.Item2 == best.Item2 && c.Item1 > best.Item1)) best = c;
            }
            return best;
        }

        // A biome's name, with its stars if there are any.
        public static string Describe(int biome, int stars)
        {
            // The biome is clamped into the Defaults range, so an out-of-range index shows the
            // nearest end's name instead of throwing.
            return Biomes.Defaults[Mathf.Clamp(biome, 0, Biomes.Defaults.Length - 1)].Name
                + (stars > 0 ? string.Format(" ({0} star{1})", stars, stars > 1 ? "s" : "") : "");
        }

        // The same for the band at sea.
        public static string Describe(int biome, int stars, bool sea)
        {
            if (!sea) return Describe(biome, stars);
            return "the Ocean" + (stars > 0 ? string.Format(" ({0} star{1})", stars, stars > 1 ? "s" : "") : "");
        }

        // The same idea for the finish: the ground past the last band is a checkpoint too.
        private static string LandedKey()
        {
            return "SnakewaySurfer.Landed." + WorldId();
        }

        public static bool Landed(Player player, int stars, int plains)
        {
            string blob;
            if (player.m_customData.TryGetValue(LandedKey(), out blob))
            {
                foreach (string entry in blob.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int s;
                    if (int.TryParse(entry, NumberStyles.Integer, CultureInfo.InvariantCulture, out s) && s == stars)
                        return true;
                }
            }
            // A finish counts if it was recorded at this star count, or if a checkpoint at the
            // same star count lies past the plains index.
            return Checkpoints(player).Exists(c => c.Item2 == stars && c.Item1 > plains);
        }

        // Where the run was interrupted: one per character per world.
        private static string ResumeKey()
        {
            return "SnakewaySurfer.Resume." + WorldId();
        }

        // Where to put you, whether at sea, how many items are left and how far along the band you were.
        public static void SaveResume(Player player, int biome, int stars, bool sea, int items, float along)
        {
            // Stored as "biome,stars,sea,items,along". along keeps one decimal (12.34 becomes
            // "12.3", 12.0 becomes "12"). Invariant culture keeps the decimal point from clashing
            // with the comma separator.
            player.m_customData[ResumeKey()] = string.Join(",",
                biome.ToString(CultureInfo.InvariantCulture), stars.ToString(CultureInfo.InvariantCulture),
                sea ? "1" : "0", items.ToString(CultureInfo.InvariantCulture),
                along.ToString("0.#", CultureInfo.InvariantCulture));
        }

        public static bool Resume(Player player, out int biome, out int stars, out bool sea, out int items, out float along)
        {
            // The out parameters get defaults before any early return, as C# requires.
            biome = stars = items = 0;
            sea = false;
            along = 0f;
            string blob;
            if (player == null || !player.m_customData.TryGetValue(ResumeKey(), out blob)) return false;
            string[] p = blob.Split(',');
            // Anything other than exactly five fields is rejected.
            if (p.Length != 5) return false;
            // The out values can come back partly filled when false is returned, because the
            // parses stop at the first failure.
            sea = p[2] == "1";
            return int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out biome)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)
                && int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out items)
                && float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out along);
        }

        public static void ClearResume(Player player)
        {
            if (player != null) player.m_customData.Remove(ResumeKey());
        }

        public static void SaveLanded(Player player, int stars)
        {
            string blob;
            if (player.m_customData.TryGetValue(LandedKey(), out blob))
            {
                foreach (string entry in blob.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int s;
                    if (int.TryParse(entry, NumberStyles.Integer, CultureInfo.InvariantCulture, out s) && s == stars) return;
                }
            }
            string one = stars.ToString(CultureInfo.InvariantCulture);
            // blob is null when the key is absent. IsNullOrEmpty also covers a stored empty
            // string, so no leading comma is written.
            player.m_customData[LandedKey()] = string.IsNullOrEmpty(blob) ? one : blob + "," + one;
        }

        // "surfsup":
        //   surfsup                       -> the most advanced checkpoint allowed
        //   surfsup swamp                 -> that biome with 0 stars
        //   surfsup swamp 2               -> ... and with 2 stars
        //   surfsup ocean                 -> the band at sea
        // Biome names abbreviate; plain numbers count from 1; "start" means the meadows again. Stars have
        // to be last.
        // Returns {biome, stars} (and whether the words were the explicit "<biome> <stars>" form), or null
        // with a human-readable refusal as the error string.
        public static (int, int)? ParseStart(Player player, string[] args, int lap, out string error,
                                             out bool explicitStart, out bool sea)
        {
            error = "";
            explicitStart = false;
            sea = false;
            int allowed = AllowedBiomes(lap);
            var words = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(args[i])) words.Add(args[i].Trim());
            }
            if (words.Count == 0) return Latest(player, allowed);

            explicitStart = true;
            int stars = 0;
            int trailing;
            // The last word counts as stars only if there are at least two words and it is between
            // 0 and 3. "surfsup 2 1" means the second biome with 1 star, while "surfsup 2" is just
            // the second biome. "surfsup 2 5" joins to "25" and fails as an unknown start.
            if (words.Count > 1 && int.TryParse(words[words.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out trailing)
                && trailing >= 0 && trailing <= 3)
            {
                stars = trailing;
                words.RemoveAt(words.Count - 1);
            }
            // Words are joined with no spaces, so "black forest" and "blackforest" both match a
            // name that has its spaces stripped.
            string text = string.Join("", words).Replace("_", "").Replace("-", "").ToLowerInvariant();
            int index = -1;
            int asNumber;
            // Numbers count from 1, so "1" is index 0.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out asNumber)) index = asNumber - 1;
            else if (text == "start") index = 0;
            else if (text == "ocean" || text == "sea" || text == "crossing") { index = SeaBiome; sea = true; }
            else
            {
                for (int i = 0; i < Biomes.Defaults.Length; i++)
                {
                    string full = Biomes.Defaults[i].Name.Replace(" ", "").ToLowerInvariant();
                    // A prefix needs at least 3 characters. The first biome in Defaults order that
                    // matches wins.
                    if (text.Length >= 3 && full.StartsWith(text)) { index = i; break; }
                }
            }
            // An index at or past lap is refused even with the gate off. A typed "0" becomes -1
            // and is refused here too.
            if (index < 0 || index >= lap)
            {
                error = "Unknown start \"" + string.Join(" ", words) + "\". Use a biome name or number (1 = Meadows) and optionally stars, e.g. \"surfsup swamp\" or \"surfsup 2 1\".";
                return null;
            }
            // With the gate off, both the boss check and the checkpoint check below are skipped,
            // so any index under lap at any star count from 0 to 3 is accepted.
            if (Plugin.IgnoreBossGate.Value) return (index, stars);   // boss gate off: every checkpoint waits for you
            if (index >= allowed)
            {
                // index is at least allowed, which is at least 1, so index - 1 is the boss that
                // closes the previous biome.
                BossDef boss = BossOf(index - 1);
                error = "You can't reach the " + Biomes.Defaults[index].Name + " yet: defeat " + (boss != null ? boss.Name : "its boss") + " in this world first.";
                return null;
            }
            // The checkpoint has to exist at exactly this star count; one in the same biome at a
            // different count does not qualify.
            if (!Checkpoints(player).Contains((index, stars)))
            {
                error = "No checkpoint at " + Describe(index, stars) + " yet. Beat the boss before it in the minigame first. Yours: " + ListCheckpoints(player, allowed) + ".";
                return null;
            }
            return (index, stars);
        }

        public static string ListCheckpoints(Player player, int allowed)
        {
            var names = new List<string>();
            foreach (var c in Checkpoints(player))
            {
                if (c.Item1 < allowed) names.Add(Describe(c.Item1, c.Item2));
            }
            return string.Join(", ", names);
        }

        // "surfprogress": without arguments it says where this character's checkpoints are in this world;
        // "surfprogress wipe" erases ALL of this character's SnakewaySurfer records, in every world - a do-over;
        // "surfprogress dream" redoes just the first-run dream;
        // "surfprogress set <biome> [stars]" sets up a test character: all of this world's checkpoints up to
        // and including that biome (with their stars), and the first run already done.
        private static int Lap()
        {
            // A positive LoopBiomes is clamped to 1..Defaults.Length; zero or less means every
            // biome.
            return Plugin.LoopBiomes.Value > 0 ? Mathf.Clamp(Plugin.LoopBiomes.Value, 1, Biomes.Defaults.Length)
                : Biomes.Defaults.Length;
        }

        public static string Command(Player player, string[] args)
        {
            // Only the first argument selects a subcommand; set reads its own words from args[2]
            // on.
            string text = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "";
            if (text == "wipe" || text == "erase" || text == "reset")
            {
                // Every SnakewaySurfer record on this character, in every world.
                var doomed = new List<string>();
                // Keys are collected first and removed afterwards, because removing from the
                // dictionary while enumerating its Keys throws InvalidOperationException.
                foreach (string key in player.m_customData.Keys)
                {
                    // FirstRunKey has this prefix too, so a wipe also brings back the first-run
                    // dream.
                    if (key.StartsWith("SnakewaySurfer", StringComparison.Ordinal)) doomed.Add(key);
                }
                foreach (string key in doomed) player.m_customData.Remove(key);
                return string.Format("surfprogress: erased {0} SnakewaySurfer record(s) from this character (checkpoints and crossings in every world, golden shoes, the food timer, the " +
                    "first-run dream). Next surfsup is a first run again.", doomed.Count);
            }

            if (text == "dream")  // dream only, keep your progress
            {
                player.m_customData.Remove(FirstRunKey);
                return "surfprogress: the next surfsup is a first run again (the dream, no menu).";
            }

            if (text == "set")
            {
                int lap = Lap();
                var words = new List<string>();
                for (int i = 2; i < args.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(args[i])) words.Add(args[i].Trim());
                }
                int stars = 0;
                int trailing;
                // Unlike ParseStart, set clamps an out-of-range star count into 0..3 instead of
                // treating it as part of the name.
                if (words.Count > 1 && int.TryParse(words[words.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out trailing))
                {
                    stars = Mathf.Clamp(trailing, 0, 3);
                    words.RemoveAt(words.Count - 1);
                }
                string joined = string.Join("", words).ToLowerInvariant();
                // atSea only changes the wording and the finish record; ParseBiome maps the same
                // words to SeaBiome.
                bool atSea = joined == "ocean" || joined == "sea" || joined == "crossing";
                int biome = ParseBiome(joined);
                if (biome < 0 || biome >= lap)
                {
                    return "surfprogress: name a biome (or its number, 1 = Meadows) and optionally stars, e.g. \"surfprogress set swamp\" or \"surfprogress set plains 1\".";
                }
                // Forcing 0 here means the loop below fills a single band.
                if (Plugin.LoopBiomes.Value <= 0) stars = 0;   // without looping, every checkpoint is a 0-star one
                var list = new List<string>();
                // Every band below the chosen star count is filled across the whole lap; the
                // chosen band is filled only up to the biome. With biome 2, 1 star and lap 7 this
                // gives 1:0 to 6:0, then 0:1, 1:1 and 2:1.
                for (int band = 0; band <= stars; band++)
                {
                    for (int i = 0; i < lap && (band < stars || i <= biome); i++)
                    {
                        // (0,0) is left out here for the same reason as in SaveCheckpoint:
                        // Checkpoints supplies it.
                        if (i == 0 && band == 0) continue;  // the start, always there
                        list.Add(i.ToString(CultureInfo.InvariantCulture) + ":" + band.ToString(CultureInfo.InvariantCulture));
                    }
                }
                player.m_customData.Remove(LandedKey());  // the finish is separate from the checkpoint list
                // Biome 0 with 0 stars leaves the list empty, so the key is removed rather than
                // stored as an empty string.
                if (list.Count > 0) player.m_customData[Key()] = string.Join(",", list);
                else player.m_customData.Remove(Key());
                // Past the sea the finish at this star count counts as reached.
                if (biome > 4 || (biome == 4 && !atSea))
                    SaveLanded(player, stars);
                // Marks the first run as done so that set never triggers the dream or the nudge.
                player.m_customData[FirstRunKey] = "1";  // no nudge, no dream: it is a test character
                int allowed = AllowedBiomes(lap);
                // allowed is at least 1 here, so allowed - 1 is always a valid Defaults index.
                string note = biome >= allowed ? " (this world only lets runs reach the " + Biomes.Defaults[allowed - 1].Name + " until its bosses are beaten; Ignore Boss Gate opens the rest)" : "";
                return "surfprogress: checkpoints in this world now run up to " + Describe(biome, stars, atSea) + note + ".";
            }

            if (text.Length > 0)
            {
                return "surfprogress: use \"surfprogress\", \"surfprogress wipe\", \"surfprogress set <biome> [stars]\" or \"surfprogress dream\".";
            }

            int allowedNow = AllowedBiomes(Lap());
            string firstRun = player.m_customData.ContainsKey(FirstRunKey) ? "done" : "still to come";
            // This lists checkpoints up to lap, not allowedNow, so ones beyond the boss gate still
            // show.
            return "surfprogress: checkpoints in this world: " + ListCheckpoints(player, Lap())
                + ". Runs here reach the " + Biomes.Defaults[allowedNow - 1].Name + ". First-run dream: " + firstRun + ".";
        }

        private static int ParseBiome(string text)
        {
            // Spaces, underscores and hyphens are stripped, so "black-forest" matches the same
            // biome as "Black Forest".
            string cleaned = text.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            int asNumber;
            if (int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out asNumber)) return asNumber - 1;
            if (cleaned == "ocean" || cleaned == "sea" || cleaned == "crossing") return SeaBiome;
            for (int i = 0; i < Biomes.Defaults.Length; i++)
            {
                string full = Biomes.Defaults[i].Name.Replace(" ", "").ToLowerInvariant();
                if (cleaned.Length >= 3 && full.StartsWith(cleaned)) return i;
            }
            return -1;
        }
    }
}
