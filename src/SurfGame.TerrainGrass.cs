using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        // Lone sights beside the track: in Swamp a Sunken Crypt or a fire spout, elsewhere
        // the biome's own sights. They stay clear of bosses, arenas, sea and shore segments,
        // crypt runs, traders and the ends of a segment.
        void SpawnSwampSights(float horizon)
        {
            // Zero or below means nothing is scheduled yet. The first try lands 120–200 m ahead of
            // the player.
            if (m_nextSightZ <= 0f) m_nextSightZ = m_z + UnityEngine.Random.Range(120f, 200f);
            while (m_nextSightZ < horizon)
            {
                float z = m_nextSightZ;
                // The next slot is booked before any of the skips below. A rejected spot still
                // uses up its slot, and the loop always moves forward by 180–300 m per pass.
                m_nextSightZ += UnityEngine.Random.Range(180f, 300f);
                Segment seg = SegAt(z);
                string biome = m_biomes.Count > 0 ? m_biomes[seg.Biome].Def.Name : "";
                if (m_biomes.Count == 0 || (biome != "Swamp" && !HasSights(biome))) continue;
                if (seg.Boss || seg.Sea || seg.Shore || ArenaWeight(z, out _) > 0.05f) continue;
                if (m_crypt != null && z > m_crypt.Start - GroundTile && z < m_crypt.End + GroundTile) continue;
                if (NearTrader(z, GroundTile) || z < seg.Start + 50f) continue;
                if (seg.End != float.MaxValue && z > seg.End - GroundTile) continue;
                int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
                // Outside Swamp only the biome's own sights go up; in Swamp they are
                // tried now and then, and a crypt or a spout stands in if none comes up.
                bool swamp = biome == "Swamp";
                // Short-circuit order matters: outside Swamp the first test is always true, so
                // SpawnSight runs and the slot ends there whether it placed anything or not. In
                // Swamp SpawnSight is tried only 40% of the time and only if the biome has sights;
                // a failure there falls through to a crypt or spout.
                if ((!swamp || (HasSights(biome) && UnityEngine.Random.value < 0.4f)) &&
                    (SpawnSight(z, side, seg.Biome) || !swamp))
                    continue;
                // This biases toward alternating. After a crypt the next is a crypt only 30% of
                // the time; after a spout, 70%.
                bool crypt = UnityEngine.Random.value < (m_lastSightCrypt ? 0.3f : 0.7f);
                bool made = crypt ? SpawnCrypt(z, side) : SpawnFireSpout(z, side, seg.Biome);
                if (!made)
                {
                    // If the first pick can't be made, the other kind is tried. The flag is
                    // flipped so m_lastSightCrypt records what actually went up. If both fail, it
                    // keeps its old value.
                    made = crypt ? SpawnFireSpout(z, side, seg.Biome) : SpawnCrypt(z, side);
                    crypt = !crypt;
                }
                if (made) m_lastSightCrypt = crypt;
            }
        }

        // Sunken Crypt in a Swamp: it stands next to the track, turned to face it.
        bool SpawnCrypt(float z, int side)
        {
            GameObject pic = null;
            // The finished room first, the others after it.
            foreach (string room in new[] { "SunkenCrypt4", "SunkenCrypt1", "SunkenCrypt2", "SunkenCrypt3" })
            {
                pic = LocationPicture(room);
                if (pic != null) break;
            }
            if (pic == null) return false;

            GameObject go = Object.Instantiate(pic, m_stage, false);
            go.SetActive(true);
            go.transform.localRotation = Quaternion.Euler(0f, side < 0 ? 90f : -90f, 0f);
            go.transform.localScale = Vector3.one;
            float x = side * (TrackHalf + ExtraFlat(z) + 14f);
            go.transform.localPosition = new Vector3(x, HillHeight(x, z) - 0.6f, z);

            // The room is placed by its own geometry, not by the prefab's pivot: its inward
            // wall is pushed out far enough to clear the flats and the track, and it sits
            // a little sunk into the hill there.
            float half = 8f;
            if (Pictures.MeshBounds(go, out Bounds b))
            {
                // The face toward the track is max.x on the left side and min.x on the right.
                float inward = (side < 0 ? b.max.x : b.min.x) - m_stage.position.x;
                float want = side * (TrackHalf + ExtraFlat(z) + 4f);
                // The room is only ever pushed outward, never pulled in toward the track. For
                // example, with side +1 and the inward face 2 m short of the wanted line, push is
                // +2. If the face is already past the line, push is 0.
                float push = side < 0 ? Mathf.Min(0f, want - inward) : Mathf.Max(0f, want - inward);
                Vector3 p = go.transform.localPosition;
                p.x += push;
                // The height is read again at the pushed x, so the room sinks into the hill where
                // it now stands.
                p.y = HillHeight(p.x, z) - 0.6f;
                go.transform.localPosition = p;
                // This is half the room's length along the track, never under 4. Without mesh
                // bounds it stays at 8.
                half = Mathf.Max(4f, b.size.z * 0.5f);
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = z, HalfLength = half });
            return true;
        }

        // A fire spout beside the track: the game's fire hole if there is one, an orange
        // glow, and a handful of Surtlings hovering over it that shoot at the player.
        bool SpawnFireSpout(float z, int side, int biomeIndex)
        {
            GameObject surt = Pictures.Monster("Surtling");
            // Nothing is placed before this check. On false, the caller still has the crypt to
            // fall back on.
            if (surt == null || !Plugin.RangedAttacks.Value ||
                CreatureInfo.Of(surt).Ranged.Count == 0)
                return false;
            float x = side * (TrackHalf + ExtraFlat(z) + 4.5f);
            {
                // The fire hole is optional. The glow and the Surtlings go up without it.
                GameObject hole = LocationPicture("FireHole");
                if (hole != null)
                {
                    GameObject pic = Object.Instantiate(hole, m_stage, false);
                    pic.SetActive(true);
                    pic.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    pic.transform.localPosition = new Vector3(x, HillHeight(x, z) - 0.2f, z);
                    foreach (ParticleSystem ps in pic.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                    LightUp(pic);
                    m_things.Add(new Thing { Go = pic, Kind = Kind.Scenery, Z = z, HalfLength = 4f });
                }
            }
            var glow = new GameObject("SpoutGlow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(m_stage, false);
            glow.transform.localPosition = new Vector3(x, HillHeight(x, z) + 1.2f, z);
            glow.type = LightType.Point;
            glow.range = 10f;
            glow.intensity = 1.8f;
            glow.color = new Color(1f, 0.55f, 0.2f);
            // The light only reaches objects on the stage's layer.
            glow.cullingMask = 1 << m_layer;
            glow.shadows = LightShadows.None;
            m_things.Add(new Thing { Go = glow.gameObject, Kind = Kind.Scenery, Z = z, HalfLength = 1f });

            var entry = new SpawnEntry { Prefab = surt, Label = SpawnTables.Label(surt), Flying = true };
            // The int overload's upper bound is exclusive, so this gives 4 to 6 Surtlings.
            int count = UnityEngine.Random.Range(4, 7);
            for (int i = 0; i < count; i++)
            {
                float spawnZ = z + UnityEngine.Random.Range(-5f, 7f);
                Thing t = SpawnCreature(entry, side < 0 ? 0 : 2, spawnZ, Kind.Block, 0f, biomeIndex, "sideline");
                t.X = x + UnityEngine.Random.Range(-2.2f, 2.2f);  // of the spout, not of the track
                t.TargetX = t.X;
                t.FreeX = true;                                  // not held to a lane
                t.Collidable = false;                            // and never blocking one
                t.Sideline = true;
                t.Attacked = true;
                t.Side = side;                                   // the track side it came up on
                t.BaseY = UnityEngine.Random.Range(1.4f, 3.2f);
                t.Seed = UnityEngine.Random.value * 20f;
                // Shots are staggered by index. The first Surtling starts with no cooldown.
                t.Cooldown = i * UnityEngine.Random.Range(0.35f, 0.6f);
                t.ShotSpeed = UnityEngine.Random.Range(4.5f, 6f);
                t.Go.transform.localPosition = new Vector3(t.X, HillHeight(t.X, t.Z) + t.BaseY, t.Z);
            }
            return true;
        }
        // ---- the world under the track ---------------------------------------

        // For every biome the minigame has, find a piece of this world's own terrain that
        // fits. Biomes without a fitting spot keep the minigame's own hills.
        void FindTerrainSources()
        {
            // The array always has one entry per biome, even when the option is off. Lookups by
            // biome index stay in range, and null means the minigame's own hills.
            m_sources = new TerrainSource[m_biomes.Count];
            // Cached heights belong to the old sources, so they must go when sources are searched
            // again.
            m_centerHeights.Clear();
            if (!Plugin.GameTerrainShape.Value || WorldGenerator.instance == null) return;
            var clock = Stopwatch.StartNew();
            // Biomes past the end of s_order get no search and keep null.
            for (int s = 0; s < m_biomes.Count && s < SpawnTables.s_order.Length; s++)
            {
                // A failed search leaves that biome's entry null, so it falls back to the
                // minigame's hills. The other biomes are still searched.
                try { m_sources[s] = FindSource(SpawnTables.s_order[s]); }
                catch (Exception e) { Plugin.Log.LogWarning($"Terrain for {m_biomes[s].Def.Name}: {e.Message}"); }
                TerrainSource src = m_sources[s];
                Plugin.Log.LogInfo(src != null
                    ? $"Terrain for {m_biomes[s].Def.Name}: this world's ground around ({src.Center.x:0}, {src.Center.y:0})."
                    : $"Terrain for {m_biomes[s].Def.Name}: no fitting spot found, using the minigame's own hills.");
            }
            Plugin.Log.LogInfo($"Terrain search took {clock.ElapsedMilliseconds} ms.");
        }

        // Walks rings out from the world's center, trying up to 260 spots of the biome,
        // and keeps the one whose surroundings are most of the same biome. A near-perfect
        // spot ends the search; below 0.8 none is good enough.
        TerrainSource FindSource(Heightmap.Biome biome)
        {
            var wg = WorldGenerator.instance;
            TerrainSource best = null;
            float bestScore = 0f;
            int tried = 0;
            for (float r = 300f; r < 9600f && tried < 260; r += 220f)
            {
                // This gives roughly one spot per 300 m of circumference, at least 8. At r = 300,
                // 2π·300/300 ≈ 6.3 rounds to 7, so 8 is used. At r = 1180 it is 25.
                int steps = Mathf.Max(8, Mathf.CeilToInt(2 * Mathf.PI * r / 300f));
                float spin = r * 0.37f;        // a different pattern per ring
                for (int i = 0; i < steps && tried < 260; i++)
                {
                    float a = spin + i * 2f * Mathf.PI / steps;
                    Vector2 c = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    if (wg.GetBiome(c.x, c.y) != biome) continue;
                    // Only spots in the wanted biome count toward the 260.
                    tried++;
                    float f = RingScore(wg, biome, c, 170f);
                    // Only a strictly better score replaces the best. A score of 0 is never kept.
                    if (f <= bestScore) continue;
                    bestScore = f;
                    best = new TerrainSource { Biome = biome, Center = c, Radius = 170f };
                    if (f >= 0.97f) return best;
                }
            }
            return bestScore >= 0.8f ? best : null;
        }

        // The share of 36 points on three circles around c (80 m inside the radius, on it,
        // and 80 m outside) that lie in the biome.
        static float RingScore(WorldGenerator wg, Heightmap.Biome biome, Vector2 c, float radius)
        {
            int want = 0, total = 0;
            foreach (float step in new[] { -80f, 0f, 80f })
                for (int i = 0; i < 12; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    Vector2 q = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (radius + step);
                    total++;
                    if (wg.GetBiome(q.x, q.y) != biome) continue;
                    // Swamp aside, a point right on the ring must stand above the water.
                    if (biome != Heightmap.Biome.Swamp && step == 0f &&
                        wg.GetBiomeHeight(biome, q.x, q.y, out _, false, true) < 31f) continue;
                    want++;
                }
            // Total is always 36, so the share is never a division by zero.
            return (float)want / total;
        }

        // A track point on the source's ring: z runs around it, x outward from it.
        static Vector2 SourcePoint(TerrainSource s, float x, float z)
        {
            // z is taken as arc length around the ring. With a 170 m radius one lap is about 1068
            // m, after which the same ground comes around again. For example, z = 267 is about a
            // quarter turn.
            float a = z / s.Radius;
            return s.Center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (s.Radius + x);
        }

        // The world generator's height at a track point of the source, and its vegetation.
        float SourceHeight(TerrainSource s, float x, float z, out float veg)
        {
            Vector2 p = SourcePoint(s, x, z);
            float h = WorldGenerator.instance.GetBiomeHeight(s.Biome, p.x, p.y, out Color c, false, true);
            veg = Mathf.Clamp01(c.a);
            return h;
        }

        // The source's height on the track's centerline, cached per biome and quarter meter.
        float CenterHeight(int biome, TerrainSource s, float z)
        {
            // Each biome gets its own block of keys. Keys stay distinct while z·4 is under
            // 100,000,000, i.e. z under 25,000 km.
            long key = biome * 100000000L + Mathf.RoundToInt(z * 4f);
            if (!m_centerHeights.TryGetValue(key, out float v))
            {
                // The whole cache is dropped at once to keep its size bounded. It refills as
                // heights are read again.
                if (m_centerHeights.Count > 40000) m_centerHeights.Clear();
                v = SourceHeight(s, 0f, z, out _);
                m_centerHeights[key] = v;
            }
            return v;
        }

        // One real height reading relative to the track: Swamp against the water line,
        // everything else against its own centerline height, both kept above the water.
        float RealRelative(int biome, TerrainSource s, float x, float z, out float h, out float veg)
        {
            h = SourceHeight(s, x, z, out veg);
            if (s.Biome == Heightmap.Biome.Swamp)
                return 0.3f + (h - SeaLevel);
            float floor = Mathf.Max(CenterHeight(biome, s, z), 30.3f);
            // Below the water both readings are clamped to 30.3, so sea floor reads as flat water.
            // For example, with the centerline at 45, a point at 52 gives 7 and a point at 20
            // gives −14.7.
            return Mathf.Max(h, 30.3f) - floor;
        }

        // The ground at a point of the stage, shores included.
        float LandAt(float x, float z, out float realH, out float veg)
        {
            float h = LandBase(x, z, out realH, out veg);
            return ShoreLand(h, x, z, ref veg);
        }

        float LandBase(float x, float z, out float realH, out float veg)
        {
            float road = RoadY(z);
            float water = WaterWeight(z);
            float line = Mathf.Abs(x) - TrackHalf - ExtraFlat(z);
            // These are the readings used where there is no real ground.
            realH = 32f;
            veg = 1f;
            float inside = road - 0.05f - 0.6f * water;
            if (line <= 0f) return inside;
            // The blend is 0 for the first 2.5 m past the flats and full at 24.5 m.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((line - 2.5f) / 22f));
            float slow = Mathf.PerlinNoise((x + 500f) * 0.035f, z * 0.035f) * 0.75f
                       + Mathf.PerlinNoise(x * 0.11f + 91f, z * 0.11f) * 0.25f;
            // Beside the track: noisy hills, lowered toward a flatter bed where the track
            // runs over water.
            float amp = HillAmplitude(z);
            float shape = -0.05f + blend * amp * (0.25f + slow);
            float flat = -0.65f + Mathf.Lerp(0.3f, 1f, blend) * amp * (slow * 1.6f - 0.45f);
            float built = road + Mathf.Lerp(shape, flat, water);
            float walls = ArenaWalls(z, line) * (0.8f + 0.4f * slow);
            BiomeBlend(z, out int inBiome, out int outBiome, out float t);
            TerrainSource inSrc = inBiome < m_sources.Length ? m_sources[inBiome] : null;
            TerrainSource outSrc = outBiome < m_sources.Length ? m_sources[outBiome] : null;
            if (inSrc == null && outSrc == null) return built + walls;
            // The real ground fades in over the first meters past the flat.
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((line - 0.8f) / 9f));
            float amp2 = Plugin.HillHeight.Value;
            float ih = realH, oh = realH, iv = 1f, ov = 1f;
            // A biome without a source uses the built hills here, even when the other biome has
            // real ground.
            float land = inSrc != null ? Mathf.Lerp(inside, road + RealRelative(inBiome, inSrc, x, z, out ih, out iv) * amp2, fade) : built;
            float landOut;
            // The second reading is skipped when the blend is negligible or both sides are the
            // same biome.
            if (t <= 0.001f || outBiome == inBiome) { landOut = land; oh = ih; ov = iv; }
            else landOut = outSrc != null ? Mathf.Lerp(inside, road + RealRelative(outBiome, outSrc, x, z, out oh, out ov) * amp2, fade) : built;
            // A side without a source borrows the other side's reading, so the blend never drifts
            // toward the default 32.
            realH = Mathf.Lerp(inSrc != null ? ih : oh, outSrc != null ? oh : ih, t);
            veg = Mathf.Lerp(inSrc != null ? iv : ov, outSrc != null ? ov : iv, t);
            return Mathf.Lerp(land, landOut, t) + walls;
        }

        // Where the sea through a point sits on the stage, for the water plane and the
        // grass's surface test, mixed across a two-biome track. Null without real ground.
        float? SeaLocalY(float z)
        {
            BiomeBlend(z, out int inBiome, out int outBiome, out float t);
            float? ih = SeaFor(inBiome, z), oh = outBiome == inBiome ? ih : SeaFor(outBiome, z);
            if (ih == null && oh == null) return null;
            // When one side has no real ground, the other side's sea is used across the whole
            // blend.
            return Mathf.Lerp(ih ?? oh.Value, oh ?? ih.Value, t);
        }

        float? SeaFor(int biome, float z)
        {
            TerrainSource s = biome < m_sources.Length ? m_sources[biome] : null;
            if (s == null) return null;
            float road = RoadY(z);
            if (s.Biome == Heightmap.Biome.Swamp) return road + 0.3f;
            float floor = Mathf.Max(CenterHeight(biome, s, z), 30.3f);
            // The world's water at 30 is mapped with the same floor and scale the ground uses, so
            // the sea lines up with the land around it.
            return road + (SeaLevel - floor) * Plugin.HillHeight.Value;
        }

        // ---- our own grass ---------------------------------------------------

        // Grid column ix sits 4.1 + 3 * ix out on either side.
        float GridX(int side, int ix) { return side * (TrackHalf - 0.2f + ix * 3f); }

        // Bilinear read of a land grid: ax is the distance out from the center, lz runs
        // along the stage relative to the grid's center.
        static float SampleGrid(LandGrid g, float[] values, float ax, float lz)
        {
            // The index is clamped just under the last column and row, so ix + 1 and iz + 1 always
            // stay inside the grid.
            float fx = Mathf.Clamp((ax - (TrackHalf - 0.2f)) / 3f, 0f, g.Nx - 1.001f);
            // lz from −GroundTile/2 to +GroundTile/2 maps onto rows 0 to Nz − 1. The values are
            // stored row by row, iz·Nx + ix.
            float fz = Mathf.Clamp((lz + GroundTile / 2) / GroundTile * (g.Nz - 1), 0f, g.Nz - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            float u = fx - ix, v = fz - iz;
            float a = Mathf.Lerp(values[iz * g.Nx + ix], values[iz * g.Nx + ix + 1], u);
            float b = Mathf.Lerp(values[(iz + 1) * g.Nx + ix], values[(iz + 1) * g.Nx + ix + 1], u);
            return Mathf.Lerp(a, b, v);
        }

        Texture2D MaskFor(LandGrid g)
        {
            var t = new Texture2D(g.Nx, g.Nz, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "SurfLandMask"
            };
            var px = new Color32[g.Nx * g.Nz];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(g.Veg[i]) * 255f));
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // The land's vegetation mask and water line go on per renderer, in a property block.
        void ApplyLandMask(GameObject land, MeshRenderer r, LandGrid g)
        {
            // Without any real ground there is nothing to mask.
            if (m_terrainLand == null || m_sources.Length == 0 ||
                Array.TrueForAll(m_sources, s => s == null)) return;
            var mask = MaskFor(g);
            var block = new MaterialPropertyBlock();
            // The existing block is read first so properties already set on the renderer are kept.
            r.GetPropertyBlock(block);
            block.SetTexture("_ClearedMaskTex", mask);
            block.SetFloat(LodHide, 0f);
            // Near a shore the water line is the sea's; elsewhere the real ground's own
            // sea level, if it has one.
            if (m_terrainLand.HasProperty("_WaterLevel") &&
                Mathf.Max(ShoreWeight(g.CenterZ - GroundTile / 2), ShoreWeight(g.CenterZ + GroundTile / 2)) > 0f)
                block.SetFloat("_WaterLevel", m_stage.position.y + SeaY);
            else if (m_terrainLand.HasProperty("_WaterLevel") &&
                     SeaLocalY(g.CenterZ) is float sea)
                block.SetFloat("_WaterLevel", m_stage.position.y + sea);
            r.SetPropertyBlock(block);
            // A new texture is made on every call and is tied to this land object.
            land.AddComponent<SurfOwned>().Owned = mask;
        }

        void LoadClutter()
        {
            // The list is set before the early returns, so SpawnGrass doesn't try to load again
            // every time it is called.
            m_clutter = new List<ClutterSystem.Clutter>();
            if (!Plugin.GameGrass.Value) return;
            var game = Object.FindObjectOfType<ClutterSystem>();
            if (game == null) { Plugin.Log.LogInfo("No ClutterSystem: no grass."); return; }
            m_clutterWater = game.m_waterLevel;
            m_clutterAmount = game.m_amountScale;
            // The game's grass quality scales the amount; off means none.
            try
            {
                int quality = Convert.ToInt32(AccessTools.Field(typeof(ClutterSystem), "m_quality").GetValue(game));
                // Quality 0 or below gives none, 1 a quarter, 2 half, and anything higher the full
                // amount.
                m_clutterAmount *= quality <= 0 ? 0f : quality == 2 ? 0.5f : quality == 1 ? 0.25f : 1f;
            }
            catch (Exception) { m_clutterAmount *= 0.5f; }
            foreach (var c in game.m_clutter)
                if (c != null && c.m_enabled && c.m_prefab != null) m_clutter.Add(c);
            Plugin.Log.LogInfo($"Grass: {m_clutter.Count} clutter types from the game (amount x{m_clutterAmount:0.00}).");
        }

        // The game's own clutter rules (biome, forest and fractal noise, altitude, tilt,
        // vegetation, water) applied to a land patch, seeded by the patch so it grows the
        // same grass each time. Instanced types are collected into batches for
        // DrawMeshInstanced; up to 40 others go up as objects.
        void SpawnGrass(GameObject root, LandGrid g)
        {
            if (m_clutter == null) LoadClutter();
            if (m_grassBroken || m_clutter == null || m_clutter.Count == 0 || m_clutterAmount <= 0f) return;
            // The seed depends only on the patch's center and side, so a patch rebuilt later grows
            // the same grass. For example, CenterZ 100 on side 1 gives 731·31 + 1 = 22662.
            var rng = new System.Random((int)(g.CenterZ * 7.31f) * 31 + g.Side);
            Matrix4x4 to = StageMatrix(g.CenterZ);
            var current = new Dictionary<int, GrassBatch>();
            int objects = 0;
            for (float lz0 = -GroundTile / 2; lz0 < GroundTile / 2; lz0 += 8f)
            {
                float rowZ = g.CenterZ + lz0 + 4f;
                BiomeBlend(rowZ, out int inBiome, out int outBiome, out float blend);
                for (float ax0 = TrackHalf + 0.6f; ax0 < TrackHalf + 26f; ax0 += 8f)
                    for (int i = 0; i < m_clutter.Count; i++)
                    {
                        ClutterSystem.Clutter c = m_clutter[i];
                        if (!c.m_onUncleared) continue;
                        // Types that grow on the sea floor are skipped.
                        if (c.m_minOceanDepth != c.m_maxOceanDepth && c.m_minOceanDepth > 0f) continue;
                        // This is the count per 8 × 8 m cell, truncated. An amount of 3 at a
                        // quarter scale gives 0.
                        int n = (int)(c.m_amount * m_clutterAmount);
                        float cosMax = Mathf.Cos(Mathf.Deg2Rad * c.m_maxTilt), cosMin = Mathf.Cos(Mathf.Deg2Rad * c.m_minTilt);
                        for (int j = 0; j < n; j++)
                        {
                            float ax = ax0 + (float)rng.NextDouble() * 8f;
                            float lz = lz0 + (float)rng.NextDouble() * 8f;
                            float yaw = (float)rng.NextDouble() * 360f;
                            // Each blade picks its biome with the blend as the odds, so grass
                            // mixes gradually across a biome change.
                            int biome = rng.NextDouble() < blend ? outBiome : inBiome;
                            Heightmap.Biome worldBiome = SpawnTables.s_order[Mathf.Min(biome, SpawnTables.s_order.Length - 1)];
                            if ((c.m_biome & worldBiome) == 0) continue;
                            float x = g.Side * ax, worldZ = g.CenterZ + lz;
                            TerrainSource src = biome < m_sources.Length ? m_sources[biome] : null;
                            // Without real ground the noise is read at made-up coordinates,
                            // shifted 5000 m per biome so biomes don't share one pattern.
                            Vector2 p2 = src != null ? SourcePoint(src, x, worldZ) : new Vector2(x + 5000f * biome, worldZ);
                            Vector3 p = new Vector3(p2.x, 0f, p2.y);
                            if (c.m_inForest && WorldGenerator.GetForestFactor(p) is float f
                                && (f < c.m_forestTresholdMin || f > c.m_forestTresholdMax)) continue;
                            if (c.m_fractalScale > 0f
                                && Utils.Fbm(p * 0.01f * c.m_fractalScale + new Vector3(c.m_fractalOffset, 0f, 0f), 3, 1.6f, 0.7f) is float fv
                                && (fv < c.m_fractalTresholdMin || fv > c.m_fractalTresholdMax)) continue;
                            float y = SampleGrid(g, g.Y, ax, lz);
                            // Altitude comes from the real height H, not the stage height Y. This
                            // matches the game's clutter water level.
                            float alt = SampleGrid(g, g.H, ax, lz) - m_clutterWater;
                            if (alt < c.m_minAlt || alt > c.m_maxAlt) continue;
                            // The slope is a central difference over 1.5 m. Multiplying by Side
                            // turns distance-out into stage x.
                            float dAx = (SampleGrid(g, g.Y, ax + 0.75f, lz) - SampleGrid(g, g.Y, ax - 0.75f, lz)) / 1.5f * g.Side;
                            float dLz = (SampleGrid(g, g.Y, ax, lz + 0.75f) - SampleGrid(g, g.Y, ax, lz - 0.75f)) / 1.5f;
                            Vector3 normal = new Vector3(-dAx, 1f, -dLz).normalized;
                            // The tilt passes while its cosine lies between those of the maximum
                            // and minimum tilt.
                            if (normal.y < cosMax || normal.y > cosMin) continue;
                            if (c.m_minVegetation != c.m_maxVegetation
                                && SampleGrid(g, g.Veg, ax, lz) is float veg
                                && (veg > c.m_maxVegetation || veg < c.m_minVegetation)) continue;
                            if (c.m_snapToWater)
                            {
                                // Water-snapped types only grow where the track runs at least half
                                // over water.
                                if (WaterWeight(worldZ) < 0.5f) continue;
                                y = RoadY(worldZ) + 0.3f;
                            }
                            if (c.m_randomOffset != 0f) y += ((float)rng.NextDouble() * 2f - 1f) * c.m_randomOffset;
                            Quaternion tilt = c.m_terrainTilt
                                ? Quaternion.AngleAxis(yaw, normal) : Quaternion.Euler(0f, yaw, 0f);
                            float scale = Mathf.Lerp(c.m_scaleMin, c.m_scaleMax, (float)rng.NextDouble());
                            var pos = new Vector3(x, y, worldZ);
                            if (c.m_instanced)
                            {
                                var ir = c.m_prefab.GetComponent<InstanceRenderer>();
                                if (ir == null || ir.m_mesh == null || ir.m_material == null) continue;
                                // A new batch starts when this type has none yet or its matrix
                                // array is full. Full batches stay in m_grass.
                                if (!current.TryGetValue(i, out GrassBatch b) || b.Count >= b.Matrices.Length)
                                {
                                    b = new GrassBatch { Owner = root, Mesh = ir.m_mesh, Material = ir.m_material,
                                        Shadows = ir.m_shadowCasting, Z = g.CenterZ };
                                    current[i] = b;
                                    m_grass.Add(b);
                                }
                                // The matrix is built in stage space and carried into the world by
                                // the stage's matrix at the patch center.
                                b.Matrices[b.Count++] = to * Matrix4x4.TRS(pos, tilt, ir.m_scale * scale);
                            }
                            else if (objects < 40)
                            {
                                objects++;
                                GameObject bit = Object.Instantiate(Picture(c.m_prefab), root.transform, false);
                                bit.transform.position = m_stage.TransformPoint(pos);
                                bit.transform.rotation = m_stage.rotation * tilt;
                                bit.transform.localScale = Vector3.one * scale;
                            }
                        }
                    }
            }
        }
        // Draws the grass batches near the player; batches whose land is gone are dropped,
        // and if drawing fails once, grass is turned off.
        void DrawGrass()
        {
            if (m_grassBroken) return;
            // The loop runs backward so RemoveAt doesn't skip the next batch.
            for (int i = m_grass.Count - 1; i >= 0; i--)
            {
                GrassBatch b = m_grass[i];
                if (b.Owner == null) { m_grass.RemoveAt(i); continue; }
                // Only batches from 45 m behind the player to 70 m ahead are drawn.
                if (b.Count == 0 || b.Z < m_z - 45f || b.Z > m_z + 70f) continue;
                try
                {
                    Graphics.DrawMeshInstanced(b.Mesh, 0, b.Material, b.Matrices, b.Count,
                        null, b.Shadows, true, m_layer);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Grass can't be drawn here ({e.Message}); turning it off.");
                    m_grassBroken = true;
                    // After a failure, m_grassBroken also stops SpawnGrass from building more
                    // batches.
                    break;
                }
            }
        }
        void ResetSpears()
        {
            m_spears = 0;
            foreach (Spear s in m_flying)
                if (s.Go != null) Destroy(s.Go);
            m_flying.Clear();
            ClearArrows();
        }

        // One more spear, two at most.
        void PickUpSpear()
        {
            // A pickup at the cap still plays the sound and pulses the icon.
            m_spears = Mathf.Min(m_spears + 1, 2);
            m_iconPulse = 1f;
            m_audio.Play("sfx_equip_start|sfx_pickable_pick", 1f, 0.9f, false);
        }

        void UpdateSpears(float dt, bool canInput)
        {
            if (m_spears > 0 && canInput && m_boss != null && Input.GetKeyDown(Plugin.ThrowKey.Value))
                ThrowSpear();

            for (int i = m_flying.Count - 1; i >= 0; i--)
            {
                Spear sp = m_flying[i];
                // Spears in flight are removed once the boss is gone.
                if (sp.Go == null || m_boss == null || m_bossGo == null)
                {
                    if (sp.Go != null) Destroy(sp.Go);
                    m_flying.RemoveAt(i);
                    continue;
                }
                // The spear moves at run speed plus 32 m/s in its own direction, so it pulls away
                // from the player at 32 m/s either way.
                sp.Z += (m_speed + sp.Dir * SpearSpeed) * dt;
                // It follows the road and sinks a little the farther it gets from the player.
                float cl = Mathf.Clamp01(Mathf.Abs(sp.Z - m_z) / GroundTile);
                sp.Go.transform.localPosition = new Vector3(sp.X, RoadY(sp.Z) + sp.Y - cl * 0.6f, sp.Z);

                // A spear at or past the boss's z counts as spent.
                bool towardBoss = (m_bossGo.transform.localPosition.z - sp.Z) * sp.Dir > 0f;
                if (!towardBoss)
                {
                    // Past the boss the spear is spent: a hit if it lined up with a visible
                    // boss, a miss otherwise.
                    bool hit = Mathf.Abs(m_bossGo.transform.localPosition.x - sp.X) < 1.5f
                               && m_bossHidden <= 0f && m_bossGo.activeInHierarchy;
                    Destroy(sp.Go);
                    m_flying.RemoveAt(i);
                    // After a hit, the spears still left in the list wait for the next frame.
                    if (hit) { m_audio.Play("sfx_hit", 1f, 0.8f, false); BossHit(); break; }
                    m_audio.Play("sfx_arrow_hit|sfx_wood_hit", 0.8f, 0.9f, false);
                }
            }
        }
    }
}
