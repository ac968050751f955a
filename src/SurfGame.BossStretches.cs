/*
 * Builds and steps through the run's chain of road segments, including the boss fights. SegAt
 * extends the chain on demand through Following, which moves to the next biome, raises the star
 * level at the end of a lap, starts a boss rush, or inserts a boss segment after any stretch with
 * a usable boss. Such a stretch stays open (End is float.MaxValue) while MaybeSpawnItem and
 * PickedUpItem track its items. When enough are found, UpdateStretch closes it with CloseSegment,
 * and the boss segment that follows starts through StartBoss. From then on, UpdateBoss drives the
 * boss each frame until EndBoss tears it down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Builds the segment that starts at start. Boss segments, and stretches whose boss is
        /// usable, get no fixed end. Every other segment is exactly one biome long.
        /// </summary>
        private Segment NewSegment(float start, int biome, int stars,
            bool boss, bool repeat)
        {
            Segment s = new Segment
            {
                Start = start,
                Biome = biome,
                Stars = stars,
                Boss = boss,
                Repeat = repeat,
            };
            // An open end holds the item stretch until CloseSegment trims it. A boss segment only
            // ends through CloseSegment.
            s.End = boss || BossFor(s) != null
                ? float.MaxValue
                : start + Plugin.BiomeLength.Value;
            return s;
        }

        /// <summary>
        /// Returns the boss whose items must be gathered in this stretch, or null. The result is
        /// null for boss, repeat, sea and shore segments, when boss fights are off, when the biome
        /// has no boss, or when the biome lies past m_furthestBoss.
        /// </summary>
        private BossDef BossFor(Segment s)
        {
            if (s.Boss || s.Repeat || s.Sea || s.Shore || !Plugin.BossFights.Value) return null;
            BossDef def = Progress.BossOf(s.Biome);
            if (def == null || s.Biome > m_furthestBoss) return null;
            bool known;
            // Whether the boss prefab exists is looked up once per prefab name and cached,
            // including a negative result.
            if (!m_bossFound.TryGetValue(def.Prefab, out known))
            {
                known = Pictures.Prefab(def.Prefab) != null;
                m_bossFound[def.Prefab] = known;
            }
            return known ? def : null;
        }

        /// <summary>
        /// Picks the segment after s. The lap order, the star level, the sea crossing and the boss
        /// rush are all decided here.
        /// </summary>
        private Segment Following(Segment s)
        {
            // In a rush, each boss leads straight into the next one on the list. After the last
            // one, play returns to biome 0 at 3 stars.
            if (s.Rush)
            {
                List<int> bosses = RushBosses();
                return s.RushIndex + 1 < bosses.Count
                    ? RushSegment(s.End, bosses[s.RushIndex + 1], s.RushIndex + 1)
                    : NewSegment(s.End, 0, 3, false, false);
            }
            // A stretch with a usable boss is followed by that boss's fight, in the same biome and
            // at the same star level.
            if (!s.Boss && BossFor(s) != null)
            {
                return NewSegment(s.End, s.Biome, s.Stars, true, false);
            }

            int biome = s.Biome + 1;
            int stars = s.Stars;
            bool repeat = false;
            // While Crossing, a sea segment is placed before biome 4, provided the lap has more
            // than four biomes.
            if (Crossing && !s.Sea && biome == 4 && biome < m_lapBiomes)
            {
                return SeaSegment(s.End, s.Stars);
            }
            // At the end of a lap, looping either starts a rush or wraps to biome 0 one star
            // higher, capped at 3. For example, stars 1 becomes stars 2. Without looping, the last
            // biome repeats.
            if (biome >= m_lapBiomes)
            {
                if (Plugin.LoopBiomes.Value > 0 && m_lapBiomes > 0)
                {
                    // The rush starts only at 3 stars, only when no rush segment is already in the
                    // chain, and only when at least one boss is usable.
                    if (s.Stars >= 3 && !m_segments.Exists(x => x.Rush))
                    {
                        List<int> bosses = RushBosses();
                        if (bosses != null && bosses.Count > 0)
                            return RushSegment(s.End, bosses[0], 0);
                    }
                    biome = 0;
                    stars = Mathf.Min(3, stars + 1);
                }
                else
                {
                    biome = s.Biome;
                    repeat = true;
                }
            }
            return NewSegment(s.End, biome, stars, false, repeat);
        }

        /// <summary>
        /// A rush segment is always a 3-star boss fight, and its index points into RushBosses. Its
        /// End is not set here.
        /// </summary>
        private Segment RushSegment(float start, int biome, int index)
        {
            return new Segment
            {
                Start = start,
                Biome = biome,
                Stars = 3,
                Boss = true,
                Rush = true,
                RushIndex = index,
            };
        }

        /// <summary>
        /// Lists the biome indices of the lap whose boss is usable. It probes BossFor with a bare
        /// segment, so only the settings, the furthest-boss limit and the prefab check decide the
        /// result.
        /// </summary>
        private List<int> RushBosses()
        {
            List<int> bosses = new List<int>();
            for (int b = 0; b < m_lapBiomes; b++)
            {
                if (BossFor(new Segment { Biome = b }) != null) bosses.Add(b);
            }
            return bosses;
        }

        /// <summary>
        /// Counts as a full rush once the usable bosses reach the number of known bosses, capped at
        /// six.
        /// </summary>
        private bool FullRush()
        {
            return RushBosses().Count >= Mathf.Min(6, Progress.Bosses.Length);
        }

        /// <summary>
        /// Returns the segment that contains z and extends the chain first if needed. Each call
        /// adds at most 64 segments.
        /// </summary>
        private Segment SegAt(float z)
        {
            if (m_segments.Count == 0) ResetSegments();
            int guard = 0;
            while (m_segments[m_segments.Count - 1].End <= z && guard++ < 64)
            {
                Segment last = m_segments[m_segments.Count - 1];
                Segment next = Following(last);
                // Carries the previous segment's biome, level, boss flag and sea flag forward, so
                // the new segment knows what it follows.
                next.PrevBiome = last.Biome;
                next.PrevLevel = last.Level;
                next.PrevBoss = last.Boss;
                next.PrevSea = last.Sea;
                // After a sea segment, the "previous" values are the new segment's own, so the sea
                // is not carried over as the prior biome.
                if (last.Sea) { next.PrevBiome = next.Biome; next.PrevLevel = next.Level; }
                m_segments.Add(next);
            }
            // Searches backwards for the last segment starting at or before z. If z lies before
            // every start, the first segment is returned.
            for (int i = m_segments.Count - 1; i >= 0; i--)
            {
                if (z >= m_segments[i].Start) return m_segments[i];
            }
            return m_segments[0];
        }

        /// <summary>
        /// Gives overall progress as one number: a whole part from the stars and the biome, plus
        /// the fraction of the biome covered. With 6 biomes per lap, stars 1, biome 2 and halfway
        /// through, the result is 6 + 2 + 0.5 = 8.5. A boss segment counts as fully done and gives
        /// 9.
        /// </summary>
        private float ProgressAt(float z)
        {
            Segment s = SegAt(z);
            // A rush ranks above every normal segment. At 3 stars with 6 biomes it gives 24.
            float idx = s.Rush
                ? (s.Stars + 1) * Mathf.Max(1, m_lapBiomes)
                : s.Stars * Mathf.Max(1, m_lapBiomes) + s.Biome;
            float frac = s.Boss ? 1f : Mathf.Clamp01((z - s.Start) / Plugin.BiomeLength.Value);
            return idx + frac;
        }

        /// <summary>
        /// Gives a smaller progress figure, biome + fraction + stars, for speed. Biome 2 at stars
        /// 1, halfway through, gives 3.5. A rush is fixed at the lap size plus 3.
        /// </summary>
        private float SpeedProgressAt(float z)
        {
            Segment s = SegAt(z);
            float frac = s.Boss ? 1f : Mathf.Clamp01((z - s.Start) / Plugin.BiomeLength.Value);
            if (s.Rush)
            {
                return Mathf.Max(1, m_lapBiomes) + 3f;
            }
            return s.Biome + frac + s.Stars;
        }

        /// <summary>
        /// Ends an open segment at minZ or beyond. It then removes everything already built past
        /// the new end, so the next segment can be built from there.
        /// </summary>
        private void CloseSegment(Segment s, float minZ)
        {
            // Rounds the end up to a whole ground tile so the last tile is never cut in half. With
            // a GroundTile of 40, a minZ of 130 gives an end of 160.
            float end = Mathf.Ceil(minZ / GroundTile) * GroundTile;
            s.End = end;
            // Ground tiles are removed when their back edge, Z minus half a tile, reaches the end,
            // with a 0.01 tolerance. Everything else is removed when its centre lies past the end.
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing t = m_things[i];
                bool past = t.Kind == Kind.Ground
                    ? t.Z - GroundTile * 0.5f >= end - 0.01f
                    : t.Z > end;
                if (past)
                {
                    DestroyThing(t);
                    m_things.RemoveAt(i);
                }
            }
            // Pulls each spawn cursor back to the end, so the next segment's ground, scenery,
            // items and torches start right there.
            m_nextGroundZ = Mathf.Min(m_nextGroundZ, end);
            m_nextSceneryZ = Mathf.Min(m_nextSceneryZ, end);
            // The row cursor gets a 14-unit gap after the end instead of starting exactly at it.
            if (m_nextRowZ > end) m_nextRowZ = end + 14f;
            m_nextItemZ = Mathf.Min(m_nextItemZ, end);
            m_nextTorchZ = Mathf.Min(m_nextTorchZ, end);
            // Dividers that start at or after the end are dropped. Those that cross it are cut off
            // at it.
            for (int i = m_dividers.Count - 1; i >= 0; i--)
            {
                var d = m_dividers[i];
                if (d.Item1 >= end) m_dividers.RemoveAt(i);
                else if (d.Item2 > end) m_dividers[i] = (d.Item1, end, d.Item3);
            }
        }

        /// <summary>
        /// Runs once per frame. It tracks item gathering on the current open stretch, closes the
        /// stretch once enough items are found, nags while items are missing, and starts the boss
        /// when a boss segment is reached.
        /// </summary>
        private void UpdateStretch(float dt)
        {
            Segment seg = SegAt(m_z);
            BossDef def = BossFor(seg);
            // The open end identifies an item stretch still in progress. After CloseSegment gives
            // it a finite End, this block stops running.
            if (def != null && seg.End == float.MaxValue)
            {
                // On entering a new stretch, the count restarts. The first item is pushed at least
                // 30 units ahead and at least 45% of a biome into the stretch.
                if (m_itemSeg != seg)
                {
                    m_itemSeg = seg;
                    m_items = 0;
                    m_nextItemZ = Mathf.Max(m_nextItemZ,
                        Mathf.Max(m_z + 30f, seg.Start + Plugin.BiomeLength.Value * 0.45f));
                }
                if (m_items >= def.Amount)
                {
                    // The stretch ends at least one biome length after its start, and at least 55
                    // units, or half the lookahead if that is larger, ahead of the player.
                    CloseSegment(seg, Mathf.Max(seg.Start + Plugin.BiomeLength.Value,
                        m_z + Mathf.Max(55f, AheadDistance * 0.5f)));
                    m_banner = def.Name + " approaches!";
                    m_bannerTime = 2.5f;
                    m_audio.Play("sfx_levelup", 1f, 0.7f, false);
                }
                else if (m_z > seg.Start + Plugin.BiomeLength.Value
                    && !(m_z < CryptExitFor(seg) + 10f))
                {
                    m_itemNagTime -= dt;
                    // Repeats every 9 seconds. With an Amount of 5 and 2 found, it asks for 3
                    // more.
                    if (m_itemNagTime <= 0f)
                    {
                        m_itemNagTime = 9f;
                        int left = def.Amount - m_items;
                        m_banner = "Find " + left + " more " + ItemName(def.Item)
                            + " to face " + def.Name + "!";
                        m_bannerTime = 2.5f;
                        m_iconPulse = 1f;
                    }
                }
            }
            // A negative m_bossSink means no boss is sinking. A new fight waits until a beaten
            // boss has fully gone.
            if (seg.Boss && !seg.Beaten && m_bossSeg != seg && m_bossSink < 0f)
            {
                StartBoss(seg);
            }
            UpdateBoss(dt);
        }

        /// <summary>
        /// Tries to place an item for the current boss at lane and z. It returns true only if one
        /// was spawned.
        /// </summary>
        private bool MaybeSpawnItem(int lane, float z)
        {
            Segment seg = SegAt(z);
            BossDef def = BossFor(seg);
            // Once per stretch, picks where items may begin: at least 45% of a biome in, or 30 to
            // 50 seconds of travel at no less than speed 8. With speed 10 and a biome length of
            // 1000, that is max(450, 300 to 500).
            if (def != null && m_itemStartSeg != seg)
            {
                m_itemStartSeg = seg;
                m_itemStartZ = seg.Start + Mathf.Max(
                    Plugin.BiomeLength.Value * 0.45f,
                    Mathf.Max(8f, m_speed) * UnityEngine.Random.Range(30f, 50f));
            }
            // No items are placed before 10 units past the crypt exit, when there is one.
            if (def != null && !float.IsNaN(CryptExitFor(seg))
                && z < CryptExitFor(seg) + 10f)
            {
                return false;
            }
            // Items appear only on an open item stretch, at or after both cursors, and only until
            // the count is reached.
            if (def == null || seg.End != float.MaxValue
                || z < m_nextItemZ || z < m_itemStartZ
                || (seg == m_itemSeg && m_items >= def.Amount))
            {
                return false;
            }
            GameObject template = ItemTemplate(def.Item);
            if (template == null) return false;
            // Spacing shrinks as more items are needed. With a biome length of 1000 and an Amount
            // of 3, it is 196.1 × 2 = 392 units. With an Amount of 10, it is 58.8 × 1 = 58.8
            // units.
            float spacing = Mathf.Max(16f, Plugin.BiomeLength.Value / (def.Amount * 1.7f))
                * Mathf.Clamp(6f / Mathf.Max(1, def.Amount), 1f, 3f);
            // Past one biome length, items come twice as often. After that, a ±20% jitter is
            // applied, and having "boar" cuts the gap by a quarter.
            if (z > seg.Start + Plugin.BiomeLength.Value) spacing *= 0.5f;
            m_nextItemZ = z + spacing * UnityEngine.Random.Range(0.8f, 1.2f)
                * (Has("boar") ? 0.75f : 1f);
            SpawnPickup(template, lane, z, Kind.Item);
            return true;
        }

        /// <summary>
        /// Resolves an "a|b" list of ids to a shared template, using the first id found as a prefab
        /// or an item. Results are cached per list string, a missing one included, so the warning
        /// is logged only once.
        /// </summary>
        private GameObject ItemTemplate(string names)
        {
            if (m_itemTemplates.TryGetValue(names, out GameObject built))
            {
                return built;
            }
            GameObject pick = null;
            foreach (string item in names.Split('|'))
            {
                GameObject prefab = Pictures.Prefab(item.Trim()) ?? Pictures.Item(item.Trim());
                if (prefab != null)
                {
                    pick = Picture(prefab);
                    break;
                }
            }
            if (pick == null)
                Plugin.Log.LogWarning("SnakewaySurfer: none of these items were found: " + names);
            m_itemTemplates[names] = pick;
            return pick;
        }

        // The item's display name, from its ItemDrop prefab's m_itemData.
        // Falls back to the first id in an "a|b" list when nothing is found.
        private static string ItemName(string names)
        {
            foreach (string item in names.Split('|'))
            {
                GameObject prefab = Pictures.Prefab(item.Trim());
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData?.m_shared != null)
                {
                    string name = drop.m_itemData.m_shared.m_name;
                    return Localization.instance != null
                        ? Localization.instance.Localize(name)
                        : name;
                }
            }
            return names.Split('|')[0];
        }

        /// <summary>
        /// Spawns a pickup with a point light. BossHit pickups are tilted, larger and brighter, get
        /// a light blue light and a beam. Other pickups get a warm light. The Thing is added to
        /// m_things, so CloseSegment can remove it.
        /// </summary>
        private Thing SpawnPickup(GameObject template, int lane, float z, Kind kind)
        {
            bool scaled = kind == Kind.BossHit;
            GameObject go = Fitted(template, scaled
                ? Quaternion.Euler(0f, 0f, 35f) : Quaternion.identity,
                Vector3.one * (scaled ? 1.5f : 0.9f), true, 3f);
            go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 1f, z);
            if (scaled) PickupBeam(go.transform, 1f);
            GameObject lightObj = new GameObject("Glow");
            Light glow = lightObj.AddComponent<Light>();
            lightObj.layer = m_layer;
            lightObj.transform.SetParent(go.transform, false);
            glow.type = LightType.Point;
            glow.range = scaled ? 6f : 3.5f;
            glow.intensity = scaled ? 2.6f : 1.6f;
            glow.color = kind == Kind.BossHit
                ? new Color(0.5f, 0.8f, 1f) : new Color(1f, 0.85f, 0.4f);
            // The culling mask limits the light to objects on the game's own layer.
            glow.cullingMask = 1 << m_layer;
            Thing thing = new Thing
            {
                Go = go, Kind = kind, Lane = lane, Z = z,
                Y = 1f, HalfLength = 0.45f,
            };
            m_things.Add(thing);
            return thing;
        }

        /// <summary>
        /// Adds a light column and a flat ring to a pickup. Sizes are divided by the parent's x
        /// scale, so they keep their world size whatever the pickup's scale. The y argument is the
        /// pickup's height above the road, so the beam starts at road level.
        /// </summary>
        private void PickupBeam(Transform parent, float y)
        {
            // One material is shared by every beam and built on first use. If the Sprites/Default
            // shader is not found, no beam is drawn.
            if (s_beamMaterial == null)
            {
                Shader sprites = Shader.Find("Sprites/Default");
                if (sprites == null) return;
                s_beamMaterial = new Material(sprites)
                {
                    name = "SurfPickupBeam",
                    color = new Color(0.55f, 0.85f, 1f, 0.28f),
                    renderQueue = 3110,
                };
            }
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(core.GetComponent<Collider>());
            core.name = "PickupBeam";
            core.layer = m_layer;
            float parentScale = Mathf.Max(0.01f, parent.localScale.x);
            core.transform.SetParent(parent, false);
            core.transform.localRotation = Quaternion.identity;
            // The primitive cylinder is 2 units tall, so a y scale of 3 makes it 6 units tall.
            core.transform.localScale = new Vector3(0.5f / parentScale, 3f / parentScale, 0.5f / parentScale);
            // Centred at 3 − y, the cylinder runs from −y to 6 − y, so its base meets the road.
            core.transform.localPosition = new Vector3(0f, (3f - y) / parentScale, 0f);
            Renderer coreRenderer = core.GetComponent<Renderer>();
            coreRenderer.sharedMaterial = s_beamMaterial;
            coreRenderer.shadowCastingMode = ShadowCastingMode.Off;
            coreRenderer.receiveShadows = false;

            GameObject halo = MakeMarker(1, 0f, 1.6f, s_beamMaterial);
            halo.transform.SetParent(parent, false);
            // The ring is turned to lie flat, just 0.08 units above the road.
            halo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            halo.transform.localScale = new Vector3(
                2.392f / parentScale, 1.6f / parentScale, 1f);
            halo.transform.localPosition = new Vector3(0f, (0.08f - y) / parentScale, 0f);
        }

        /// <summary>
        /// Counts a collected item toward the current stretch's boss. Picking up a boss item
        /// outside an item stretch does nothing.
        /// </summary>
        private void PickedUpItem()
        {
            Segment seg = SegAt(m_z);
            BossDef def = BossFor(seg);
            if (def == null) return;
            if (m_itemSeg != seg)
            {
                m_itemSeg = seg;
                m_items = 0;
            }
            m_items++;
            m_iconPulse = 1f;
            m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 1f, 0.8f, false);
            // Reaching the count plays the level-up sound. Until then, a short banner shows
            // progress, such as "2/5" after the item's name.
            if (m_items >= def.Amount)
            {
                m_audio.Play("sfx_levelup", 0.8f, 0.85f, false);
            }
            if (m_items < def.Amount)
            {
                m_banner = ItemName(def.Item) + " " + m_items + "/" + def.Amount;
                m_bannerTime = 1.2f;
            }
        }

        /// <summary>
        /// Starts the fight for seg, clearing any earlier boss first. If the boss or its prefab is
        /// missing, the segment is closed 20 units ahead, so the run continues without a fight.
        /// </summary>
        private void StartBoss(Segment seg)
        {
            m_quietToBoss = false;
            EndBoss();
            ResetSpears();
            BossDef def = Progress.BossOf(seg.Biome);
            GameObject prefab = def != null ? Pictures.Prefab(def.Prefab) : null;
            if (def == null || prefab == null)
            {
                CloseSegment(seg, m_z + 20f);
                return;
            }
            ResetTotems(def);
            m_boss = def;
            m_bossSeg = seg;
            m_bossInfo = CreatureInfo.Of(prefab);
            // Only shrinks, never enlarges. A creature 8 units tall with a MaxHeight of 5 gets
            // scale 0.625. Heights of 0.3 or less keep scale 1.
            float scale = m_bossInfo.Height > 0.3f
                ? Mathf.Min(1f, def.MaxHeight / m_bossInfo.Height) : 1f;
            m_chase = Chases(def);
            m_bossScale = scale;
            m_bossGo = Creature(prefab, Quaternion.identity, scale);
            m_bossAnim = m_bossGo.GetComponentInChildren<Animator>();
            if (m_bossAnim != null)
            {
                SetParam(m_bossAnim, "forward_speed", 0f);
                if (def.Mode != "fly") SetParam(m_bossAnim, "onGround", true);
                SetBool(m_bossAnim, "flying", def.Mode == "fly");
            }
            if (Flies(def)) StartFlight(def);
            m_bossHits = 0;
            m_bossIntro = 0f;
            m_bossAttackTimer = 2.5f;
            m_bossHitTimer = 3.5f;
            m_bossMove = 0;
            m_bossSide = -1;
            // A chasing boss begins behind the player. Any other boss begins its set distance plus
            // one ground tile ahead.
            m_bossZ = m_chase
                ? m_z - ChaseDistance(def) - 20f
                : m_z + def.Distance + GroundTile;
            m_bossOff = m_bossZ - m_z;
            m_bossThing = new Thing
            {
                Go = m_bossGo,
                Kind = Kind.Scenery,
                Lane = 1,
                Z = m_bossZ,
                Label = Localize(prefab.GetComponent<Character>()?.m_name ?? def.Name),
                Info = m_bossInfo,
                Anim = m_bossAnim,
                Attack = m_bossInfo.PickRanged() ?? m_bossInfo.PickMelee(""),
                Height = def.MaxHeight,
                Level = seg.Stars + 1,
            };
            ApplyStars(m_bossThing, seg.Stars);
            LocationAsset(def.Location);
            if (Plugin.BossSummon.Value) StartSummon(def);
            // Only the first rush boss gets the rush banner. Otherwise, the name banner and the
            // alert sound appear only when there is no summon, which presumably has its own.
            if (seg.Rush && seg.RushIndex == 0)
            {
                m_banner = "BOSS RUSH!\nEvery boss in a row, starting with " + def.Name + "!";
                m_bannerTime = 2.5f;
            }
            else if (!Plugin.BossSummon.Value)
            {
                m_banner = def.Name + "!";
                m_bannerTime = 2.5f;
            }
            if (!Plugin.BossSummon.Value && m_bossInfo.AlertSound.Length > 0)
                m_audio.Play(m_bossInfo.AlertSound, 1f, 1f, false);
            Plugin.Log.LogInfo(string.Format("Boss fight: {0} ({1}, scale {2:0.00}, {3} stars).",
                def.Name, prefab.name, scale, seg.Stars));
        }

        // The game's own name for a creature, from the character.
        private static string Localize(string text)
        {
            return Localization.instance != null
                ? Localization.instance.Localize(text) : text;
        }

        private void StarFollowUp(int stars, float interval)
        {
            // At 2 or more stars, this may pull the next attack in to 0.8s. The chance is
            // 0.22 × (stars − 1), doubling from 2 to 3 stars. It applies only when
            // BossMove left the timer at the normal gap.
            if (stars < 2 || m_bossAttackTimer > interval + 0.01f
                || UnityEngine.Random.value
                >= 0.22f * (stars - 1))
            {
                return;
            }
            m_bossAttackTimer = 0.8f;
        }

        /// <summary>
        /// Removes the current boss and everything it spawned, and resets all fight state. It is
        /// safe to call when no boss exists. Setting m_bossSink to −1 marks that nothing is
        /// sinking.
        /// </summary>
        private void EndBoss()
        {
            m_dash = null;
            m_dashBack = 0f;
            EndTotemBeam();
            m_totems = 0;
            foreach (var meteor in m_meteors)
            {
                if (meteor.Item1 != null) Object.Destroy(meteor.Item1);
            }
            m_meteors.Clear();
            if (m_bossGo != null) Object.Destroy(m_bossGo);
            m_bossGo = null;
            m_bossAnim = null;
            m_bossThing = null;
            m_boss = null;
            m_bossSeg = null;
            m_bossSink = -1f;
            m_bossHidden = 0f;
            EndDuel(false);
            EndCombo();
            m_recede = 0f;
            ClearChase();
            ClearSummon();
            ClearIce();
            m_chase = false;
        }

        /// <summary>
        /// Drives the active boss each frame. The modes are checked in a fixed order: sinking after
        /// defeat, summon, duel, chase, then the normal fight. Whichever mode is active returns
        /// early.
        /// </summary>
        private void UpdateBoss(float dt)
        {
            if (m_boss == null || m_bossGo == null || m_bossThing == null) return;
            UpdateBossHidden(dt);
            UpdateVines(dt);
            UpdateIce(dt);
            UpdateMeteors(dt);
            UpdateTotemBeam(dt);
            BossDef def = m_boss;
            // Death timeline in seconds. The body keeps pace with the player, and a chasing boss
            // only does so for 1.6 s. It fades and tips between 0.4 and 1.5 s, lands with a shake
            // at 1.45 s, stops animating after 1.5 s, sinks from 2.8 s and is removed at 5 s.
            if (m_bossSink >= 0f)
            {
                m_bossSink += dt;
                // Sinks into the ground, tipping over on its side as it goes.
                if (!m_chase || m_bossSink < 1.6f) m_bossZ += m_speed * dt;
                Vector3 here = m_bossGo.transform.localPosition;
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((m_bossSink - 0.4f) / 1.1f));
                float lift = (Flies(def) ? m_bossFlyNow : def.Fly) * (1f - fade);
                float under = Mathf.Max(0f, m_bossSink - 2.8f)
                    * 2f;
                m_bossGo.transform.localPosition = new Vector3(here.x,
                    RoadY(m_bossZ) + lift - under, m_bossZ);
                m_bossGo.transform.localRotation = m_bossDeathRot
                    * Quaternion.Euler(0f, 0f, m_bossDeathSide * 82f * fade);
                if (m_bossSink > 1.5f && m_bossAnim != null)
                {
                    m_bossAnim.speed = Mathf.MoveTowards(m_bossAnim.speed, 0f, dt * 2f);
                }
                // True on exactly one frame: the one where the sink time crosses 1.45 s.
                if (m_bossSink > 1.45f && m_bossSink - dt <= 1.45f)
                {
                    m_shake = Mathf.Max(m_shake, 0.35f);
                    m_audio.Play("sfx_troll_attack_hit", 1f, 0.7f, false);
                }
                if (m_bossSink > 5f) EndBoss();
                return;
            }

            if (m_summon >= 0f)
            {
                UpdateSummon(dt, def);
                return;
            }

            if (DuelBusy)
            {
                UpdateDuel(dt, def);
                return;
            }

            if (m_chase)
            {
                UpdateChaseBoss(dt, def);
                return;
            }

            // The intro fills at 0.6 per second, so it lasts about 1.7 s. During it, the boss
            // eases toward its spot. Afterwards, its offset from the player moves at no more than
            // 14 units per second.
            m_bossIntro = Mathf.Min(1f, m_bossIntro + dt * 0.6f);
            float target = m_z + BossDistance(def);
            if (m_bossIntro < 1f)
            {
                m_bossZ = Mathf.Lerp(m_bossZ, target,
                    dt * (def.Mode == "stand" ? 2f : 1.5f));
            }
            else
            {
                m_bossZ = m_z + Mathf.MoveTowards(m_bossZ - m_z, target - m_z, dt * 14f);
            }
            // A side-mode boss stands about 10.3 units to the left or right. Fliers sway. All
            // others stay centred.
            float slide = def.Mode == "side" ? m_bossSide * 10.299999f
                : Flies(def) ? FlightSway() : 0f;
            float fly = Flies(def) ? FlightHeight(def, dt) : def.Fly;
            // While it blinks, it sinks into the ground.
            m_bossRise = Mathf.Max(0f, m_bossRise - dt * 1.4f);
            m_bossGo.transform.localPosition = new Vector3(Mathf.MoveTowards(
                    m_bossGo.transform.localPosition.x, slide, dt * 6f),
                RoadY(m_bossZ) + fly - def.MaxHeight * 1.1f * m_bossRise, m_bossZ);
            m_bossThing.Z = m_bossZ;
            m_bossTurn = Mathf.Max(0f, m_bossTurn - dt);
            // The base yaw is 180°, facing the player, for standers and 0° for runners and fliers.
            // While m_bossTurn runs after an attack, fliers and runners turn to face the player,
            // and side bosses turn 90° toward the road.
            float wantYaw = def.Mode == "fly" || def.Mode == "run"
                ? (m_bossTurn > 0f ? 180f : 0f)
                : def.Mode == "side"
                ? (m_bossTurn > 0f ? (m_bossSide < 0 ? 90f : -90f) : 0f)
                : 180f;
            Quaternion facing = Quaternion.Euler(0f, wantYaw, 0f);
            m_bossGo.transform.localRotation = Quaternion.RotateTowards(
                m_bossGo.transform.localRotation, facing, 540f * dt);
            if (m_bossAnim != null)
            {
                // A stander plays its idle loop; everyone else runs while
                // not turning.
                bool standIdle = def.Mode == "stand";
                SetParam(m_bossAnim, "forward_speed",
                    standIdle || m_bossTurn > 0f ? 0f : m_speed);
            }
            if (m_bossIntro < 1f) return;

            // The phase follows the hit count and stops at the last move table.
            int phase = Mathf.Clamp(m_bossHits, 0, def.Moves.Length - 1);
            m_bossAttackTimer -= dt;
            if (m_bossAttackTimer <= 0f)
            {
                BossMove(def, Flies(def) && m_bossLanded ? LandedMove()
                    : NextMove(def, phase));
                int stars = m_bossSeg?.Stars ?? 0;
                // The gap between attacks shortens with the phase and the stars. At phase 1 with 2
                // stars, it is 1.8 / 1.4 ≈ 1.29 s. A longer timer set by BossMove is kept.
                float gap = (phase == 0 ? 2.3f
                    : phase == 1 ? 1.8f : 1.4f) / (1f + 0.2f * stars);
                m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, gap);
                StarFollowUp(stars, gap);
            }
            m_bossHitTimer -= dt;
            // Every 7 seconds, a weapon pickup appears in a random lane, about 3 seconds of travel
            // ahead. A landed flier gets the silver special weapon instead of the boss's own.
            if (m_bossHitTimer <= 0f)
            {
                m_bossHitTimer = 7f;
                bool moder = Flies(def) && m_bossLanded;
                GameObject template = ItemTemplate(moder ? ModerWeapon : def.HitItem);
                if (template != null)
                {
                    Thing weapon = SpawnPickup(template,
                        UnityEngine.Random.Range(0, 3), m_z + m_speed * 3f + 6f,
                        Kind.BossHit);
                    if (moder) Silver(weapon.Go);
                }
            }
        }

        // Cycles the boss moves instead of picking them at random, so
        // no move repeats while another is starved.
        private string NextMove(BossDef def, int phase)
        {
            // The table is the phase's moves plus one extra move per star. The counter is shared
            // across phases, so a new phase continues the rotation rather than restarting at its
            // first move.
            List<string> table = new List<string>(def.Moves[phase]);
            int stars = m_bossSeg?.Stars ?? 0;
            for (int i = 0; i < Mathf.Min(stars, def.StarMoves.Length); i++)
            {
                table.Add(def.StarMoves[i]);
            }
            string move = table[m_bossMove % table.Count];
            m_bossMove++;
            return move;
        }

        /// <summary>
        /// Plays the named trigger, or a random attack of the creature's own if there is none or it
        /// does not work. Either way, m_bossTurn is set so that UpdateBoss turns the boss for 1.1
        /// s.
        /// </summary>
        private void BossAnimate(string animation = null)
        {
            m_bossTurn = 1.1f;
            if (m_bossAnim != null && animation != null
                && SetTrigger(m_bossAnim, animation) != null)
            {
                return;
            }
            if (m_bossAnim != null && m_bossInfo != null)
            {
                // Falls back to one of the creature's own attacks.
                List<CreatureAttack> attacks = new List<CreatureAttack>(m_bossInfo.Melee);
                attacks.AddRange(m_bossInfo.Ranged);
                if (attacks.Count > 0)
                {
                    SetTrigger(m_bossAnim,
                        attacks[UnityEngine.Random.Range(0, attacks.Count)].Animation);
                }
            }
        }

        /// <summary>
        /// Gives the z where new things are placed, about seconds of travel ahead plus 13.
        /// </summary>
        private float AheadZ(float seconds)
        {
            float z = NearZ(seconds) + 10f;
            // Keep things in front of a standing boss.
            if (m_boss != null && !m_chase && m_boss.Mode == "stand"
                && m_bossGo != null)
            {
                z = Mathf.Min(z, Mathf.Max(NearZ(seconds), m_bossZ - 4f));
            }
            return z;
        }

        private float NearZ(float seconds)
        {
            return m_z + m_speed * seconds + 3f;
        }

        /// <summary>
        /// Fliers keep their own distance. All other bosses keep the one set in BossDef.
        /// </summary>
        private float BossDistance(BossDef def)
        {
            if (!Flies(def)) return def.Distance;
            return ModerDistance(def);
        }

        /// <summary>
        /// From an edge lane, returns the middle lane. From the middle lane, returns either edge
        /// lane at random.
        /// </summary>
        private int NearLane(int lane)
        {
            if (lane == 2) return 1;
            if (lane == 0) return 1;
            return UnityEngine.Random.value < 0.5f ? 0 : 2;
        }
    }
}
