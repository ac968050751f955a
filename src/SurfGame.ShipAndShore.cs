/*
 * Builds gas-cloud hazards, tints starred spirits, and runs the ocean-crossing end of a course.
 * Shore and sea segments in m_segments give a 0..1 weight through ShoreT, and ShoreLand, ShoreRoad
 * and UnderSea use that weight to sink terrain and road toward water. UpdateShore looks ahead for
 * a sea segment, builds the ship with MakeShip, and keeps it beached until the player reaches the
 * stern, where Board starts sea phase 1. While a ship exists, PlaceShip floats the hull on sampled
 * sea heights and then calls ApplySail to move sail, mast and rudder. Land starts phase 3 and
 * saves progress; DestroyShip clears every ship reference.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Returns a root object under m_stage at the lane's x, raised 0.9 above the road, or 1.9
        /// and flatter when high. The puff material is built once and shared by every cloud. The
        /// marker is parented under the root, so destroying the cloud removes the marker too.
        /// </summary>
        private GameObject MakeCloud(int lane, float z, bool high = false)
        {
            // Builds the marker materials the first time they are needed, using a null
            // m_markerMaterial as the sign that they are missing.
            if (m_markerMaterial == null)
            {
                MakeMarkerMaterials();
            }
            if (m_puffMaterial == null)
            {
                // Shader.Find returns null for an unknown name, so the legacy alpha-blended
                // particle shader serves as a fallback.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                // A render queue of 3105 is in the transparent range and draws after the default
                // transparent queue of 3000.
                m_puffMaterial = new Material(shader) { name = "SurfGasPuff", mainTexture = Puff(), renderQueue = 3105 };
            }
            GameObject cloud = new GameObject("GasCloud");
            cloud.layer = m_layer;
            cloud.transform.SetParent(m_stage, false);
            cloud.transform.localScale = new Vector3(2.4699998f, 1.6f, 3.2f);
            cloud.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + (high ? 1.9f : 0.9f), z);
            // High clouds are 1.2 tall instead of 1.6, which matches their thinner puff sizes.
            if (high)
            {
                cloud.transform.localScale = new Vector3(2.4699998f, 1.2f, 3.2f);
            }

            GameObject puffs = new GameObject("Puffs");
            puffs.layer = m_layer;
            puffs.transform.SetParent(cloud.transform, false);
            ParticleSystem ps = puffs.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its main module is set, because Unity does
            // not allow changing duration while a system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.duration = 1f;
            m.loop = true;
            // Prewarm lets a newly spawned cloud show a full puff at once instead of building up
            // from nothing.
            m.prewarm = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            m.startSize = high ? new ParticleSystem.MinMaxCurve(0.8f, 1.5f) : new ParticleSystem.MinMaxCurve(1.1f, 2.2f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.7f, 0.12f, 0.45f), new Color(0.6f, 0.82f, 0.25f, 0.30f));
            m.gravityModifier = -0.03f;
            // Local simulation keeps live puffs attached to the cloud as the stage moves. Shape
            // scaling lets the root's scale stretch the emitter box.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Shape;
            // At 26 per second and lifetimes up to 2.6 s, about 68 puffs are alive at steady
            // state, under this cap of 80.
            m.maxParticles = 80;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 26f;
            ParticleSystem.ShapeModule s = ps.shape;
            s.shapeType = ParticleSystemShapeType.Box;
            s.scale = new Vector3(0.9f, 0.6f, 0.9f);
            ParticleSystem.RotationOverLifetimeModule ro = ps.rotationOverLifetime;
            ro.enabled = true;
            ro.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each puff grows from 0.6 to 1.3 times its start size over its life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.3f));
            ParticleSystem.ColorOverLifetimeModule co = ps.colorOverLifetime;
            co.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in over the first quarter of a puff's life, eases to 0.8 by 70 percent,
            // then fades to zero, so puffs neither pop in nor pop out.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            co.color = grad;
            ParticleSystemRenderer rend = puffs.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = m_puffMaterial;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play(true);

            // worldPositionStays is true, so the marker keeps the world place MakeMarker gave it.
            // High clouds use the slide material and low ones the gas material.
            MakeMarker(lane, z, 3.2f, high ? SlideMaterial : m_gasMaterial).transform.SetParent(cloud.transform, true);
            return cloud;
        }

        /// <summary>
        /// Skips markers Unity already destroyed. The list is then emptied so the Thing holds no
        /// dead references.
        /// </summary>
        private void ClearMarkers(Thing t)
        {
            foreach (GameObject marker in t.Markers)
            {
                if (marker != null)
                {
                    Destroy(marker);
                }
            }

            t.Markers.Clear();
        }

        /// <summary>
        /// Tears down schema objects: each lob's object and markers, every cached star material,
        /// and the shared marker materials.
        /// </summary>
        private void DestroySchemaObjects()
        {
            foreach (Lob lob in m_lobs)
            {
                if (lob.Go != null)
                {
                    Destroy(lob.Go);
                }
                foreach (GameObject marker in lob.Markers)
                {
                    if (marker != null)
                    {
                        Destroy(marker);
                    }
                }
            }

            m_lobs.Clear();
            foreach (Material m in m_starMaterials.Values)
            {
                Destroy(m);
            }

            m_starMaterials.Clear();
            // These materials are created lazily and may never have been made, hence the null
            // check.
            foreach (Material m in new[] { m_markerMaterial, m_gasMaterial, m_tarMaterial })
            {
                if (m != null)
                {
                    Destroy(m);
                }
            }
        }

        /// <summary>Sets a spirit's star level and tints its picture, the way a tamed creature wears a star.</summary>
        private void ApplyStars(Thing t, int stars)
        {
            // The level is stored before any early return, so zero stars still gives level 1.
            t.Level = stars + 1;
            CreatureInfo info = t.Info;
            // Nothing visual changes for zero stars, missing creature data, or an object with no
            // picture child.
            if (stars <= 0 || info == null || info.Levels.Count == 0 || t.Go == null || t.Go.transform.childCount == 0)
            {
                return;
            }

            (float size, float hue, float sat, float val, bool glow, Color glowColor, string enable) pick =
                info.Levels[Mathf.Clamp(stars - 1, 0, info.Levels.Count - 1)];
            // The first child is taken to be the picture model.
            Transform picture = t.Go.transform.GetChild(0);
            // An empty LevelPath scales the picture itself. A path that is not found leaves
            // levelRoot null and skips scaling.
            Transform levelRoot = string.IsNullOrEmpty(info.LevelPath) ? picture : picture.Find(info.LevelPath);
            // Star counts past the defined levels reuse the last entry, scaled 10 percent larger.
            // With 2 levels and 3 stars, index Clamp(2,0,1)=1 gives size*1.1.
            float scaleMult = stars > info.Levels.Count ? 1.1f : 1f;
            if (levelRoot != null)
            {
                levelRoot.localScale = Vector3.one * pick.size * scaleMult;
            }

            Transform renderRoot = null;
            // A null MainRenderPath means no tint at all. An empty one means the renderer is on
            // the picture itself.
            if (info.MainRenderPath != null)
            {
                renderRoot = info.MainRenderPath.Length == 0 ? picture : picture.Find(info.MainRenderPath);
            }

            Renderer main = renderRoot != null ? renderRoot.GetComponent<Renderer>() : null;
            if (main != null && main.sharedMaterials.Length > 0 && main.sharedMaterials[0] != null)
            {
                // The cache key joins the object name with the star count, so spirits with the
                // same name and stars share one tinted material.
                string key = t.Go.name + stars;
                if (!m_starMaterials.TryGetValue(key, out Material tinted))
                {
                    // The first shared material is copied, so the shared asset is not changed.
                    tinted = new Material(main.sharedMaterials[0]);
                    tinted.SetFloat("_Hue", pick.hue);
                    tinted.SetFloat("_Saturation", pick.sat);
                    tinted.SetFloat("_Value", pick.val);
                    if (pick.glow)
                    {
                        tinted.SetColor("_EmissionColor", pick.glowColor);
                    }

                    m_starMaterials[key] = tinted;
                }

                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the swap to take effect.
                Material[] materials = main.sharedMaterials;
                materials[0] = tinted;
                main.sharedMaterials = materials;
            }

            // Hides the base part, then shows the level's own part. Find returns null for a
            // missing path, and ?. skips it.
            if (!string.IsNullOrEmpty(info.BaseEnablePath))
            {
                picture.Find(info.BaseEnablePath)?.gameObject.SetActive(false);
            }

            if (!string.IsNullOrEmpty(pick.enable))
            {
                picture.Find(pick.enable)?.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Reads the config value on every access, so toggling the crossing takes effect on the
        /// next check.
        /// </summary>
        private static bool Crossing => Plugin.OceanCrossing.Value;

        /// <summary>A tile of water standing for the whole rest of the course.</summary>
        private Segment SeaSegment(float start, int stars)
            => new Segment { Start = start, Biome = 3, Stars = stars, Sea = true, End = float.MaxValue };

        /// <summary>The end of the course, shown as shallow water before the world beyond it.</summary>
        private Segment ShoreSegment(int stars)
            => new Segment { Start = 0f, Biome = 3, Stars = stars, Shore = true, End = 80f };

        /// <summary>0 where the water has no claim or the crossing is off, 1 over the water itself.</summary>
        private float ShoreT(float z, float reach)
        {
            // With no segments, or with the crossing off, there is no shore at all.
            if (m_segments.Count == 0 || !Crossing)
            {
                return 0f;
            }

            Segment seg = SegAt(z);
            if (seg.Sea)
            {
                return 1f;
            }

            // reach stretches the ramp length, so larger reach lets the shore begin further from
            // the water.
            float ramp = ShoreRamp * reach;
            float t = 0f;
            // A segment right after the sea starts fully wet, and its weight falls to 0 over the
            // first ramp metres.
            if (seg.PrevSea)
            {
                t = 1f - Mathf.Clamp01((z - seg.Start) / ramp);
            }

            // Near the end of a segment followed by sea, the weight rises toward 1. With ramp 40
            // and End-z of 10, t = 1-0.25 = 0.75. Max keeps the stronger of both ramps on a short
            // gap between seas. An open-ended segment is never probed past its end.
            if (seg.End != float.MaxValue && seg.End - z < ramp && SegAt(seg.End + 0.01f).Sea)
            {
                t = Mathf.Max(t, 1f - Mathf.Clamp01((seg.End - z) / ramp));
            }

            // SmoothStep eases both ends of the ramp, so the slope into the water has no kink.
            return Mathf.SmoothStep(0f, 1f, t);
        }

        /// <summary>
        /// Weight at the base ramp length, used by the road and the ship-side checks.
        /// </summary>
        private float ShoreWeight(float z) => ShoreT(z, 1f);

        private float ShoreLand(float y, float x, float z, ref float veg)
        {
            // The cheap test at SideReach skips all the shaping work where no shore is near.
            if (ShoreT(z, SideReach) <= 0f)
            {
                return y;
            }

            // outward is 0 out to 4 m past the track edge, then reaches 1 over the next 30 m. At
            // 19 m past the edge it is 0.5.
            float outward = Mathf.Clamp01((Mathf.Abs(x) - TrackHalf - 4f) / 30f);
            // Perlin noise varies reach by up to about 8 percent along x, so the waterline is not
            // a straight line.
            float reach = Mathf.Lerp(1f, SideReach, outward) * (0.92f + 0.08f * Mathf.PerlinNoise(x * 0.04f + 3.7f, 0.5f));
            float t = ShoreT(z, reach);
            float land = y;
            if (t > 0f)
            {
                // The floor starts at -3.8, drops 0.05 per metre beyond the track edge, and drops
                // up to 2.5 more at full weight. At 10 m out with t=1 it is -3.8-0.5-2.5 = -6.8.
                float depth = -3.8000002f - 0.05f * Mathf.Max(0f, Mathf.Abs(x) - TrackHalf) - 2.5f * t * t;
                // Vegetation fades out completely once t reaches 0.625.
                veg *= Mathf.Clamp01(1f - t * 1.6f);
                // Min keeps ground that is already lower than the sea floor.
                land = Mathf.Lerp(y, Mathf.Min(y, depth), t);
            }

            // Islands are only shaped inside sea segments.
            if (m_islands.Count > 0 && m_segments.Count > 0 && SegAt(z).Sea)
            {
                land = IslandLand(x, z, land, ref veg);
            }

            return land;
        }

        private float ShoreRoad(float road, float z)
        {
            float t = ShoreWeight(z);
            if (t <= 0f)
            {
                return road;
            }

            // Road below -0.8 is first pulled up toward -0.8 as t reaches 0.25, then everything
            // blends to -4.6 at full weight. For road -2 and t=0.1: -2+1.2*0.4 = -1.52, then Lerp
            // to -4.6 by 0.1 gives about -1.83.
            return Mathf.Lerp(road + Mathf.Max(0f, -0.8f - road) * Mathf.Clamp01(t * 4f), -4.6f, t);
        }

        /// <summary>
        /// True only where a shore applies and the hill height lies below -1.2.
        /// </summary>
        private bool UnderSea(float x, float z)
            => ShoreT(z, SideReach) > 0f && HillHeight(x, z) < -1.2f;

        /// <summary>Destroys scene tiles over the stretch the player is about to leave for the water.</summary>
        private void ReshapeShore(float end)
        {
            // shoreZ is end-119 snapped down to a multiple of GroundTile, so rebuilt ground starts
            // on a tile boundary.
            float shoreZ = Mathf.Floor((end - 119f) / GroundTile) * GroundTile;
            // Walks backward, so RemoveAt does not skip the entry that shifts into the freed slot.
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing t = m_things[i];
                bool drop = (t.Kind == Kind.Ground && t.Z + GroundTile * 0.5f > shoreZ + 0.01f) || ((t.Kind == Kind.Scenery || t.Kind == Kind.Coin) && t.Z > end - 119f);
                if (drop)
                {
                    DestroyThing(t);
                    m_things.RemoveAt(i);
                }
            }

            // Pulling both spawn cursors back lets ground and scenery be spawned again from the
            // cut, and Min leaves a cursor that is already behind alone.
            m_nextGroundZ = Mathf.Min(m_nextGroundZ, shoreZ);
            m_nextSceneryZ = Mathf.Min(m_nextSceneryZ, end - 119f);
        }

        /// <summary>
        /// Returns the first sea segment, in list order, whose start lies no more than 40 m behind
        /// the player and less than ahead metres in front. Returns null if there is none.
        /// </summary>
        private Segment SeaAhead(float ahead)
        {
            foreach (Segment s in m_segments)
            {
                if (s.Sea && s.Start > m_z - 40f && s.Start - m_z < ahead)
                {
                    return s;
                }
            }

            return null;
        }

        #region Boarding and arriving

        /// <summary>
        /// Builds a slash-joined name path from just below root down to t. It is empty when t is
        /// root, and it runs to the scene top when t is not under root.
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            while (t != null && t != root)
            {
                parts.Insert(0, t.name);
                t = t.parent;
            }

            return string.Join("/", parts);
        }

        private void MakeShip(Segment sea)
        {
            // Only one ship exists at a time; any earlier one is destroyed first.
            DestroyShip();
            MakeIslands(sea);
            // Falls back to a second prefab and then to a plain cube. With the cube, every rig
            // reference below stays null.
            GameObject prefab = Pictures.Prefab("VikingShip") ?? Pictures.Prefab("Karve");
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            GameObject go;
            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(Picture(prefab), m_stage, false);
                go.name = "SurfShip";
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(m_stage, false);
                go.transform.localScale = new Vector3(4f, 1.2f, 14f);
            }

            go.layer = m_layer;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Disables any renderer whose object name or shader name mentions a water mask,
            // compared case-insensitively.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                string rn = r.gameObject.name.ToLowerInvariant();
                string sh = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name.ToLowerInvariant() : "";
                if (rn.Contains("watermask") || rn.Contains("water_mask") || sh.Contains("watermask"))
                {
                    r.enabled = false;
                }
            }

            // Maps a transform on the prefab to the matching transform on the instance by name
            // path. It is called only when ship is non-null, which means prefab is non-null too.
            Transform InShip(Transform part)
            {
                if (part == null)
                {
                    return null;
                }

                string path = PathFrom(prefab.transform, part);
                return path.Length == 0 ? go.transform : go.transform.Find(path);
            }

            m_mast = ship != null ? InShip(ship.m_mastObject != null ? ship.m_mastObject.transform : null) : null;
            m_sailBottom = ship != null ? InShip(ship.m_sailBottomTransform) : null;
            m_sailFurled = ship != null ? InShip(ship.m_sailFurledPosition) : null;
            m_sailMid = ship != null ? InShip(ship.m_sailMidfurledPosition) : null;
            m_sailUnfurled = ship != null ? InShip(ship.m_sailUnfurledPosition) : null;
            m_rudderObj = ship != null ? InShip(ship.m_rudderObject != null ? ship.m_rudderObject.transform : null) : null;
            m_sailEffect = ship != null ? ship.m_changeSailPosEffect : null;
            m_attachAnim = ship != null && ship.m_shipControlls != null ? (ship.m_shipControlls.m_attachAnimation ?? "") : "";

            Vector3 piv = go.transform.position;
            if (Pictures.MeshBounds(go, out Bounds b))
            {
                // Length is at least 6 m, and beam is 40 percent of the width with a floor of 1.2.
                // If no mesh bounds are found, the earlier values are kept.
                m_shipLength = Mathf.Max(6f, b.size.z);
                m_shipBeam = Mathf.Max(1.2f, b.size.x * 0.4f);
                m_centerLocalZ = b.center.z - piv.z;
                m_keelLocalY = b.min.y - piv.y;
            }

            Transform helm = ship != null && ship.m_shipControlls != null ? InShip(ship.m_shipControlls.m_attachPoint) : null;
            // Without a helm attach point, the helm sits 1.6 above the keel and 36 percent of the
            // length aft of the centre.
            m_helmLocal = helm != null ? go.transform.InverseTransformPoint(helm.position) : new Vector3(0f, m_keelLocalY + 1.6f, m_centerLocalZ - m_shipLength * 0.36f);
            Plugin.Log.LogInfo($"Ship: {prefab?.name} length {m_shipLength:0.0}, beam {m_shipBeam:0.0}, keel {m_keelLocalY:0.0}, helm {m_helmLocal}, mast {m_mast != null}, sail {m_sailBottom != null}, rudder {m_rudderObj != null}, attach '{m_attachAnim}'.");

            m_ship = go;
            m_shipSeg = sea;
            // The stern defaults to 4 m before the sea. The scan then walks 1 m at a time across
            // the ramp and puts the stern 1.5 m past the first spot where the road is at -2.3 or
            // lower.
            m_shipSternZ = sea.Start - 4f;
            for (float z = sea.Start - ShoreRamp; z < sea.Start; z += 1f)
            {
                if (RoadY(z) <= -2.3f)
                {
                    m_shipSternZ = z + 1.5f;
                    break;
                }
            }

            // float.MaxValue is the not-yet-set value for the landfall.
            m_landfallZ = float.MaxValue;
            m_heading = 0f;
            m_sail = Sail.Half;
            m_sailPos = 0f;
            // snap places the hull at once, with the helm on the centre line.
            PlaceShip(0f, 0f, BeachedHelmZ(), true);
        }

        /// <summary>
        /// The stern lies half a length behind the centre, and the helm's offset from the stern is
        /// added on. With centre 0, length 20 and helm -7, the stern is at -10 and the helm at
        /// m_shipSternZ+3.
        /// </summary>
        private float BeachedHelmZ()
            => m_shipSternZ + (m_helmLocal.z - (m_centerLocalZ - m_shipLength * 0.5f));

        private void DestroyShip()
        {
            if (m_ship != null)
            {
                Destroy(m_ship);
            }

            m_ship = null;
            m_shipSeg = null;
            // Nulling the rig references makes ApplySail's null checks skip them.
            m_mast = m_sailBottom = m_sailFurled = m_sailMid = m_sailUnfurled = m_rudderObj = null;
            if (m_safeLine != null)
            {
                Destroy(m_safeLine.gameObject);
                m_safeLine = null;
            }
        }

        #endregion

        #region Helm and rigging

        /// <summary>
        /// Heading is in degrees from +z toward +x: 0 gives (0,1) and 90 gives (1,0). Wind angle
        /// uses the same convention.
        /// </summary>
        private Vector2 HeadingVector() => new Vector2(Mathf.Sin(m_heading * Mathf.Deg2Rad), Mathf.Cos(m_heading * Mathf.Deg2Rad));
        private Vector2 WindVector() => new Vector2(Mathf.Sin(m_windAngle * Mathf.Deg2Rad), Mathf.Cos(m_windAngle * Mathf.Deg2Rad));

        /// <summary>Where the middle of the hull is right now (the helm stands aft of it).</summary>
        private Vector2 ShipCenter() => new Vector2(m_x, m_z) + HeadingVector() * (m_centerLocalZ - m_helmLocal.z);

        private void PlaceShip(float dt, float helmX, float helmZ, bool snap = false)
        {
            if (m_ship == null)
            {
                return;
            }

            // side is fwd turned a quarter turn; at heading 0 it is (1,0).
            Vector2 fwd = HeadingVector();
            Vector2 side = new Vector2(fwd.y, -fwd.x);
            Vector2 center = new Vector2(helmX, helmZ) + fwd * (m_centerLocalZ - m_helmLocal.z);
            // Sea height is sampled at 40 percent of the length fore and aft and one beam to each
            // side.
            float half = m_shipLength * 0.4f;
            float bobBow = SeaHeight(center.x + fwd.x * half, center.y + fwd.y * half);
            float bobStern = SeaHeight(center.x - fwd.x * half, center.y - fwd.y * half);
            float bobR = SeaHeight(center.x - side.x * m_shipBeam, center.y - side.y * m_shipBeam);
            float bobL = SeaHeight(center.x + side.x * m_shipBeam, center.y + side.y * m_shipBeam);
            float target = (bobBow + bobStern + bobR + bobL) * 0.25f;
            // The hull never sits lower than road+0.9, so a beached ship rests on the ground
            // instead of sinking into it.
            target = Mathf.Max(target, RoadY(center.y) + 0.9f);
            // Pitch is negated because a positive x rotation tips the bow down in Unity. A bow 0.5
            // above the stern with half 8 gives about -1.8 degrees, bow up.
            float pitch = -Mathf.Atan2(bobBow - bobStern, half * 2f) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2(bobL - bobR, m_shipBeam * 2f) * Mathf.Rad2Deg;
            // Exponential smoothing that does not depend on frame rate: at 60 fps, k is about 0.08
            // per frame, and snap sets k to 1.
            float k = snap ? 1f : 1f - Mathf.Exp(-5f * dt);
            m_boatY = Mathf.Lerp(m_boatY, target, k);
            m_pitch = Mathf.Lerp(m_pitch, pitch, k);
            m_roll = Mathf.Lerp(m_roll, roll, k);
            // A damped spring with stiffness 30 and damping 4 settles any kick given to m_lurchV,
            // such as the one from Land.
            m_lurchV += (-m_lurch * 30f - m_lurchV * 4f) * dt;
            m_lurch += m_lurchV * dt;
            // The hull banks against the turn.
            float bank = -m_turnRate * 0.06f;
            Quaternion rot = Quaternion.Euler(m_pitch, m_heading, m_roll + bank + m_lurch + HullList);
            Vector3 desired = new Vector3(center.x, m_boatY - 0.9f - m_keelLocalY - HullSink, center.y);
            m_ship.transform.localRotation = rot;
            // The rotated centre offset is subtracted, so the hull's centre, not its pivot, lands
            // on the target point.
            m_ship.transform.localPosition = desired - rot * new Vector3(0f, 0f, m_centerLocalZ);

            // The sail runs after the hull is placed, because it reads world positions of the
            // ship's parts.
            ApplySail(dt, snap);
        }

        private void ApplySail(float dt, bool snap)
        {
            // The sail is only set during phase 2; in every other phase it furls.
            float target = m_seaPhase == 2 ? (m_sail == Sail.Full ? 1f : (m_sail == Sail.Half ? 0.5f : 0f)) : 0f;
            // Moves one full sail travel per second.
            m_sailPos = snap ? target : Mathf.MoveTowards(m_sailPos, target, dt);
            if (m_sailBottom != null && m_sailFurled != null && m_sailMid != null && m_sailUnfurled != null)
            {
                Vector3 a = m_sailFurled.position;
                Vector3 bv = m_sailMid.position;
                if (m_sailPos >= 0.5f)
                {
                    a = m_sailMid.position;
                    bv = m_sailUnfurled.position;
                }

                // Each half of the travel is mapped onto 0..1 between its two anchors. The clamp
                // to 0.999 stops a full sail wrapping back to 0. For example, 0.75 gives f=0.5,
                // halfway from mid to unfurled.
                float f = Mathf.Repeat(Mathf.Clamp(m_sailPos, 0f, 0.999f) * 2f, 1f);
                m_sailBottom.position = Vector3.Lerp(a, bv, f);
            }

            if (m_mast != null && m_ship != null && m_sailPos > 0.05f)
            {
                Vector3 up = m_ship.transform.up;
                Vector3 fwd = m_ship.transform.forward;
                Vector2 w = WindVector();
                Vector3 windW = m_stage.TransformDirection(new Vector3(w.x, 0f, w.y));
                // For a unit up vector, the double cross product equals the negated horizontal
                // part of the wind.
                Vector3 goal = Vector3.Cross(Vector3.Cross(windW, up), up);
                // allow runs from 0 to 1 and reaches 1 when that goal points along the bow.
                float allow = 0.5f + Vector3.Dot(fwd, goal) * 0.5f;
                Vector3 lax = -Vector3.Lerp(goal, Vector3.Normalize(goal - fwd), allow);
                if (lax.sqrMagnitude > 0.001f)
                {
                    Quaternion target2 = Quaternion.LookRotation(lax, up);
                    // The mast turns at 60 degrees per second, or 999 when snapping. The dt floor
                    // lets a snap still turn it with dt 0.
                    m_mast.rotation = Quaternion.RotateTowards(m_mast.rotation, target2, (snap ? 999f : 60f) * Mathf.Max(dt, 0.0001f));
                }
            }

            if (m_rudderObj != null)
            {
                // The rudder swings up to 30 degrees, reached at a turn rate of 70, opposite the
                // turn.
                Quaternion goal = Quaternion.Euler(0f, 30f * Mathf.Clamp(-m_turnRate / 70f, -1f, 1f), 0f);
                if (m_sail == Sail.Oars && m_seaPhase == 2)
                {
                    // Under oars while sailing, the rudder adds a ±20 degree waggle.
                    goal = goal * Quaternion.Euler(0f, Mathf.Sin(m_seaClock * 6f) * 20f, 0f);
                }

                // Each call halves the remaining gap to the goal.
                m_rudderObj.localRotation = Quaternion.Slerp(m_rudderObj.localRotation, goal, 0.5f);
            }
        }

        private float WindAngleFactor()
        {
            Vector2 fwd = HeadingVector();
            // through is 0.7 when the wind is along the hull either way and 1 when it is across.
            // waist falls from 1 at dot 0.75 to 0 at dot 0.8. At dot 0.775 the factor is
            // 0.7675*0.5, about 0.38.
            float dot = Vector2.Dot(WindVector(), -fwd);
            float through = Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(dot));
            float waist = 1f - Mathf.Clamp01((dot - 0.75f) / 0.05f);
            return through * waist;
        }

        private float TurnRate
        {
            get
            {
                float rate;
                switch (m_sail)
                {
                    // Oars turn fastest, then half sail. Any other setting, such as full sail, is
                    // slowest.
                    case Sail.Oars: rate = 95f; break;
                    case Sail.Half: rate = 70f; break;
                    default: rate = 52f; break;
                }

                return rate;
            }
        }

        private void UpdateShore(float dt)
        {
            if (!Crossing)
            {
                return;
            }

            // Within 260 m, a new ship is built whenever a different sea segment comes into range.
            Segment ahead = SeaAhead(260f);
            if (ahead != null && (m_ship == null || m_shipSeg != ahead))
            {
                MakeShip(ahead);
            }

            // Beached handling runs only before boarding, in phase 0 and not yet at sea.
            if (m_ship != null && m_shipSeg != null && m_seaPhase == 0 && !m_atSea)
            {
                if (m_shipSeg.Start > m_z)
                {
                    PlaceShip(dt, 0f, BeachedHelmZ());
                    // Boarding fires within 1.5 m of the stern, and only while running.
                    if (m_z >= m_shipSternZ - 1.5f && m_state == State.Running)
                    {
                        Board();
                    }
                }
                else if (m_shipSeg.End != float.MaxValue && m_z > m_shipSeg.End + 140f)
                {
                    // The ship is dropped 140 m past its segment's end. Sea segments from
                    // SeaSegment end at float.MaxValue, so they never reach this branch.
                    DestroyShip();
                }
            }
        }

        private void Board()
        {
            m_seaPhase = 1;
            m_seaPhaseT = 0f;
            m_atSea = true;
            // The leap starts from where the avatar is now, or from the computed run position if
            // there is no avatar.
            m_leapFrom = m_avatar != null ? m_avatar.transform.localPosition : new Vector3(m_x, RoadY(m_z) + m_y, m_z);
            // The boat starts at 40 percent of running speed, capped at 5.
            m_boatSpeed = Mathf.Min(m_speed * 0.4f, 5f);
            m_heading = 0f;
            m_turnRate = 0f;
            m_sail = Sail.Half;
            m_slide = 0f;
            m_y = 0f;
            m_vy = 0f;
            ResetHull();
            // The wind starts 20 to 100 degrees off the bow, on a random side. Angle and target
            // start equal, so there is no initial drift.
            m_windAngle = m_windTarget = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(20f, 100f);
            m_windStrength = m_windStrengthTarget = UnityEngine.Random.Range(0.6f, 0.85f);
            m_windTimer = UnityEngine.Random.Range(14f, 20f);
            SetTrigger("jump");
            m_audio.Play("sfx_jump", 1f, 1f, false);
            Plugin.Log.LogInfo($"Boarding the longship at {m_z:0} m; the crossing starts at {m_shipSeg?.Start ?? 0f:0} m.");
        }

        private void Land()
        {
            m_seaPhase = 3;
            m_seaPhaseT = 0f;
            m_shipHelm = new Vector2(m_x, m_z);
            m_sail = Sail.Oars;
            // The bow point is 40 percent of the length ahead of the centre, at helm height.
            m_bowLocal = new Vector3(0f, m_helmLocal.y, m_centerLocalZ + m_shipLength * 0.4f);
            // The deck run lasts one unit per 11 m from helm to bow, clamped to 0.5..1.8. It is
            // tripled while something is towed.
            m_deckRun = Mathf.Clamp((m_bowLocal.z - m_helmLocal.z) / 11f, 0.5f, 1.8f);
            if (m_towed != null)
            {
                m_deckRun *= 3f;
            }

            // The leap lands 6 m past the landfall.
            m_leapToZ = m_landfallZ + 6f;
            m_audio.Play("sfx_ship_impact|sfx_wood_hit", 0.8f, 0.8f, false);
            m_shake = Mathf.Max(m_shake, 0.3f);
            m_lurchV += UnityEngine.Random.Range(-20f, 20f);
            SpawnSplash(ShipCenter() + HeadingVector() * (m_shipLength * 0.45f), 1.2f);
            // Progress is saved with the segment's stars, and the resume point is cleared only
            // when a segment is known.
            if (m_shipSeg != null)
            {
                Progress.SaveLanded(m_player, m_shipSeg.Stars);
                ClearResumePoint();
            }
        }

        #endregion
    }
}
