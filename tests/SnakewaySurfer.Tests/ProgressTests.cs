/*
 * Checks the per-world run records behind surfprogress: listing, setting, wiping and the refusals.
 * Say calls Progress.Command directly with the whole console line split into arguments, command
 * name first, so a test can read the player's custom data straight after. Records sit under keys
 * ending in the world's name, or in its UID when the name is empty.
 */
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>`surfprogress` and the per-world records it shows, sets and wipes.</summary>
    public class ProgressTests
    {
        static string Say(Player p, params string[] args) => Progress.Command(p, args);

        [Fact]
        public void FromTheConsole()
        {
            Play.Fresh();
            // A fresh world has only the Meadows checkpoint and no boss keys, so runs reach only
            // the Meadows.
            Assert.Contains("checkpoints in this world: Meadows. Runs here reach the Meadows. First-run dream: still to come.", Play.Type("surfprogress"));
            Assert.Contains("now run up to Mountains (2 stars)", Play.Type("surfprogress set mountains 2"));
            string now = Play.Type("surfprogress");
            Assert.Contains("Mountains (1 star), Plains (1 star)", now);
            Assert.Contains("Mountains (2 stars). Runs here reach the Meadows. First-run dream: done.", now);
            // The menu starts at the furthest checkpoint the boss gate lets a run reach.
            Play.Type("surfsup");
            Play.Frames(60);
            Assert.Contains("\"Meadows (2 stars)\\n0 m", Play.Type("screen"));
            // Changing records while a run is on is refused.
            Assert.Contains("Stop the run first.", Play.Type("surfprogress"));
            Play.Type("press Escape");
            Play.Frames(90);
            // The pattern needs at least one erased record, which the set above guarantees.
            Assert.Matches("erased [1-9][0-9]* SnakewaySurfer record", Play.Type("surfprogress wipe"));
            Assert.Contains("in this world: Meadows. Runs here reach the Meadows. First-run dream: still to come.", Play.Type("surfprogress"));
            Assert.Contains("surfprogress: use \"surfprogress\", \"surfprogress wipe\"", Play.Type("surfprogress bogus"));
            Player.m_localPlayer = null;
            Assert.Contains("Load into a world first.", Play.Type("surfprogress"));
        }

        [Fact]
        public void SetClampsStarsAndMarksTheLandingPastTheSea()
        {
            Player p = Play.Fresh();
            var data = p.m_customData;
            Say(p, "surfprogress", "set", "plains", "7");
            // Seven stars are clamped to 3, and every biome before the Plains gets a 3-star
            // checkpoint; a start past the sea also writes the Landed record.
            Assert.EndsWith(",0:3,1:3,2:3,3:3,4:3", data["SnakewaySurfer.Checkpoints.Example"]);
            Assert.Equal("3", data["SnakewaySurfer.Landed.Example"]);
            Assert.Contains("the Ocean (1 star)", Say(p, "surfprogress", "set", "sea", "1"));
            Assert.False(data.ContainsKey("SnakewaySurfer.Landed.Example"));
            Say(p, "surfprogress", "set", "meadows");
            // Setting the Meadows, the start every world has, removes the checkpoint record
            // entirely.
            Assert.False(data.ContainsKey("SnakewaySurfer.Checkpoints.Example"));
            Assert.Contains("name a biome", Say(p, "surfprogress", "set", "deepnorth"));   // past the lap of 6
        }

        [Fact]
        public void RecordsAreKeyedByTheWorldsName()
        {
            Player p = Play.Fresh();
            Say(p, "surfprogress", "set", "swamp");
            ZNet.instance.m_worldName = "Other";
            Assert.Contains("checkpoints in this world: Meadows.", Say(p, "surfprogress"));
            // With an empty world name the key falls back to the world UID, here 42.
            ZNet.instance.m_worldName = "";
            ZNet.instance.m_worldUID = 42;
            Say(p, "surfprogress", "set", "2");
            Assert.Equal("1:0", p.m_customData["SnakewaySurfer.Checkpoints.42"]);
            ZNet.instance.m_worldName = "Example";
            Assert.Contains("Meadows, Black Forest, Swamp.", Say(p, "surfprogress"));
        }

        [Fact]
        public void WipeCountsOnlyThisPluginsKeys()
        {
            Player p = Play.Fresh();
            Say(p, "surfprogress", "set", "swamp");   // checkpoints and the first run
            p.m_customData["SnakewaySurfer.Checkpoints.Other"] = "1:0";
            p.m_customData["OtherMod.SnakewaySurfer"] = "x";
            p.m_customData["snakewaysurfer.lower"] = "x";
            // Three keys are counted: the two records written by the set above plus the one added
            // for Other; the key that only contains the name and the lower-case one survive.
            Assert.Contains("erased 3 SnakewaySurfer record(s)", Say(p, "surfprogress", "wipe"));
            Assert.Equal(new[] { "OtherMod.SnakewaySurfer", "snakewaysurfer.lower" }, p.m_customData.Keys);
        }
    }
}
