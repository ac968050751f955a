/*
 * Builds and tears down the minigame's rendering stage inside the host scene. Init places a stage
 * transform above the player, builds the materials, and sets up a camera and a directional light
 * that see only one render layer. It then starts a dream intro, the menu, or neither. Either the
 * minigame's camera draws over a main camera whose mask is emptied, or the main camera is narrowed
 * to that layer. OnDestroy puts back the main camera and HUD state saved in Init. Materials fall
 * back from copied terrain materials to texture slices matched by colour, borrowed prefab
 * textures, or a generated noise texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SnakewaySurfer;

// The minigame's stage inside the host's own scene: the camera that looks at it, the
// one light, and the materials for track, water and ground.
internal sealed partial class SurfGame
{
    private void Init(Player player)
    {
        // Static pointer to the running game; OnDestroy clears it only while it still points at
        // this instance, so a newer instance keeps its entry.
        Active = this;
        m_player = player;
        m_layer = Plugin.RenderLayer.Value;

        // A run speed of zero or less would stall the run animation, so 7 is used instead.
        m_runAnimSpeed = player.m_runSpeed > 0f ? player.m_runSpeed : 7f;
        if (Console.instance != null && Console.IsVisible())
            Console.instance.m_chatWindow.gameObject.SetActive(false);

        // The stage sits StageHeight above the player in world space; it is parented with
        // worldPositionStays false and then given an absolute position.
        var stagePos = player.transform.position + UnityEngine.Vector3.up * Plugin.StageHeight.Value;
        m_stage = new GameObject("Stage").transform;
        m_stage.SetParent(transform, false);
        m_stage.position = stagePos;

        // Deactivated before anything is parented to it, so template objects kept under it never
        // render or update.
        var templates = new GameObject("Templates");
        templates.SetActive(false);
        templates.transform.SetParent(transform, false);
        m_templates = templates.transform;

        // Must run after m_stage is set, because MakeTerrainMaterials derives the terrain water
        // level from the stage height.
        BuildMaterials();
        ResolveBiomes();

        var camGO = new GameObject("SurfCamera");
        camGO.transform.SetParent(transform, false);
        m_camera = camGO.AddComponent<Camera>();
        // Bit mask with only the configured layer set, so this camera ignores the host's own
        // scene.
        m_camera.cullingMask = 1 << m_layer;
        m_camera.clearFlags = CameraClearFlags.SolidColor;
        m_camera.backgroundColor = s_sky[0];
        m_camera.fieldOfView = Plugin.CameraFov.Value;
        m_camera.nearClipPlane = 0.1f;
        // The far plane is at least 400 and otherwise reaches 250 past the look-ahead; an
        // AheadDistance of 300 gives 550.
        m_camera.farClipPlane = Mathf.Max(400f, AheadDistance + 250f);
        camGO.AddComponent<SurfCameraFog>().Game = this;
        m_audio = new SurfAudio(camGO);

        m_mainCamera = Camera.main;
        if (m_mainCamera != null)
        {
            // Ten above the main camera's depth makes this camera render after it, on top.
            m_camera.depth = m_mainCamera.depth + 10f;
            // These originals are kept so OnDestroy can restore the main camera exactly.
            m_mainMask = m_mainCamera.cullingMask;
            m_mainBackground = m_mainCamera.backgroundColor;
            m_mainCullDistances = m_mainCamera.layerCullDistances;
            if (Plugin.UseGameCamera.Value)
            {
                // Draw with the game's own camera instead; the own camera is disabled.
                m_ownCamera = m_camera;
                m_ownCamera.enabled = false;
                m_camera = m_mainCamera;
                m_usingGameCamera = true;
                m_mainCamera.cullingMask = 1 << m_layer;
                // The array is cloned so the saved original stays untouched; a zero entry makes
                // Unity cull that layer at the far clip plane, and the length check guards a short
                // array.
                var cull = (float[])m_mainCullDistances.Clone();
                if (m_layer < cull.Length) cull[m_layer] = 0f;
                m_mainCamera.layerCullDistances = cull;
                // The fog component normally rides on the now-disabled own camera, so the main
                // camera gets its own copy, removed again in OnDestroy.
                m_mainFog = m_mainCamera.gameObject.AddComponent<SurfCameraFog>();
                m_mainFog.Game = this;
            }
            else
            {
                // The game's own camera stays enabled but draws nothing.
                m_mainCamera.cullingMask = 0;
            }
        }

        var sunGO = new GameObject("SurfSun");
        sunGO.transform.SetParent(transform, false);
        // Fixed sun angle; soft shadows, limited like the camera to the minigame layer so host
        // objects are neither lit nor shadowed by it.
        sunGO.transform.rotation = Quaternion.Euler(48f, -35f, 0f);
        m_light = sunGO.AddComponent<Light>();
        m_light.type = LightType.Directional;
        m_light.intensity = Plugin.LightIntensity.Value;
        m_light.color = new Color(1f, 0.96f, 0.88f);
        m_light.shadows = LightShadows.Soft;
        m_light.cullingMask = 1 << m_layer;

        if (Hud.instance != null && Hud.instance.m_rootObject != null)
        {
            // The HUD root and its active flag are recorded so OnDestroy can set it back to how it
            // was.
            m_hudRoot = Hud.instance.m_rootObject;
            m_hudWasActive = m_hudRoot.activeSelf;
        }
        PlayerHooks.RefreshHelmet(player);

        // The run is reset before the start mode is chosen. A pending dream with DreamIntro
        // enabled wins, a first run starts a dream with no argument, and otherwise the menu opens
        // only when the start was not explicit and MenuWorthIt agrees. CoverNow runs in every
        // case.
        ResetRun();
        var firstRun = FirstRun();
        if (m_dream != null && Plugin.DreamIntro.Value)
        {
            StartDream(m_dream);
        }
        else if (firstRun)
        {
            StartDream(null);
        }
        else if (!m_explicitStart && MenuWorthIt())
        {
            EnterMenu();
        }
        CoverNow();
        Plugin.Log.LogInfo($"Surf's up: stage at {stagePos}, layer {m_layer}.");
    }

    /// <summary>
    /// Undoes Init in reverse: global pause, spawned objects and loops are released first, then the
    /// main camera, fog, HUD and helmet are restored, and finally the generated assets are
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (Active == this) Active = null;
        RemoveRaven();
        EndLoadScreen();
        OnDestroyWave();
        // AudioListener.pause is global, so leaving it set would keep the host's audio muted after
        // the minigame ends.
        if (m_paused) AudioListener.pause = false;
        DestroySchemaObjects();
        ReleaseLocations();
        ReleaseRooms();
        StopSeaLoops();
        DestroyOcean();

        // The culling mask was changed in both camera modes and is always restored. Cull distances
        // and background are restored only when the main camera itself was used.
        if (m_mainCamera != null)
        {
            m_mainCamera.cullingMask = m_mainMask;
            if (m_usingGameCamera)
            {
                m_mainCamera.layerCullDistances = m_mainCullDistances;
                m_mainCamera.backgroundColor = m_mainBackground;
                // Only if we were the ones who switched it.
                if (m_cryptClear) m_mainCamera.clearFlags = m_mainClear;
            }
        }
        if (m_mainFog != null) Destroy(m_mainFog);
        if (m_hudRoot != null) m_hudRoot.SetActive(m_hudWasActive);
        if (m_player != null) PlayerHooks.RefreshHelmet(m_player);
        if (m_cube != null) Destroy(m_cube);
        if (m_groundTexture != null) Destroy(m_groundTexture);
        // Runtime-created materials and textures are not reclaimed with the scene, so each
        // generated one is destroyed explicitly; the null check skips those a disabled option
        // never made.
        foreach (var generated in new Object[] { m_terrainLand, m_terrainTrack, m_landMask, m_trackMask })
            if (generated != null) Destroy(generated);
        Plugin.Log.LogInfo("Surf's over.");
    }

    /// <summary>
    /// Returns the first shader in this preference list that exists and is supported, or null,
    /// which every caller handles with its own fallback.
    /// </summary>
    private static Shader FindPlainShader()
    {
        string[] names = { "Standard", "Legacy Shaders/Diffuse", "Diffuse", "Unlit/Color", "Sprites/Default" };
        foreach (var name in names)
        {
            var shader = Shader.Find(name);
            if (shader != null && shader.isSupported) return shader;
        }
        return null;
    }

    // A copy of the first material found on one of the host's prefabs.
    private static Material BorrowMaterial(string prefabName)
    {
        // Searches inactive children too. The material is copied so later edits never touch the
        // prefab's shared material; a missing prefab or no material gives null.
        var prefab = Pictures.Prefab(prefabName);
        if (prefab == null) return null;
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.sharedMaterial != null)
                return new Material(renderer.sharedMaterial);
        }
        return null;
    }

    private void BuildMaterials()
    {
        // The cube mesh is copied out of a throwaway primitive, which is then destroyed; the copy
        // in m_cube belongs to this object and is destroyed in OnDestroy.
        var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        m_cube = Instantiate(temp.GetComponent<MeshFilter>().sharedMesh);
        Destroy(temp);

        // Tries the configured piece first, then two fixed prefab names; all three missing leaves
        // trackSource null.
        var trackSource = BorrowMaterial(Plugin.TrackPiece.Value)
            ?? BorrowMaterial("stone_floor_2x2")
            ?? BorrowMaterial("wood_floor");

        // With a plain shader only the borrowed texture carries over; without one, the borrowed
        // copy itself becomes the track material.
        var trackShader = FindPlainShader();
        if (trackShader != null)
        {
            // A brand new material on a plain shader, taking only the borrowed texture.
            m_trackMaterial = new Material(trackShader) { name = "SurfTrack" };
            if (trackSource != null && trackSource.HasProperty("_MainTex") &&
                trackSource.mainTexture != null && m_trackMaterial.HasProperty("_MainTex"))
                m_trackMaterial.mainTexture = trackSource.mainTexture;
            if (m_trackMaterial.HasProperty("_Color"))
                m_trackMaterial.color = new Color(0.78f, 0.76f, 0.72f) * Plugin.TrackBrightness.Value;
            if (m_trackMaterial.HasProperty("_Glossiness"))
                m_trackMaterial.SetFloat("_Glossiness", 0.1f);
        }
        else
        {
            m_trackMaterial = trackSource;
        }
        // The borrowed copy is freed only when its texture was taken into a new material; when it
        // is the track material it must stay alive.
        if (trackSource != null && trackSource != m_trackMaterial) Destroy(trackSource);

        m_groundTexture = MakeGroundTexture();
        // Runs before the style check below, which reads m_terrainTrack: a hoed style with a
        // terrain path skips the texture slice.
        MakeTerrainMaterials();
        var style = Plugin.TrackStyle.Value.Trim().ToLowerInvariant();
        // Applies only when no terrain-shader path exists, a track material exists, the style is
        // not stone, and game ground textures are enabled.
        if (m_terrainTrack == null && m_trackMaterial != null && style != "stone" &&
            Plugin.GameGroundTextures.Value)
        {
            // The path takes the game's own ground texture closest to its style.
            var groundColor = style == "paved" ? new Color(0.42f, 0.42f, 0.42f) : new Color(0.36f, 0.27f, 0.18f);
            // Picks the slice whose average colour best matches grey for paved or brown for any
            // other style; with no slices loaded it is null and the track keeps its texture.
            var slice = TerrainSlice(groundColor);
            if (slice is not null)
            {
                m_trackMaterial.mainTexture = slice;
                // Tiled 2 across and 3 along the path.
                m_trackMaterial.mainTextureScale = new Vector2(2f, 3f);
                if (m_trackMaterial.HasProperty("_Color"))
                    m_trackMaterial.color = style == "paved"
                        ? new Color(0.85f, 0.85f, 0.85f) * Plugin.TrackBrightness.Value
                        : new Color(0.95f, 0.92f, 0.88f);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"Track: the game's {style} ground texture '{slice.name}' on {m_trackMaterial.shader.name}."));
            }
        }
        m_waterMaterial = MakeWaterMaterial();
    }

    // Tiling grey value noise for the ground.
    private static Texture2D MakeGroundTexture()
    {
        // A fixed seed makes the texture identical on every run.
        const int size = 256;
        var rng = new System.Random(20261104);
        // Five value-noise octaves of 4 to 64 cells across the image; the weights add up to
        // exactly 1, so the mix stays in 0 to 1.
        var sizes = new[] { 4, 8, 16, 32, 64 };
        var weights = new[] { 0.32f, 0.26f, 0.18f, 0.13f, 0.11f };
        var grids = new float[sizes.Length][];
        for (var i = 0; i < sizes.Length; i++)
        {
            grids[i] = new float[sizes[i] * sizes[i]];
            for (var j = 0; j < grids[i].Length; j++)
                grids[i][j] = (float)rng.NextDouble();
        }

        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var value = 0f;
                for (var i = 0; i < sizes.Length; i++)
                {
                    var n = sizes[i];
                    // Pixel coordinates scaled into cell units; x = 100 with n = 4 gives sx =
                    // 1.5625, so cell 1 and a fraction 0.5625 that SmoothStep turns into about
                    // 0.593.
                    var sx = (float)x * n / size;
                    var sy = (float)y * n / size;
                    var x0 = Mathf.FloorToInt(sx); var y0 = Mathf.FloorToInt(sy);
                    var fx = Mathf.SmoothStep(0f, 1f, sx - x0);
                    var fy = Mathf.SmoothStep(0f, 1f, sy - y0);
                    var grid = grids[i];
                    // Indices wrap modulo n, so the last cell blends back into the first and the
                    // texture tiles without a seam.
                    var top = Mathf.Lerp(grid[y0 % n * n + x0 % n], grid[y0 % n * n + (x0 + 1) % n], fx);
                    var bottom = Mathf.Lerp(grid[(y0 + 1) % n * n + x0 % n], grid[(y0 + 1) % n * n + (x0 + 1) % n], fx);
                    value += weights[i] * Mathf.Lerp(top, bottom, fy);
                }
                // Per-pixel grain of at most 0.04 either way, drawn from the same generator after
                // the grids, so the draw order fixes the pattern.
                var grain = ((float)rng.NextDouble() - 0.5f) * 0.08f;
                // Noise 0.5 maps to 0.82; the 0.9 gain spreads values between about 0.37 and 1.27
                // before clamping to 0 to 1.
                var brightness = Mathf.Clamp01(0.82f + (value - 0.5f) * 0.9f + grain);
                pixels[y * size + x] = new Color(brightness, brightness, brightness, 1f);
            }
        }

        var texture = new Texture2D(size, size, UnityEngine.TextureFormat.RGB24, true) { name = "SurfGround" };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        texture.SetPixels(pixels);
        // Apply(true) also builds the mipmap chain the trilinear filter samples from.
        texture.Apply(true);
        return texture;
    }

    // Which of the game's terrain textures shows a biome, as a full image.
    private static Texture TerrainTexture(string biome)
    {
        // Returns null when game ground textures are disabled.
        if (!Plugin.GameGroundTextures.Value) return null;
        // Filled once per process from the first Heightmap found: every Texture2D property of its
        // material, keyed by lowercase property name. Other texture types are only logged.
        if (s_terrainTextures == null)
        {
            s_terrainTextures = new Dictionary<string, Texture>();
            var hm = UnityEngine.Object.FindObjectOfType<Heightmap>();
            var material = hm != null
                ? hm.m_material != null ? hm.m_material : hm.GetComponent<MeshRenderer>()?.sharedMaterial
                : null;
            if (material != null)
            {
                var names = new List<string>();
                foreach (var property in material.GetTexturePropertyNames())
                {
                    var texture = material.GetTexture(property);
                    names.Add(property + "=" + (texture != null ? texture.GetType().Name + " " + texture.name : "none"));
                    if (texture is Texture2D) s_terrainTextures[property.ToLowerInvariant()] = texture;
                }
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"Terrain material {material.name} ({material.shader?.name}) textures: {string.Join(", ", names)}"));
            }
            else Plugin.Log.LogInfo("No terrain material found; using generated ground textures.");
        }

        // The biome's ground colour chooses a close match among the game's own slices.
        var groundColor = BiomeGroundColor(biome);
        // A colour match counts only with a TerrainSlice score under 0.1; otherwise the
        // property-name search below is tried.
        if (groundColor.HasValue)
        {
            var texture = TerrainSlice(groundColor.Value, out var off);
            if (texture is not null && off < 0.1f) return texture;
        }
        // Otherwise look for a texture whose property name fits the biome.
        if (biome is "Mountains" or "Deep North") return null;
        var wanted = biome switch
        {
            "Meadows" => new[] { "grass" },
            "Black Forest" => new[] { "forest", "grass" },
            "Swamp" => new[] { "swamp", "mud", "dirt" },
            "Mountains" => new[] { "snow" },
            "Plains" => new[] { "heath", "plains", "grass" },
            "Mistlands" => new[] { "mist", "rock" },
            "Ashlands" => new[] { "ash", "lava", "rock" },
            "Deep North" => new[] { "ice", "snow" },
            _ => new[] { "grass" },
        };
        // Words are tried in preference order, and keys naming normal, bump or mask textures are
        // skipped.
        foreach (var word in wanted)
            foreach (var pair in s_terrainTextures)
                if (pair.Key.Contains(word) && !pair.Key.Contains("normal") &&
                    !pair.Key.Contains("bump") && !pair.Key.Contains("mask"))
                    return pair.Value;
        return null;
    }

    // The ground colour of the biome's default definition, if there is one.
    private static Color? BiomeGroundColor(string biome)
    {
        // The first default definition with an exactly equal name supplies the colour; no match
        // returns null.
        foreach (var definition in Biomes.Defaults)
            if (definition.Name == biome) return definition.Ground;
        return null;
    }

    // Copies each slice out of the game's texture array, with its average colour.
    private static void LoadSlices()
    {
        // The list is created before the try, so after a failure it stays empty and later calls
        // return at once without retrying.
        if (s_slices != null) return;
        s_slices = new List<(Texture2D, Color)>();
        try
        {
            var heightmap = UnityEngine.Object.FindObjectOfType<Heightmap>();
            var material = heightmap != null ? heightmap.m_material : null;
            var array = material != null && material.HasProperty("_DiffuseArrayTex")
                ? material.GetTexture("_DiffuseArrayTex") as Texture2DArray : null;
            if (array == null)
            {
                Plugin.Log.LogInfo("No terrain texture array found; using generated ground textures.");
                return;
            }
            var names = new List<string>();
            for (var layer = 0; layer < array.depth; layer++)
            {
                // Each slice gets a texture of the array's size, format and mip count, which
                // Graphics.CopyTexture needs to copy every mip level on the GPU.
                var texture = new Texture2D(array.width, array.height, array.format, array.mipmapCount, false)
                {
                    name = $"terrain_layer_{layer}",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4,
                };
                for (var mip = 0; mip < array.mipmapCount; mip++)
                    Graphics.CopyTexture(array, layer, mip, texture, 0, mip);
                // Each slice's average colour is computed once here and stored with it for
                // TerrainSlice to score.
                var average = AverageColor(texture);
                s_slices.Add((texture, average));
                names.Add($"{layer}=({average.r:0.00},{average.g:0.00},{average.b:0.00})");
            }
            Plugin.Log.LogInfo(
                $"Terrain texture array {array.name}: {array.depth} layers {array.width}x{array.height} {array.format}, average colours {string.Join(" ", names)}.");
        }
        catch (Exception error)
        {
            // An unreadable asset: the generated ground textures are the fallback.
            Plugin.Log.LogWarning(FormattableString.Invariant($"Couldn't copy the terrain textures: {error.Message}"));
        }
    }

    private static Color AverageColor(Texture tex)
    {
        // The source is drawn down into an 8x8 sRGB render texture, then 64 pixels are read back
        // and averaged.
        var rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        var small = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            small.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            small.Apply();
            var sum = new Color(0f, 0f, 0f);
            foreach (var pixel in small.GetPixels())
                sum += pixel;
            return sum / (8 * 8);
        }
        finally
        {
            // Runs even when a read fails: restores the previous active render texture and frees
            // the temporary texture and the readback texture.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(small);
        }
    }

    private static Texture2D TerrainSlice(Color want) => TerrainSlice(want, out _);

    // The slice whose colour is closest to the wanted one, by hue, saturation and value;
    // the hue difference counts less for greyish colours.
    private static Texture2D TerrainSlice(Color want, out float off)
    {
        // Loads slices on first use; with an empty list the result is null and off stays
        // float.MaxValue.
        LoadSlices();
        Texture2D best = null;
        var bestScore = float.MaxValue;
        Color.RGBToHSV(want, out var wantHue, out var wantSat, out var wantVal);
        foreach (var (texture, average) in s_slices)
        {
            Color.RGBToHSV(average, out var hue, out var sat, out var val);
            var hueDiff = Mathf.Abs(hue - wantHue);
            // Hue distance goes round the colour wheel and is scaled by the smaller saturation.
            // Wanted grey (0.42, 0.42, 0.42) has saturation 0, so hue drops out. A slice at
            // saturation 0.1, value 0.5 scores 0.01 + 1.5 x 0.0064 = 0.0196.
            hueDiff = Mathf.Min(hueDiff, 1f - hueDiff) * Mathf.Min(sat, wantSat);
            var score = hueDiff * hueDiff * 4f + (sat - wantSat) * (sat - wantSat) + (val - wantVal) * (val - wantVal) * 1.5f;
            // Strictly lower wins, so on a tie the earlier slice stays.
            if (score < bestScore)
            {
                bestScore = score;
                best = texture;
            }
        }
        off = bestScore;
        return best;
    }

    // Copies of the game's own terrain material for the land and, for hoed styles, the path.
    private void MakeTerrainMaterials()
    {
        // Does nothing when the option is off or no Heightmap material exists, leaving both
        // terrain materials null.
        if (!Plugin.GameTerrainShader.Value) return;
        var hm = UnityEngine.Object.FindObjectOfType<Heightmap>();
        var source = hm != null ? hm.m_material : null;
        if (source == null)
        {
            Plugin.Log.LogInfo("No terrain material found; using the minigame's own ground.");
            return;
        }
        // Black in both middle and edge, so the land copy gets a uniformly black cleared mask.
        m_landMask = MaskTexture(new Color(0f, 0f, 0f, 1f), new Color(0f, 0f, 0f, 1f));
        m_terrainLand = new Material(source) { name = "SurfTerrain" };
        PrepareTerrain(m_terrainLand, source);
        // Water level sits 5 below the stage, or keeps the source's value when there is no stage
        // yet.
        var waterLevel = (m_stage != null) ? m_stage.position.y - 5f : source.GetFloat("_WaterLevel");
        m_terrainLand.SetTexture("_ClearedMaskTex", m_landMask);
        if (m_terrainLand.HasProperty("_WaterLevel")) m_terrainLand.SetFloat("_WaterLevel", waterLevel);
        var style = Plugin.TrackStyle.Value.Trim().ToLowerInvariant();
        // Hoed styles paint the path with the paved or the dirt mask colour ("hoed" alone is dirt).
        if (style.StartsWith("hoed"))
        {
            // Any hoed style containing "paved" uses the blue path colour; all others, including
            // "hoed" alone, use the red one.
            style = style.Contains("paved") ? "paved" : "dirt";
            var pathColor = style == "paved" ? new Color(0f, 0f, 1f, 1f) : new Color(0.7f, 0f, 0f, 1f);
            m_trackMask = MaskTexture(new Color(0f, 0f, 0f, 1f), pathColor);
            // Only hoed styles create this path material, and BuildMaterials reads its presence to
            // decide whether to apply a texture slice.
            m_terrainTrack = new Material(source) { name = "SurfTerrainPath" };
            PrepareTerrain(m_terrainTrack, source);
            m_terrainTrack.SetTexture("_ClearedMaskTex", m_trackMask);
            if (m_terrainTrack.HasProperty("_WaterLevel")) m_terrainTrack.SetFloat("_WaterLevel", waterLevel);
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"Using the game's terrain material '{source.name}' ({source.shader.name}) for the land{(m_terrainTrack != null ? $" and a {style} path" : "")}."));
    }

    private static void PrepareTerrain(Material m, Material source)
    {
        // When the shader has the LodHide property, its old value is logged and it is set to 0
        // before the copy is used.
        if (m.HasProperty(LodHide))
        {
            Plugin.Log.LogInfo(
                $"Terrain material {source.name}: _LodHideDistance was {m.GetFloat(LodHide):0.#}; keywords [{string.Join(" ", m.shaderKeywords)}].");
            m.SetFloat(LodHide, 0f);
        }
        m.SetFloatArray("_depth", new[] { 0f, 0f, 0f, 0f });
    }

    // A one-row mask: the middle colour, fading to the edge colour towards both ends.
    private static Texture2D MaskTexture(Color edge, Color middle)
    {
        var texture = new Texture2D(16, 1, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "SurfMask",
        };
        for (var x = 0; x < 16; x++)
        {
            // t is 0 at the centre and about 0.94 at the ends. Pixels with t up to 0.7 (x = 2 to
            // 13) are pure middle colour; only x = 0, 1, 14 and 15 blend, x = 0 being about 89%
            // edge colour.
            var t = Mathf.Abs((x + 0.5f) / 16f - 0.5f) * 2f;
            texture.SetPixel(x, 0, Color.Lerp(middle, edge, Mathf.SmoothStep(0f, 1f, (t - 0.7f) / 0.3f)));
        }
        texture.Apply();
        return texture;
    }

    // A plain, translucent material for the sea plane.
    private static Material MakeWaterMaterial()
    {
        // Without a plain shader there is no water material at all.
        var shader = FindPlainShader();
        if (shader == null) return null;
        var material = new Material(shader) { name = "SurfWater" };
        if (material.HasProperty("_Color")) material.color = new Color(0.32f, 0.38f, 0.26f, 0.7f);
        // Only the Standard shader gets these settings, which put it in Fade mode: alpha blending,
        // no depth writes, transparent queue 3000. Other shaders keep just the translucent colour.
        if (shader.name == "Standard")
        {
            material.SetFloat("_Mode", 2f); // Fade
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = 3000;
            material.SetFloat("_Glossiness", 0.9f);
            material.SetFloat("_Metallic", 0f);
        }
        return material;
    }

    // Ground material: the shared texture on a plain shader, tinted - or a host texture.
    private Material MakeGroundMaterial(Color color, Texture texture = null)
    {
        var shader = FindPlainShader();
        // Shader fallback order: plain shader, then a copy of the track material, then the error
        // shader.
        Material mat = shader != null ? new Material(shader)
            : m_trackMaterial != null ? new Material(m_trackMaterial)
            : new Material(Shader.Find("Hidden/InternalErrorShader"));
        if (mat.HasProperty("_Color"))
            mat.color = texture != null ? new Color(0.85f, 0.85f, 0.85f) : color * 1.2f;
        if ((texture ?? m_groundTexture) != null && mat.HasProperty("_MainTex"))
        {
            mat.mainTexture = texture ?? m_groundTexture;
            // Slices copied by LoadSlices carry the terrain_layer_ name prefix and are tiled 3.5
            // times each way.
            if (texture != null && texture.name.StartsWith("terrain_layer_")) mat.mainTextureScale = new Vector2(3.5f, 3.5f);
        }
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.05f);
        return mat;
    }
}
