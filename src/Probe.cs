/*
 * Collects every section into one StringBuilder and writes it to the log in a single call, so a
 * run's lines stay together. Members that are not public are read through the Field and Prop
 * reflection helpers, which return null instead of throwing. Describe uses the same helpers to
 * turn each post-processing effect into name=value pairs. The terminal only gets a pointer to the
 * log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer;

// /surfprobe reports what the scene actually is at the player's position: the sun, the fog, the
// ambient, the skybox, every post-processing effect with its settings, the camera, the terrain
// material's properties, and the level and speeds of the creatures nearby. One run in each biome
// keeps every imitation grounded in measurements instead of guesses.
internal static class Probe
{
	public static void Run(Terminal terminal)
	{
		StringBuilder report = new StringBuilder();
		Player player = Player.m_localPlayer;
		// With no local player the report uses the world origin as its position, and the creature
		// section is skipped.
		Vector3 at = player != null ? player.transform.position : Vector3.zero;
		report.AppendLine($"[surfprobe] ===== {DateTime.Now:HH:mm:ss} at {at} =====");
		// A single try covers every section. An exception stops the sections after it, but the
		// lines already appended and the error text are still logged.
		try
		{
			EnvMan env = EnvMan.instance;
			if (env != null)
			{
				// The current environment and the day fraction are read by reflection. A missing
				// or null environment prints "?", and a missing day-fraction field prints an empty
				// value.
				report.AppendLine($"biome {env.GetCurrentBiome()}, environment '{(Field(env, "m_currentEnv") as EnvSetup)?.m_name ?? "?"}', day fraction {Field(env, "m_smoothDayFraction")}");
				Light sun = env.m_dirLight;
				if (sun != null)
				{
					report.AppendLine($"sun: color {sun.color} intensity {sun.intensity:0.000} rotation {sun.transform.eulerAngles} shadows {sun.shadows} strength {sun.shadowStrength:0.00} bias {sun.shadowBias:0.000} mask {sun.cullingMask:X} bounce {sun.bounceIntensity:0.00}");
				}
			}
			report.AppendLine($"fog: {RenderSettings.fog} mode {RenderSettings.fogMode} density {RenderSettings.fogDensity:0.0000} color {RenderSettings.fogColor} start {RenderSettings.fogStartDistance} end {RenderSettings.fogEndDistance}");
			report.AppendLine($"ambient: mode {RenderSettings.ambientMode} light {RenderSettings.ambientLight} sky {RenderSettings.ambientSkyColor} equator {RenderSettings.ambientEquatorColor} ground {RenderSettings.ambientGroundColor} intensity {RenderSettings.ambientIntensity:0.00}");
			report.AppendLine($"skybox: {(RenderSettings.skybox != null ? RenderSettings.skybox.name + " / " + RenderSettings.skybox.shader.name : "none")}, reflections {RenderSettings.defaultReflectionMode} x{RenderSettings.reflectionIntensity:0.00}");
			report.AppendLine($"quality: level {QualitySettings.GetQualityLevel()} shadows {QualitySettings.shadows} distance {QualitySettings.shadowDistance} cascades {QualitySettings.shadowCascades} pixel lights {QualitySettings.pixelLightCount} colour space {QualitySettings.activeColorSpace}");

			Camera cam = Camera.main;
			if (cam != null)
			{
				report.AppendLine($"main camera '{cam.name}': fov {cam.fieldOfView:0.0} near {cam.nearClipPlane} far {cam.farClipPlane} clear {cam.clearFlags} bg {cam.backgroundColor} hdr {cam.allowHDR} path {cam.actualRenderingPath} mask {cam.cullingMask:X}");
				foreach (Component component in cam.GetComponents<Component>())
				{
					// Disabled Behaviours are tagged "(off)". Components that are not Behaviours,
					// such as Transform, have no enabled flag and are listed by type only.
					report.AppendLine($"  camera component {component.GetType().FullName}{(component is Behaviour on ? (on.enabled ? "" : " (off)") : "")}");
				}
			}
			foreach (Camera other in Camera.allCameras)
			{
				report.AppendLine($"camera '{other.name}' depth {other.depth} mask {other.cullingMask:X} clear {other.clearFlags} enabled {other.enabled}");
			}

			// Matches on substrings of the type name rather than on a type, so post-processing or
			// volume components are found without referencing their assembly. Unrelated classes
			// whose names contain these words are listed too.
			foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
			{
				string name = behaviour.GetType().Name;
				if (!name.Contains("PostProcess") && !name.Contains("Volume"))
				{
					continue;
				}
				report.AppendLine($"{name} on '{behaviour.gameObject.name}' enabled {behaviour.enabled} layer {behaviour.gameObject.layer}");
				// Tries the sharedProfile field first, then the profile field, then a
				// sharedProfile property. The first non-null result is used.
				object profile = Field(behaviour, "sharedProfile") ?? Field(behaviour, "profile") ?? Prop(behaviour, "sharedProfile");
				// Effects are listed only when the profile holds a "settings" field that is an
				// IList. Otherwise only the behaviour line above appears.
				if (profile != null && Field(profile, "settings") is IList effects)
				{
					foreach (object effect in effects)
					{
						report.AppendLine($"  effect {effect.GetType().Name}: {Describe(effect)}");
					}
				}
			}

			// Uses the heightmap under the player. Without a player it falls back to whichever
			// Heightmap the scene search returns first.
			Heightmap map = player != null ? Heightmap.FindHeightmap(at) : UnityEngine.Object.FindObjectOfType<Heightmap>();
			// Prefers the renderer's shared material. If there is no MeshRenderer or its material
			// is null, it falls back to the heightmap's m_material.
			Material terrain = map != null ? map.GetComponent<MeshRenderer>()?.sharedMaterial ?? map.m_material : null;
			if (terrain != null)
			{
				report.AppendLine($"terrain material '{terrain.name}' shader '{terrain.shader.name}'");
				Shader shader = terrain.shader;
				for (int i = 0; i < shader.GetPropertyCount(); i++)
				{
					string name = shader.GetPropertyName(i);
					ShaderPropertyType type = shader.GetPropertyType(i);
					// Each property is read with the getter that matches its shader type. Unknown
					// types print empty, and an unset texture prints "none".
					string value = type switch
					{
						ShaderPropertyType.Color => terrain.GetColor(name).ToString(),
						ShaderPropertyType.Vector => terrain.GetVector(name).ToString(),
						ShaderPropertyType.Float or ShaderPropertyType.Range => terrain.GetFloat(name).ToString("0.###"),
						ShaderPropertyType.Texture => (terrain.GetTexture(name) is Texture texture ? $"{texture.GetType().Name} '{texture.name}' {texture.width}x{texture.height} scale {terrain.GetTextureScale(name)}" : "none"),
						_ => ""
					};
					report.AppendLine($"  {name} ({type}) = {value}");
				}
			}

			if (player != null)
			{
				foreach (Character creature in Character.GetAllCharacters())
				{
					// Skips null entries, the player, and anything farther than 60 units from the
					// player's position.
					if (creature == null || creature == player || Vector3.Distance(creature.transform.position, at) > 60f)
					{
						continue;
					}
					CapsuleCollider capsule = creature.GetComponent<CapsuleCollider>();
					Bounds rendered = default;
					// Rendered height is 0 when MeshBounds reports no bounds. A creature without a
					// capsule likewise shows 0 for collider height and radius.
					bool any = Pictures.MeshBounds(creature.gameObject, out rendered);
					Animator animator = creature.GetComponentInChildren<Animator>();
					// Reads only animator layer 0 and reports its first clip. The name is empty
					// when there is no animator or no clip is playing.
					AnimatorClipInfo[] clips = animator != null ? animator.GetCurrentAnimatorClipInfo(0) : Array.Empty<AnimatorClipInfo>();
					string clip = clips.Length > 0 && clips[0].clip != null ? clips[0].clip.name : "";
					float capsuleHeight = capsule != null ? capsule.height : 0f;
					float capsuleRadius = capsule != null ? capsule.radius : 0f;
					float renderedHeight = any ? rendered.size.y : 0f;
					report.AppendLine($"creature {Utils.GetPrefabName(creature.gameObject)} '{creature.m_name}' level {creature.GetLevel()} scale {creature.transform.localScale} collider h {capsuleHeight:0.00} r {capsuleRadius:0.00} render h {renderedHeight:0.00} walk {creature.m_walkSpeed} run {creature.m_runSpeed} anim '{clip}'");
				}
			}
		}
		catch (Exception exception)
		{
			report.AppendLine("probe error: " + exception);
		}
		Plugin.Log.LogInfo(report.ToString());
		// The terminal is optional, so Run can be called without a console and still log the
		// report.
		terminal?.AddString("surfprobe: written to the BepInEx log (LogOutput.log). Do it in each biome you want copied, at day if you can.");
	}

	/// <summary>
	/// For each public instance field, shows the wrapped "value" field or property if the object
	/// has one, and otherwise the field's own value. For example, a field holding a wrapper whose
	/// value is 0.5 prints as "intensity=0.5".
	/// </summary>
	private static string Describe(object o)
	{
		List<string> parts = new List<string>();
		foreach (FieldInfo field in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
		{
			object value = field.GetValue(o);
			object held = value == null ? null : Field(value, "value") ?? Prop(value, "value");
			parts.Add($"{field.Name}={held ?? value}");
		}
		return string.Join(", ", parts);
	}

	/// <summary>
	/// Looks up public and non-public instance fields declared on the type or inherited publicly. A
	/// null target or missing field yields null, and private fields of base classes are not found.
	/// </summary>
	private static object Field(object target, string name) => target?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
	/// <summary>
	/// Reads only public instance properties. Any exception thrown by the getter becomes null, so
	/// one failing property does not abort the report.
	/// </summary>
	private static object Prop(object target, string name) { try { return target?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target); } catch { return null; } }
}
