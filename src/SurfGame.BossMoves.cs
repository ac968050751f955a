using System.Collections.Generic;
using System.Linq;

namespace SnakewaySurfer
{
    using UnityEngine;
    using UnityEngine.UI;

    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void BossMove(BossDef def, string move)
        {
            Thing boss = m_bossThing;
            BiomeRuntime b = m_biomes[BiomeAt(m_z)];
            string arg = "";
            int colon = move.IndexOf(':');
            // Only a colon after the first character splits the move. For example, "minions:X"
            // gives move "minions" with arg "X", while ":X" is left as it is.
            if (colon > 0) { arg = move.Substring(colon + 1); move = move.Substring(0, colon); }
            // Landing and taking off do not play a move animation here.
            if (move != "land" && move != "takeoff") BossAnimate(BossAnimationFor(move));
            switch (move)
            {
                case "icevolley": IceVolley(def, false); return;
                case "icewide": IceVolley(def, true); return;
                case "icebreath": IceBreath(def); return;
                case "claws": BossStrike(def, UnityEngine.Random.value < 0.5f ? new[] { m_lane } : new[] { m_lane, NearLane(m_lane) }, AheadZ(1.2f), 2.2f, "strike"); return;
                // The wyvern lands on the track and takes off from it again.
                case "land": LandOnTrack(def); return;
                case "takeoff": TakeWing(); return;
                case "shot2":
                {
                    // Its ranged attack, fired at your lane and one beside it. Falls back to a strike on both.
                    CreatureAttack ranged = (boss.Info == null) ? null : boss.Info.PickRanged();
                    if (ranged != null && ranged.Projectile != null)
                    {
                        // The ranged attack is swapped in only for the FireShot calls, and the
                        // boss's own attack is put back before returning.
                        CreatureAttack saved = boss.Attack; boss.Attack = ranged;
                        // The shot starts at most 30 units ahead of the runner, even when the boss
                        // is farther away.
                        boss.Z = Mathf.Min(m_bossZ, m_z + 30f);
                        int from = m_lane; FireShot(boss);
                        // m_lane is moved for the second shot so that it aims at the neighbouring
                        // lane, then restored. The runner's lane is left as it was.
                        m_lane = NearLane(from); FireShot(boss); m_lane = from;
                        boss.Attack = saved; return;
                    }
                    BossStrike(def, new[] { m_lane, NearLane(m_lane) }, AheadZ(1.4f), 2.2f, "strike"); return;
                }
                case "gaswall":
                {
                    // A long wall of gas over your lane and one beside it.
                    BossStrike(def, new[] { m_lane, NearLane(m_lane) }, AheadZ(1.8f), 8f, "gas");
                    return;
                }
                case "lava":
                {
                    // Mostly a pool on one lane; sometimes it boils up all the way along one side.
                    if (UnityEngine.Random.value < 0.35f) LavaChannel(AheadZ(1.7f));
                    else LavaPool(AheadZ(1.9f), m_lane);
                    return;
                }
                case "firewall":
                    BossStrike(def, new[] { m_lane, NearLane(m_lane) }, AheadZ(1.8f), 8f, "wall");
                    return;
                case "dash": BossDash(def); return;
                case "shot":
                {
                    // Its own ranged attack with its own projectile; otherwise a strike on your lane.
                    CreatureAttack ranged = (boss.Info == null) ? null : boss.Info.PickRanged();
                    if (ranged != null && ranged.Projectile != null)
                    {
                        CreatureAttack saved = boss.Attack; boss.Attack = ranged;
                        // Same clamp as for "shot2": at most 30 units ahead.
                        boss.Z = Mathf.Min(m_bossZ, m_z + 30f);
                        FireShot(boss); boss.Attack = saved; return;
                    }
                    BossStrike(def, new[] { m_lane }, AheadZ(1.3f), 2.2f, "strike"); return;
                }
                case "stomp":
                    boss.Z = Mathf.Min(m_bossZ, m_z + 28f);
                    Shockwave(boss);
                    return;
                case "strike1": BossStrike(def, new[] { m_lane }, AheadZ(1.4f), 2.2f, "strike"); return;
                case "strike2": BossStrike(def, new[] { m_lane, NearLane(m_lane) }, AheadZ(1.5f), 2.2f, "strike"); return;
                case "gap":
                {
                    // Every lane but one random gap is struck.
                    int gap = UnityEngine.Random.Range(0, 3);
                    List<int> blocked = new List<int>();
                    for (int i = 0; i < 3; i++) if (i != gap) blocked.Add(i);
                    BossStrike(def, blocked.ToArray(), AheadZ(1.7f), 2.2f, "strike");
                    return;
                }
                case "wall":   BossStrike(def, new[] { m_lane, NearLane(m_lane) }, AheadZ(1.8f), 9f, "wall"); return;
                case "sweep":
                {
                    // A breath over your lane and one beside it.
                    int other = (m_lane == 1 ? (UnityEngine.Random.value < 0.5f ? 0 : 2) : 1);
                    BossStrike(def, new[] { m_lane, other }, AheadZ(1.5f), 5f, "breath");
                    return;
                }
                // Two or three land on the track, the first on your lane.
                case "meteors":
                case "blobs":
                {
                    // Blobs come down as gas, meteors as meteors.
                    int n = UnityEngine.Random.Range(2, 4);
                    for (int i = 0; i < n; i++)
                        BossStrike(def, new[] { i == 0 ? m_lane : UnityEngine.Random.Range(0, 3) }, AheadZ(1.4f + 0.55f * i), 2.2f,
                            move == "blobs" ? "gas" : "meteor");
                    return;
                }
                case "jumprow":
                    // All three lanes get a low bar, so the only way through is a jump.
                    for (int i = 0; i < 3; i++) BossLow(b, i, AheadZ(1.6f), def);
                    return;
                case "slide":
                    // All three lanes get a high bar, so the only way through is a slide.
                    for (int i = 0; i < 3; i++) BossHigh(b, i, AheadZ(1.6f), def);
                    return;
                case "totembeam": StartTotemBeam(def); return;
                case "beam":
                    for (int i = 0; i < 3; i++)
                    {
                        // Each lane is a coin flip between jumping and sliding, decided on its
                        // own.
                        if (UnityEngine.Random.value < 0.5f) BossLow(b, i, AheadZ(1.6f), def);
                        else BossHigh(b, i, AheadZ(1.6f), def);
                    }
                    return;
                case "lob2":
                {
                    // A fireball lobbed onto your lane and one beside it.
                    int[] lanes = new[] { m_lane, NearLane(m_lane) };
                    float lz = AheadZ(1.3f);
                    Lob lob = new Lob();
                    lob.Kind = "fire"; lob.Lanes = lanes; lob.Z = lz; lob.Label = boss.Label; lob.Attack = boss.Attack;
                    // The fireball leaves from 0.7 of the boss's MaxHeight above it. It lands 0.3
                    // above the road, midway between the two lanes.
                    lob.From = m_bossGo.transform.localPosition + Vector3.up * def.MaxHeight * 0.7f;
                    lob.To = new Vector3((LaneX(lanes[0]) + LaneX(lanes[1])) * 0.5f, RoadY(lz) + 0.3f, lz);
                    foreach (int l in lanes) lob.Markers.Add(MakeMarker(l, lz, 2.4f, m_markerMaterial));
                    lob.Go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The sphere is only a visual, so its collider is removed.
                    Object.Destroy(lob.Go.GetComponent<Collider>());
                    lob.Go.layer = m_layer; lob.Go.transform.localScale = Vector3.one * 0.9f;
                    lob.Go.GetComponent<Renderer>().sharedMaterial = TintMaterial(def.Tint);
                    lob.Go.transform.SetParent(m_stage, false);
                    lob.Go.transform.localPosition = lob.From;
                    m_lobs.Add(lob);
                    return;
                }
                case "minions":
                {
                    // The move or the boss names the kind of minion; otherwise one from the biome's monsters.
                    string kind = arg.Length > 0 ? arg : def.Minion;
                    // An empty kind, or one with no picture, falls back to a pick from the biome's
                    // monsters.
                    GameObject picked = kind.Length > 0 ? Pictures.Monster(kind) : null;
                    SpawnEntry chosen = picked != null ? new SpawnEntry { Prefab = picked, Label = SpawnTables.Label(picked) } : SpawnTables.Pick(b.Monsters);
                    // If no picture was found and the biome gives no monster, the move does
                    // nothing.
                    if (chosen == null) return;
                    // Every lane but one random one gets a charger.
                    int open = UnityEngine.Random.Range(0, 3);
                    for (int i = 0; i < 3; i++)
                        if (i != open) SpawnCreature(chosen, i, m_z + m_speed * 2.2f + 8f, Kind.Block, 0f, BiomeAt(m_z), "charger");
                    return;
                }
                case "branches":
                    // A maze, bigger from the second hit on.
                    SpawnMaze(def, b, m_bossHits >= 2 ? 8 : 6);
                    return;
                case "grab":
                    // A strike on the outer lane on his side, sometimes on the middle lane as well.
                    int far = (m_bossSide < 0) ? 0 : 2;
                    // When the second pick is also the far lane, BossStrike's dedupe leaves a
                    // single strike.
                    BossStrike(def, new[] { far, UnityEngine.Random.value < 0.4f ? 1 : far }, AheadZ(1.3f), 2.2f, "strike");
                    return;
            }
        }

        private Material TintMaterial(Color c)
        {
            Material m;
            // The cache is keyed by colour. A destroyed material compares equal to null in Unity
            // and is rebuilt.
            if (!m_tints.TryGetValue(c, out m) || m == null)
            {
                m = new Material(Shader.Find("Sprites/Default"));
                m.color = new Color(c.r, c.g, c.b, 0.55f);
                // 3100 draws these after Unity's default transparent queue of 3000, with alpha
                // fixed at 0.55.
                m.renderQueue = 3100;
                m_tints[c] = m;
            }
            return m;
        }

        // A telegraphed strike on an arbitrary set of lanes: a soft tinted area the length of the strike, live for
        // its length, then a burst of the attack's own effect. Looks differ by attack (a wall, a breath, gas, a meteor).
        private void BossStrike(BossDef def, int[] lanes, float z, float length, string look)
        {
            // The biome is looked up at the strike's own Z, not the runner's, so the crash text
            // names where the strike lands.
            string biome = m_biomes[BiomeAt(z)].Def.Name;
            // An empty lane array adds nothing. A lane listed twice, as "grab" can produce, gives
            // only one strike.
            System.Collections.Generic.HashSet<int> used = new System.Collections.Generic.HashSet<int>();
            foreach (int lane in lanes)
            {
                // One strike per lane, so two overlapping picks never put two walls down the same lane.
                if (!used.Add(lane)) continue;
                GameObject go = new GameObject("BossStrike");
                go.layer = m_layer; go.transform.SetParent(m_stage, false);
                go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
                // The marked area: the flat strip the strike will hit.
                MakeMarker(lane, z + length * 0.5f - 1f, length, m_markerMaterial).transform.SetParent(go.transform, true);
                GameObject fx;
                if (look == "gas")
                {
                    // A gas cloud over the lane; a long strike stretches it along the lane.
                    fx = MakeCloud(lane, z, false);
                    // Anything longer than 3 counts as a long strike here, in the Thing's Z and
                    // HalfLength below, and in StrikeEffects.
                    if (length > 3f)
                    {
                        Vector3 ls = fx.transform.localScale; fx.transform.localScale = new Vector3(ls.x, ls.y, length);
                        fx.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 0.9f, z + length * 0.5f - 1f);
                    }
                }
                else if (look == "meteor")
                {
                    // A meteor drops onto the lane, landing half a second before you reach it.
                    fx = new GameObject("MeteorStrike"); fx.layer = m_layer;
                    fx.transform.SetParent(m_stage, false);
                    fx.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
                    // The time to reach z is floored at 0.3 s, and speed is floored at 1 so it
                    // never divides by zero. The meteor lands half a second before that, but never
                    // sooner than 0.05 s. For example, 20 units ahead at speed 10 takes 2 s, so it
                    // lands at 1.5 s.
                    float land = Mathf.Max(0.3f, (z - m_z) / Mathf.Max(1f, m_speed)) - 0.5f;
                    DropMeteor(new Vector3(LaneX(lane), RoadY(z), z), Mathf.Max(0.05f, land));
                }
                else
                {
                    // A tinted cube for a wall, a tinted cylinder for anything else.
                    fx = GameObject.CreatePrimitive(look == "wall" ? PrimitiveType.Cube : PrimitiveType.Cylinder);
                    Object.Destroy(fx.GetComponent<Collider>());
                    fx.layer = m_layer; fx.transform.SetParent(m_stage, false);
                    fx.transform.localScale = (look == "wall")
                        ? new Vector3(2.34f, 2.6f, length)
                        : new Vector3(2.08f, look == "breath" ? 0.9f : 2.2f, 2.08f);
                    fx.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + (look == "wall" ? 1.3f : 1.1f), look == "wall" ? z + length * 0.5f - 1f : z);
                    Renderer rend = fx.GetComponent<Renderer>();
                    rend.sharedMaterial = TintMaterial(def.Tint);
                    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                fx.transform.SetParent(go.transform, true);
                // The shape stays hidden until UpdateStrike counts FireIn down to zero.
                fx.SetActive(false);
                // The attack's own effect, shown when the strike goes off.
                if (look != "gas" && look != "meteor" && m_bossThing?.Attack != null)
                    foreach (GameObject effect in m_bossThing.Attack.Effects)
                    {
                        var burst = Object.Instantiate(Picture(effect), fx.transform, false);
                        foreach (var p in burst.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
                        break;
                    }
                // Seconds until the runner reaches z, at least 0.3. Life and FireIn are both built
                // from it.
                float live = Mathf.Max(0.3f, (z - m_z) / Mathf.Max(1f, m_speed));
                // A long strike is stored by its middle and half its length, so it covers the
                // whole marked strip. With the 8-long example that is Z 103 and HalfLength 4. A
                // short strike keeps z and HalfLength 1.2.
                m_things.Add(new Thing { Go = go, Kind = Kind.Block, Lane = lane, Z = (length > 3f) ? z + length * 0.5f - 1f : z,
                    HalfLength = (length > 3f) ? length * 0.5f : 1.2f, Label = def.Name,
                    CrashText = def.Name + " got you in the " + biome + "! (Watch the marked lanes.)",
                    // Gas goes off at once; anything else just before you reach it.
                    Life = live + 1.5f + ((length > 3f) ? length / Mathf.Max(1f, m_speed) : 0f), FireIn = (look == "gas") ? 0.05f : Mathf.Max(0.05f, live - 0.5f),
                    Moving = fx.transform, Threat = true });
            }
        }

        // Counts a strike down to the moment it goes off, then shows it and plays its effects; a gas cloud fades behind you.
        private void UpdateStrike(Thing t, float dt)
        {
            // This only applies to strikes: a Thing with no creature Info, no Special, and a shape
            // to reveal. Once FireIn reaches zero this block never runs again, so the effects play
            // once.
            if (t.FireIn > 0f && t.Moving != null && t.Info == null && t.Special == Special.None)
            {
                t.FireIn -= dt;
                if (t.FireIn <= 0f)
                {
                    t.Moving.gameObject.SetActive(true);
                    // Gas clouds do not shake the camera.
                    if (!IsGas(t)) m_shake = Mathf.Max(m_shake, 0.15f);
                    StrikeEffects(t);
                }
            }
            FadeGasBehind(t);
        }

        // A strike whose visual is a gas cloud.
        private static bool IsGas(Thing t)
        {
            return t.Moving != null && t.Moving.name == "GasCloud";
        }

        // A cloud should not park in the middle of the track looking like an invisible wall: it fades out as you pass it,
        // so the world behind you clears up.
        private void FadeGasBehind(Thing t)
        {
            Transform cloud = t.Moving;
            // A cloud still hidden before its strike fires is not faded. The Thing's own object is
            // used instead only when that object is itself named GasCloud.
            if (cloud == null || cloud.name != "GasCloud" || !cloud.gameObject.activeSelf) cloud = t.Go?.name == "GasCloud" ? t.Go.transform : null;
            if (cloud == null) return;
            // The cloud stays fully visible until the runner is half a unit short of its far end,
            // then fades to nothing over 3 units. For example, with a far end at 107, alpha is 1
            // up to 106.5, 0.5 at 108 and 0 at 109.5.
            float alpha = 1f - Mathf.Clamp01((m_z - (t.Z + t.HalfLength) + 0.5f) / 3f);
            // One property block is reused for every renderer. That sets the alpha per renderer
            // and leaves the shared material untouched.
            if (m_gasBlock == null) m_gasBlock = new MaterialPropertyBlock();
            foreach (ParticleSystemRenderer r in cloud.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                r.GetPropertyBlock(m_gasBlock);
                m_gasBlock.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
                r.SetPropertyBlock(m_gasBlock);
                // Renderers that are practically invisible are switched off rather than drawn at
                // zero alpha.
                r.enabled = alpha > 0.01f;
            }
        }

        // What a strike shows when it goes off: the boss's storm or strike effect, the attack's own impact,
        // vines where the boss has them, and a sound.
        private void StrikeEffects(Thing t)
        {
            if (m_boss == null || t.Go == null) return;
            BossDef def = m_boss;
            // Where it hits; a long strike hits at its near end.
            Vector3 at = t.Go.transform.localPosition;
            // For a long strike, Z - HalfLength + 1 gives back the z it was placed at. For
            // example, 103 - 4 + 1 = 100.
            if (t.HalfLength > 1.3f) at.z = t.Z - t.HalfLength + 1f;
            bool did = false;
            // Gas gets a smaller, slowly fading strike effect and no impact.
            CreatureAttack attack;
            bool gas = IsGas(t);
            if (def.Storm) { StormStrike(def, at, true); did = true; }
            else if (def.StrikeFx.Length > 0)
            {
                GameObject fx = FindFx(def.StrikeFx);
                if (fx != null) { PlayFx(fx, at, Quaternion.identity, gas ? 1.6f : 3f, null, gas ? 0.4f : 1f); did = true; }
            }
            attack = m_bossThing?.Attack;
            if (attack != null && !gas)
                foreach (GameObject fx in attack.Impact) { PlayFx(fx, at, Quaternion.identity, 3f); did = true; break; }
            // A boss with vines grows one where it hits.
            if (def.Vines.Length > 0) did |= SpawnVine(def, at.x, at.z, 1.2f, 1f);
            if (def.StrikeSfx.Length > 0)
            {
                // Gas clouds landing together play their sound only once.
                if (!gas || Time.time - m_gasSfxAt > 0.2f) { m_audio.Play(def.StrikeSfx, gas ? 0.8f : 1f); m_gasSfxAt = gas ? Time.time : m_gasSfxAt; }
            }
            else AttackSound(attack, true);
            // Once an effect shows, a short strike hides its own placeholder shape.
            if (did && t.HalfLength <= 1.3f && t.Moving != null)
                foreach (Renderer r in t.Moving.GetComponents<Renderer>()) r.enabled = false;
        }

        // A low obstacle across a lane for the boss: jump it.
        private Thing BossLow(BiomeRuntime b, int lane, float z, BossDef def)
        {
            GameObject go;
            // y stays 0, so low obstacles sit on the road and BaseY matches.
            float y = 0f;
            if (def.Prefab == "gd_king")
                // A fallen vine, or a root piece where there is no vine.
                go = VinePiece(def, Vector3.zero, 2.34f,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(-15f, 15f), 90f), false)
                  ?? RootPiece(b, def, Vector3.zero, new Vector3(2.34f, 0.7f, 0.7f), Quaternion.Euler(0f, 0f, 90f), false);
            else
                go = BossEnergy(def, 0.28f, 0.55f, true);
            go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + y, z);
            MakeMarker(lane, z, 1.6f, JumpMaterial).transform.SetParent(go.transform, true);
            Thing low = new Thing { Go = go, Kind = Kind.Low, Lane = lane, Z = z, BaseY = y, HalfLength = 0.35f,
                Label = def.Name, Hint = "JUMP!", CrashText = def.Name + " tripped you up! (Jump the low ones.)" };
            m_things.Add(low);
            return low;
        }

        // A bar across a lane at height y: Eikthyr's is a crackling bolt of lightning with a light of its colour,
        // the others a tinted rod with the attack's own effect and a light.
        private GameObject BossEnergy(BossDef def, float y, float thickness, bool impact)
        {
            var root = new GameObject("BossEnergy");
            root.layer = m_layer;
            root.transform.SetParent(m_stage, false);
            if (def.Prefab == "Eikthyr")
            {
                var cr = root.AddComponent<Crackle>();
                cr.Glow = BoltLine(root, false, "Glow"); cr.Core = BoltLine(root, true, "Core");
                Color tint = def.Tint;
                cr.Glow.startColor = cr.Glow.endColor = new Color(tint.r, tint.g, tint.b, 0.5f);
                cr.Glow.widthMultiplier = thickness * 1.1f;
                cr.Core.startColor = cr.Core.endColor = Color.Lerp(Color.white, tint, 0.2f);
                cr.Core.widthMultiplier = thickness * 0.3f;
                cr.From = new Vector3(-1.3f, y, 0f); cr.To = new Vector3(1.3f, y, 0f);
                // A light of his own colour reads it in the dark, the way a lightning bolt should.
                var light = new GameObject("Glow").AddComponent<Light>();
                light.gameObject.layer = m_layer;
                light.transform.SetParent(root.transform, false);
                light.transform.localPosition = new Vector3(0f, y + 0.4f, 0f);
                light.type = LightType.Point; light.range = 5f; light.intensity = 2.2f;
                light.color = Color.Lerp(Color.white, tint, 0.5f);
                // The light only reaches the minigame's own layer.
                light.cullingMask = 1 << m_layer;
                cr.Light = light;
                return root;
            }
            // A tinted rod lying across the lane.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(wall.GetComponent<Collider>());
            wall.layer = m_layer;
            wall.transform.SetParent(root.transform, false);
            wall.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            wall.transform.localScale = new Vector3(thickness, 1.2479999f, thickness);
            wall.transform.localPosition = new Vector3(0f, y, 0f);
            Renderer rend = wall.GetComponent<Renderer>();
            rend.sharedMaterial = TintMaterial(def.Tint);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The attack's impact for a low bar where it has one, otherwise its effects.
            CreatureAttack attack = m_bossThing?.Attack;
            // A low bar prefers the attack's impact when it has one. A high bar, or an attack with
            // no impact, uses its effects. With no boss attack there is no burst.
            List<GameObject> list = attack == null ? null : impact && attack.Impact.Count > 0 ? attack.Impact : attack.Effects;
            if (list != null && list.Count > 0)
            {
                var burst = Object.Instantiate(Picture(list[0]), root.transform, false);
                burst.transform.localPosition = new Vector3(0f, y, 0f);
                foreach (var p in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // A breath loops for as long as it is needed; the sprite's own effects are meant to end.
                    var main = p.main; main.loop = true; p.Play(true);
                }
            }
            // And a light of its own colour, so they read in the dark.
            var glow = new GameObject("Glow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = new Vector3(0f, y + 0.3f, 0f);
            glow.type = LightType.Point; glow.range = 4f; glow.intensity = 1.6f;
            glow.color = def.Tint; glow.cullingMask = 1 << m_layer;
            return root;
        }

        // A high obstacle across a lane for the boss: slide under it.
        private Thing BossHigh(BiomeRuntime b, int lane, float z, BossDef def)
        {
            GameObject go;
            // An arch of two vines leaning in from either side of the lane.
            if (def.Prefab == "gd_king")
            {
                go = new GameObject("BossVineArch");
                go.layer = m_layer; go.transform.SetParent(m_stage, false);
                go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
                // This records whether any vine leg was made. If none was, the root piece below
                // stands in.
                bool netted = false;
                foreach (float side in new[] { -1f, 1f })
                {
                    // Legs stand 1.3 to each side of the lane centre, staggered 0.15 along the
                    // track.
                    float offset = LaneWidth * 0.5f;
                    float legZ = z + side * 0.15f;
                    var leg = VinePiece(def, new Vector3(LaneX(lane) + side * offset, 0f, legZ), 2.3f,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), side * 58f), false);
                    if (leg == null) continue;
                    leg.transform.SetParent(go.transform, true);
                    netted = true;
                }
                // Without vines, a root piece across the top.
                if (!netted)
                    RootPiece(b, def, new Vector3(LaneX(lane), 1.6f, z), new Vector3(2.6f, 0.6f, 0.6f),
                        Quaternion.Euler(0f, 0f, 90f), false).transform.SetParent(go.transform, true);
            }
            else go = BossEnergy(def, 1.6f, 0.45f, false);
            // Both branches are placed here. For the arch this repeats the position set above.
            go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
            MakeMarker(lane, z, 1.6f, SlideMaterial).transform.SetParent(go.transform, true);
            Thing high = new Thing { Go = go, Kind = Kind.High, Lane = lane, Z = z, HalfLength = 0.35f,
                Label = def.Name, Hint = "SLIDE!", CrashText = def.Name + " caught you standing! (Slide under the high ones.)" };
            m_things.Add(high);
            return high;
        }

        private Material SolidTint(Color c)
        {
            Material m;
            if (!m_solidTints.TryGetValue(c, out m) || m == null)
            {
                // An opaque, slightly emissive material in the given colour.
                var plain = FindPlainShader();
                m = new Material(plain != null ? plain : Shader.Find("Sprites/Default"));
                m.color = new Color(c.r, c.g, c.b, 1f);
                // Emission is only set on shaders that expose it.
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", c * 0.6f);
                }
                m_solidTints[c] = m;
            }
            return m;
        }

        // A shockwave over one lane: a flat disc of track ground to jump.
        private Thing BossWave(int lane, float z, BossDef def, CreatureAttack attack)
        {
            BiomeRuntime b = m_biomes[BiomeAt(z)];
            var wave = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(wave.GetComponent<Collider>());
            wave.name = "Shockwave"; wave.layer = m_layer; wave.transform.SetParent(m_stage, false);
            wave.transform.localScale = new Vector3(2.4699998f, 0.2f, 0.7f);
            wave.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 0.15f, z);
            Renderer rend = wave.GetComponent<Renderer>();
            // The track texture, or the biome's ground.
            rend.sharedMaterial = m_terrainTrack ?? b.Ground;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            MakeMarker(lane, z, 1.6f, JumpMaterial).transform.SetParent(wave.transform, true);
            // The boss's own strike effect, else the first of its attack's effects.
            GameObject fx = (def.StrikeFx.Length > 0) ? FindFx(def.StrikeFx) : null;
            if (fx == null && attack != null) foreach (GameObject f in attack.Effects) { fx = f; break; }
            if (fx != null) PlayFx(fx, Vector3.zero, Quaternion.identity, 6f, wave.transform);
            Thing wt = new Thing { Go = wave, Kind = Kind.Low, Lane = lane, Z = z, BaseY = 0.15f, HalfLength = 0.4f,
                Label = def.Name, Hint = "JUMP!", CrashText = def.Name + "'s stomp knocked you flat! (Jump the waves.)" };
            m_things.Add(wt);
            return wt;
        }

        // A hit on the boss; the third one defeats it.
        private void BossHit()
        {
            // Hits are ignored once the defeat has started (m_bossSink is set to 0 below) or when
            // no boss is shown.
            if (m_boss == null || m_bossGo == null || m_bossSink >= 0) return;
            BossDef def = m_boss;
            m_bossHits++;
            // The heal never takes lives above the starting count.
            if (Has("meadheal") && m_lives < Plugin.StartLives) { m_lives++; m_livesFlash = 1.2f; }
            m_shake = Mathf.Max(m_shake, 0.3f);
            m_audio.Play("sfx_hit", 1f, 0.8f);
            if (m_bossAnim != null) SetTrigger(m_bossAnim, "stagger");
            // A side boss comes back on the other side.
            if (m_boss.Mode == "side") { m_bossSide = -m_bossSide; }
            if (m_bossHits < BossHitsNeeded)
            {
                // For example, after the first hit the banner says 2 more.
                int left = BossHitsNeeded - m_bossHits;
                m_banner = string.Format("{0} {1}! {2} more", def.HitVerb, def.Name, left);
                m_bannerTime = 1.8f; m_iconPulse = 1f;
                return;
            }
            Segment defeated = m_bossSeg;
            defeated.Beaten = true;
            Segment next = Following(defeated);
            // The win adds to the distance score.
            m_bonusDistance += Plugin.BiomeLength.Value * 0.5f;
            if (defeated.Rush)
            {
                // In a boss rush the next boss follows; after the last one the rush is complete.
                if (next.Rush) m_banner = def.Name + " defeated!\nNext: " + Progress.BossOf(next.Biome)?.Name;
                else { m_bonusDistance += Plugin.BiomeLength.Value * 2f; m_banner = "Boss rush complete!" + (FullRush() ? "\n" + SurferShoes.Give(m_player) : "\n(Beat all six in a row for the golden shoes.)"); m_bannerKeep = true; }
            }
            else
            {
                // A regular boss saves a checkpoint and leaves a camp behind.
                Progress.SaveCheckpoint(m_player, next.Sea ? 4 : next.Biome, next.Stars);
                ClearResumePoint();
                CampAfterBoss(defeated, next, def);
                m_banner = def.Name + " defeated!\nCheckpoint: " + Progress.Describe(next.Sea ? 4 : next.Biome, next.Stars, next.Sea);
                if (next.Rush) m_banner += "\nBut first... the boss rush!";
            }
            m_bannerTime = 3.5f;
            m_audio.Play("sfx_levelup", 1f, 1.1f);
            Plugin.Log.LogInfo(string.Format("Beat {0}; checkpoint {1}:{2}.", def.Name, next.Sea ? "the ocean" : next.Biome.ToString(), next.Stars));
            // Clear the field ahead, then close the segment.
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing f = m_things[i];
                // Ground, scenery and coins stay, as does anything already behind you that is not moving backwards.
                if (f.Kind == Kind.Ground || f.Kind == Kind.Scenery || f.Kind == Kind.Coin || (f.Speed >= 0 && f.Z <= m_z + 2f)) continue;
                DestroyThing(f);
                m_things.RemoveAt(i);
            }
            // Lobs and chasers go too.
            DestroySchemaLobs(); ClearChase();
            if (next.Sea)
            {
                // Before the sea the segment ends further ahead and the shore is reshaped.
                CloseSegment(defeated, m_z + Mathf.Max(110f, AheadDistance * 0.6f));
                ReshapeShore(defeated.End);
            }
            else
                CloseSegment(defeated, m_z + Mathf.Max(45f, AheadDistance * 0.35f));
            // Setting m_bossSink starts the defeat and blocks any further BossHit. The boss is
            // shown again so its death can play.
            m_bossSink = 0f; m_bossHidden = 0f;
            m_bossGo.SetActive(true);
            BossDeath(def);
        }
    }
}
