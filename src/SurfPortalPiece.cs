using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SnakewaySurfer
{
    // The Strange Portal: a copy of the game's own portal_wood piece (a hammer build,
    // which keeps its vanilla model and swirl, so no custom assets are needed). Every
    // Teleport* component is removed and a StrangePortal added, which leads where
    // you've chosen: a run checkpoint you've reached, or the dream.
    //
    // Your choice lives on the portal's own world object (ZDO). A built portal is
    // stored as the vanilla portal with our flag key set, and converted when it loads.
    internal static class SurfPortalPiece
    {
        public const string PrefabName = "piece_surf_strangeportal";
        public static readonly int PrefabHash = PrefabName.GetStableHashCode();
        /// <summary>
        /// A built portal's ZDO is switched to this hash, so it is saved and loaded as portal_wood;
        /// the flag below tells it apart.
        /// </summary>
        public static readonly int VanillaHash = "portal_wood".GetStableHashCode();

        // Our marker, written onto the portal's ZDO.
        public static readonly int FlagKey = "surf_strangeportal".GetStableHashCode();

        private static GameObject s_prefab;
        private static GameObject s_holder;

        private static GameObject Make(GameObject portal)
        {
            // The piece is made once. A null source just returns whatever already exists, possibly
            // null.
            if (s_prefab != null || portal == null) return s_prefab;
            // Copied under an inactive holder kept across scenes, so the copy never
            // wakes up as a live object of its own.
            s_holder = new GameObject("SnakewaySurfer_Prefabs");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
            GameObject prefab = UnityEngine.Object.Instantiate(portal, s_holder.transform, false);
            prefab.name = PrefabName;
            // s_prefab is still null here, so Convert leaves portal_wood's cost on the copy.
            Convert(prefab, true);
            Piece p = prefab.GetComponent<Piece>();
            if (p != null)
            {
                p.m_category = Piece.PieceCategory.Misc;
                p.m_craftingStation = null;
            }
            s_prefab = prefab;
            Plugin.Log.LogInfo("Made the Strange Portal piece.");
            return s_prefab;
        }

        // immediate: on the prefab copy the teleport scripts are destroyed on the spot;
        // on a live portal they're switched off and destroyed at the end of the frame.
        private static void Convert(GameObject go, bool immediate)
        {
            TeleportWorld original = go.GetComponent<TeleportWorld>();
            StrangePortal portal = go.AddComponent<StrangePortal>();
            // These are read before the teleport scripts go, since the fields live on
            // TeleportWorld.
            portal.Swirl = original != null && original.m_target_found != null ? original.m_target_found.gameObject : null;
            portal.Model = original != null ? original.m_model : null;
            portal.Centre = original != null ? original.m_proximityRoot : null;

            // Every teleport script on the object, found by name.
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any class whose name starts with "Teleport" is removed. StrangePortal doesn't
                // match, so it survives.
                if (m == null || !m.GetType().Name.StartsWith("Teleport")) continue;
                // Scripts are switched off first, so a deferred Destroy can't leave them running
                // for the rest of the frame.
                m.enabled = false;
                if (immediate) UnityEngine.Object.DestroyImmediate(m);
                else UnityEngine.Object.Destroy(m);
            }

            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Strange Portal";
                piece.m_description = "It hums like a half-remembered dream. Use it to choose " +
                    "where it leads: one of your checkpoints, or back to the dream that only comes in your sleep.";
                // A live portal takes its piece cost from our prefab, which AddToHammer sets,
                // instead of the vanilla portal's.
                Piece shared = s_prefab != null ? s_prefab.GetComponent<Piece>() : null;
                if (shared != null && shared.m_resources != null && shared.m_resources.Length > 0)
                    piece.m_resources = shared.m_resources;
            }
        }

        private static GameObject PortalFrom(List<GameObject> prefabs)
        {
            return prefabs.Find(g => g != null && g.name == "portal_wood");
        }

        // A vanilla portal carrying our flag is converted as it loads.
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class TeleportWorldAwake
        {
            private static void Postfix(TeleportWorld __instance)
            {
                if (__instance == null || __instance.GetComponent<StrangePortal>() != null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // The flag lives on the ZDO, so a view with no valid ZDO can't be checked.
                if (nview == null || !nview.IsValid()) return;
                // This runs regardless of the PortalPiece setting, so flagged portals keep
                // converting when it is off.
                if (nview.GetZDO().GetBool(FlagKey))
                    Convert(__instance.gameObject, false);
            }
        }

        // Our piece joins the scene's prefabs before ZNetScene.Awake registers them.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            /// <summary>
            /// This is a prefix, so the piece is already in m_prefabs when Awake builds its
            /// lookups.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                if (!Plugin.PortalPiece.Value) return;
                GameObject prefab = Make(PortalFrom(__instance.m_prefabs));
                if (prefab != null && !__instance.m_prefabs.Contains(prefab))
                    __instance.m_prefabs.Add(prefab);
            }
        }

        // The hammer's build menu, right after the vanilla portal. The cost is
        // 10 Ectoplasm and 10 Feathers.
        private static void AddToHammer(ObjectDB db)
        {
            // An empty item list has nothing to look up, and the CopyOtherDB postfix tries again.
            if (!Plugin.PortalPiece.Value || db == null || db.m_items == null || db.m_items.Count == 0) return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null) return;
            GameObject portal = Make(PortalFrom(table.m_pieces));
            if (portal == null) return;
            Piece piece = portal.GetComponent<Piece>();
            ItemDrop ecto = db.GetItemPrefab("Ectoplasm")?.GetComponent<ItemDrop>();
            ItemDrop feather = db.GetItemPrefab("Feathers")?.GetComponent<ItemDrop>();
            // If either material is missing, the cost stays as copied from portal_wood.
            if (piece != null && ecto != null && feather != null)
            {
                piece.m_resources = new[]
                {
                    new Piece.Requirement() { m_resItem = ecto, m_amount = 10, m_recover = true },
                    new Piece.Requirement() { m_resItem = feather, m_amount = 10, m_recover = true },
                };
            }
            if (!table.m_pieces.Contains(portal))
            {
                int at = table.m_pieces.FindIndex(g => g != null && g.name == "portal_wood");
                // The piece goes right after portal_wood, or at the end if that isn't there. The
                // Contains check stops a second entry when both ObjectDB patches run.
                table.m_pieces.Insert(at >= 0 ? at + 1 : table.m_pieces.Count, portal);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwake
        {
            private static void Postfix(ObjectDB __instance) { AddToHammer(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopy
        {
            private static void Postfix(ObjectDB __instance) { AddToHammer(__instance); }
        }
    }

    // What the portal does, but not while a run is on.
    internal sealed class StrangePortal : MonoBehaviour, Hoverable, Interactable
    {
        public GameObject Swirl;          // the vanilla swirl
        public MeshRenderer Model;        // the portal's own body
        public Transform Centre;          // where stepping in is measured from

        private const string TargetKey = "surf_portal_target";

        private ZNetView m_nview;
        private float m_cool;

        // A freshly built piece of ours is stored as the vanilla portal with our flag
        // set, so it is converted again whenever it loads.
        private void Awake()
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            // Only a freshly placed piece still has our prefab hash; loaded ones already carry the
            // vanilla hash.
            if (zdo.GetPrefab() != SurfPortalPiece.PrefabHash) return;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            zdo.SetPrefab(SurfPortalPiece.VanillaHash);
            zdo.Set(SurfPortalPiece.FlagKey, true);
        }

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            if (Swirl != null)
            {
                // With TeleportWorld gone nothing toggles the swirl, so it is kept on for good.
                Swirl.SetActive(true);
                // Re-tint the vanilla swirl: olive and violet.
                Color main = new Color(0.55f, 0.95f, 0.35f);
                Color accent = new Color(0.60f, 0.20f, 0.85f);
                foreach (ParticleSystem ps in Swirl.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.gameObject.SetActive(true);
                    ParticleSystem.MainModule mm = ps.main;
                    mm.startColor = new ParticleSystem.MinMaxGradient(main, accent);
                    ps.Play(true);
                }
                foreach (Light l in Swirl.GetComponentsInChildren<Light>(true))
                {
                    l.enabled = true;
                    l.color = new Color(0.55f, 0.9f, 0.4f);
                }
            }
            if (Model != null)
            {
                // .material gives this renderer its own copy, so the shared material of other
                // portals is untouched.
                Material m = Model.material;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.35f, 0.9f, 0.25f) * 2.2f);
            }
        }

        // The saved choice: "" for the dream, "a:b" for a run checkpoint.
        private string Target
        {
            get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(TargetKey, "") : ""; }
        }

        private static string Describe(string target)
        {
            // Only exactly two integers count as a checkpoint: "2:5" gives Progress.Describe(2,
            // 5), while "", "x" or "1:2:3" mean the dream.
            string[] parts = target.Split(':');
            int biome, stars;
            if (parts.Length == 2 && int.TryParse(parts[0], out biome) && int.TryParse(parts[1], out stars))
                return Progress.Describe(biome, stars);
            return "the dream (sleep to dream the run)";
        }

        public string GetHoverText()
        {
            return "Strange Portal\nLeads to: " + Describe(Target)
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Change where it leads";
        }

        public string GetHoverName() { return "Strange Portal"; }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_nview == null || !m_nview.IsValid() || user != Player.m_localPlayer) return false;
            Player player = (Player)user;
            List<(int biome, int stars)> checkpoints = Progress.Checkpoints(player);
            // Checkpoints are sorted by stars, then biome: (3,1), (1,2), (2,2).
            checkpoints.Sort((x, y) => x.stars != y.stars ? x.stars.CompareTo(y.stars) : x.biome.CompareTo(y.biome));
            // The dream comes first, so choices cycle through the dream, then the checkpoints,
            // then the dream again.
            List<string> options = new List<string> { "" };
            foreach ((int biome, int stars) in checkpoints) options.Add(biome + ":" + stars);

            int current = options.IndexOf(Target);
            // A saved target no longer in the list gives -1, which wraps to index 0, the dream.
            // The options list is never empty.
            string next = options[(current + 1) % options.Count];
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(TargetKey, next);
            player.Message(MessageHud.MessageType.Center, "The portal now leads to " + Describe(next));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // Stepping into the portal takes you where it leads: a run checkpoint starts
        // that run, anything else enters the story's built portal.
        private bool m_away = true;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || m_nview == null || !m_nview.IsValid() || SurfGame.Active != null) return;
            m_cool -= Time.deltaTime;
            Vector3 centre = Centre != null ? Centre.position : transform.position + Vector3.up;
            Vector3 d = player.transform.position - centre;
            // The trigger is a cylinder reaching 1.2 out and 2.5 up or down from the centre.
            bool near = new Vector2(d.x, d.z).magnitude < 1.2f && Mathf.Abs(d.y) < 2.5f;
            // Armed by stepping away from the portal first: only stepping out and back
            // in counts as walking in.
            if (!near) { m_away = true; return; }
            if (!m_away || m_cool > 0f || player.IsTeleporting() || player.InBed() || player.IsDead()) return;
            // Walking in stays disarmed until the player steps out, with a 3-second cooldown on
            // top.
            m_away = false;
            m_cool = 3f;

            string[] parts = Target.Split(':');
            int biome, stars;
            // The saved biome number is one lower than the command takes: "0:4" begins with
            // "surfsup", "1", "4".
            if (parts.Length == 2 && int.TryParse(parts[0], out biome) && int.TryParse(parts[1], out stars))
            {
                // A run checkpoint: start the run from there.
                SurfGame.Begin(player, null, new[] { "surfsup", (biome + 1).ToString(), stars.ToString() });
                return;
            }

            // The dream.
            SurfStory.Instance?.EnterBuiltPortal(player);
        }
    }
}
