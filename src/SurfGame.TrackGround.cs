using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SnakewaySurfer
{
	internal sealed partial class SurfGame : MonoBehaviour
	{
		/// <summary>
		/// Runs every collidable thing within HalfLength + 0.35 m of the runner along z. Most hits,
		/// and every item or boss pickup, return at once, so the rest of the list waits until the
		/// next frame.
		/// </summary>
		private void CheckCollisions()
		{
			// A slide counts only while m_y is below 0.4, so holding slide in mid-air does
			// not duck under anything.
			bool sliding = m_slide > 0f && m_y < 0.4f;
			// Walks backwards so that RemoveAt(i) on a pickup never skips the entry that slides
			// into its slot.
			for (int i = m_things.Count - 1; i >= 0; i--)
			{
				Thing t = m_things[i];
				if (t.Kind == Kind.Scenery || t.Kind == Kind.Ground || !t.Collidable) continue;
				if (Mathf.Abs(t.Z - m_z) > t.HalfLength + 0.35f) continue;
				float lateral = Mathf.Abs(m_x - (t.FreeX ? t.X : LaneX(t.Lane)));
				// The magnet widens the reach for coins only, from 1.17 m to 3.9 m off the thing's
				// lane or free x.
				if (lateral > (t.Kind == Kind.Coin && Has("magnet") ? 3.9f : 1.17f)) continue;
				switch (t.Kind)
				{
					case Kind.Coin:
						if (m_y >= 2.6f) break;
						if (t.Label == "Food")
						{
							m_foodBoost = 20f;
							// Each meal adds 0.2 to regen, capped below 1; from 0.9 it goes to
							// 0.99.
							m_lifeRegen = Mathf.Min(0.99f, m_lifeRegen + 0.2f);
							m_audio.Play("sfx_eat|sfx_coins_placed");
							Object.Destroy(t.Go); m_things.RemoveAt(i);
						}
						else
						{
							if (t.Label == "Chest") { m_coins += 9; m_audio.Play("sfx_chest_open|sfx_coins_pile_destroyed"); }
							m_coins += CoinGain();
							// Pitch steps 0.03 with m_coins % 5, so it cycles 1.00, 1.03, 1.06,
							// 1.09, 1.12 and then starts over.
							m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 1f, 1f + 0.03f * (m_coins % 5));
							Object.Destroy(t.Go); m_things.RemoveAt(i);
						}
						break;
					case Kind.Item:
					case Kind.BossHit:
						if (m_y >= 2.6f) break;
						{
							// The pickup is destroyed and unlisted before any branch, so it can't
							// fire twice. The order of the checks decides which boss move wins: a
							// flying boss that has landed, then Aim, then Throw, then duel or
							// combo. BossHit is the fallback.
							bool boss = t.Kind == Kind.BossHit;
							Object.Destroy(t.Go); m_things.RemoveAt(i);
							if (boss) ClearBossAttacks();
							// custom boss moves intercept first
							if (boss && m_boss != null && Flies(m_boss) && m_bossLanded && m_bossSink < 0f)
							{
								if (Plugin.ParryDuel.Value) { ArmDuel(); return; }
								StartCombo(m_boss); return;
							}
							if (boss && m_boss != null && m_boss.Aim) { StartAim(); return; }
							if (boss && m_boss != null && m_boss.Throw) { PickUpSpear(); return; }
							if (boss && m_boss != null && m_bossSink < 0f && Plugin.ParryDuel.Value) { ArmDuel(); return; }
							if (boss && m_boss != null && m_bossSink < 0f) { StartCombo(m_boss); return; }
							if (boss) BossHit(); else PickedUpItem();
							return;
						}
					case Kind.Slow:
						if (m_y >= 0.5f) break;
						// The banner, sound and flash play only on entering tar. Staying in it
						// just refreshes the 1.2 s timer.
						if (m_slowTime <= 0f) { m_banner = "Stuck in tar!"; m_bannerTime = 1.2f; m_audio.Play("sfx_land_tar|sfx_tar_bubbles", 1f, 0.8f); Flash(new UnityEngine.Color(0.1f, 0.08f, 0.06f), 0.5f); }
						m_slowTime = 1.2f;
						break;
					case Kind.Block:
						// Clearing a ClearHeight block gives the coin bonus but no dodge XP.
						if (t.ClearHeight > 0f && m_y > t.ClearHeight) { JumpBonus(t); break; }
						// Either escape counts as a dodge, but only the jump pays coins.
						if (t.JumpOrSlide && (m_y > 0.7f || sliding)) { Dodged(t); if (m_y > 0.7f) JumpBonus(t); break; }
						if (sliding && !t.Wall && !string.IsNullOrEmpty(t.Label)) { Dodged(t); break; } // a slide just clears the pair's low half
						// The crash text is built from the label and biome name unless the thing
						// carries its own.
						m_audio.Play("sfx_hit"); Hit(t, t.CrashText.Length > 0 ? t.CrashText : "A " + t.Label + " got you in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!");
						return;
					case Kind.Low:
						// a log rolled into the road — hop it, or eat it
						if (m_y < (t.ClearHeight > 0 ? t.ClearHeight : 0.75f))
						{
							m_audio.Play(t.CrashText.Length > 0 ? "sfx_hit" : "sfx_wood_hit");
							Hit(t, t.CrashText.Length > 0 ? t.CrashText : "You tripped over a log in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!");
							return;
						}
						if (t.Label.Length > 0) Dodged(t); // a passable scrape (a wolf that goes under)
						break;
					case Kind.High:
						// Torch is cleared before burning so the branch burns only once.
						if (sliding && t.Torch) { t.Torch = false; BurnBranch(t); return; }
						if (t.Nuisance) { if (!sliding) BatHit(t); else Dodged(t); break; }
						if (sliding && t.Label.Length > 0) Dodged(t);
						// a log hanging from a tree (or anything else marked high)
						if (!sliding) { m_audio.Play(string.IsNullOrEmpty(t.Label) ? "sfx_wood_hit" : "sfx_hit"); Hit(t, t.CrashText.Length > 0 ? t.CrashText : (string.IsNullOrEmpty(t.Label) ? "You ran into a hanging log in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!" : "A " + t.Label + " swooped into you in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!")); return; }
						break;
				}
			}
		}

		private void JumpBonus(Thing t)
		{
			// Each thing pays out at most once, and only if it has Info.
			if (t.Jumped || t.Info == null) return;
			t.Jumped = true;
			int n = Random.Range(1, 6); // 1–5
			m_coins += n;
			// one coin sound per coin, so you can hear how many so far
			for (int k = 0; k < n; k++) m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 0.7f, 1.1f + 0.06f * k);
			m_coinPop = 0.8f; m_coinPopAmount = n;
		}

		/// <summary>An obstacle you got past counts once toward dodge XP.</summary>
		private void Dodged(Thing t) { if (!t.Dodged) { t.Dodged = true; m_dodgeXp++; } }

		private void Roll()
		{
			m_audio.Play("sfx_dodge", 1f, 1f);
			m_rollAnim = m_avatarAnim != null && m_avatarParams.Contains(Animator.StringToHash("dodge"));
			if (m_rollAnim) SetTrigger("dodge");
		}

		/// <summary>
		/// The order matters. A block is tried only outside the hurt window. Invincibility disarms
		/// the thing so its banner shows once. The hurt window then swallows repeat hits. The troll
		/// save works once per run, and a combo or the hull can absorb the hit. Only after all that
		/// is a life spent.
		/// </summary>
		private void Hit(Thing t, string why)
		{
			if (m_hurtTime <= 0f && TryBlock(t)) return;
			if (Plugin.Invincible.Value) { t.Collidable = false; m_banner = "(invincible) " + why; m_bannerTime = 1.2f; m_bannerKeep = true; return; }
			if (m_hurtTime > 0f) return;
			if (Has("troll") && !m_trollUsed) { m_trollUsed = true; t.Collidable = false; m_hurtTime = 1f; Flash(new UnityEngine.Color(0.9f, 0.75f, 0.45f), 0.5f); PlayBlock(false); return; }
			// already committed to a move — don't jerk off-script
			if (InCombo) { t.Collidable = false; return; }
			// the funboat takes the hit first
			if (HullTakes(t, why)) return;
			Flash(new Color(0.85f, 0.05f, 0.02f), 0.9f);
			PlayHurt();
			// The last life is never decremented here. It goes to the valkyrie save or to Crash.
			if (m_lives > 1)
			{
				m_lives--;
				m_hurtTime = 1.6f;
				t.Collidable = false; // already taken; pass on through
				m_shake = Mathf.Max(m_shake, 0.35f);
				SetTrigger("stagger");
				// For example, "Ouch! 1 life left".
				m_banner = string.Format("Ouch! {0} {1} left", m_lives, m_lives == 1 ? "life" : "lives");
				m_bannerTime = 1.5f;
				return;
			}
			if (Has("valkyrie") && !m_valkyrieUsed)
			{
				m_valkyrieUsed = true;
				t.Collidable = false;
				// Puts the runner back in lane 1, the middle of lanes 0–2.
				m_lane = 1;
				m_hurtTime = 2f;
				Flash(new UnityEngine.Color(0.85f, 0.9f, 1f), 0.8f);
				m_audio.Play("sfx_valkyrie_flap|sfx_raven_flap", 0.9f, 1f);
				return;
			}
			Crash(why);
			// The tomb is raised only if Crash really ended the run.
			if (m_state == State.Crashed) RaiseTomb();
		}

		/// <summary>
		/// Walks backwards because entries are removed mid-loop: lost objects, expired lives, crypt
		/// leftovers and anything behind the despawn line.
		/// </summary>
		private void UpdateThings(float dt)
		{
			float despawn = m_z - (m_camBack > 0f || ChaseAhead() ? 90f : 25f); // when the camera looks back, see back
			for (int i = m_things.Count - 1; i >= 0; i--)
			{
				Thing t = m_things[i];
				if (t.Go == null) { m_things.RemoveAt(i); continue; }
				// World-wide updates run once a frame, on the first surviving entry. If the list
				// is empty they don't run at all.
				if (m_state == State.Running && i == m_things.Count - 1) { UpdateSchemaWorld(dt); UpdateAnimWatches(dt); }
				if (m_state == State.Running && t.Special != Special.None)
					UpdateSetPiece(t, dt);
				else if (m_state == State.Running && t.Info != null && !CryptHidden(t))
				{
					if (!UpdateSchema(t, dt)) UpdateCreature(t, dt);
					CreatureRipples(t, dt);
					SwimWiggle(t, dt);
				}
				// A charger waits ChargeIn seconds at its spawn speed, then switches to
				// ChargeSpeed.
				if (m_state == State.Running && t.ChargeIn > 0f) { t.ChargeIn -= dt; if (t.ChargeIn <= 0f) t.Speed = t.ChargeSpeed; }
				if (m_state == State.Running && t.Speed != 0f && !CryptHidden(t))
				{
					// Movers travel toward the runner (z falls) and are re-seated on the road
					// height every frame.
					t.Z -= t.Speed * dt;
					Vector3 p = t.Go.transform.localPosition;
					if (t.FreeX) { t.X = Mathf.MoveTowards(t.X, t.TargetX, t.XSpeed * dt); p.x = t.X; }
					t.Go.transform.localPosition = new Vector3(p.x, RoadY(t.Z) + t.BaseY, t.Z);
					if (CryptGoneBehind(t)) { DestroyThing(t); m_things.RemoveAt(i); continue; }
				}
				if ((t.Kind == Kind.Coin && t.Label != "Chest") || t.Kind == Kind.Item || t.Kind == Kind.BossHit)
					t.Go.transform.Rotate(0f, 180f * dt, 0f);
				// the incoming warning strikes: grow into it, vanish
				if (m_state == State.Running && t.Kind == 0 && t.Moving != null)
					UpdateStrike(t, dt);
				// gas clouds that fall behind the camera just fade away
				else if (m_state == State.Running && t.Kind == 0 && t.Go.name == "GasCloud")
					FadeGasBehind(t);

				// a threat you swerved out of its lane just before it passed counts as dodged
				if (m_state == State.Running && !t.Dodged && t.Collidable && (t.Threat || (t.Attacked && t.Info != null && !t.Helper)))
					if (t.Lane >= 0 && t.Lane < 3 && !t.FreeX && t.Z + t.HalfLength < m_z - 0.4f && t.Z + t.HalfLength > m_z - 4f
					    && Mathf.Abs(m_x - LaneX(t.Lane)) > 1.3f && m_runTime - m_laneAt[t.Lane] < 1.1f)
						Dodged(t); // did what an animal does

				// Life only ticks while running, so a pause or crash doesn't expire things.
				if (t.Life > 0f && m_state == State.Running) { t.Life -= dt; if (t.Life <= 0f) { DestroyThing(t); m_things.RemoveAt(i); continue; } }
				// A thing despawns once its far edge is behind the line: 25 m back normally, or
				// 90 m back when the camera looks behind.
				if ((t.Kind == Kind.Ground ? t.Z + GroundTile * 0.5f : t.Z + t.HalfLength) < despawn)
				{ DestroyThing(t); m_things.RemoveAt(i); }
			}
		}

		private void SpawnAhead()
		{
			float ahead = m_z + AheadDistance;
			// The crypt and traders are planned first, so the terrain, scenery and row loops below
			// can ask CryptCovers and TraderSide about this stretch.
			PlanCrypt();
			PlanTraders(ahead);
			// terrain tiles: each centred half a tile past where the last one ended
			while (m_nextGroundZ < ahead + GroundTile)
			{
				SpawnGround(m_nextGroundZ + GroundTile * 0.5f);
				m_nextGroundZ += GroundTile;
			}
			while (m_nextSceneryZ < ahead + GroundTile)
			{
				// the crypt's interior reads: no forest underground
				if (!CryptCovers(m_nextSceneryZ))
				{
					if (!TraderSide(m_nextSceneryZ, -1)) SpawnScenery(m_nextSceneryZ, -1);
					// The right side is jittered 0–3 m so the two sides don't mirror each other.
					// Scenery spacing is divided by the density, floored at 0.2: at 1 it is 3.5–8
					// m, and at 0.2 it is up to 40 m.
					if (!TraderSide(m_nextSceneryZ, 1)) SpawnScenery(m_nextSceneryZ + Random.Range(0f, 3f), 1);
					MaybePickable(m_nextSceneryZ + Random.Range(0f, 3f), Random.value < 0.5f ? -1 : 1);
				}
				// extra density reads fields of trees instead of a thin strip
				m_nextSceneryZ += Random.Range(3.5f, 8f) / Mathf.Max(0.2f, Plugin.SceneryDensity.Value);
			}
			SpawnArenaTorches(ahead); // the arena's light comes from somewhere
			SpawnSwampSights(ahead);
			SpawnTraders(ahead);
			while (m_nextRowZ < ahead)
			{
				// These skips advance in 10 m steps, so a row resumes within 10 m of where the
				// arena or shore ends.
				if (SegAt(m_nextRowZ).Boss) { m_nextRowZ += 10f; continue; }      // the arena stays clear for the boss
				if (ShoreWeight(m_nextRowZ) > 0.05f) { m_nextRowZ += 10f; continue; } // a fisherman's spot, not an ambush/monster corridor
				// Remembering the count lets CryptClearRows touch only what this row added.
				int before = m_things.Count;
				SpawnRow(m_nextRowZ);
				// one gate through the crypt walls
				if (m_crypt != null) CryptClearRows(before);
				float prog = Mathf.Clamp01(ProgressAt(m_nextRowZ) / m_biomes.Count);
				// Spacing shrinks from 30–39 m at the first biome to 16–25 m at the last. Inside
				// the crypt it is ×0.65, so 10.4–16.25 m at the end.
				m_nextRowZ += (Mathf.Lerp(30f, 16f, prog) + Random.Range(0f, 9f)) * (InCrypt(m_nextRowZ) ? 0.65f : 1f); // the run gets busier, fast; tighter still in the crypt
			}
		}

		/// <summary>A 40 m terrain tile: a track ribbon — the planned road — plus a land ribbon
		/// on each side that follows its contours: low where there's track, swelling up the
		/// farther out you get. The overlap between the ribbons stitches the seams
		/// without cracks.</summary>
		private void SpawnGround(float centerZ)
		{
			if (SegAt(centerZ).Sea) return; // a clear-water stretch, no terrain under it
			if (CryptCovers(centerZ)) return; // the crypt is underground
			BiomeRuntime biome = m_biomes[BiomeAt(centerZ)];
			float hw = 8.6f; // matches the boss arena — no edges to step off
			GameObject root = new GameObject("Ground");
			root.layer = m_layer;
			root.transform.SetParent(m_stage, false);
			root.transform.localPosition = new Vector3(0f, 0f, centerZ);
			// the track — overlaps the land a couple of metres under its edges
			GameObject trackObj = new GameObject("Track") { layer = m_layer };
			trackObj.transform.SetParent(root.transform, false);
			// Half width 4.3 m (hw × 0.5), with a row every 2 m and one span across.
			trackObj.AddComponent<MeshFilter>().sharedMesh = StripMesh(centerZ, hw * 0.5f, 2f, 1, 0f, true);
			MeshRenderer tr = trackObj.AddComponent<MeshRenderer>();
			// Falls back from the terrain track material to the track material, and then to the
			// biome's ground.
			tr.sharedMaterial = m_terrainTrack ?? m_trackMaterial ?? biome.Ground;
			tr.receiveShadows = true;
			// drown the track wherever its section is sea, so the boss's
			// water shows through instead of the track overlapping it
			if (m_terrainTrack != null && m_terrainTrack.HasProperty("_WaterLevel")
				&& Mathf.Max(ShoreWeight(centerZ - GroundTile * 0.5f), ShoreWeight(centerZ + GroundTile * 0.5f)) > 0f)
			{
				MaterialPropertyBlock wb = new MaterialPropertyBlock();
				tr.GetPropertyBlock(wb);
				wb.SetFloat("_WaterLevel", m_stage.position.y + SeaY);
				tr.SetPropertyBlock(wb);
			}
			// a water surface in the wet biomes
			if (biome.Water && m_waterMaterial != null)
			{
				GameObject wt = new GameObject("Water") { layer = m_layer };
				wt.transform.SetParent(root.transform, false);
				// A 94.3 m half-width sheet with a row every 4 m, 8 spans across, lifted 0.3 m
				// where wet.
				wt.AddComponent<MeshFilter>().sharedMesh = StripMesh(centerZ, 94.3f, 4f, 8, 0.3f, false);
				Renderer wr = wt.AddComponent<MeshRenderer>();
				wr.sharedMaterial = m_waterMaterial;
				wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
			// land ribbons — they hug the sloping ground and rise behind the walls
			foreach (int side in new[] { -1, 1 })
			{
				GameObject landObj = new GameObject("Land");
				landObj.layer = m_layer;
				landObj.transform.SetParent(root.transform, false);
				LandGrid grid;
				landObj.AddComponent<MeshFilter>().sharedMesh = HillMesh(centerZ, side, out grid);
				MeshRenderer lr = landObj.AddComponent<MeshRenderer>();
				lr.sharedMaterial = m_terrainLand ?? biome.Ground;
				ApplyLandMask(landObj, lr, grid);
				SpawnGrass(root, grid);
				lr.receiveShadows = true;
			}
			// Registered as a Thing so UpdateThings despawns it and DestroyThing frees its meshes.
			m_things.Add(new Thing { Go = root, Kind = Kind.Ground, Z = centerZ, HalfLength = GroundTile * 0.5f });
		}

		/// <summary>The previous biome → the current one, and how far through
		/// the change we are, for a smooth transition.</summary>
		private void BiomeBlend(float z, out int a, out int b, out float blend)
		{
			Segment s = SegAt(z);
			a = s.PrevBiome; b = s.Biome;
			// The blend runs over the first GroundTile of a segment. From there on it is fully the
			// new biome.
			blend = Mathf.Clamp01((z - s.Start) / GroundTile);
		}

		private float LevelAt(float z)
		{
			Segment s = SegAt(z);
			return Mathf.Lerp(s.PrevLevel, s.Level, Mathf.Clamp01((z - s.Start) / GroundTile));
		}

		/// <summary>Chunky or gentle, blended across the same shift.</summary>
		private float HillAmplitude(float z)
		{
			BiomeBlend(z, out int a, out int b, out float k);
			// Biome indices past the table reuse its last entry.
			float pa = s_hills[Mathf.Min(a, s_hills.Length - 1)];
			float pb = s_hills[Mathf.Min(b, s_hills.Length - 1)];
			return Mathf.Lerp(pa, pb, k) * Plugin.HillHeight.Value;
		}

		/// <summary>Where a wet spot in the terrain is: the swamps and the
		/// sea you wade into. 0..1, continuous and not too big.</summary>
		private float WaterWeight(float z)
		{
			// No biomes means no water.
			if (m_biomes.Count == 0) return 0f; // before the stage is built
			if (InCrypt(z)) return CryptFlooded(z) ? 1f : 0f; // flagstones, unless it's flooded today
			BiomeBlend(z, out int a, out int b, out float k);
			float w = Mathf.Lerp(m_biomes[a].Water ? 1f : 0f, m_biomes[b].Water ? 1f : 0f, k);
			return w <= 0f ? 0f : w * SwampPool(z);
		}

		/// <summary>One soft pocket of wet ground down a swamp stretch — never most of
		/// it.</summary>
		private static float SwampPool(float z)
		{
			// Long waves weigh 0.75 and short ones 0.25. Below 0.4 it stays dry, it is fully wet
			// from 0.52, and it is smoothed in between.
			float n = Mathf.PerlinNoise(z * 0.021f + 5.3f, 2.7f) * 0.75f + Mathf.PerlinNoise(z * 0.07f + 1.1f, 9.4f) * 0.25f;
			return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.52f, n));
		}

		/// <summary>How far the road rolls either way. It follows the shift:
		/// on the old track the rise used to ride the tide while the new
		/// track stayed flat, so the shift came all at once at its far end —
		/// now the roll eases in behind the shift and eases out ahead of it, so
		/// the new track is level by the time it takes over.</summary>
		private float RoadY(float z)
		{
			// the crypt's inside is flat: the rolling shapes are for outdoors;
			// and onto a shore the road eases down to the water
			return ShoreRoad(CryptRoad(RoadRaw(z), z), z);
		}

		private float RoadRaw(float z)
		{
			float level = LevelAt(z);
			// shifts away from sea level drag the whole road with them
			float amp = (0.4f + 0.55f * level) * Mathf.Lerp(1f, 0.35f, WaterWeight(z)) * Plugin.RoadRoll.Value * ArenaFlatten(z);
			float n = (Mathf.PerlinNoise(z * 0.011f + 3.1f, 7.3f) - 0.5f) * 2f
			        + (Mathf.PerlinNoise(z * 0.037f + 11f, 1.9f) - 0.5f) * 0.5f;
			return amp * n;
		}

		private float HillHeight(float x, float z)
		{
			return LandAt(x, z, out _, out _);
		}

		private Color32[] BiomeColors(Vector3[] verts, float centerZ)
		{
			Color32[] c = new Color32[verts.Length];
			for (int i = 0; i < verts.Length; i++)
			{
				BiomeBlend(centerZ + verts[i].z, out int a, out int b, out float k);
				Color32 ca = Heightmap.GetBiomeColor(SpawnTables.s_order[Mathf.Min(a, SpawnTables.s_order.Length - 1)]);
				Color32 cb = Heightmap.GetBiomeColor(SpawnTables.s_order[Mathf.Min(b, SpawnTables.s_order.Length - 1)]);
				c[i] = Color32.Lerp(ca, cb, k);
				// an island reads as meadow
				if (m_islands.Count > 0)
				{
					float iw = IslandWeight(verts[i].x, centerZ + verts[i].z);
					if (iw > 0f) c[i] = Color32.Lerp(c[i], Heightmap.GetBiomeColor(Heightmap.Biome.Meadows), iw);
				}
			}
			return c;
		}

		/// <summary>The track ribbon: `step` apart along z, `across` spans either side. With a
		/// lift it is a water sheet instead, raised where the ground is wet and sunk where it
		/// is dry. The track overlaps the land a little, so there's no gap to catch a wagon on.</summary>
		private Mesh StripMesh(float centerZ, float halfWidth, float step, int across, float lift, bool trackUv)
		{
			// One row per step plus the far edge. A 40 m tile with 2 m steps gets 21 rows.
			int zn = Mathf.CeilToInt(GroundTile / step) + 1;
			int xn = across + 1;
			Vector3[] verts = new Vector3[xn * zn];
			Vector2[] uvs = new Vector2[verts.Length];
			for (int sz = 0; sz < zn; sz++)
			{
				float lz = -GroundTile * 0.5f + GroundTile * sz / (zn - 1);
				float wet = lift > 0f ? WaterWeight(centerZ + lz) : 1f; // a river under the crossing
				// The track (lift 0) sits on the road. A water sheet rises by lift where it is wet
				// and sinks 0.6 m where it is dry, so it hides under the land there.
				float h = RoadY(centerZ + lz) + (lift > 0f ? lift * wet - 0.6f * (1f - wet) : lift);
				// the track's own ground may swell past its 4.3m reach — never
				// show a gap between the track and the land beside it
				float uvScale = trackUv ? (halfWidth + ExtraTrack(centerZ + lz)) / halfWidth : 1f;
				for (int sx = 0; sx < xn; sx++)
				{
					float lx = -halfWidth + 2f * halfWidth * sx / across;
					verts[sz * xn + sx] = new Vector3(lx * uvScale, h, lz);
					// the track runs the road with the travel; anything else tiles every 10 m
					uvs[sz * xn + sx] = trackUv ? new Vector2(lx / halfWidth * 0.5f + 0.5f, (centerZ + lz) / 4f) : new Vector2(lx / 10f, (centerZ + lz) / 10f);
				}
			}
			int[] tris = new int[(xn - 1) * (zn - 1) * 6];
			int t = 0;
			for (int sz = 0; sz < zn - 1; sz++)
				for (int sx = 0; sx < xn - 1; sx++)
				{
					// a, b, c and d are the corners of one quad, split into two triangles.
					int a = sz * xn + sx, b = a + 1, c = a + xn, d = c + 1;
					tris[t++] = a; tris[t++] = c; tris[t++] = d;
					tris[t++] = a; tris[t++] = d; tris[t++] = b;
				}
			Mesh m = new Mesh { name = "SurfStrip", vertices = verts, uv = uvs, colors32 = BiomeColors(verts, centerZ), triangles = tris };
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}

		/// <summary>One side's land over its 30 m strip, sampled into <paramref name="grid"/> on
		/// the same steps as the ribbon — the terrain's own ground, by HillHeight.</summary>
		private Mesh HillMesh(float centerZ, int side, out LandGrid grid)
		{
			// Gives 31 samples, 1 m apart, across the 30 m strip.
			int xCount = Mathf.CeilToInt(30f) + 1; // 1m samples across the 30 m strip
			// A 40 m tile gives ceil(13.3) + 1 = 15 rows.
			int zCount = Mathf.CeilToInt(GroundTile / 3f) + 1; // a sample every 3 m along the tile
			grid = new LandGrid { Nx = xCount, Nz = zCount, Side = side, CenterZ = centerZ,
				Y = new float[xCount * zCount], H = new float[xCount * zCount],
				Veg = new float[xCount * zCount] };
			// the painted maps colour the land when their terrain is drawn — uv.x is how
			// far down this side's strip, uv.y up the road; tiled colours keep the old way
			bool painted = m_terrainLand != null && Array.Exists(m_sources, src => src != null);
			Vector3[] verts = new Vector3[xCount * zCount];
			Vector2[] uvs = new Vector2[verts.Length];
			// inside each strip the ground is flatter: close to the track
			// it droops slightly for the wagon, from the crest to the lip it
			// rises evenly to where the fences and the water begin — then the
			// far slope, then the horizon (ExtraFlat lifts the shape under arenas)
			for (int gz = 0; gz < zCount; gz++)
			{
				float lz = -GroundTile * 0.5f + GroundTile * gz / (zCount - 1);
				for (int gx = 0; gx < xCount; gx++)
				{
					int i = gz * xCount + gx;
					float lx = GridX(side, gx);
					grid.Y[i] = LandAt(lx, centerZ + lz, out float h, out float veg); // one walk, all three
					grid.H[i] = h;
					grid.Veg[i] = veg;
					verts[i] = new Vector3(lx, grid.Y[i], lz);
					// the group bakes each section's scene onto its flank
					uvs[i] = painted ? new Vector2((gx + 0.5f) / xCount, (gz + 0.5f) / zCount) : new Vector2(lx / 10f, (centerZ + lz) / 10f);
				}
			}
			int[] tris = new int[(xCount - 1) * (zCount - 1) * 6];
			int t = 0;
			for (int z = 0; z < zCount - 1; z++)
				for (int x = 0; x < xCount - 1; x++)
				{
					int a = z * xCount + x, b = a + 1, c = a + xCount, d = c + 1;
					if (side > 0) { tris[t++] = a; tris[t++] = c; tris[t++] = b; tris[t++] = b; tris[t++] = c; tris[t++] = d; }
					// mirrored, the split runs the other way — otherwise the right
					// side faces down and the player sees straight through it
					else { tris[t++] = a; tris[t++] = b; tris[t++] = c; tris[t++] = b; tris[t++] = d; tris[t++] = c; }
				}
			Mesh m = new Mesh { name = "SurfHills", vertices = verts, uv = uvs, colors32 = BiomeColors(verts, centerZ), triangles = tris };
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}

		private void DestroyThing(Thing t)
		{
			// Markers are cleared even when the object is already gone.
			ClearMarkers(t);
			if (t.Go == null) return;
			// a ground tile's meshes are built for it alone; free them with it
			if (t.Kind == Kind.Ground)
				foreach (MeshFilter mf in t.Go.GetComponentsInChildren<MeshFilter>())
					if (mf.sharedMesh != null && mf.sharedMesh != m_cube)
						Object.Destroy(mf.sharedMesh);
			Object.Destroy(t.Go);
		}

		/// <summary>Trees/rocks from the biome's scenery, at a distance off
		/// the track and half-buried on the slope.</summary>
		private void SpawnScenery(float z, int side)
		{
			BiomeRuntime b = m_biomes[BiomeAt(z)];
			if (b.Scenery.Count == 0) return;
			GameObject prefab = b.Scenery[Random.Range(0, b.Scenery.Count)];
			// Places the scenery 6.9–29.9 m out on the given side, before the fence shift below.
			float off = side * (3.9f + Random.Range(3f, 26f));
			if (UnderSea(off, z) || InSight(off, z)) return; // nothing under the sea, and nothing where you're looking
			GameObject prop = Object.Instantiate(Picture(prefab), m_stage, false);
			prop.transform.localPosition = new Vector3(off, HillHeight(off, z) - 0.3f, z);
			prop.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
			prop.transform.localScale = Vector3.one * Random.Range(0.85f, 1.15f);
			// base-centred markers push their pivot to ONE end of the mesh
			// (the Fire Area goes one way, the tower the other); a pivot at the
			// end INSIDE the track left the rest hanging a mile out. Push the
			// margin out until the nearest part clears my fence.
			if (Pictures.MeshBounds(prop, out Bounds b0))
			{
				float edge = (side < 0 ? b0.max.x : b0.min.x) - m_stage.position.x;
				float required = side * (5.8f + ExtraFlat(z));
				// The shift only ever pushes outward. On the right, a near edge at 4.8 m with a
				// required 5.8 m moves the prop 1 m out. A prop already clear stays put.
				float shift = side < 0 ? Mathf.Min(0f, required - edge) : Mathf.Max(0f, required - edge);
				if (shift != 0f)
				{
					Vector3 q = prop.transform.localPosition;
					q.x += shift;
					// After the shift the prop is re-seated on the hill at its new x.
					q.y = HillHeight(q.x, z) - 0.3f;
					prop.transform.localPosition = q;
				}
			}
			m_things.Add(new Thing { Go = prop, Kind = Kind.Scenery, Z = z, HalfLength = 2f, Tree = true });
		}

		/// <summary>A creature placed in the set under a spinner, at the
		/// given scale.</summary>
		private GameObject Creature(GameObject prefab, Quaternion rotation, float scale)
		{
			GameObject spin = new GameObject(prefab.name + "_Fit") { layer = m_layer };
			spin.transform.SetParent(m_stage, false);
			GameObject body = Object.Instantiate(Picture(prefab), spin.transform, false);
			body.transform.localPosition = Vector3.zero;
			body.transform.localRotation = rotation;
			// real scale
			spin.transform.localScale = Vector3.one * scale;
			// run with your feet planted: the action bone sets that leave them to
			// the advisory capsule (wolf, boar, goblin, wraith) otherwise hover a slope up
			Animator anim = body.GetComponentInChildren<Animator>();
			// Flying creatures are left without the onGround flag.
			if (anim != null && !CreatureInfo.Of(prefab).Flying) SetParam(anim, "onGround", true);
			return spin;
		}

		/// <summary>How much to scale a real creature down to fit your eyes,
		/// when the whole game is too small: only ever down.</summary>
		private static float RealScale(CreatureInfo info)
		{
			// Anything 0.3 m tall or less keeps scale 1. Otherwise the scale only shrinks:
			// MonsterHeight 2 on a 4 m creature gives 0.5.
			if (info.Height <= 0.3f) return 1f;
			return Mathf.Min(1f, Plugin.MonsterHeight.Value / info.Height);
		}

		/// <summary>A game object fitted into the set: the catalogue model
		/// scaled so its mesh box matches the size, and nudged to its spot.
		/// Uniform keeps shapes right; non-uniform hugs a set's view box.</summary>
		private GameObject Fitted(GameObject template, Quaternion rotation, Vector3 size, bool uniform, float maxScale = float.MaxValue)
		{
			GameObject spin = new GameObject(template.name + "_Fit") { layer = m_layer };
			spin.transform.SetParent(m_stage, false);
			GameObject body = Object.Instantiate(template, spin.transform, false);
			body.transform.localPosition = Vector3.zero;
			body.transform.localRotation = rotation;
			// Models with a degenerate box (any side 0.01 m or less) are left unscaled and
			// unshifted.
			if (Pictures.MeshBounds(body, out Bounds b) && b.size.x > 0.01f && b.size.y > 0.01f && b.size.z > 0.01f)
			{
				Vector3 scale = new Vector3(size.x / b.size.x, size.y / b.size.y, size.z / b.size.z);
				if (uniform)
				{
					// Uniform takes the smallest ratio so the model fits inside the size, capped
					// at maxScale.
					float s = Mathf.Min(maxScale, Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z)));
					scale = Vector3.one * s;
				}
				// The shift is applied before the spinner is scaled. Scaling about the spinner's
				// origin then keeps the model centred on it and standing on its base.
				Vector3 shift = spin.transform.position - b.center;
				shift.y = spin.transform.position.y - b.min.y; // stand on the spinner's base
				body.transform.position += shift;
				spin.transform.localScale = scale;
			}
			return spin;
		}
	}
}
