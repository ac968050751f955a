/*
 * Plays whole runs started with surfsup and checks the start parser, the menu, lives, rewards and
 * how the player is held. Until steps one frame at a time, at most 3000 frames, until the game's
 * state reads the named value. Count adds up every stack in the inventory, so a reward of one item
 * shows as a rise of one. Hits, regen and state are reached by name through Get, Set and Call on
 * the active game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using static SnakewaySurfer.Tests.Play;

namespace SnakewaySurfer.Tests
{
    /// <summary>`surfsup`, a whole run; the player held while it is on.</summary>
    public class RunTests
    {
        static void Until(string state) { for (int n = 0; n < 3000 && Get("m_state").ToString() != state; n++) Play.Frames(1); }
        static int Count(Player p) { int n = 0; foreach (var i in p.GetInventory().GetAllItems()) n += i.m_stack; return n; }

        [Fact]
        public void RunFromTheConsole()
        {
            // Two lives and a 5 s minimum for food let a run that only crashes still earn the food
            // item counted below.
            Player p = Play.Fresh("[1 - Run]", "Lives = 2", "Traders = false", "[2 - Rewards]", "Min Run Seconds For Food = 5");
            int food = Count(p);
            Assert.Contains("this world's run reaches the Meadows", Play.Type("surfsup"));
            Assert.Contains("You're already surfing.", Play.Type("surfsup"));
            Until("Running");   // the first-run dream, then the countdown
            Assert.Contains("\"Meadows\\n0 m   ·   0 coins   ·   9.0 m/s   ·   lives 2\"", Play.Type("screen"));
            Play.Type("press a");
            Play.Frames(10);
            // From the starting lane, a press of A moves the runner to lane 0.
            Assert.Equal(0, Get("m_lane"));
            Play.Type("press space");
            Play.Frames(3);
            Assert.True((float)Get("m_y") > 0f);
            Until("Crashed");
            string crash = Play.Type("screen");
            Assert.Contains("Run skill +", crash);
            Assert.Contains("Found along the way: ", crash);
            Assert.Contains("Space: run again     R: retry Meadows", crash);
            Assert.True(p.m_skills.GetSkill(Skills.SkillType.Run).m_level >= 1f);
            // The crash pays the food reward as a single item, raising the stack count by one.
            Assert.Equal(food + 1, Count(p));
            Play.Type("press Escape");
            Play.Frames(2);
            Assert.Null(SurfGame.Active);
            Assert.True(p.m_customData.ContainsKey(Progress.FirstRunKey));
        }

        [Fact]
        public void ParseStartFormsAndRefusals()
        {
            Player p = Play.Fresh();
            string err = null;
            bool sea = false, named = false;
            (int, int)? Parse(string line) => Progress.ParseStart(p, line.Split(' '), 6, out err, out named, out sea);
            Assert.Contains("Unknown start \"nowhere\".", Play.Type("surfsup nowhere"));
            Assert.Contains("You can't reach the Plains yet: defeat Moder in this world first.", Play.Type("surfsup plains"));
            Assert.Null(Parse("surfsup 2 5"));   // stars past 3 join the name
            Assert.StartsWith("Unknown start \"2 5\"", err);
            Assert.Null(Parse("surfsup me"));    // a prefix needs 3 letters
            ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
            // Eikthyr's key opens the way to the Black Forest, but a start there also needs a
            // saved checkpoint.
            Assert.Null(Parse("surfsup black forest"));
            Assert.StartsWith("No checkpoint at Black Forest yet.", err);
            Progress.SaveCheckpoint(p, 1, 1);
            Assert.Equal((1, 1), Parse("surfsup bla 1"));
            Assert.True(named);
            Assert.Equal((1, 1), Parse("surfsup"));   // the latest: more stars win
            Assert.False(named);
            Plugin.IgnoreBossGate.Value = true;
            Assert.Equal((4, 2), Parse("surfsup sea 2"));
            // With the gate ignored the sea can be named; it comes back as biome 4 with the sea
            // flag set.
            Assert.True(sea);
            Assert.Null(Parse("surfsup deep north"));   // past the lap even with the gate open
            Player.m_localPlayer = null;
            Assert.Contains("Load into a world first.", Play.Type("surfsup"));
        }

        [Fact]
        public void MenuPicksTheStartAndTheDifficulty()
        {
            Play.Fresh("[9 - Debug]", "Ignore Boss Gate = true");
            Play.Type("surfprogress set swamp");
            Play.Type("surfsup");
            Play.Frames(30);
            Assert.Contains("Where to?", Play.Type("screen"));
            // The menu opens at the furthest checkpoint, Swamp; Tab steps the difficulty to 2, and
            // A moves the choice one back, to the Black Forest.
            Play.Type("press Tab");
            Play.Frames(2);
            Assert.Equal(2, Plugin.Difficulty.Value);
            Play.Type("press a");
            Play.Frames(2);
            Play.Type("press Return");
            Until("Running");
            // The Black Forest at Difficulty 2 runs at 10.4 m/s, against the 9.0 of the Meadows
            // run at default settings.
            Assert.Contains("\"Black Forest\\n0 m   ·   0 coins   ·   10.4 m/s   ·   lives 2\"", Play.Type("screen"));
        }

        [Theory]
        [InlineData(0, 3, 5)]
        [InlineData(2, 1, 1)]
        public void LivesByDifficulty(int level, int lives, int start)
        {
            Play.Fresh("[1 - Run]", "Difficulty = " + level, "Lives = " + lives);
            Assert.Equal(start, Plugin.StartLives);
        }

        [Fact]
        public void GrantCapsTheXpAndKeepsFoodToItsCooldown()
        {
            Player p = Play.Fresh();
            Player other = new GameObject("Other").AddComponent<Player>();
            var biomes = new List<BiomeDef>();
            for (int i = 0; i < Biomes.Defaults.Length; i++) biomes.Add(Plugin.BiomeConfig(i));
            string first = Rewards.Grant(p, 0f, 0, 1000f, biomes);
            // Runs of 1000 s and 300 s give the same first line, so the reward stops growing by
            // 300 s.
            Assert.Equal(Rewards.Grant(other, 0f, 0, 300f, biomes).Split('\n')[0], first.Split('\n')[0]);
            Assert.Contains("Found along the way: ", first);
            // With no config the food needs 30 s, so a 10 s run earns none, and the 60 s run right
            // after falls within the 30-minute cooldown the first grant started.
            Assert.EndsWith("Run at least 30 seconds to earn food", Rewards.Grant(p, 0f, 0, 10f, biomes));
            Assert.EndsWith("Next food reward in 30 min", Rewards.Grant(p, 0f, 0, 60f, biomes));
            // A last-food time in the future must not block food.
            p.m_customData["SnakewaySurfer_LastFoodUtc"] = DateTime.UtcNow.AddDays(1).Ticks.ToString();   // the clock went back
            Assert.Contains("Found along the way: ", Rewards.Grant(p, 0f, 0, 60f, biomes));
        }

        [Fact]
        public void AHitCostsALifeRegenBringsItBackAndTheLastOneCrashes()
        {
            Play.Fresh("[1 - Run]", "Lives = 2", "[3 - Look]", "First-Run Dream = false");
            Play.Type("surfsup");
            Until("Running");
            object thing = Activator.CreateInstance(typeof(SurfGame).GetNestedType("Thing", BindingFlags.NonPublic));
            // Hit clears m_hurtTime first so that each call counts; the bare call below shows what
            // the hurt window does without that.
            void Hit() { Set("m_hurtTime", 0f); Call("Hit", thing, "a log"); }
            Hit();
            Assert.Equal(1, Get("m_lives"));
            Call("Hit", thing, "a log");   // the hurt window swallows it
            Assert.Equal(1, Get("m_lives"));
            Call("UpdateRegen", 46f);      // a life comes back in 45 s on Normal
            // 46 s of regen is past the 45 s a life takes, so the count goes from 1 back to 2.
            Assert.Equal(2, Get("m_lives"));
            Hit();
            Hit();
            // Two hits from 2 lives crash the run, and the text of the last hit becomes the crash
            // text.
            Assert.Equal("Crashed", Get("m_state").ToString());
            Assert.Equal("a log", Get("m_crashText"));
        }

        [Fact]
        public void PlayerIsHeldWhileTheRunIsOn()
        {
            Player p = Play.Fresh("[3 - Look]", "First-Run Dream = false");
            Play.Type("surfsup");
            Until("Running");
            Vector3 at = p.transform.position;
            Play.Frames(30, KeyCode.W);
            Assert.Equal(at, p.transform.position);
            Assert.Contains("helmet shown: HelmetDverger", Play.Type("player"));
            Assert.Equal(p.m_runSpeed, p.m_zanim.m_floats[Character.s_forwardSpeed]);
            // During the run the camera is lifted above 3000 m; after Escape it is back below 1000
            // and W moves the player again.
            Assert.True(Camera.main.transform.position.y > 3000f);
            Play.Type("press Escape");
            Play.Frames(2);
            Play.Frames(30, KeyCode.W);
            Assert.True(p.transform.position.z > at.z + 1f);
            Assert.Contains("helmet shown: HelmetLeather", Play.Type("player"));
            Assert.True(Camera.main.transform.position.y < 1000f);
        }
    }
}
