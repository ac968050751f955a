using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace SnakewaySurfer.Tests
{
    public class BossTests
    {
        static object F(object o, string n) => o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        static void S(object o, string n, object v) => o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(o, v);

        [Theory]
        [InlineData("meadows", 0, "")]
        [InlineData("blackforest", 0, "")]
        [InlineData("swamp", 0, "")]
        [InlineData("mountains", 0, "")]
        [InlineData("plains", 0, "Ocean Crossing = false")]
        [InlineData("mistlands", 0, "")]
        [InlineData("ashlands", 0, "Loop Biomes = 7")]
        [InlineData("swamp", 0, "Parry Duel = false")]
        [InlineData("mistlands", 3, "")]
        [InlineData("meadows", -1, "")]
        public void Scratch(string biome, int stars, string extra)
        {
            if (Environment.GetEnvironmentVariable("J9") == null) return;
            bool eyes = stars < 0; stars = Math.Max(0, stars);
            var sb = new StringBuilder();
            Play.Fresh(new[] { "Ignore Boss Gate = true", "Game Speed = " + (biome == "meadows" ? 8 : 2), "Invincible = true", "[1 - Run]", "Biome Length = 100", extra, "First-Run Dream = false" }.Where(l => l.Length > 0 && !l.StartsWith("[")).ToArray());
            sb.Append(Play.Type("surfsup " + biome + " " + stars));
            string lastBanner = "";
            bool released = true; var seen = new System.Collections.Generic.HashSet<object>(); var gone = new System.Collections.Generic.HashSet<object>();
            for (int f = 0; f < 30 * 400; f++)
            {
                var g = SurfGame.Active;
                if (g == null) { sb.AppendLine("ended at " + f); break; }
                int lane = (int)F(g, "m_lane");
                float z = (float)F(g, "m_z");
                var keys = new System.Collections.Generic.List<KeyCode>();
                foreach (object t in (IList)F(g, "m_things"))
                {
                    string kind = F(t, "Kind").ToString();
                    if (kind != "Item" && kind != "BossHit") continue;
                    float tz = (float)F(t, "Z");
                    if (tz < z - 40 || tz > z + 60) continue;
                    int tl = (int)F(t, "Lane");
                    if (seen.Add(t)) sb.AppendLine($"f{f} {kind} at {tz:0} lane {tl} (me {z:0} lane {lane}) speed {F(t, "Speed")} y {F(t, "Y")} coll {F(t, "Collidable")}");
                    if (f % 2 == 0) { if (tl < lane) keys.Add(KeyCode.A); else if (tl > lane) keys.Add(KeyCode.D); }
                    break;
                }
                if ((int)F(g, "m_spears") > 0 && f % 2 == 0 && Mathf.Abs(((GameObject)F(g, "m_bossGo")).transform.localPosition.x - (float)F(g, "m_x")) < 1f) keys.Add(KeyCode.Mouse0);
                float duelLand = (float)F(g, "m_duelLand");
                if (duelLand > 0 && duelLand <= 0.2f) keys.Add(KeyCode.Mouse1);
                if ((float)F(g, "m_aimTime") > 0 && (float)F(g, "m_aimDone") < 0)
                {
                    var cam = (Camera)F(g, "m_camera"); var boss = (GameObject)F(g, "m_bossGo"); var def = (BossDef)F(g, "m_boss");
                    var stage = (Transform)F(g, "m_stage");
                    Vector3 v = cam.WorldToScreenPoint(boss.transform.position + stage.up * def.MaxHeight * 0.4f); v.x /= Screen.width; v.y /= Screen.height;
                    Vector2 aim = (Vector2)F(g, "m_aim");
                    bool near = Mathf.Abs(v.x - aim.x) < 0.02f && Mathf.Abs(v.y - aim.y) < 0.03f;
                    if (v.x > aim.x + 0.01f) keys.Add(KeyCode.D); else if (v.x < aim.x - 0.01f) keys.Add(KeyCode.A);
                    if (v.y > aim.y + 0.01f) keys.Add(KeyCode.W); else if (v.y < aim.y - 0.01f) keys.Add(KeyCode.S);
                    float draw = (float)F(g, "m_draw");
                    if (!(bool)F(g, "m_drawArmed")) { } else if (!(near && draw > 0.9f)) keys.Add(KeyCode.Space);
                    if (f % 10 == 0) sb.AppendLine($"f{f} aim {aim} target {v} draw {draw} arrows {F(g, "m_arrowsLeft")}");
                }
                foreach (object t in new System.Collections.Generic.List<object>(seen))
                {
                    float tz = (float)F(t, "Z");
                    if (!((IList)F(g, "m_things")).Contains(t) && !gone.Contains(t)) { gone.Add(t); sb.AppendLine($"f{f} gone {F(t, "Kind")} at {tz:0} lane {F(t, "Lane")} me z {z:0} lane {lane} landed {F(g, "m_bossLanded")} aim {F(g, "m_aimTime")} duel {F(g, "m_duelTries")}"); }
                    if (z > tz + 2) { seen.Remove(t); sb.AppendLine($"f{f} passed {F(t, "Kind")} at {tz:0} lane {F(t, "Lane")}: in list {((IList)F(g, "m_things")).Contains(t)}, go {(GameObject)F(t, "Go") != null}, me x {F(g, "m_x")} y {F(g, "m_y")} lane {lane} aim {F(g, "m_aimTime")} duel {F(g, "m_duelTries")}"); }
                }
                string banner = (string)F(g, "m_banner");
                if (banner != lastBanner) { sb.AppendLine($"f{f} z{z:0} state {F(g, "m_state")}: {banner.Replace("\n", " / ")}"); lastBanner = banner; }
                if ((bool)F(g, "m_campMenu") && (float)F(g, "m_campMenuT") > 1f) { sb.AppendLine($"f{f} camp menu; lives {F(g, "m_lives")}"); sb.Append(Play.Type("player")); if (eyes) { Play.Frames(1, KeyCode.D); Play.Frames(1); } Play.Frames(1, KeyCode.Space); continue; }
                if (f % 150 == 0) sb.AppendLine($"f{f} chase {F(g, "m_chase")} hits {F(g, "m_bossHits")} boss {F(g, "m_boss") != null} lives {F(g, "m_lives")} duel {F(g, "m_duelTries")} combo {F(g, "m_comboStep")} summon {F(g, "m_summon")}");
                sb.Append(Play.Frames(1, keys.ToArray()));
            }
            sb.Append(Play.Type("surfprogress")); sb.Append(Play.Type("player"));
            File.WriteAllText($"/tmp/j9/scratch-{biome}{stars}{extra.Length}{eyes}.txt", sb.ToString()); sb.Clear();
        }
    }
}
