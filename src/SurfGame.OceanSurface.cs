using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        // The icebergs and the ice bursts from the frozen boss: which lanes are frosted, and where
        // the broken spikes went.
        private void CrystalBursts(IceCrystal c)
        {
            Thing t = c.Thing;
            string biome = m_biomes[BiomeAt(t.Z)].Def.Name;
            Vector3 at = new Vector3(t.X, RoadY(t.Z) + 0.6f, t.Z);
            GameObject shards = FindFx("fx_crystal_destruction");
            if (shards != null) PlayFx(shards, at, Quaternion.identity, 3f, null, 1.3f);
            GameObject hit = FindFx("vfx_dragon_ice_hit");
            if (hit != null) PlayFx(hit, at, Quaternion.identity, 2f, null, 1.6f);
            // Volume falls with distance over 40 units; the 1.1 keeps it full within the first 4
            // units.
            float close = Mathf.Clamp01(1.1f - Mathf.Abs(t.Z - m_z) / 40f);
            m_audio.Play("sfx_frozenking_death_crystal_break|sfx_ice_destroyed|sfx_rock_destroyed",
                0.8f * close, Random.Range(1.1f, 1.3f));
            // Shake is only ever raised here. It is zero 25 or more units away and at most 0.18.
            m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - Mathf.Abs(t.Z - m_z) / 25f) * 0.18f);
            if (t.Go != null) Destroy(t.Go);
            m_things.Remove(t);
            if (c.Marker != null) Destroy(c.Marker);

            // A short-lived burst where the spike stood: touching it before it clears is still deadly.
            GameObject burst = new GameObject("IceBurst");
            burst.transform.SetParent(m_stage, false);
            burst.transform.localPosition = new Vector3(t.X, RoadY(t.Z), t.Z);
            // The burst keeps the spike's x and lane and lasts 0.3 s.
            m_things.Add(new Thing
            {
                Go = burst, Kind = Kind.Block, Lane = t.Lane, Z = t.Z, HalfLength = 1.4f,
                FreeX = true, X = t.X, TargetX = t.X, Label = t.Label,
                CrashText = t.Label + "'s ice burst over you in the " + biome + "!",
                Life = 0.3f, Threat = true
            });
        }

        // The frozen boss's frost breath: the boat's lane and one other lane are marked and then
        // frozen over along the stretch between the boat and the boss.
        private void IceBreath(BossDef def)
        {
            // From the middle lane the second lane is either side at random; from an outer lane it
            // is always the middle one, so the two lanes never coincide.
            int extra = m_lane == 1 ? (Random.value < 0.5f ? 0 : 2) : 1;

            float lead = Mathf.Clamp(BossWindup("icebreath", 1f), 0.3f, 1.8f);
            float near = NearZ(1.3f);
            // The stretch is always at least 6 long, even with the boss close or behind the near
            // end. With near 20 and the boss at 15, far is 26.
            float far = Mathf.Max(near + 6f, m_bossZ - 3f);
            float length = far - near;
            float mid = (near + far) * 0.5f;
            string biome = m_biomes[BiomeAt(mid)].Def.Name;
            // Speed is floored at 1 so a stopped boat does not divide by zero. With 12 units to go
            // at speed 8, this is 1.5 s.
            float leadTime = Mathf.Max(0.3f, (near - m_z) / Mathf.Max(1f, m_speed));
            CreatureAttack attack = MoveAttack("icebreath");
            foreach (int lane in new[] { m_lane, extra })
            {
                GameObject root = new GameObject("IceBreath");
                root.layer = m_layer;
                root.transform.SetParent(m_stage, false);
                root.transform.localPosition = new Vector3(LaneX(lane), RoadY(mid), mid);
                MakeMarker(lane, mid, length, m_markerMaterial).transform.SetParent(root.transform, true);

                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(slab.GetComponent<Collider>());
                slab.name = "Frost";
                slab.layer = m_layer;
                slab.transform.SetParent(root.transform, false);
                slab.transform.localScale = new Vector3(2.08f, 1.2f, length);
                slab.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                Renderer r = slab.GetComponent<Renderer>();
                r.sharedMaterial = TintMaterial(def.Tint);
                r.shadowCastingMode = ShadowCastingMode.Off;

                // The dragon's breath effect, laid along the frost sheet every few metres.
                GameObject breath = FindFx("vfx_dragon_coldbreath");
                // If the named effect is not found, the attack's first effect is used instead.
                if (breath == null && attack != null && attack.Effects.Count > 0) breath = attack.Effects[0];
                if (breath != null)
                {
                    // An unscaled holder under the sheet, so the offsets and effects stay in world units.
                    Transform unscaled = new GameObject("Breath").transform;
                    unscaled.gameObject.layer = m_layer;
                    unscaled.SetParent(slab.transform, false);
                    unscaled.localScale = new Vector3(1f / 2.08f, 1f / 1.2f, 1f / length);
                    for (float back = -length * 0.5f + 1.5f; back < length * 0.5f; back += 4f)
                        PlayFx(breath, new Vector3(0f, 0.8f, back),
                            Quaternion.Euler(0f, 180f, 0f), 6f, unscaled);
                }
                // The sheet and the breath effects under it start hidden.
                slab.SetActive(false);
                // The sheet lasts until the boat could have run its whole length, plus a second.
                // With a 1.5 s lead, length 20 and speed 8, that is 1.5 + 2.5 + 1 = 5 s. It fires
                // no later than 0.4 s before the boat arrives, and never sooner than 0.05 s.
                m_things.Add(new Thing
                {
                    Go = root, Kind = Kind.Block, Lane = lane, Z = mid, HalfLength = length * 0.5f,
                    Label = def.Name, CrashText = def.Name + "'s frost breath froze you in the " + biome
                        + "! (Leave the marked lanes.)",
                    Life = leadTime + length / Mathf.Max(1f, m_speed) + 1f,
                    FireIn = Mathf.Max(0.05f, Mathf.Min(lead, leadTime - 0.4f)), Moving = slab.transform,
                    Threat = true
                });
            }

            // The windup hiss, then the attack's own sound.
            m_audio.Play("sfx_dragon_coldbreath_start", 1f, 1f);
            AttackSound(attack, false, 1f);
        }

        private void ClearIce()
        {
            foreach (IceShard s in m_shards)
            {
                if (s.Go != null) Destroy(s.Go);
                if (s.Marker != null) Destroy(s.Marker);
            }
            m_shards.Clear();
            foreach (IceCrystal c in m_crystals)
            {
                if (c.Thing.Go != null) Destroy(c.Thing.Go);
                // Each crystal's thing is also taken out of the course list.
                m_things.Remove(c.Thing);
                if (c.Marker != null) Destroy(c.Marker);
            }
            m_crystals.Clear();
            // The boss counts as not landed once its ice is cleared.
            m_bossLanded = false;
        }

        // How strongly a roller raises the given spot: a full roller everywhere alike; a burst only
        // near the line through its origin, its reach widening as it travels.
        private static float RollerReach(Roller r, float x, float z)
        {
            if (!r.Small) return 1f; // a full roller reaches everywhere alike
            float sideways = Mathf.Abs((x - r.Origin.x) * r.Dir.y - (z - r.Origin.y) * r.Dir.x);
            float reach = 7f + 0.55f * Mathf.Max(0f, r.Crest - r.StartCrest);
            // The reach widens by 0.55 per unit the crest has moved from its start. After 20 units
            // it is 7 + 11 = 18, so a spot 9 units off the line gives 1.4 − 0.5. Dir is
            // normalised in SpawnRoller, so the cross product is a true distance.
            return Mathf.Clamp01(1.4f - sideways / reach);
        }

        private float SeaHeight(float x, float z)
        {
            float t = m_seaClock;
            float chop = (Mathf.Lerp(0.22f, 0.75f, m_storm) + 0.12f * m_windStrength) *
                (0.55f * Mathf.Sin(x * 0.11f + z * 0.07f + t * 1.3f) +
                 0.3f * Mathf.Sin(-x * 0.05f + z * 0.16f + t * 1.9f) +
                 0.15f * Mathf.Sin(x * 0.23f - z * 0.19f + t * 2.7f));
            foreach (Roller r in m_rollers)
            {
                float d = x * r.Dir.x + z * r.Dir.y - r.Crest;
                // Rollers more than 50 ahead of or 70 behind the spot are skipped.
                if (d > 50f || d < -70f) continue;
                // A roller's swell fades in over its first 1.5 s.
                float grow = Mathf.Clamp01(r.Age / 1.5f) * RollerReach(r, x, z);
                if (grow <= 0f) continue;
                // A steeper front (10) and a longer back (17), with a trough 18 units ahead scaled
                // by 0.22.
                float width = d > 0f ? 10f : 17f;
                float profile = Mathf.Exp(-(d / width) * (d / width)) -
                                0.22f * Mathf.Exp(-((d - 18f) / 11f) * ((d - 18f) / 11f));
                chop += r.Height * grow * profile;
            }
            return SeaY + chop;
        }

        private Segment SeaInView()
        {
            foreach (Segment s in m_segments)
                if (s.Sea && s.Start - m_z < AheadDistance + 130f &&
                    (s.End == float.MaxValue || s.End - m_z > -160f)) return s;
            return null;
        }

        // The open water is one vertex-displaced mesh that stays level with the boat but scrolls
        // forward under it, its wave textures scrolling to match; it is gone where there is no water.
        private void UpdateOcean(float dt)
        {
            // With no sea in view, the mesh and foam are hidden and their rollers and foam
            // dropped.
            Segment seaNow = m_biomes.Count > 0 && m_segments.Count > 0 ? SeaInView() : null;
            if (seaNow == null)
            {
                if (m_ocean != null && m_ocean.activeSelf) m_ocean.SetActive(false);
                if (m_foamGo != null && m_foamGo.activeSelf) m_foamGo.SetActive(false);
                m_rollers.Clear();
                m_foam.Clear();
                return;
            }
            if (m_ocean == null) MakeOcean();
            m_ocean.SetActive(true);
            m_foamGo.SetActive(true);
            m_seaClock += dt;
            Vector2 head = new Vector2(m_x, m_z);

            // Rollers travel on and are dropped once too far ahead, well behind the boat, or too old.
            for (int i = m_rollers.Count - 1; i >= 0; i--)
            {
                Roller r = m_rollers[i];
                r.Age += dt;
                r.Crest += r.Speed * dt;
                float ahead = r.Crest - Vector2.Dot(head, r.Dir);
                if (ahead > 70f || ahead < -90f || r.Age > 40f)
                    m_rollers.RemoveAt(i);
            }

            // The patch sits a little ahead of the boat, kept between the sea's start and end.
            float end = seaNow.End == float.MaxValue ? float.MaxValue : seaNow.End - 40f;
            // The Max keeps the upper bound from falling under the lower when the sea is short;
            // with an open-ended sea the centre is just kept 45 past its start.
            float center = Mathf.Clamp(m_z + 22f, seaNow.Start + 45f,
                                       Mathf.Max(seaNow.Start + 45f, end));
            // Snap to the sample grid so the continuously displaced height samples do not swim.
            float snappedX = Mathf.Round(m_x * 0.9f / OceanStep) * OceanStep;
            // Moving only in whole OceanSteps keeps each vertex on the same world spot between
            // snaps, so the wave heights sampled there do not slide along the surface. The
            // sideways follow uses 0.9 of the boat's x.
            float snappedZ = Mathf.Round(center / OceanStep) * OceanStep;
            m_ocean.transform.localPosition = new Vector3(snappedX, 0f, snappedZ);

            // Past either shore the sea is sunk out of sight.
            float oceanLow = seaNow.Start - 119f - 6f;
            float oceanHigh = seaNow.End == float.MaxValue ? float.MaxValue : seaNow.End + 119f + 6f;
            // This must equal the HalfExtent in MakeOcean, or the rebuilt vertices no longer match
            // the grid the UVs and triangles were made for.
            const float HalfExtent = 122.4f;
            for (int i = 0; i < OceanN; i++)
            {
                float vz = -HalfExtent + i * OceanStep;
                for (int j = 0; j < OceanN; j++)
                {
                    float vx = -HalfExtent + j * OceanStep;
                    float rowZ = vz;
                    // The border rows and columns are stretched far out so the sea reaches the horizon.
                    bool border = j == 0 || i == 0 || j == OceanN - 1 || i == OceanN - 1;
                    // The border is stretched eightfold and held flat at SeaY, so the horizon
                    // never waves.
                    if (border) { vx *= 8f; rowZ *= 8f; }
                    float az = snappedZ + rowZ;
                    float h = border ? SeaY : SeaHeight(snappedX + vx, az);
                    // Anything more than 125 units past either end of the sea is sunk under the
                    // land.
                    if (az < oceanLow || az > oceanHigh) h = -7.6f;
                    // A bad sample falls back to flat sea so one vertex cannot spoil the normals.
                    if (float.IsNaN(h) || float.IsInfinity(h)) h = SeaY;
                    m_oceanVerts[i * OceanN + j] = new Vector3(vx, h, rowZ);
                }
            }
            m_oceanMesh.vertices = m_oceanVerts;
            m_oceanMesh.RecalculateNormals();
            m_oceanMesh.bounds = OceanBounds;
            if (m_oceanMaterial != null)
            {
                // Calm sea is deep slate, rough sea is steely blue-grey.
                Color calm = new Color(0.10f, 0.27f, 0.33f, 0.88f);
                Color rough = new Color(0.07f, 0.13f, 0.15f, 0.92f);
                m_oceanMaterial.color = Color.Lerp(calm, rough, m_storm);
                // The ripple texture drifts with the wind. A stored drift rather than a sum of total
                // time, and repeated, so however long the game runs its texture coordinates stay small.
                m_rippleDrift += WindVector() * (dt * (0.02f + 0.03f * m_windStrength));
                // Repeat keeps both parts in [0, 1), so float precision does not drift on long
                // runs.
                m_rippleDrift = new Vector2(Mathf.Repeat(m_rippleDrift.x, 1f), Mathf.Repeat(m_rippleDrift.y, 1f));
                // The mesh UVs run one tile per 9 units, so adding the snapped offset over 9 keeps
                // the texture fixed to the world while the patch jumps from snap to snap.
                Vector2 uv = m_rippleDrift + new Vector2(snappedX, snappedZ) / RippleTile;
                m_oceanMaterial.mainTextureOffset = new Vector2(Mathf.Repeat(uv.x, 1f), Mathf.Repeat(uv.y, 1f));
            }

            UpdateSurf(seaNow, dt);
            UpdateWindStreaks(dt);
            UpdateFoam(dt);
        }

        // Surf along the shores: every few seconds a row of foam is laid where each end of the sea
        // meets the land, drifting up the beach.
        private void UpdateSurf(Segment sea, float dt)
        {
            // Shores are sampled once per sea. A bounded sea whose far shore was not found is
            // sampled again every frame until one is.
            if (!ReferenceEquals(m_beachSea, sea) || (float.IsNaN(m_beachFar) && sea.End != float.MaxValue))
            {
                // The first spot at or below sea level on each shore, sampled once per sea.
                m_beachSea = sea;
                m_beachNear = float.NaN;
                m_beachFar = float.NaN;
                // Step from the land side toward the water in 0.5-unit steps, taking the first
                // spot at or under sea level.
                for (float z = sea.Start - ShoreRamp; z < sea.Start; z += 0.5f)
                    if (RoadY(z) <= SeaY) { m_beachNear = z; break; }
                if (sea.End != float.MaxValue)
                    for (float z = sea.End + ShoreRamp; z > sea.End; z -= 0.5f)
                        if (RoadY(z) <= SeaY) { m_beachFar = z; break; }
            }

            m_surfTimer -= dt;
            if (m_surfTimer > 0f) return;
            m_surfTimer = Random.Range(2.2f, 3.2f);
            foreach ((float shore, float dir) in new (float, float)[]
                     { (m_beachNear, -1f), (m_beachFar, 1f) })
            {
                // Foam is laid 4 to 6 units on the sea side of each shore and drifts toward the
                // land: dir is −1 at the near shore and +1 at the far.
                if (float.IsNaN(shore) || Mathf.Abs(shore - m_z) > 140f) continue; // no shore in reach
                for (float x = -30f; x <= 30f; x += 3.2f)
                    AddFoam(new Vector2(x + Random.Range(-1f, 1f), shore - dir * Random.Range(4f, 6f)),
                        Random.Range(1.6f, 2.6f), Random.Range(2.2f, 2.8f), 0.5f, 0.8f,
                        new Vector2(0f, dir * Random.Range(1.6f, 2.2f)),
                        new Vector2(1f, 0f),
                        Random.Range(3f, 4.5f));
            }
        }

        // One displaced mesh for the whole sea, and a dynamic mesh for the foam riding on it.
        private void MakeOcean()
        {
            m_ocean = new GameObject("Ocean");
            m_ocean.layer = m_layer;
            m_ocean.transform.SetParent(m_stage, false);
            const float HalfExtent = 122.4f;
            m_oceanVerts = new Vector3[OceanN * OceanN];
            Vector2[] uvs = new Vector2[m_oceanVerts.Length];
            for (int i = 0; i < OceanN; i++)
                for (int j = 0; j < OceanN; j++)
                {
                    float vx = -HalfExtent + j * OceanStep;
                    float vz = -HalfExtent + i * OceanStep;
                    if (j == 0 || i == 0 || j == OceanN - 1 || i == OceanN - 1)
                    {
                        vx *= 8f;
                        vz *= 8f;
                    }
                    m_oceanVerts[i * OceanN + j] = new Vector3(vx, SeaY, vz);
                    uvs[i * OceanN + j] = new Vector2(vx / RippleTile, vz / RippleTile);
                }

            // Row i runs along z and column j along x. Each cell is split into triangles a-c-d and
            // a-d-b.
            int[] triangles = new int[(OceanN - 1) * (OceanN - 1) * 6];
            int n = 0;
            for (int i = 0; i < OceanN - 1; i++)
                for (int j = 0; j < OceanN - 1; j++)
                {
                    int a = i * OceanN + j, b = a + 1, c = a + OceanN, d = c + 1;
                    triangles[n++] = a;
                    triangles[n++] = c;
                    triangles[n++] = d;
                    triangles[n++] = a;
                    triangles[n++] = d;
                    triangles[n++] = b;
                }
            m_oceanMesh = new Mesh { name = "SurfOcean" };
            // Marked dynamic because its vertices are rewritten every frame.
            m_oceanMesh.MarkDynamic();
            m_oceanMesh.vertices = m_oceanVerts;
            m_oceanMesh.uv = uvs;
            m_oceanMesh.triangles = triangles;
            m_oceanMesh.RecalculateNormals();
            m_oceanMesh.bounds = OceanBounds;
            MeshFilter water = m_ocean.AddComponent<MeshFilter>();
            water.sharedMesh = m_oceanMesh;
            MeshRenderer waterRenderer = m_ocean.AddComponent<MeshRenderer>();
            m_oceanMaterial = MakeOceanMaterial();
            waterRenderer.sharedMaterial = m_oceanMaterial;
            waterRenderer.shadowCastingMode = ShadowCastingMode.Off;
            waterRenderer.receiveShadows = false;

            m_foamGo = new GameObject("Foam");
            m_foamGo.layer = m_layer;
            m_foamGo.transform.SetParent(m_stage, false);
            m_foamMesh = new Mesh { name = "SurfFoam" };
            m_foamMesh.MarkDynamic();
            MeshFilter foam = m_foamGo.AddComponent<MeshFilter>();
            foam.sharedMesh = m_foamMesh;
            MeshRenderer foamRenderer = m_foamGo.AddComponent<MeshRenderer>();
            m_foamMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                name = "SurfFoam", mainTexture = FoamTexture(), renderQueue = 3105
            };
            foamRenderer.sharedMaterial = m_foamMaterial;
            foamRenderer.shadowCastingMode = ShadowCastingMode.Off;
            foamRenderer.receiveShadows = false;
        }

        // A translucent, glossy sea material; with the Standard shader it also gets a ripple normal map.
        private static Material MakeOceanMaterial()
        {
            Shader plain = FindPlainShader();
            // With no usable shader this is null, and UpdateOcean skips the colour and ripple
            // work.
            if (plain == null) return null;
            Material mat = new Material(plain) { name = "SurfOcean" };
            if (plain.name == "Standard")
            {
                // Mode 3 with one/one-minus-src-alpha blending and no depth writes is the Standard
                // shader's premultiplied transparent setup; all of these must change together.
                mat.SetFloat("_Mode", 3f);
                mat.SetInt("_SrcBlend", (int)BlendMode.One);
                mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.DisableKeyword("_ALPHABLEND_ON");
                mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = 3000;
                mat.SetFloat("_Glossiness", 0.86f);
                mat.SetFloat("_Metallic", 0.05f);
                // Surface ripples: a tiling tangent-space normal map, so the water is never a flat
                // tile and the sun glints off its undulations.
                mat.SetTexture("_BumpMap", SeaNormals());
                mat.SetFloat("_BumpScale", 0.55f);
                mat.EnableKeyword("_NORMALMAP");
            }
            // This matches the calm colour in UpdateOcean.
            mat.color = new Color(0.10f, 0.27f, 0.33f, 0.88f);
            return mat;
        }

        // A tiling surface-ripple normal map from the slopes of six waves, scaled toward flat. The
        // frequencies are whole numbers over the tile so it wraps, and the mesh's UVs run one tile
        // per 9 units.
        private static Texture2D SeaNormals()
        {
            if (s_seaNormals != null) return s_seaNormals;
            // The last argument makes the texture linear, so the normals are not gamma-corrected.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true, true)
            {
                wrapMode = TextureWrapMode.Repeat, name = "SurfSeaNormals"
            };
            (int dx, int dz, float amp, float phase)[] waves =
            {
                (3, 1, 1f, 0.3f), (-2, 4, 0.8f, 1.7f), (5, -3, 0.5f, 2.9f),
                (1, 7, 0.35f, 4.1f), (-8, 5, 0.25f, 0.9f), (11, 9, 0.15f, 5.3f)
            };
            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f, v = y / 128f;
                    float sx = 0f, sz = 0f;
                    foreach ((int dx, int dz, float amp, float phase) w in waves)
                    {
                        float a = 2f * Mathf.PI * (w.dx * u + w.dz * v);
                        // The 2π from the chain rule is left out and folded into the 0.05 slope
                        // scale.
                        float d = Mathf.Cos(a + w.phase) * w.amp; // the height field's derivative
                        sx += d * w.dx;
                        sz += d * w.dz;
                    }
                    Vector3 n = new Vector3(-sx * 0.05f, -sz * 0.05f, 1f).normalized;
                    // The normal is packed from −1..1 into 0..1.
                    pixels[y * 128 + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                }
            tex.SetPixels(pixels);
            tex.Apply(true);
            s_seaNormals = tex;
            return tex;
        }

        // The crest texture: tufts of noise across a patch, thresholded into a hard ragged edge.
        private static Texture2D FoamTexture()
        {
            if (s_foamTex != null) return s_foamTex;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, name = "SurfFoam"
            };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + 0.5f) / 64f * 2f - 1f;
                    float ny = (y + 0.5f) / 64f * 2f - 1f;
                    float edge = Mathf.Sqrt(nx * nx + ny * ny);
                    float pattern = Mathf.PerlinNoise(x * 0.21f, y * 0.21f) * 0.7f +
                                    Mathf.PerlinNoise(x * 0.55f + 13f, y * 0.55f) * 0.3f;
                    // Alpha is zero from radius 1 out, so the clamped edges and corners stay
                    // transparent.
                    float alpha = Mathf.Clamp01((1f - edge) * 1.6f) * Mathf.Clamp01((pattern - 0.25f) * 2.2f);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            tex.SetPixels(pixels);
            tex.Apply();
            s_foamTex = tex;
            return tex;
        }

        private void AddFoam(Vector2 p, float size, float life, float alpha = 0.8f,
                             float grow = 1.5f, Vector2? velocity = null, Vector2? axis = null,
                             float length = 0f)
        {
            // Past 420 live patches, new foam is dropped without notice.
            if (m_foam.Count > 420) return;
            m_foam.Add(new Foam
            {
                P = p, V = velocity ?? Vector2.zero, Axis = axis ?? Vector2.zero,
                Width = size, Length = length > 0f ? length : size,
                Grow = grow, Life = life, Alpha = alpha
            });
        }

        // Wind-blown foam: patches along both edges of the course, and streaks of spray drifting
        // with the wind around the boat.
        private void UpdateWindStreaks(float dt)
        {
            if (!m_atSea) return;

            // Reefs: foam patches along both sides of the course.
            m_reefTimer -= dt;
            // A while rather than an if, so a long frame spawns every patch it owes, one per 0.07
            // s.
            while (m_reefTimer <= 0f)
            {
                m_reefTimer += 0.07f;
                float side = Random.value < 0.5f ? -1f : 1f;
                Vector2 at = new Vector2(side * (50.5f + Random.Range(0f, 3.5f)), m_z + Random.Range(-20f, 55f));
                AddFoam(at, Random.Range(1.2f, 2.4f), Random.Range(1.2f, 2f), 0.45f + 0.2f * m_storm,
                        1.4f, Vector2.zero, Vector2.up, Random.Range(2f, 4f));
            }

            // Streaks of windswept spray: more frequent in a stronger breeze or a storm.
            m_streakTimer -= dt;
            float interval = (0.05f + 0.12f * (1f - m_windStrength) - 0.03f * m_storm) *
                             (1f - 0.6f * m_windShift);
            while (m_streakTimer <= 0f)
            {
                // The 0.02 floor matters because a strong wind, storm and shift can drive the
                // interval to zero or below, which would never end the loop.
                m_streakTimer += Mathf.Max(0.02f, interval);
                Vector2 wind = WindVector();
                Vector2 at = new Vector2(m_x + Random.Range(-38f, 38f), m_z + Random.Range(-18f, 46f));
                // Faster in a stronger breeze, so a fresh wind reads as tearing spray.
                float reach = 3f + 7f * m_windStrength + 4f * m_storm;
                AddFoam(at, Random.Range(0.25f, 0.4f), Random.Range(1.6f, 2.6f),
                        0.22f + 0.12f * m_storm, 0f, wind * reach, wind,
                        Random.Range(2.5f, 5f));
            }
        }

        private void UpdateFoam(float dt)
        {
            m_foamVerts.Clear();
            m_foamUvs.Clear();
            m_foamColors.Clear();
            m_foamTris.Clear();
            for (int i = m_foam.Count - 1; i >= 0; i--)
            {
                Foam f = m_foam[i];
                f.Age += dt;
                if (f.Age >= f.Life) { m_foam.RemoveAt(i); continue; }
                f.P += f.V * dt;
                float t = f.Age / f.Life;
                // A patch grows along and across as it fades.
                float len = 1f + f.Grow * t;
                // Fades in over the first sixth of the life, then out linearly. At half its life a
                // patch shows half its alpha.
                float alpha = f.Alpha * Mathf.Clamp01(t * 6f) * (1f - t);
                // Too short an axis falls back to up.
                Vector2 ax = f.Axis.sqrMagnitude > 0.01f ? f.Axis.normalized : Vector2.up;
                Vector2 side = new Vector2(ax.y, -ax.x);
                FoamQuad(f.P, ax * (f.Length * len * 0.5f), side * (f.Width * len * 0.5f), alpha);
            }

            // Each roller carries a line of foam along its crest, fading in over its first 1.5 s;
            // a burst's line is short and tapers toward its ends.
            foreach (Roller r in m_rollers)
            {
                float fresh = Mathf.Clamp01(r.Age / 1.5f) * Mathf.Clamp01(r.Height / 2f);
                Vector2 along = new Vector2(r.Dir.y, -r.Dir.x);
                Vector2 origin = r.Small ? r.Origin : new Vector2(m_x, m_z);
                Vector2 lineAt = origin + r.Dir * (r.Crest + 1.2f - Vector2.Dot(origin, r.Dir));
                // This half-length must stay in step with RollerReach: at 7 + 0.55 × travelled,
                // times 1.4, the burst's raise drops to zero, so its foam line ends where
                // its swell does.
                float half = r.Small ? (7f + 0.55f * Mathf.Max(0f, r.Crest - r.StartCrest)) * 1.4f : 110f;
                for (int k = r.Small ? 16 : 40, n = 0; n < k; n++)
                {
                    float u0 = -half + 2f * half * n / k;
                    float u1 = u0 + 2f * half / k;
                    Vector2 c0 = lineAt + along * u0;
                    float noise = Mathf.PerlinNoise(u0 * 0.15f + r.Crest * 0.05f, m_seaClock * 0.4f);
                    float taper = r.Small ? Mathf.Clamp01(1f - Mathf.Abs(u0) / half) : 1f;
                    FoamQuad(c0 + along * ((u1 - u0) * 0.5f), along * ((u1 - u0) * 0.55f), r.Dir * 0.9f,
                             fresh * taper * (0.12f + 0.2f * noise));
                }
            }

            if (m_foamMesh == null) return;
            m_foamMesh.Clear();
            m_foamMesh.SetVertices(m_foamVerts.ToArray());
            m_foamMesh.SetUVs(0, m_foamUvs.ToArray());
            m_foamMesh.SetColors(m_foamColors.ToArray());
            m_foamMesh.SetTriangles(m_foamTris.ToArray(), 0);
            // Bounds are recomputed because the foam moves every frame.
            m_foamMesh.RecalculateBounds();
        }

        private void FoamQuad(Vector2 centre, Vector2 halfAlong, Vector2 halfSide, float alpha)
        {
            // Near-invisible quads are not built.
            if (alpha <= 0.01f) return;
            int b = m_foamVerts.Count;
            Color c = new Color(0.95f, 0.97f, 1f, Mathf.Clamp01(alpha));
            for (int i = 0; i < 4; i++)
            {
                Vector2 corner = centre + (i < 2 ? -halfAlong : halfAlong) + (i == 1 || i == 2 ? halfSide : -halfSide);
                // Each corner rides 0.07 above the sea at its own spot, so the quad follows the
                // waves.
                m_foamVerts.Add(new Vector3(corner.x, SeaHeight(corner.x, corner.y) + 0.07f, corner.y));
                m_foamUvs.Add(new Vector2(i == 1 || i == 2 ? 1f : 0f, i < 2 ? 0f : 1f));
                m_foamColors.Add(c);
            }
            // Both windings, so the quad shows from either side.
            m_foamTris.Add(b); m_foamTris.Add(b + 1); m_foamTris.Add(b + 2);
            m_foamTris.Add(b); m_foamTris.Add(b + 2); m_foamTris.Add(b + 3);
            m_foamTris.Add(b); m_foamTris.Add(b + 2); m_foamTris.Add(b + 1);
            m_foamTris.Add(b); m_foamTris.Add(b + 3); m_foamTris.Add(b + 2);
        }

        private Roller SpawnRoller(Vector2 dir, float height, float eta,
                                   bool small = false, Vector2? from = null)
        {
            dir.Normalize();
            Vector2 boat = new Vector2(m_x, m_z);
            float travel = Vector2.Dot(HeadingVector() * m_boatSpeed, dir);
            // The speed is always at least 4 above the boat's own speed along the roller's
            // direction, so a roller always gains on a boat moving with it.
            float speed = Mathf.Max(small ? 9f : 7.5f + 2.5f * m_storm, travel + 4f);
            // Placed so that, closing on the boat at its speed over the boat's, it arrives in about
            // eta seconds.
            float closing = Mathf.Max(3f, speed - travel);
            // The crest is set closing × eta behind the boat along dir. With speed 10 and travel 4 the
            // closing speed is 6, so eta 2 puts it 12 units back. Given a from point, the crest
            // passes through it instead and eta is ignored.
            float crest = from.HasValue ? Vector2.Dot(from.Value, dir) : Vector2.Dot(boat, dir) - closing * eta;
            Roller r = new Roller
            {
                Dir = dir, Crest = crest, StartCrest = crest, Speed = speed, Height = height,
                Small = small, Origin = from ?? boat
            };
            m_rollers.Add(r);
            return r;
        }

        // Hides the sea and drops its rollers and foam.
        private void ClearOcean()
        {
            m_rollers.Clear();
            m_foam.Clear();
            // Clearing this forces the shores to be sampled again.
            m_beachSea = null;
            if (m_ocean != null) m_ocean.SetActive(false);
            if (m_foamGo != null) m_foamGo.SetActive(false);
        }

        private void DestroyOcean()
        {
            // The meshes and materials are made with new, so they are destroyed along with the
            // objects.
            UnityEngine.Object[] pieces = { m_ocean, m_foamGo, m_oceanMesh, m_foamMesh, m_oceanMaterial, m_foamMaterial };
            foreach (UnityEngine.Object piece in pieces)
                if (piece != null) Destroy(piece);
        }
    }
}
