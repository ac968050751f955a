/*
 * Runs two xUnit tests against a freshly started game. The first types surfprobe and surfsup and
 * checks the printed text for the heightmap material, the diffuse texture array and the track's
 * ground texture. The second spawns a Greydwarf, runs surfcompare, and checks that the copy's
 * animator follows the real one's trigger and speed.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>The start's world: the terrain under the player and the creatures' animators.</summary>
    public class WorldTests
    {
        [Fact]
        public void TerrainReachesProbeAndRun()
        {
            Play.Fresh();
            string probe = Play.Type("surfprobe");
            Assert.Contains("terrain material 'Heightmap' shader 'Custom/Heightmap'", probe);
            Assert.Contains("_DiffuseArrayTex (Texture) = Texture2DArray '_DiffuseArrayTex' 16x16", probe);
            // The slices are kept for the process; drop them so this world's are read.
            typeof(SurfGame).GetField("s_slices", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The text returned by Frames(2) is appended, so output from the two frames after
            // surfsup is searched too.
            string run = Play.Type("surfsup") + Play.Frames(2);
            Assert.Contains("Terrain texture array _DiffuseArrayTex: 9 layers 16x16 RGBA32, average colours 0=(0.38,0.50,0.22)", run);
            Assert.Contains("Track: the game's dirt ground texture 'terrain_layer_5'", run);
        }

        [Fact]
        public void CompareMirrorsTheRealAnimator()
        {
            Play.Fresh();
            Play.Type("spawn Greydwarf");
            Assert.Contains("anim real idle(1.0) speed 1.00, picture idle(1.0); real params forward_speed=0.00", Play.Type("surfcompare"));
            // Single throws unless exactly one non-player character exists, so only the spawned
            // Greydwarf may be present.
            Animator real = Character.GetAllCharacters().Single(c => !(c is Player)).GetComponentInChildren<Animator>();
            // The copy's animator comes from the second child of the object named SurfCompare.
            Animator copy = GameObject.Find("SurfCompare").transform.GetChild(1).GetComponentInChildren<Animator>();
            AnimationClip[] clips = real.runtimeAnimatorController.animationClips;
            Assert.Equal(0.5f, AnimTiming.HitTime(clips.Single(c => c.name == "attack")));   // attack:1.2@0.5
            // The first clip is expected to have no hit time, which HitTime reports as -1.
            Assert.Equal(-1f, AnimTiming.HitTime(clips[0]));
            real.SetTrigger("attack");
            real.SetFloat("forward_speed", 3f);
            Play.Frames(8);
            Assert.True(real.GetCurrentAnimatorStateInfo(0).IsName("attack") && copy.GetCurrentAnimatorStateInfo(0).IsName("attack"));
            Assert.Equal(3f, copy.GetFloat("forward_speed"));
            Play.Frames(40);   // the attack plays once, then both are back at the entry state
            Assert.True(real.GetCurrentAnimatorStateInfo(0).IsName("idle") && copy.GetCurrentAnimatorStateInfo(0).IsName("idle"));
        }
    }
}
