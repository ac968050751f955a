using System;
using HarmonyLib;
using UnityEngine;

namespace SnakewaySurfer
{
    // The Golden Surfer Shoes: an equippable trinket given once for beating every boss
    // in a row on the Snakeway. It is a copy of the game's bronze trinket prefab, so it
    // shows up and equips like a real trinket. It speeds you up all the time, and its
    // full-adrenaline effect adds more speed and much quicker stamina regeneration.
    // Whether it was earned (or is still owed) is remembered on the character.
    internal static class SurferShoes
    {
        public const string PrefabName = "SnakewaySurfer_GoldenShoes";
        private const string BaseName = "TrinketBronzeStamina";

        private const string EarnedKey = "SnakewaySurfer.GoldenShoes";
        private const string OwedKey = "SnakewaySurfer.GoldenShoesOwed";

        private static GameObject s_prefab;
        private static GameObject s_holder;

        public static GameObject Prefab => s_prefab;

        private static void Build(ObjectDB db)
        {
            // Build is reached from both ObjectDB patches and from ZNetScene.Awake. Once a prefab
            // exists, every later call keeps it. A missing base leaves it null, so the shoes are
            // skipped everywhere.
            if (s_prefab != null) return;
            GameObject baseTrinket = db.GetItemPrefab(BaseName);
            if (baseTrinket == null || baseTrinket.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning("No TrinketBronzeStamina in this game version: no golden shoes.");
                return;
            }

            if (s_holder == null)
            {
                s_holder = new GameObject("SnakewaySurfer_Items");
                // The holder is inactive, so the copy under it never runs as a live trinket in the
                // world. It is kept across scene loads along with the prefab.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            GameObject prefab = UnityEngine.Object.Instantiate(baseTrinket, s_holder.transform, false);
            prefab.name = PrefabName;

            // Give the copy its own shared data (never the shared bronze one), its own
            // stats, and the adrenaline effect.
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // A memberwise copy, so the shared bronze data is never touched.
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)
                AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared = shared;
            // Drops and saved items made from this copy point back at the golden prefab, not the
            // bronze one.
            drop.m_itemData.m_dropPrefab = prefab;

            shared.m_name = "Golden Surfer Shoes";
            shared.m_description = "Golden viking shoes with a winged emblem, won by beating every boss in a row on the Snakeway. Full adrenaline: even faster, and your stamina comes back much quicker.";
            shared.m_movementModifier = 0.15f;
            shared.m_maxQuality = 1;
            shared.m_value = 0;                     // no selling your prized kit
            shared.m_teleportable = true;
            shared.m_fullAdrenalineSE = MakeRush(shared.m_fullAdrenalineSE);
            // A failed icon is only logged, and the shoes then keep the bronze icon.
            try
            {
                if (shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null)
                    shared.m_icons = new[] { GoldIcon(shared.m_icons[0]) };
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Golden shoes icon: " + ex.Message); }

            Gild(prefab);
            s_prefab = prefab;
        }

        // Adrenaline: a small extra speed on top of the trinket, with stamina coming
        // back much faster. A new effect, so the original one is never changed.
        private static StatusEffect MakeRush(StatusEffect original)
        {
            SE_Stats se = original as SE_Stats;
            SE_Stats rush = se != null
                ? UnityEngine.Object.Instantiate(se)
                : ScriptableObject.CreateInstance<SE_Stats>();
            if (se == null)
            {
                // With no stats effect to copy, the rush lasts 20 seconds, or as long as the
                // original effect when that has a positive duration.
                rush.m_ttl = 20f;
                if (original != null)
                {
                    rush.m_icon = original.m_icon;
                    rush.m_ttl = original.m_ttl > 0 ? original.m_ttl : 20f;
                }
            }
            rush.name = "SE_SnakewaySurferRush";
            rush.m_name = "Surfer's rush";
            // This adds to the copied value: a base of 0.1 becomes 0.15, and a fresh effect gets
            // 0.05.
            rush.m_speedModifier += 0.05f;
            // The multiplier is floored at 1 before scaling, so a weak base never slows
            // regeneration: 1.2 becomes 3.0, and 0 or 0.5 becomes 2.5.
            rush.m_staminaRegenMultiplier = Mathf.Max(rush.m_staminaRegenMultiplier, 1f) * 2.5f;
            return rush;
        }

        // Gold the copy's own materials rather than replacing them, so every vanilla
        // texture survives with the metal recoloured over it.
        private static void Gild(GameObject go)
        {
            Color gold = new Color(1f, 0.76f, 0.22f);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    // Each slot gets a new material, since the shared ones are used by every
                    // bronze trinket too.
                    Material m = new Material(ms[i]) { name = ms[i].name + "_Gold" };
                    if (m.HasProperty("_Color")) m.color = gold;
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.85f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.75f);
                    ms[i] = m;
                }
                r.sharedMaterials = ms;
            }
        }

        // A gold copy of the bronze icon, with a winged emblem brushed across it.
        // The original sprite is never touched.
        private static Sprite GoldIcon(Sprite src)
        {
            Texture2D srcTex = src.texture;
            Rect r = src.textureRect;
            int w = Mathf.Max(1, (int)r.width), h = Mathf.Max(1, (int)r.height);
            // The whole source texture is blitted, since the sprite may sit anywhere in an atlas.
            // Reading back through a render texture also works when the source isn't marked
            // readable.
            RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(srcTex, rt);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            }
            finally
            {
                // These are restored even if the read throws, so other rendering keeps its target
                // and the temporary texture is returned.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            Color[] px = tex.GetPixels();
            Color tint = new Color(1f, 0.78f, 0.25f);
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                // Luminance scales the tint from 0.45 to 1.35. Black gives (0.45, 0.35, 0.11);
                // white gives (1.35, 1.05, 0.34), clamped to (1, 1, 0.34). Alpha is kept.
                float lum = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                Color gold = tint * Mathf.Lerp(0.45f, 1.35f, lum);
                px[i] = new Color(Mathf.Clamp01(gold.r), Mathf.Clamp01(gold.g), Mathf.Clamp01(gold.b), c.a);
            }

            // Emblem: three white tapering strokes from the lower right, sweeping up
            // and to the left.
            Color emblem = new Color(1f, 0.97f, 0.85f, 1f);
            Vector2 start = new Vector2(w * 0.86f, h * 0.14f);
            for (int stroke = 0; stroke < 3; stroke++)
            {
                // The strokes run at 150°, 128° and 106°, each shorter than the last: for w = 64
                // they are about 21.8, 17.9 and 14.1 pixels long.
                float ang = (150f - stroke * 22f) * Mathf.Deg2Rad;
                float len = w * (0.34f - stroke * 0.06f);
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                for (float t = 0f; t <= 1f; t += 0.5f / len)
                {
                    Vector2 c = start + dir * (t * len);
                    // The brush thins from 0.05w at the root to 0.012w at the tip, which is 3.2
                    // down to about 0.8 pixels at w = 64.
                    float rad = Mathf.Lerp(w * 0.05f, w * 0.012f, t);
                    for (int oy = -(int)rad - 1; oy <= rad + 1f; oy++)
                        for (int ox = -(int)rad - 1; ox <= rad + 1f; ox++)
                        {
                            int x = (int)c.x + ox, y = (int)c.y + oy;
                            if (x < 0 || y < 0 || x >= w || y >= h) continue;
                            if (ox * ox + oy * oy > rad * rad) continue;
                            px[y * w + x] = emblem;
                        }
                }
            }

            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
        }

        private static void Register(ObjectDB db)
        {
            try
            {
                Build(db);
                // Register runs after both ObjectDB.Awake and CopyOtherDB, so the Contains check
                // keeps the item from being listed twice.
                if (s_prefab == null || db.m_items.Contains(s_prefab)) return;
                db.m_items.Add(s_prefab);
                // This refreshes the database's registers so the added item can be looked up.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
                if (ZNetScene.instance != null) AddToScene(ZNetScene.instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't add the golden shoes: {ex}");
            }
        }

        private static void AddToScene(ZNetScene scene)
        {
            try
            {
                if (s_prefab == null || scene.m_prefabs.Contains(s_prefab)) return;
                scene.m_prefabs.Add(s_prefab);
                var named = (System.Collections.Generic.Dictionary<int, GameObject>)
                    AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                // After ZNetScene.Awake the name-hash lookup is already built, so adding to
                // m_prefabs alone wouldn't let the shoes be spawned or loaded by name.
                named[PrefabName.GetStableHashCode()] = s_prefab;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Couldn't add the golden shoes to the scene: " + ex.Message); }
        }

        // Award the shoes: straight into the bag if the player has room, otherwise as
        // an owed gift delivered later.
        // A player who already earned them never earns them twice.
        public static string Give(Player player)
        {
            if (player.m_customData.ContainsKey(EarnedKey))
                return "You already have the Golden Surfer Shoes: a big Run bonus instead.";

            // Owed is set before delivery, so a full bag leaves the gift waiting. Calling again
            // while it is owed just retries.
            player.m_customData[OwedKey] = "1";
            return TryDeliver(player)
                ?? "No room in your bag: the Golden Surfer Shoes wait for a free slot (they're given when a run ends).";
        }

        // Move an owed gift into the bag, once there's room. Returns the message to
        // show, or null if nothing was delivered this time.
        public static string TryDeliver(Player player)
        {
            if (!player.m_customData.ContainsKey(OwedKey)) return null;
            if (s_prefab == null) return "The Golden Surfer Shoes couldn't be made in this game version.";
            Inventory inv = player.GetInventory();
            if (!inv.CanAddItem(s_prefab, 1)) return null;

            inv.AddItem(s_prefab, 1);
            // Owed is cleared and earned is set only after the item is in the bag.
            player.m_customData.Remove(OwedKey);
            player.m_customData[EarnedKey] = "1";
            return "You earned the Golden Surfer Shoes! (+15% movement speed; equip them as your trinket)";
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwake
        {
            private static void Postfix(ObjectDB __instance) => Register(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopy
        {
            private static void Postfix(ObjectDB __instance) => Register(__instance);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            private static void Postfix(ZNetScene __instance)
            {
                // This covers a ZNetScene that wakes after ObjectDB. AddToScene does nothing while
                // no prefab has been built.
                if (ObjectDB.instance != null) Build(ObjectDB.instance);
                AddToScene(__instance);
            }
        }
    }
}
