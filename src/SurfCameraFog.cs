using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer
{
    // The run's fog and ambient light, riding on the camera: applied just before it
    // renders (OnPreCull / OnPreRender), with the world's own settings and sun saved
    // and put back just after (OnPostRender), so nothing is left to fight the game's
    // EnvMan over.
    internal sealed class SurfCameraFog : MonoBehaviour
    {
        public SurfGame Game;

        private bool m_fog;
        private Color m_fogColor;
        private FogMode m_fogMode;
        private float m_fogStart, m_fogEnd, m_fogDensity;
        private AmbientMode m_ambientMode;
        private Color m_ambient;
        private Light m_worldSun;     // the game's sun, switched off while this camera renders
        private bool m_worldSunOn;

        private void OnPreCull()
        {
            // The sun is looked up on every cull, so a replaced sun is still the one switched off
            // and restored.
            m_worldSun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (m_worldSun != null) { m_worldSunOn = m_worldSun.enabled; m_worldSun.enabled = false; }

            // These are saved before Apply overwrites them, and OnPostRender puts back exactly
            // these.
            m_fog = RenderSettings.fog;
            m_fogColor = RenderSettings.fogColor;
            m_fogMode = RenderSettings.fogMode;
            m_fogStart = RenderSettings.fogStartDistance;
            m_fogEnd = RenderSettings.fogEndDistance;
            m_fogDensity = RenderSettings.fogDensity;
            m_ambientMode = RenderSettings.ambientMode;
            m_ambient = RenderSettings.ambientLight;

            Apply(Game);
        }

        private void OnPreRender()
        {
            // The frame's final fog, in case the game wrote it after this camera's cull.
            Apply(Game);
        }

        public static void Apply(SurfGame game)
        {
            // Without a game: a grey sky, density 0.012, fog in the sky's colour, a view of 150,
            // and ambient light set to the sky times the AmbientLight setting.
            Color sky = game != null ? game.SkyColor : Color.gray;
            float density = game != null ? game.FogDensity : 0.012f;
            Color fog = game != null ? game.FogColor : sky;

            RenderSettings.fog = density > 0f;
            RenderSettings.fogColor = fog;

            // How far ahead the fog lets you see, stretched out at sea.
            float view = game != null ? game.ViewAhead : 150f;
            // At sea the view reaches up to four times further: 150 with SeaView 1 gives 600.
            if (game != null) view *= 1f + 3f * game.SeaView;
            bool foggy = density > 0f;
            if (RenderSettings.fogMode == UnityEngine.FogMode.Linear)
            {
                RenderSettings.fogStartDistance = 0f;
                // The nearer of two limits wins: density 0.012 gives 208, while a view of 150
                // gives 172.5, so the fog ends at 172.5. With no fog, the end is pushed out of
                // reach.
                RenderSettings.fogEndDistance = foggy ? Mathf.Min(2.5f / Mathf.Max(0.001f, density), view * 1.15f) : 100000f;
            }
            else if (foggy)
            {
                // Density is only ever raised here. With a view of 150, exponential fog is at
                // least 0.0107 and squared fog at least 0.008.
                density = Mathf.Max(density, (RenderSettings.fogMode == UnityEngine.FogMode.Exponential ? 1.6f : 1.2f) / view);
            }
            RenderSettings.fogDensity = density;

            // Lit by its own flat ambient colour, not the world's sun.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = game != null ? game.AmbientColor : sky * Plugin.AmbientLight.Value;

            Shader.SetGlobalColor("_SunFogColor", fog);
        }

        private void OnPostRender()
        {
            if (m_worldSun != null) m_worldSun.enabled = m_worldSunOn;
            RenderSettings.fog = m_fog;
            RenderSettings.fogColor = m_fogColor;
            RenderSettings.fogMode = m_fogMode;
            RenderSettings.fogStartDistance = m_fogStart;
            RenderSettings.fogEndDistance = m_fogEnd;
            RenderSettings.fogDensity = m_fogDensity;
            RenderSettings.ambientMode = m_ambientMode;
            RenderSettings.ambientLight = m_ambient;
        }
    }
}
