/*
 * Drives the surfprobe and surfcompare console commands against a spawned Greydwarf. The probe
 * must report the biome, weather and creature and point to the log. Compare must stand an armed
 * copy beside the creature, log it, switch off on a second call and remove itself after 90 s. It
 * must also refuse when no creature is in view.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>`surfprobe` and `surfcompare` from the console.</summary>
    public class ProbeTests
    {
        [Fact]
        public void ProbeLogsTheSpotAndTheCreatureNearby()
        {
            Play.Fresh();
            Play.Type("spawn Greydwarf");
            string said = Play.Type("surfprobe");
            Assert.Contains("biome Meadows, environment 'Clear'", said);
            Assert.Contains("creature Greydwarf '$enemy_greydwarf' level 1", said);
            Assert.Contains("surfprobe: written to the BepInEx log", said);
        }

        [Fact]
        public void CompareStandsTheCopyBesideTheCreatureThenTakesItAway()
        {
            Play.Fresh();
            Play.Type("spawn Greydwarf");
            Character real = Character.GetAllCharacters().Single(c => !(c is Player));
            Assert.Contains("the minigame's Greydwarf is beside the real one for 90 s", Play.Type("surfcompare"));
            Transform copy = GameObject.Find("SurfCompare").transform.Find("Greydwarf_SurfPicture(Clone)");
            // The copy stands 2.08 m along the creature's right, within 1 cm.
            Assert.True(Vector3.Distance(copy.position, real.transform.position + real.transform.right * 2.08f) < 0.01f);
            Assert.NotNull(copy.Find("Visual/RightHand").GetChild(0).GetComponentInChildren<MeshRenderer>());   // armed
            Assert.Contains("[surfcompare] Greydwarf(Clone) now:", Play.Frames(100));
            Assert.Contains("surfcompare: off.", Play.Type("surfcompare"));
            Play.Frames(1);
            Assert.Null(GameObject.Find("SurfCompare"));
            Play.Type("surfcompare");
            // 90 s at 30 frames a second is 2700 frames, and one more frame lets the timed removal
            // take effect.
            Play.Frames(90 * 30 + 1);
            Assert.Null(GameObject.Find("SurfCompare"));
        }

        [Fact]
        public void CompareRefusesWithNothingInView()
        {
            Play.Fresh();
            Play.Type("spawn Greydwarf");
            // Turning 180 degrees leaves the Greydwarf behind the player, and the frame lets the
            // view follow before the command looks.
            Play.Type("turn 180");
            Play.Frames(1);
            Assert.Contains("surfcompare: look at a creature within 40 m first.", Play.Type("surfcompare"));
            Assert.Null(GameObject.Find("SurfCompare"));
        }
    }
}
