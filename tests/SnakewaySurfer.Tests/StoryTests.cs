/*
 * Walks the ravens' story through its stages using the surfstory and surfportal commands and the
 * clock. Story sends a surfstory command straight to SurfStory. Next asks for the next burst and
 * returns the screen 150 frames later. Says checks that screen against any line of a pool of
 * bursts.
 */
using System.Linq;
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>The ravens' story, `surfstory` and `surfportal`.</summary>
    public class StoryTests
    {
        static string Story(Player p, params string[] args) => SurfStory.Command(p, args.Prepend("surfstory").ToArray());

        /// <summary>The screen 5 s after `next`.</summary>
        static string Next()
        {
            Story(Player.m_localPlayer, "next");
            Play.Frames(150);
            return Play.Type("screen");
        }

        static bool Says(string[][] pool)
        {
            string screen = Next();
            // Each line is compared without its first two characters.
            return pool.Any(burst => burst.Any(l => screen.Contains(l.Substring(2))));
        }

        [Fact]
        public void FromThePortalToHugin()
        {
            Play.Fresh("[4 - Ravens]", "Portal After Minutes = 0.05");
            // 0.05 min is 3 s, or 90 frames, so the portal is not yet announced after 60 frames
            // and has been by 100.
            Assert.DoesNotContain("strange portal", Play.Frames(60));
            Assert.Contains("A strange portal stands at", Play.Frames(40));
            Assert.Contains("Through the strange portal.", Play.Type("walk 16"));
            Play.Frames(200);
            Assert.Contains("\"Hail, warrior!", Play.Type("screen"));
            Assert.Contains("Story stage 1, 0.0", Play.Type("surfstory"));
            Player.m_localPlayer = null;
            Assert.Contains("Load into a world first.", Play.Type("surfportal") + Play.Type("surfstory"));
        }

        [Fact]
        public void HuginGetsRuderByDaysAwakeUntilMuninJoins()
        {
            Player p = Play.Fresh("[4 - Ravens]", "Munin After Days = 10");
            // By day (the world starts at 0.7 of a day), so no night line comes between.
            foreach (var (days, pool) in new[] { ("1", StoryLines.Polite), ("5", StoryLines.Snide), ("8", StoryLines.Rude), ("10", StoryLines.Episodes[0]) })
            {
                // The reset comes before each pass, so every pass starts from the same point.
                Story(p, "reset");
                Story(p, "hugin", days);
                Assert.True(Says(pool), days + " days awake");
            }
            Assert.StartsWith("Story stage 2", Story(p));
        }

        [Fact]
        public void MuninsEpisodesKeepTheirPlaceThenRerun()
        {
            Player p = Play.Fresh();
            Story(p, "munin", "0");
            // Reaching the last burst of episode 0 moves the place to episode 1, burst 0.
            p.m_customData["SnakewaySurfer.StoryBurst"] = "4"; // the first episode's last burst
            Assert.True(Says(new[] { StoryLines.Episodes[0][4] }));
            Assert.Contains("episode 1 burst 0", Story(p));
            // "~25" is a pause: nothing said, and the place moves past it.
            Story(p, "reset");
            Story(p, "munin", "5");
            p.m_customData["SnakewaySurfer.StoryBurst"] = "1";
            Assert.DoesNotContain("label", Next());
            Assert.Contains("episode 5 burst 2", Story(p));
            Story(p, "reset");
            Story(p, "munin", StoryLines.Episodes.Length.ToString());
            Assert.True(Says(StoryLines.Reruns));
            // Setting the episode to the number of episodes, one past the last, sends the story to
            // the reruns while the place stays there.
            Assert.Contains($"episode {StoryLines.Episodes.Length} burst 0", Story(p));
        }

        /// <summary>`sleep`, and the frame after it, when the plug-in sees the waking.</summary>
        static string Sleep() => Play.Type("sleep") + Play.Frames(1);

        [Fact]
        public void WakingFromTheStoryDreamsTheRun()
        {
            Player p = Play.Fresh();
            // Before the story starts, sleeping dreams nothing; after Hugin it dreams a run and
            // moves the story to stage 3.
            Assert.DoesNotContain("dreaming", Sleep()); // no story yet
            Story(p, "hugin");
            Assert.Contains("Slept at last: dreaming the run.", Sleep());
            Assert.NotNull(SurfGame.Active);
            Assert.StartsWith("Story stage 3", Story(p));
            SurfGame.Stop();
            Play.Frames(2);
            // With DreamEverySleep off, later sleeps do not dream; switched back on, each sleep
            // dreams the run again.
            Plugin.DreamEverySleep.Value = false;
            Assert.DoesNotContain("dreaming", Sleep());
            Plugin.DreamEverySleep.Value = true;
            Assert.Contains("Slept: dreaming the run again.", Sleep());
        }
    }
}
