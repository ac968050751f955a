/*
 * Builds the distant scenery shown behind a boss fight, runs the bat swarms and the lightning
 * effects, and resets the road for a new run. BuildBackdrop takes a location picture (from
 * LocationPicture and LocationAsset, both of which cache by name, failures included) or else a
 * tinted silhouette of the boss prefab, and sizes it to the current fog distance. It then tries
 * SkyBackdrop, which photographs it into a flat textured card; either way the result is stored
 * inactive in m_backdrop. Bolts from LightningBolt are kept in m_bolts, where UpdateBolts ages,
 * flickers and removes them and also drives the head glow. ClearBolts, DestroyBackdrop and
 * ReleaseLocations undo what these create, and location prefabs loaded here stay held until
 * ReleaseLocations.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace SnakewaySurfer
{
	internal sealed partial class SurfGame : MonoBehaviour
	{
		private void BuildBackdrop(BossDef def)
		{
			// An empty Location name, or a location that failed earlier, gives null here, so the
			// boss prefab is used instead; hasLocation records which case was taken for the tint
			// and size rules below.
			GameObject? location = LocationPicture(def.Location);
			bool hasLocation = location != null;
			if (location == null)
			{
				GameObject? prefab = Pictures.Prefab(def.Prefab);
				if (prefab == null)
				{
					return;
				}
				location = Picture(prefab);
			}
			GameObject wrapper = new GameObject("Backdrop_" + def.Name);
			wrapper.layer = m_layer;
			wrapper.transform.SetParent(m_stage, false);
			// The cached picture is instantiated rather than used directly, so the tinting and
			// later destruction touch only this copy and the cache stays usable for the next boss.
			GameObject go = UnityEngine.Object.Instantiate(location, wrapper.transform, false);
			go.transform.localPosition = Vector3.zero;
			// The extra 180 degrees turns the model round, and BackdropTurn adds the boss's own
			// yaw on top.
			go.transform.localRotation = Quaternion.Euler(0f, 180f + def.BackdropTurn, 0f);
			go.transform.localScale = Vector3.one;
			go.SetActive(true);
			foreach (Renderer part in go.GetComponentsInChildren<Renderer>(true))
			{
				part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				// A boss's silhouette (no location to show) is tinted towards the boss's colour.
				if (!hasLocation && part.sharedMaterials.Length != 0)
				{
					// Reading materials gives per-renderer instances in Unity, so the darkening
					// below does not reach shared materials; the array has to be assigned back to
					// take effect.
					Material[] tinted = part.materials;
					foreach (Material material in tinted)
					{
						if (material.HasProperty("_Color"))
						{
							// The original colour is cut to a quarter and then averaged with 30%
							// of the tint, e.g. white with a red tint (1,0,0) gives (0.275, 0.125,
							// 0.125).
							material.color = Color.Lerp(material.color * 0.25f, def.Tint * 0.3f, 0.5f);
						}
					}
					part.materials = tinted;
				}
			}
			foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
			{
				particles.Play(true);
			}
			// Thinner fog pushes the backdrop further out: fog 0.01 gives 0.85/0.01 = 85, which
			// lies inside the clamp when ViewScale is 1. With no fog the 0.0005 floor yields 1700,
			// which is clamped to 95 * ViewScale. The result is then multiplied by MonumentFar.
			float dist = Mathf.Clamp(0.85f / Mathf.Max(0.0005f, m_fogNow), 32f, 95f * ViewScale) * MonumentFar;
			m_backdropDist = dist;
			float scale = 1f;
			float feetY = 0f;
			m_backdropNear = 0f;
			float height = 10f;
			wrapper.transform.position = m_stage.position;
			if (Pictures.MeshBounds(go, out var box) && box.size.y > 0.1f)
			{
				// The larger horizontal side, never below 0.1, so a flat model still gives a
				// divisor.
				float wide = Mathf.Max(new float[] { box.size.x, box.size.z, 0.1f });
				float tallness = Mathf.Min(0.75f, (hasLocation ? 0.34f : 0.4f) * MonumentTall);
				// The scale is the smaller of the fit by height and the fit by width. For example,
				// with dist 85, a location 20 high and 30 wide, and MonumentTall 1: the height fit
				// is 85*0.34/20 = 1.445 and the width fit is 85*1.3/30 = 3.68. That gives 1.445,
				// which is inside 0.3..8, and the result is then multiplied by BackdropSize.
				scale = Mathf.Clamp(Mathf.Min(dist * tallness / box.size.y, dist * 1.3f * MonumentTall / wide), 0.3f, (hasLocation ? 8f : 12f) * MonumentFar * MonumentTall) * def.BackdropSize;
				feetY = box.min.y - m_stage.position.y;
				// How far the model reaches in front of the stage along z, in scaled metres; this
				// stays 0 when the bounds are unusable.
				m_backdropNear = Mathf.Max(0f, m_stage.position.z - box.min.z) * scale;
				height = box.size.y * scale;
			}
			wrapper.transform.localScale = Vector3.one * scale;
			m_backdropSky = false;
			// First try to draw it onto the sky as a flat card; otherwise it stands in the scene at its real distance.
			if (Plugin.MonumentSky.Value && SkyBackdrop(wrapper, go, def, hasLocation))
			{
				return;
			}
			// The model is lowered so its feet sit at the stage height, then sunk a further 14% of
			// its height, at least 1.5 m; e.g. a model 28.9 m high sinks an extra 4.05 m.
			m_backdropLift = -feetY * scale - Mathf.Max(1.5f, height * 0.14f);
			m_backdropHeight = height;
			m_backdrop = wrapper;
			// Both paths store the backdrop hidden, so building it does not also show it.
			m_backdrop.SetActive(false);
			Plugin.Log.LogInfo($"Arena backdrop for {def.Name}: {(hasLocation ? def.Location : def.Prefab + " (shadow)")}, x{scale:0.00}, {height:0} m high.");
		}

		/// <summary>
		/// Safe to call repeatedly: each field is reset whether or not it held anything, and the
		/// sky texture and material are destroyed along with the object because this class created
		/// them.
		/// </summary>
		private void DestroyBackdrop()
		{
			if (m_backdrop != null)
			{
				UnityEngine.Object.Destroy(m_backdrop);
			}
			m_backdrop = null;
			m_backdropDef = null;
			m_backdropSky = false;
			if (m_backdropTexture != null)
			{
				UnityEngine.Object.Destroy(m_backdropTexture);
				m_backdropTexture = null;
			}
			if (m_backdropMaterial != null)
			{
				UnityEngine.Object.Destroy(m_backdropMaterial);
				m_backdropMaterial = null;
			}
		}

		// One picture as the camera draws it, over a solid background of the given colour.
		private static Color32[] Bake(Camera cam, RenderTexture rt, Color background)
		{
			// The alpha is forced to 1 so the background is solid, which the alpha recovery in
			// SkyBackdrop relies on.
			cam.backgroundColor = new Color(background.r, background.g, background.b, 1f);
			cam.Render();
			// ReadPixels reads from the active render texture, so rt is made active for the copy
			// and the previous target is restored afterwards.
			RenderTexture previous = RenderTexture.active;
			RenderTexture.active = rt;
			Texture2D snap = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
			snap.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0, false);
			snap.Apply(false);
			RenderTexture.active = previous;
			Color32[] pixels = snap.GetPixels32();
			// Only the pixel array is returned; the temporary texture is destroyed at once so each
			// bake does not leave one behind.
			UnityEngine.Object.Destroy(snap);
			return pixels;
		}

		private bool SkyBackdrop(GameObject wrapper, GameObject go, BossDef def, bool hasLocation)
		{
			// Without this shader no card can be drawn, so false sends BuildBackdrop to the
			// standing-model path.
			Shader? flat = Shader.Find("Sprites/Default");
			if (flat == null)
			{
				return false;
			}
			Camera? shot = null;
			// The fog setting is saved so that both the normal path and the exception path can put
			// it back.
			bool fog = RenderSettings.fog;
			try
			{
				// Moved far below the stage while it is photographed.
				wrapper.transform.position = m_stage.position + Vector3.down * 3000f;
				// The bounds are measured again after the move, because the camera is aimed at
				// their centre.
				if (!Pictures.MeshBounds(go, out var box) || box.size.y < 0.1f)
				{
					return false;
				}
				// The aspect ratio is kept within 0.4..3, e.g. a box 30 wide and 20 high gives
				// 1.5, a texture 1536 wide; the width is also held within 256..2048.
				float shape = Mathf.Clamp(box.size.x / box.size.y, 0.4f, 3f);
				const int res = 1024;
				int width = Mathf.Clamp(Mathf.RoundToInt(res * shape), 256, 2048);
				RenderTexture rt = new RenderTexture(width, res, 24, RenderTextureFormat.ARGB32) { name = "SurfSkyLandmark" };
				rt.Create();
				shot = new GameObject("SurfSkyBake").AddComponent<Camera>();
				shot.enabled = false;
				// The camera renders only the backdrop's layer and is left disabled, so it draws
				// only when Bake calls Render.
				shot.cullingMask = 1 << m_layer;
				shot.clearFlags = CameraClearFlags.SolidColor;
				shot.backgroundColor = new Color(0f, 0f, 0f, 0f);
				shot.orthographic = true;
				// An orthographic camera with a 4% margin above and below fits the whole height
				// without perspective, so the card looks the same from any distance.
				shot.orthographicSize = box.extents.y * 1.04f;
				shot.aspect = width / (float)res;
				shot.nearClipPlane = 1f;
				shot.farClipPlane = box.size.z + 200f;
				shot.allowHDR = false;
				shot.allowMSAA = true;
				// The camera stands 60 m in front of the box's near face, looking along +z;
				// together with a far plane of depth + 200 this covers the whole model.
				shot.transform.position = box.center + Vector3.back * (box.extents.z + 60f);
				shot.transform.rotation = Quaternion.identity;
				shot.renderingPath = RenderingPath.Forward;
				shot.targetTexture = rt;
				// Fog off so only the object is captured; one shot over black and one over white give each pixel's transparency.
				RenderSettings.fog = false;
				Color32[] onDark = Bake(shot, rt, Color.black);
				Color32[] onLight = Bake(shot, rt, Color.white);
				RenderSettings.fog = fog;
				shot.targetTexture = null;
				rt.Release();
				UnityEngine.Object.Destroy(rt);
				Color32[] pixels = new Color32[onDark.Length];
				for (int i = 0; i < pixels.Length; i++)
				{
					Color32 dark = onDark[i];
					Color32 light = onLight[i];
					// Opacity from how much the pixel changes between the two backgrounds, averaged over the three channels; the colour is then un-premultiplied.
					int seen = (255 - (light.r - dark.r + (light.g - dark.g) + (light.b - dark.b)) / 3);
					seen = Mathf.Clamp(seen, 0, 255);
					// Nearly clear pixels are zeroed entirely, which also avoids a huge gain from
					// dividing by a tiny opacity.
					if (seen < 3)
					{
						pixels[i] = new Color32(0, 0, 0, 0);
						continue;
					}
					float gain = 255f / seen;
					pixels[i] = new Color32((byte)Mathf.Min(255f, dark.r * gain), (byte)Mathf.Min(255f, dark.g * gain), (byte)Mathf.Min(255f, dark.b * gain), (byte)seen);
				}
				// The texture is given mipmaps, and clamped so edge pixels do not wrap onto the
				// opposite side.
				Texture2D bake = new Texture2D(width, res, TextureFormat.RGBA32, true) { name = "SurfSkyLandmark" };
				bake.wrapMode = TextureWrapMode.Clamp;
				bake.SetPixels32(pixels);
				bake.Apply(true, false);
				// Drawn onto an upright flat card at sky distance.
				float size = Mathf.Min(0.75f, (hasLocation ? 0.34f : 0.4f) * MonumentTall) * def.BackdropSize;
				float dist = SkyDistance;
				float height = dist * size;
				float wide = height * (width / (float)res);
				// The photographed model is no longer needed; the wrapper is reset and kept as the
				// parent of the card.
				UnityEngine.Object.Destroy(go);
				wrapper.transform.localScale = Vector3.one;
				wrapper.transform.localPosition = Vector3.zero;
				GameObject card = GameObject.CreatePrimitive(PrimitiveType.Quad);
				// The quad's collider is removed so the card takes part only in rendering.
				UnityEngine.Object.Destroy(card.GetComponent<Collider>());
				card.name = "SkyLandmark";
				card.layer = m_layer;
				card.transform.SetParent(wrapper.transform, false);
				card.transform.localScale = new Vector3(wide, height, 1f);
				m_backdropMaterial = new Material(flat) { name = "SurfSkyLandmark", mainTexture = bake, color = Color.Lerp(Color.white, def.Tint, 0.12f) };
				// Queue 2900 comes before Unity's transparent queue (3000), so transparent effects
				// such as the bolts draw over the card.
				m_backdropMaterial.renderQueue = 2900;
				Renderer cardRenderer = card.GetComponent<Renderer>();
				cardRenderer.sharedMaterial = m_backdropMaterial;
				cardRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				cardRenderer.receiveShadows = false;
				m_backdropTexture = bake;
				m_backdropSky = true;
				m_backdropNear = 0f;
				m_backdropDist = dist;
				// The lift is 42% of the card's height.
				m_backdropLift = height * 0.5f - height * 0.08f;
				m_backdropHeight = height;
				m_backdrop = wrapper;
				m_backdrop.SetActive(false);
				Plugin.Log.LogInfo($"Arena backdrop for {def.Name} on the sky: {(hasLocation ? def.Location : def.Prefab + " (shadow)")}, {width}x{res}, {height:0} m high at {dist:0} m.");
				return true;
			}
			catch (Exception e)
			{
				// On any failure the fog and the wrapper position are restored and false is
				// returned, so BuildBackdrop falls back to the standing model.
				Plugin.Log.LogWarning("Couldn't draw the boss's place onto the sky: " + e.Message);
				RenderSettings.fog = fog;
				wrapper.transform.position = m_stage.position;
				return false;
			}
			finally
			{
				// The temporary camera is destroyed on every exit, whether success, early return
				// or exception.
				if (shot != null)
				{
					UnityEngine.Object.Destroy(shot.gameObject);
				}
			}
		}

		private GameObject? LocationPicture(string name)
		{
			if (name.Length == 0)
			{
				return null;
			}
			// A null stored for a name is returned as well, so a location that failed once is not
			// built again until ReleaseLocations clears the cache.
			if (m_locationPictures.TryGetValue(name, out GameObject? cached))
			{
				return cached;
			}
			GameObject? picture = null;
			try
			{
				GameObject? asset = LocationAsset(name);
				if (asset != null)
				{
					picture = Pictures.MakePicture(asset, m_templates, m_layer);
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning($"Couldn't picture the {name} location: {e.Message}");
				picture = null;
			}
			if (picture == null)
			{
				Plugin.Log.LogInfo($"No {name} location to show (using the boss's shadow instead).");
			}
			// The result is cached even when null, and the log line above then appears only once
			// per name.
			m_locationPictures[name] = picture;
			return picture;
		}

		// The location's prefab, loaded and held until the locations are released.
		private GameObject? LocationAsset(string name)
		{
			if (name.Length == 0)
			{
				return null;
			}
			if (m_locationAssets.TryGetValue(name, out GameObject? cached))
			{
				return cached;
			}
			GameObject? asset = null;
			try
			{
				if (ZoneSystem.instance != null)
				{
					foreach (ZoneSystem.ZoneLocation zone in ZoneSystem.instance.m_locations)
					{
						// Only the first location whose prefab name matches is loaded; it is added
						// to m_heldLocations so ReleaseLocations can release it.
						if (zone != null && zone.m_prefab.IsValid && zone.m_prefab.Name == name)
						{
							zone.m_prefab.Load();
							m_heldLocations.Add(zone);
							asset = zone.m_prefab.Asset;
							break;
						}
					}
				}
				if (asset != null)
				{
					// The location's own environment, if it has one.
					EnvZone? env = asset.GetComponentInChildren<EnvZone>(true);
					if (env != null && !string.IsNullOrEmpty(env.m_environment))
					{
						// The environment name is remembered only when the location has an EnvZone
						// with a non-empty name.
						m_locationEnv[name] = env.m_environment;
					}
					// The offering bowl's summon effects and delay (3 s when it has none).
					OfferingBowl? bowl = asset.GetComponentInChildren<OfferingBowl>(true);
					if (bowl != null)
					{
						// These fields are read by name through reflection; a missing field gives
						// a null FieldInfo, which leaves that effect list null and the delay at 3
						// seconds.
						FieldInfo? startField = AccessTools.Field(typeof(OfferingBowl), "m_spawnBossStartEffects");
						FieldInfo? doneField = AccessTools.Field(typeof(OfferingBowl), "m_spawnBossDoneffects");
						FieldInfo? delayField = AccessTools.Field(typeof(OfferingBowl), "m_spawnBossDelay");
						m_summonFx[name] = (
							startField?.GetValue(bowl) as EffectList,
							doneField?.GetValue(bowl) as EffectList,
							delayField?.GetValue(bowl) is float f ? f : 3f);
					}
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning($"Couldn't load the {name} location: {e.Message}");
				asset = null;
			}
			// Failures are cached as null too, so the zone list is searched only once per name.
			m_locationAssets[name] = asset;
			return asset;
		}

		private void ReleaseLocations()
		{
			// The backdrop goes first, then the cached pictures, then the held prefabs.
			DestroyBackdrop();
			foreach (GameObject? picture in m_locationPictures.Values)
			{
				if (picture != null)
				{
					UnityEngine.Object.Destroy(picture);
				}
			}
			m_locationPictures.Clear();
			foreach (ZoneSystem.ZoneLocation zone in m_heldLocations)
			{
				// Each release is wrapped on its own, so one failing location does not stop the
				// others from being released.
				try
				{
					if (zone.m_prefab.IsValid)
					{
						zone.m_prefab.Release();
					}
				}
				catch (Exception)
				{
				}
			}
			m_heldLocations.Clear();
			// Clearing the asset cache makes the next request search and load the location again.
			m_locationAssets.Clear();
		}
		// Bats come as a swarm spread over lanes and a stretch of the road.
		private static bool IsBat(GameObject prefab) => prefab.name.StartsWith("Bat", StringComparison.OrdinalIgnoreCase);

		private void SpawnBatSwarm(SpawnEntry e, int lane, float z, int biomeIndex)
		{
			// Half the swarm is steered to a second lane: from lane 1 it is lane 0 or 2 at random,
			// and from any other lane it is lane 1.
			int side = lane == 1 ? (UnityEngine.Random.value < 0.5f ? 0 : 2) : 1;
			// The upper bound of Random.Range on ints is exclusive, so a swarm has 6 to 9 bats.
			int count = UnityEngine.Random.Range(6, 10);
			for (int i = 0; i < count; i++)
			{
				int which = UnityEngine.Random.value < 0.55f ? lane : side;
				// Each bat is spread from 1 m before to 7 m after z, at a random height between
				// 1.25 and 2.1.
				Thing t = SpawnCreature(e, which, z + UnityEngine.Random.Range(-1f, 7f), Kind.High, UnityEngine.Random.Range(1.25f, 2.1f), biomeIndex, "");
				t.Nuisance = true;
				t.Swoop = false;
				t.Chaser = false;
				t.FreeX = true;
				// FreeX lets the bat keep its own X, starting at its lane centre; UpdateBat then
				// sweeps it from there.
				t.X = LaneX(which);
				t.Seed = UnityEngine.Random.value * 20f;
				t.HalfLength = 0.3f;
			}
			// One screech for the whole group, not one each.
			if (e.Prefab != null && CreatureInfo.Of(e.Prefab).AlertSound is { Length: > 0 } swarmAlert)
			{
				m_audio.Play(swarmAlert, 0.6f, 1f, false);
			}
		}

		private void UpdateBat(Thing t, float dt)
		{
			// The per-bat Seed offsets the phase so the bats in one swarm do not move in step.
			float a = Time.time * 2.6f + t.Seed;
			// The sideways sweep is up to 45% of a lane width plus a faster 0.3 m wobble, centred
			// on the bat's lane.
			t.X = LaneX(t.Lane) + Mathf.Sin(a) * LaneWidth * 0.45f + Mathf.Sin(a * 2.3f) * 0.3f;
			float flutter = t.BaseY + Mathf.Sin(a * 1.7f) * 0.35f;
			t.Go.transform.localPosition = new Vector3(t.X, RoadY(t.Z) + flutter, t.Z);
			// The yaw swings up to 50 degrees either side of facing back, following the sideways
			// motion.
			t.Go.transform.localRotation = Quaternion.Euler(0f, 180f + Mathf.Cos(a) * 50f, 0f);
		}

		private void BatHit(Thing t)
		{
			// A bat stops colliding once it has hit, so each bat costs the player only once.
			t.Collidable = false;
			// Mathf.Max keeps a longer slow, shake or guard drop that is already running instead
			// of cutting it short.
			m_slowTime = Mathf.Max(m_slowTime, 0.7f);
			// A swarm costs a little stamina.
			m_stamina = Mathf.Max(0f, m_stamina - 15f);
			m_staminaIdle = 0f;
			m_shake = Mathf.Max(m_shake, 0.12f);
			Flash(new Color(0.12f, 0.08f, 0.1f), 0.45f);
			// A raised guard makes the blocked sound, but the guard drops either way.
			if (m_blocking)
			{
				m_audio.Play("sfx_unarmed_blocked|sfx_wood_blocked", 0.7f, 1.2f, false);
			}
			m_guardDown = Mathf.Max(m_guardDown, 1.2f);
			m_blocking = false;
			AvatarBool("blocking", false);
			// The bat's own alert sound, else a plain hit.
			string sound = t.Info != null && t.Info.AlertSound.Length > 0 ? t.Info.AlertSound : "sfx_hit";
			m_audio.Play(sound, 0.9f, 1.15f, false);
		}
		private Material BoltMaterial(bool core)
		{
			// The two materials are created once each and then shared by every bolt line.
			Material? mat = core ? m_boltCore : m_boltGlow;
			if (mat == null)
			{
				// The core's queue is higher than the glow's, so the core is drawn on top of its
				// own glow.
				mat = new Material(Shader.Find("Sprites/Default")) { renderQueue = core ? 3150 : 3140 };
				if (core)
				{
					m_boltCore = mat;
				}
				else
				{
					m_boltGlow = mat;
				}
			}
			return mat;
		}

		private LineRenderer BoltLine(GameObject parent, bool core, string name)
		{
			GameObject go = new GameObject(name) { layer = m_layer };
			go.transform.SetParent(parent.transform, false);
			LineRenderer line = go.AddComponent<LineRenderer>();
			// The points are local to the bolt object, which is parented to the stage, so the
			// bolts move with the stage.
			line.useWorldSpace = false;
			line.sharedMaterial = BoltMaterial(core);
			line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			line.receiveShadows = false;
			line.numCapVertices = 2;
			line.numCornerVertices = 1;
			// View alignment keeps the flat line facing the camera from any angle.
			line.alignment = LineAlignment.View;
			return line;
		}

		// One bolt from top to bottom: a bright core with a soft glow behind it, a few short branches, an optional light where it lands, and the whole of it fading out. The jags are re-rolled while it's bright, so it flickers.
		private void LightningBolt(Vector3 top, Vector3 bottom, float width, float life, float light, Color tint)
		{
			GameObject go = new GameObject("Bolt") { layer = m_layer };
			go.transform.SetParent(m_stage, false);
			Bolt bolt = new Bolt
			{
				Go = go,
				Top = top,
				Bottom = bottom,
				Life = life,
				Width = width,
				Jag = Mathf.Clamp(Vector3.Distance(top, bottom) * 0.06f, 0.3f, 3f),
				LightPower = light
			};
			bolt.Glow = BoltLine(go, false, "Glow");
			bolt.Core = BoltLine(go, true, "Core");
			// The glow is the tint at 40% alpha, and the core is nearly white with 15% tint.
			Color hot = new Color(tint.r, tint.g, tint.b, 0.4f);
			bolt.Glow.startColor = hot;
			bolt.Glow.endColor = hot;
			Color white = Color.Lerp(Color.white, tint, 0.15f);
			bolt.Core.startColor = white;
			bolt.Core.endColor = white;
			// Thin bolts, such as the sparks from UpdateAntlerGlow, get no forks; wider ones get 1
			// to 3.
			int forks = width > 0.3f ? UnityEngine.Random.Range(1, 4) : 0;
			for (int i = 0; i < forks; i++)
			{
				LineRenderer fork = BoltLine(go, true, "Fork");
				fork.startColor = white;
				// Forks fade to clear at their tips.
				fork.endColor = new Color(white.r, white.g, white.b, 0f);
				bolt.Forks.Add(fork);
			}
			if (light > 0f)
			{
				GameObject lightGo = new GameObject("Flash") { layer = m_layer };
				Light l = lightGo.AddComponent<Light>();
				lightGo.transform.SetParent(go.transform, false);
				// The light is placed 2 m above the strike point; it starts dark and UpdateBolts
				// sets its intensity.
				lightGo.transform.localPosition = bottom + Vector3.up * 2f;
				l.type = LightType.Point;
				l.color = Color.Lerp(Color.white, tint, 0.4f);
				l.range = 12f + 6f * light;
				l.intensity = 0f;
				l.shadows = LightShadows.None;
				l.cullingMask = 1 << m_layer;
				bolt.Light = l;
			}
			// The points are rolled once here so the bolt has a shape before its first update.
			Rejag(bolt);
			m_bolts.Add(bolt);
		}

		private static void JaggedLine(LineRenderer line, Vector3 from, Vector3 to, int points, float jag)
		{
			line.positionCount = points;
			Vector3 along = (to - from);
			// The two offset axes are perpendicular to the line. A vertical line makes the cross
			// product with up nearly zero, so world right is used instead.
			Vector3 side = Vector3.Cross(along.normalized, Vector3.up);
			if (side.sqrMagnitude < 0.01f)
			{
				side = Vector3.right;
			}
			side.Normalize();
			Vector3 other = Vector3.Cross(along.normalized, side);
			for (int i = 0; i < points; i++)
			{
				// The points are spread evenly from 0 to 1 along the line, so points must be at
				// least 2.
				float t = i / (float)(points - 1);
				Vector3 point = from + along * t;
				// Both ends stay fixed; the offset is largest in the middle.
				if (i > 0 && i < points - 1)
				{
					float bend = jag * Mathf.Sin(t * Mathf.PI);
					point += side * UnityEngine.Random.Range(-bend, bend) + other * UnityEngine.Random.Range(-bend, bend) * 0.5f;
				}
				line.SetPosition(i, point);
			}
		}

		private static void Rejag(Bolt bolt)
		{
			// The glow follows the same points as the core.
			JaggedLine(bolt.Core, bolt.Top, bolt.Bottom, 14, bolt.Jag);
			// The glow copies the core's points rather than rolling its own, so the two stay lined
			// up.
			bolt.Glow.positionCount = bolt.Core.positionCount;
			for (int i = 0; i < bolt.Core.positionCount; i++)
			{
				bolt.Glow.SetPosition(i, bolt.Core.GetPosition(i));
			}
			foreach (var fork in bolt.Forks)
			{
				// Each branch leaves the trunk somewhere along it and runs a short way down and sideways.
				int from = UnityEngine.Random.Range(3, 9);
				Vector3 start = bolt.Core.GetPosition(from);
				Vector3 down = (bolt.Bottom - bolt.Top).normalized;
				Vector3 sideways = Vector3.Cross(down, Vector3.up);
				if (sideways.sqrMagnitude < 0.01f)
				{
					sideways = Vector3.right;
				}
				Vector3 end = start + down * UnityEngine.Random.Range(3f, 7f) + sideways.normalized * UnityEngine.Random.Range(-4f, 4f);
				JaggedLine(fork, start, end, 6, bolt.Jag * 0.5f);
			}
		}

		private void UpdateBolts(float dt)
		{
			// The list is walked backwards so RemoveAt does not skip the next bolt.
			for (int i = m_bolts.Count - 1; i >= 0; i--)
			{
				Bolt bolt = m_bolts[i];
				bolt.Age += dt;
				// A bolt is dropped when its object has been destroyed elsewhere or its life has
				// run out.
				if (bolt.Go == null || bolt.Age >= bolt.Life)
				{
					if (bolt.Go != null)
					{
						UnityEngine.Object.Destroy(bolt.Go);
					}
					m_bolts.RemoveAt(i);
					continue;
				}
				float t = bolt.Age / bolt.Life;
				// Flickering at full strength early on, then fading.
				float brightness = t < 0.6f ? (Mathf.Sin(bolt.Age * 70f) > -0.3f ? 1f : 0.35f) : 1f - (t - 0.6f) / 0.4f;
				bolt.Rejag -= dt;
				// The shape is re-rolled every 0.06 s, and only during the flicker phase, so a
				// fading bolt holds still.
				if (bolt.Rejag <= 0f && t < 0.6f)
				{
					bolt.Rejag = 0.06f;
					Rejag(bolt);
				}
				float width = bolt.Width * brightness;
				bolt.Core.startWidth = width;
				bolt.Core.endWidth = width * 0.7f;
				bolt.Glow.startWidth = width * 4f;
				bolt.Glow.endWidth = width * 3.2f;
				foreach (var fork in bolt.Forks)
				{
					fork.startWidth = width * 0.5f;
					fork.endWidth = 0.02f;
				}
				if (bolt.Light != null)
				{
					// The light scales with LightPower, falls linearly with age, and dims with the
					// flicker as well.
					bolt.Light.intensity = bolt.LightPower * 6f * Mathf.Clamp01(1f - t) * brightness;
				}
			}
			// The head glow is updated here, so calling UpdateBolts each frame is what drives it.
			UpdateAntlerGlow(dt);
		}

		private void ClearBolts()
		{
			foreach (var bolt in m_bolts)
			{
				if (bolt.Go != null)
				{
					UnityEngine.Object.Destroy(bolt.Go);
				}
			}
			m_bolts.Clear();
			if (m_antlerGlow != null)
			{
				// The head light is not in m_bolts, so it is destroyed here separately.
				UnityEngine.Object.Destroy(m_antlerGlow.gameObject);
				m_antlerGlow = null;
			}
		}

		// A bolt from the sky onto the given point, with the game's lightning effect, a flash and a shake.
		private void StormStrike(BossDef def, Vector3 at, bool big = true)
		{
			// The bolt starts 30 m above the target, up to 6 m to either side and 4 to 12 m along
			// z in the direction of ChaseSign.
			Vector3 from = at + new Vector3(UnityEngine.Random.Range(-6f, 6f), 30f, ChaseSign * UnityEngine.Random.Range(4f, 12f));
			// A big strike is wider and brighter, and both kinds last 0.45 s.
			LightningBolt(from, at, big ? 0.55f : 0.35f, 0.45f, big ? 1.5f : 1.0f, def.Tint);
			GameObject? crackle = FindFx("fx_Lightning|lightningAOE");
			if (crackle != null)
			{
				PlayFx(crackle, at, Quaternion.identity, 3f, null, 2f);
			}
			m_flash = Mathf.Max(m_flash, big ? 1f : 0.7f);
			m_shake = Mathf.Max(m_shake, big ? 0.45f : 0.3f);
		}

		// Just above the boss's head, in stage coordinates.
		private Vector3 AntlerPoint(BossDef def)
		{
			// 90% of the boss's MaxHeight above its stage position.
			return m_bossGo.transform.localPosition + Vector3.up * def.MaxHeight * 0.9f;
		}

		// In a storm bout the boss's head glows and throws sparks while a strike is still to land, brighter the nearer it is.
		private void UpdateAntlerGlow(float dt)
		{
			BossDef boss = m_boss;
			float charge = 0f;
			// The glow charges only during a storm boss's bout while its object is active and
			// m_bossSink is below zero.
			if (boss != null && boss.Storm && m_bossGo != null && m_bossGo.activeInHierarchy && m_bossSink < 0f)
			{
				foreach (ChaseStrike strike in m_chaseStrikes)
				{
					if (!strike.Landed)
					{
						// The nearest pending strike sets the charge: a Warn of 0.8 gives 0.5, and
						// a Warn of 1.6 or more gives 0.
						charge = Mathf.Max(charge, 1f - Mathf.Clamp01(strike.Warn / 1.6f));
					}
				}
			}
			if (charge <= 0f)
			{
				if (m_antlerGlow != null)
				{
					// With nothing charging, the light fades at 20 units per second instead of
					// being destroyed, so it can be reused.
					m_antlerGlow.intensity = Mathf.MoveTowards(m_antlerGlow.intensity, 0f, dt * 20f);
				}
				return;
			}
			if (m_antlerGlow == null)
			{
				m_antlerGlow = new GameObject("AntlerGlow") { layer = m_layer }.AddComponent<Light>();
				m_antlerGlow.transform.SetParent(m_stage, false);
				m_antlerGlow.type = LightType.Point;
				m_antlerGlow.shadows = LightShadows.None;
				m_antlerGlow.cullingMask = 1 << m_layer;
				m_antlerGlow.color = Color.Lerp(Color.white, boss.Tint, 0.6f);
			}
			Vector3 head = AntlerPoint(boss);
			m_antlerGlow.transform.localPosition = head;
			m_antlerGlow.range = 6f + 8f * charge;
			// The intensity rises from 1 to 5 with the charge and is jittered by up to 25% each
			// frame.
			m_antlerGlow.intensity = (1f + 4f * charge) * UnityEngine.Random.Range(0.75f, 1f);
			m_sparkTimer -= dt;
			if (m_sparkTimer <= 0f)
			{
				// The gap between sparks shrinks from 0.3 s at no charge to 0.07 s at full charge.
				m_sparkTimer = Mathf.Lerp(0.3f, 0.07f, charge);
				Vector3 spark = head + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1f, 2.5f) + Vector3.up;
				// Sparks are short, lightless bolts jumping from the head to a point 1 to 2.5 m
				// away, lifted 1 m.
				LightningBolt(head, spark, 0.08f + 0.1f * charge, 0.12f, 0f, boss.Tint);
			}
		}

		// A light on the shot and a short bolt from the boss's head to it.
		private void ChargeShot(BossDef def, GameObject shot)
		{
			Light glow = new GameObject("ShotLight") { layer = m_layer }.AddComponent<Light>();
			// The light is parented to the shot, so it moves with the shot and goes when the shot
			// is destroyed.
			glow.transform.SetParent(shot.transform, false);
			glow.type = LightType.Point;
			glow.color = Color.Lerp(Color.white, def.Tint, 0.5f);
			glow.range = 9f;
			glow.intensity = 3f;
			glow.shadows = LightShadows.None;
			glow.cullingMask = 1 << m_layer;
			if (m_bossGo != null)
			{
				Vector3 head = AntlerPoint(def);
				LightningBolt(head, shot.transform.localPosition, 0.2f, 0.2f, 0.8f, def.Tint);
			}
			m_flash = Mathf.Max(m_flash, 0.35f);
		}

		// Starts the road afresh for a new run.
		private void ResetSegments()
		{
			m_segments.Clear();
			// With IgnoreBossGate set, every boss counts as reached.
			m_furthestBoss = Plugin.IgnoreBossGate.Value ? Progress.Bosses.Length - 1 : Progress.FurthestBoss();
			// A LoopBiomes value of 0 or less uses every biome; otherwise the value is clamped to
			// 1..the biome count.
			int tour = Plugin.LoopBiomes.Value <= 0 ? m_biomes.Count : Mathf.Clamp(Plugin.LoopBiomes.Value, 1, m_biomes.Count);
			m_lapBiomes = Mathf.Clamp(Progress.AllowedBiomes(tour), 1, m_biomes.Count);
			int start = Mathf.Clamp(m_startBiome, 0, m_lapBiomes - 1);
			// The lap comes from m_startStars only when looping is on; otherwise the run starts on
			// lap 0.
			int lap = Plugin.LoopBiomes.Value <= 0 ? 0 : m_startStars;
			// With crossings on, a start in biome 4 begins at the shore when starting at sea, without a player, or when the player hasn't landed there yet.
			Segment first = Crossing && start == 4 && (m_startSea || m_player == null || !Progress.Landed(m_player, lap, 4)) ? ShoreSegment(lap) : NewSegment(0f, start, lap, false, false);
			// The first segment counts as its own predecessor, so it has no previous biome or
			// level to blend from.
			first.PrevBiome = first.Biome;
			first.PrevLevel = first.Level;
			m_segments.Add(first);
			m_itemSeg = null;
			m_items = 0;
			m_nextItemZ = 0f;
			m_itemStartSeg = null;
			m_bonusDistance = 0f;
			// Any boss state from the previous run is ended as part of the reset.
			EndBoss();
		}
	}
}
