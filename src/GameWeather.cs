using System.Reflection;
using UnityEngine;
namespace SnakewaySurfer
{
    // The game's own sky, read from the game's own data.
    //
    // For a biome, its environment entry with the highest weight is used,
    // with its daytime values.
    static class GameWeather
    {
        // Biomes in the minigame's order.
        static readonly Heightmap.Biome[] s_order =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        // Overrides the lighting with the biome's daytime weather; leaves the minigame's own when switched off or none is found.
        public static void Apply(int index, string name,
            ref float fog, ref Color fogColor, ref Color ambient,
            ref Color sunColor, ref float sunIntensity, ref Color sky)
        {
            // Switched off, no weather manager or no such biome => the minigame's own lighting stays.
            if (!Plugin.GameLighting.Value || EnvMan.instance == null || index < 0 || index >= s_order.Length) return;

            EnvSetup env = MainEnv(s_order[index]);
            if (env == null)
            {
                Plugin.Log.LogInfo($"No game weather found for the {name}; using the minigame's own.");
                return;
            }
            fog = env.m_fogDensityDay;
            // Die Fog-Dicke und die Farbe. 
            fogColor = env.m_fogColorDay;
            // Umgebungslicht des Tages, skaliert nach Einstellung.
            ambient = env.m_ambColorDay * Plugin.GameLightScale.Value;
            // Beschreibt das Sonnenlicht.
            sunColor = env.m_sunColorDay;
            // The scale setting multiplies ambient colour and sun intensity, but not the sun or
            // fog colour.
            sunIntensity = env.m_lightIntensityDay * Plugin.GameLightScale.Value;
            // Himmel zur Nebelfarbe hin getönt.
            sky = Color.Lerp(sky, env.m_fogColorDay, 0.7f);
            Plugin.Log.LogInfo($"{name} weather '{env.m_name}': fog {fog:0.000} {fogColor}, " +
                               $"ambient {env.m_ambColorDay}, sun {env.m_sunColorDay} x{env.m_lightIntensityDay:0.00}");
        }

        // Die Hauptumgebung des Bioms: der Eintrag mit dem höchsten Gewicht.
        static EnvSetup MainEnv(Heightmap.Biome biome)
        {
            EnvMan envs = EnvMan.instance;
            foreach (BiomeEnvSetup bes in envs.m_biomes)              // Durch die Biome...
            {
                // Only the first entry for this biome is looked at. Any later entry for the same
                // biome is never reached.
                if (bes == null || bes.m_biome != biome) continue;   // ... und wenn das Biom passt:
                // die gewichteten Umgebungseinträge des Bioms.
                if (!(Field(bes, "m_environments") is System.Collections.IList list)) return null;
                object best = null;
                // Starting at -1 lets an entry with weight 0 still win. On equal weights the
                // earlier entry stays.
                float bestWeight = -1f;
                foreach (object entry in list)
                {
                    // An entry without a readable float m_weight counts as weight 1.
                    float weight = Field(entry, "m_weight") is float w ? w : 1f;
                    if (weight > bestWeight) { best = entry; bestWeight = weight; }
                }
                if (best == null) return null;
                // Ein Eintrag hält seine Umgebung direkt, sonst ihren Namen
                // in der Liste des Wetter-Managers.
                if (Field(best, "m_env") is EnvSetup inline && inline != null) return inline;
                string named = Field(best, "m_environment") as string ?? "";
                if (envs.m_environments is System.Collections.IList pool)
                    foreach (object e in pool)
                        if (e is EnvSetup setup && setup.m_name == named) return setup;
                return null;
            }
            return null;
        }

        // Ein Feld, per Reflection gelesen, öffentlich oder nicht.
        static object Field(object target, string name)
        {
            return target?
                .GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(target);
        }
    }
}
