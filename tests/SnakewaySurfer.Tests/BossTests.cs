/*
 * Plays surf runs through the Play helpers to check boss fights: a boss coming once all its items
 * are picked up, the spear fight, the checkpoint a beaten boss saves, the gate that limits biomes
 * by the bosses beaten in the world, resuming at a ward stone, and the boss rush. Each test starts
 * from Play.Fresh with config lines and starts a run by typing a console command. It then steps
 * frames, sometimes with held keys, and reads the run's state by field name, along with the
 * banner, the screen text and the saved progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static SnakewaySurfer.Tests.Play;

namespace SnakewaySurfer.Tests
{
    /// <summary>Bosses, camps and checkpoints inside a run.</summary>
    public class BossTests
    {
        /// <summary>
        /// The run's first segment; the tests read its Start and End.
        /// </summary>
        static object Seg0 => ((IList)Get("m_segments"))[0];
        /// <summary>
        /// Settings that keep the tests short: the boss gate is off, the game runs 8 times faster,
        /// biomes are short, there is no first-run dream, and the player cannot die.
        /// </summary>
        static readonly string[] Quick = { "Ignore Boss Gate = true", "Game Speed = 8", "Biome Length = 100", "First-Run Dream = false", "Invincible = true" };

        static void Start(string line)
        {
            Play.Type(line);
            // After 300 frames without reaching Running this gives up without failing, so the
            // asserts that follow are what fail.
            for (int n = 0; n < 300 && Get("m_state").ToString() != "Running"; n++) Play.Frames(1);
            Play.Frames(1);
        }

        [Fact]
        public void EikthyrIsSummonedFoughtAndBeatenFromSurfsup()
        {
            Play.Fresh(Quick);
            Start("surfsup meadows");
            string seen = "";
            bool named = false;
            // This stops when the camp menu opens after the fight, or after 3000 frames.
            for (int n = 0; n < 3000 && !(bool)Get("m_campMenu"); n++)
            {
                // Into the lane of the next trophy or spear; the spear flies when Eikthyr is in line.
                var keys = new List<KeyCode>();
                foreach (object t in (IList)Get("m_things"))
                    if (Get(t, "Kind").ToString() is "Item" or "BossHit" && Math.Abs((float)Get(t, "Z") - (float)Get("m_z") - 10f) < 50f)
                    {
                        int to = (int)Get(t, "Lane"), lane = (int)Get("m_lane");
                        // A lane key is added only on even frames, so each key goes down and comes
                        // up again, and the player moves one lane per press.
                        if (to != lane && n % 2 == 0) keys.Add(to < lane ? KeyCode.A : KeyCode.D);
                        break;
                    }
                // A spear is thrown only while one is held and the boss is within 1 unit of the
                // player sideways; before the throw, the screen must name the left mouse button.
                if ((int)Get("m_spears") > 0 && n % 2 == 0 && Mathf.Abs(((GameObject)Get("m_bossGo")).transform.localPosition.x - (float)Get("m_x")) < 1f)
                {
                    named |= Play.Type("screen").Contains("\"Left mouse\"");
                    keys.Add(KeyCode.Mouse0);
                }
                // Lives drop to 1 on the camp's first frame, so the later check for 3 shows that
                // the fire restored them.
                if ((bool)Get("m_camping") && (float)Get("m_campT") == 0f) Set("m_lives", 1);
                seen += Play.Frames(1, keys.ToArray());
            }
            Assert.True(named);
            Assert.Contains("Boss fight: Eikthyr (Eikthyr, scale 1.00, 0 stars).", seen);
            Assert.Contains("Beat Eikthyr; checkpoint 1:0.", seen);
            Play.Frames(30);
            Assert.Equal(3, Get("m_lives"));   // restored at the fire
            Assert.Contains("\"Open your eyes\"", Play.Type("screen"));
            // Pressing d and then space leaves the camp and ends the run, which the null Active
            // confirms.
            Play.Type("press d");
            Play.Frames(2);
            Play.Type("press space");
            Play.Frames(3);
            Assert.Null(SurfGame.Active);
            Assert.Contains("checkpoints in this world: Meadows, Black Forest.", Play.Type("surfprogress"));
        }

        [Fact]
        public void TheGateFollowsTheBossesBeatenInThisWorld()
        {
            Player p = Play.Fresh("First-Run Dream = false");
            // No boss keys in the world lets only the first biome through.
            Assert.Equal(1, Progress.AllowedBiomes(6));
            ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");   // Eikthyr's is missing: the furthest counts
            Assert.Equal(3, Progress.AllowedBiomes(6));
            Start("surfsup");
            // The helper builds a segment for the given biome at distance 0 and asks which boss it
            // gets.
            BossDef Boss(int biome) => (BossDef)Call("BossFor", Call("NewSegment", 0f, biome, 0, false, false));
            Assert.Equal("The Elder", Boss(1).Name);
            Assert.Null(Boss(2));   // Bonemass lives on in this world: no fight with her in the run
            p.m_uniques.Add("defeated_goblinking");   // the player's own key counts too
            Assert.Equal(6, Progress.AllowedBiomes(6));
        }

        [Fact]
        public void TheBossComesOnlyWithAllItsItems()
        {
            Play.Fresh(Quick);
            Start("surfsup swamp");
            // Nine pickups show the count in the banner, and the segment stays endless (End at
            // float.MaxValue) until the boss is called.
            for (int i = 1; i < 10; i++) Call("PickedUpItem");
            Play.Frames(1);
            Assert.Equal("Withered bone 9/10", Get("m_banner"));
            Assert.Equal(float.MaxValue, Get(Seg0, "End"));
            Call("PickedUpItem");
            Play.Frames(1);
            Assert.Equal("Bonemass approaches!", Get("m_banner"));
            Assert.NotEqual(float.MaxValue, Get(Seg0, "End"));
            // The test waits until m_summon is no longer negative, which is when the summon items
            // are laid out.
            for (int n = 0; n < 300 && (float)Get("m_summon") < 0f; n++) Play.Frames(1);
            Assert.Equal(6, ((IList)Get("m_summonItems")).Count);   // ten bones, six shown
        }

        [Fact]
        public void TheWardStoneIsWhereCStartsAgain()
        {
            Player p = Play.Fresh(Quick);
            Start("surfsup meadows");
            // The test polls for up to 100 frames until the run has saved a resume point.
            for (int n = 0; n < 100 && !Progress.Resume(p, out _, out _, out _, out _, out _); n++) Play.Frames(1);
            Progress.Resume(p, out int biome, out int stars, out bool sea, out int items, out float along);
            Assert.Equal((0, 0, false, 0, 50f), (biome, stars, sea, items, along));   // lit halfway
            Progress.SaveResume(p, 1, 0, false, 0, 10f);   // a stone in another biome
            Call("Crash", "test");
            Play.Frames(30);
            // A resume point in another biome gives no option to start from the checkpoint, and
            // pressing c leaves the run crashed.
            Assert.DoesNotContain("C: from the checkpoint", Play.Type("screen"));
            Play.Type("press c");
            Play.Frames(2);
            Assert.Equal("Crashed", Get("m_state").ToString());
            Progress.SaveResume(p, 0, 0, false, 2, 60f);   // both trophies held
            Play.Frames(1);
            Assert.Contains("C: from the checkpoint", Play.Type("screen"));
            Start("press c");
            // With 60 saved as the distance along, the segment starts at -60, so the run picks up
            // 60 into the biome with both trophies and quiet ground up to the boss.
            Assert.Equal(-60f, Get(Seg0, "Start"));
            Assert.Equal(2, Get("m_items"));
            Assert.True((bool)Get("m_quietToBoss"));
        }

        [Fact]
        public void TheThirdHitSavesTheNextCheckpointOrCarriesTheRushOn()
        {
            Player p = Play.Fresh(Quick);
            Start("surfsup mountains 3");
            string Beat(object seg)
            {
                Call("StartBoss", seg);
                for (int i = 0; i < 3; i++) Call("BossHit");
                return (string)Get("m_banner");
            }
            // Beating Moder in biome 3 at 3 stars saves the next biome (4) at the same stars as a
            // checkpoint, and the banner names it.
            Assert.Equal("Moder defeated!\nCheckpoint: the Ocean (3 stars)", Beat(Call("NewSegment", 0f, 3, 3, true, false)));
            Assert.Contains((4, 3), Progress.Checkpoints(p));
            Assert.True((bool)Get(Call("Following", Call("NewSegment", 0f, 5, 3, true, false)), "Rush"));   // past the lap at 3 stars
            // In the rush each win names the next boss, and the last win gives the shoes instead
            // of a checkpoint.
            Assert.Equal("Eikthyr defeated!\nNext: The Elder", Beat(Call("RushSegment", 0f, 0, 0)));
            Assert.StartsWith("Boss rush complete!\nYou earned the Golden Surfer Shoes!", Beat(Call("RushSegment", 0f, 5, 5)));
            Assert.Equal(1, p.GetInventory().CountItems("Golden Surfer Shoes"));
            Assert.Equal(2, Progress.Checkpoints(p).Count);   // a rush saves none
        }
    }
}
