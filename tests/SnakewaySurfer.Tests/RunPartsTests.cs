/*
 * Drives short, unfailing runs through each part of a run and watches its private state. Quick
 * turns off the boss gate and the dream, makes the player invincible and sets the game speed to 8.
 * Get, Set and Call reach fields and methods by name, on the running game or on objects read from
 * it. The tests steer through crypts and mud banks, check where crypts and traders are planned,
 * find places and lava by the track, shop with banked coins, sail the ocean crossing and replay
 * the first-run dream.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static SnakewaySurfer.Tests.Play;

namespace SnakewaySurfer.Tests
{
    /// <summary>Dungeons, traders, places, the ocean crossing and the dream inside a run.</summary>
    public class RunPartsTests
    {
        static readonly string[] Quick = { "Ignore Boss Gate = true", "Game Speed = 8", "Invincible = true", "First-Run Dream = false" };

        [Fact]
        public void CryptEnteredAndLeft()
        {
            Player p = Play.Fresh(Quick);
            Play.Type("surfsup black");
            object crypt = Get("m_crypt");
            // Corners holds the z of each turn in the chamber, and Dirs the side of each turn, a
            // positive value being answered with D.
            var corners = (List<float>)Get(crypt, "Corners");
            var dirs = (List<int>)Get(crypt, "Dirs");
            string log = "";
            // The loop ends as soon as the game's crypt is no longer the one read at the start,
            // that is once the run has left it, or after 3000 frames.
            for (int f = 0; f < 3000 && Get("m_crypt") == crypt; f++)
            {
                // A press toward the opening as each corner comes up.
                float z = (float)Get("m_z");
                int i = corners.FindIndex(c => c > z);
                // The next corner is the first still ahead of z, and a press is sent only on even
                // frames and only once that corner is less than 8 m away.
                bool turn = f % 2 == 0 && i >= 0 && corners[i] - z < 8f;
                log += Play.Frames(1, turn ? new[] { dirs[i] > 0 ? KeyCode.D : KeyCode.A } : new KeyCode[0]);
                // Every turn must be taken in time, since a crash into a chamber wall would show
                // in the banner.
                Assert.DoesNotContain("wall of a burial chamber", (string)Get("m_banner"));
            }
            Assert.Contains("Dungeon spoils: Surtling core.", log);
            Assert.Contains("Out of the burial chamber", log);
            Assert.Equal(1, p.GetInventory().CountItems("$item_surtlingcore"));
        }

        [Fact]
        public void MudBanksHoldTheRunnerUntilDugThrough()
        {
            Play.Fresh(Quick);
            Play.Type("surfsup swamp");
            object crypt = Get("m_crypt");
            var corners = (List<float>)Get(crypt, "Corners");
            var dirs = (List<int>)Get(crypt, "Dirs");
            var banks = ((IList)Get("m_digs")).Cast<object>().ToList();
            Assert.True(banks.Count > 1);
            object holding = null;
            for (int f = 0; f < 3000 && banks.Exists(b => (int)Get(b, "Hits") < 3); f++)
            {
                // A bank that stopped the runner holds her there on every frame until it is dug through.
                float z = (float)Get("m_z");
                // A bank at Z 100 must keep z at exactly 97.8 for as long as its Hits stay below
                // 3.
                if (holding != null && (int)Get(holding, "Hits") < 3) Assert.Equal((float)Get(holding, "Z") - 2.2f, z);
                holding = banks.Find(b => (float)Get(b, "Z") - 2.2f == z);
                int i = corners.FindIndex(c => c > z);
                bool turn = f % 2 == 0 && i >= 0 && corners[i] - z < 8f;
                // While held, Space on every tenth frame digs at the bank; otherwise the same
                // corner steering as in the crypt applies.
                Play.Frames(1, holding != null && f % 10 == 0 ? new[] { KeyCode.Space } : turn ? new[] { dirs[i] > 0 ? KeyCode.D : KeyCode.A } : new KeyCode[0]);
            }
            // Every bank must end dug through with exactly 3 hits.
            Assert.All(banks, b => Assert.Equal(3, (int)Get(b, "Hits")));
        }

        [Theory]
        [InlineData("black", 500, "A burial chamber from 160 to 600 m", false)]   // the stretch before the crypt is behind the horizon
        [InlineData("black", 2000, "A burial chamber from 520 to 1096 m", true)] // as long as a crypt gets, a trader before it
        [InlineData("black", 100, null, false)]  // too short before the Elder's approach
        [InlineData("meadows", 500, null, true)] // no dungeon there
        public void WhereCryptsAndTradersArePlanned(string start, int length, string crypt, bool trader)
        {
            Play.Fresh(Quick.Append("Biome Length = " + length).ToArray());
            string log = Play.Type("surfsup " + start);
            if (crypt != null) Assert.Contains(crypt, log);
            else Assert.Null(Get("m_crypt"));
            Assert.Equal(trader, log.Contains("Haldor trades by the track"));
        }

        [Fact]
        public void PlacesAndLavaByTheTrack()
        {
            Play.Fresh(Quick.Concat(new[] { "Loop Biomes = 7", "Dungeons = false" }).ToArray());
            Play.Type("surfsup ashlands");
            bool sight = false, lava = false;
            for (int f = 0; f < 200 && !(sight && lava); f++)
            {
                Play.Frames(1);
                // Sight areas and lava hazards may come up on different frames, so both are
                // collected until each has appeared once.
                sight |= ((IList)Get("m_sightAreas")).Count > 0;
                foreach (object t in (IList)Get("m_things")) lava |= ((string)Get(t, "CrashText")).Contains("lava in the Ashlands");
            }
            Assert.True(sight);
            Assert.True(lava);
        }

        [Fact]
        public void ShopSellsForBankedCoins()
        {
            Player p = Play.Fresh(Quick);
            p.m_customData["SnakewaySurfer.Bank"] = "10";   // kept from earlier runs
            Play.Type("surfsup");
            for (int f = 0; f < 2000 && !(bool)Get("m_shopOpen"); f++) Play.Frames(1);
            Assert.Contains("1-3 or click to buy", Play.Type("screen"));
            // Opening the shop banks this run's coins: the 10 kept plus what was collected.
            Assert.Equal((10 + (int)Get("m_coins")).ToString(), p.m_customData["SnakewaySurfer.Bank"]);   // this run's coins go in
            object first = ((IList)Get("m_shopStock"))[0];
            int price = (int)Get(first, "Price");
            string id = (string)Get(first, "Id");
            // The bank is then rewritten to one coin short of the first item's price, so pressing
            // 1 must change nothing.
            p.m_customData["SnakewaySurfer.Bank"] = (price - 1).ToString();
            Play.Frames(20);
            Play.Type("press 1");
            Play.Frames(2);
            Assert.Equal((price - 1).ToString(), p.m_customData["SnakewaySurfer.Bank"]);   // too few coins
            p.m_customData["SnakewaySurfer.Bank"] = (price + 5).ToString();
            Play.Type("press 1");
            Play.Frames(2);
            // With price + 5 coins the purchase leaves exactly 5 and records the item's id among
            // the abilities.
            Assert.Equal("5", p.m_customData["SnakewaySurfer.Bank"]);
            Assert.Equal(id, p.m_customData["SnakewaySurfer.Abilities"]);
            Play.Type("press space");
            Play.Frames(30);
            Assert.False((bool)Get("m_shopOpen"));
            Assert.True((float)Get("m_speed") > 0f);
        }

        [Fact]
        public void DungeonLootTakesTheFirstItemThereIsOncePerCooldown()
        {
            Player p = Play.Fresh();
            // The first name in the pipe-separated list that exists is given, so NoSuchOre is
            // skipped and two Crystals go in; the Obsidian call right after returns null because
            // the cooldown holds.
            Assert.Equal("Crystal x2", Rewards.GiveDungeonLoot(p, "NoSuchOre|Crystal|Obsidian", 2));
            Assert.Equal(2, p.GetInventory().CountItems("$item_crystal"));
            Assert.Null(Rewards.GiveDungeonLoot(p, "Obsidian", 1));
        }

        [Fact]
        public void CrossingReachesTheFarShore()
        {
            Player p = Play.Fresh(Quick.Append("Ocean Length = 300").ToArray());
            Play.Type("surfsup ocean");
            string log = "";
            // The ballista fires along the bow while the throw key is held.
            for (int f = 0; f < 4000 && !log.Contains("Landed on the Plains"); f++) log += Play.Frames(1, KeyCode.Mouse0);
            Assert.Contains("Boarding the longship", log);
            Assert.Contains("The serpent of the deep is beaten", log);
            Assert.Contains("Landed on the Plains", log);
            Assert.True(Progress.Landed(p, 0, 4));
        }

        [Fact]
        public void SailSpeedAgainstTheWind()
        {
            Play.Fresh(Quick);
            Play.Type("surfsup ocean");
            // Factor sets the wind angle against a heading of 0 and reads the speed factor the
            // game computes from it.
            float Factor(float wind) { Set("m_windAngle", wind); return (float)Call("WindAngleFactor"); }
            Set("m_heading", 0f);
            Assert.Equal(0.7f, Factor(0f), 3);    // running before the wind
            Assert.Equal(1f, Factor(90f), 3);     // across it
            Assert.Equal(0f, Factor(180f), 3);    // head to wind
        }

        [Fact]
        public void SurfprogressDreamBringsTheDreamBack()
        {
            Player p = Play.Fresh();
            p.m_customData[Progress.FirstRunKey] = "1";
            Play.Type("surfprogress dream");
            Play.Type("surfsup");
            Play.Frames(60);
            Assert.Contains(SurfGame.FirstDream[0], Play.Type("screen"));
            // The dream shows over the game's loading screen, which must be hidden again after
            // Space ends it.
            Assert.True(Hud.instance.m_loadingScreen.gameObject.activeSelf);
            Play.Frames(200);
            Assert.Contains(SurfGame.FirstDream[1], Play.Type("screen"));
            Play.Type("press space");
            Play.Frames(90);
            Assert.False(Hud.instance.m_loadingScreen.gameObject.activeSelf);
        }
    }
}
