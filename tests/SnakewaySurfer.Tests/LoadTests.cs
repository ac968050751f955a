/*
 * Boots the plug-in against a real config file and checks what it writes and patches. The first
 * test edits the file between two boots and expects an out-of-range value to be pulled back and
 * saved. It then expects every Harmony patch applied, the story object present, and a live run
 * stopped when the plug-in is destroyed. The second test seeds an old balance version and expects
 * only old defaults to move, and only once.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>The plug-in loads, with its config file.</summary>
    public class LoadTests
    {
        [Fact]
        public void TwoStartsWithTheFileEditedBetween()
        {
            Play.Fresh();
            string root = Host.Root, file = File.ReadAllText(Play.ConfigPath(root));
            foreach (string s in new[] { "1 - Run", "2 - Rewards", "2 - Keys", "3 - Look", "4 - Ravens", "4.1 - Meadows", "4.8 - Deep North", "9 - Debug" })
                Assert.Contains("[" + s + "]", file);
            Assert.Contains("Balance Version = 8", file);
            Assert.Equal(3, Plugin.StartLives);
            // Lives = 12 is over the range, so the second boot brings it down to 9 and writes 9
            // back to the file; at Difficulty 2 those 9 lives give a start of 8.
            Play.WriteConfig(root, "Lives = 12", "Difficulty = 2");
            Play.Boot(root);
            Assert.Equal(9, Plugin.Lives.Value);
            Assert.Equal(8, Plugin.StartLives);
            Assert.Contains("Lives = 9", File.ReadAllText(Play.ConfigPath(root)));
            // Every patch of the assembly holds, and the ravens' story has its object.
            foreach (var info in typeof(Plugin).Assembly.GetTypes().Select(t => t.GetCustomAttribute<HarmonyPatch>()?.info).Where(i => i != null))
                Assert.Contains(Plugin.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(info.declaringType, info.methodName)).Owners);
            Assert.NotNull(GameObject.Find("SnakewaySurfer_Story").GetComponent<SurfStory>());
            // Destroying the plug-in ends the run in progress.
            Play.Type("surfsup");
            Assert.NotNull(SurfGame.Active);
            Object.Destroy(Host.Plugin.gameObject);
            // Unity destroys objects at the end of the frame, so one frame must pass before the
            // run can be seen gone.
            Play.Frames(1);
            Assert.Null(SurfGame.Active);
        }

        [Fact]
        public void BalanceStepsMoveOnlyOldDefaults()
        {
            // The seeded values split in two: run levels, the Meadows landmarks, the Mountains
            // fallback flyers and the Leech schema are values a balance step replaces, while the
            // monster height and Boar are unknown to any step and must stay.
            Play.Fresh("[9 - Debug]", "Balance Version = 0", "[2 - Rewards]", "Run Levels Per Biome = 1", "[3 - Look]", "Monster Height = 5",
                "[4.1 - Meadows]", "Monsters = Boar", "Landmarks = Greyling: Spawner_GreydwarfNest", "[4.4 - Mountains]", "Flyers = " + Biomes.Defaults[3].FallbackFlyers,
                "[1 - Run]", "Creature Schemas = Leech: hurdle swarm waiter; Wolf: hurdle;Charred_Mage: waiter");
            Assert.Equal(0.08f, Plugin.RunLevelsPerBiome.Value);   // 1 -> 0.25 (step 1) -> 0.08 (step 4)
            Assert.Equal(5f, Plugin.MonsterHeight.Value);
            Assert.Equal("Boar", Plugin.BiomeConfig(0).Monsters);
            Assert.Equal("auto", Plugin.BiomeConfig(3).Flyers);
            Assert.Equal(Biomes.Defaults[0].Landmarks, Plugin.BiomeConfig(0).Landmarks);
            // Only the Leech entry is rewritten and two creatures are appended; the Wolf and
            // Charred_Mage entries keep their spacing as typed.
            Assert.Equal("Leech: hurdle swarm switcher behind; Wolf: hurdle;Charred_Mage: waiter; Fenring_Cultist: fire waiter; Charred_Archer: shooter waiter sideline",
                Plugin.CreatureSchemas.Value);
            // Each step runs once: the file now says 8, so the old default stays on the next start.
            Play.WriteConfig(Host.Root, "Run Levels Per Biome = 1");
            Play.Boot(Host.Root);
            Assert.Equal(1f, Plugin.RunLevelsPerBiome.Value);
        }
    }
}
