using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    /// <summary>
    /// Two ravens who talk to the player. After a while of play a strange portal appears in front of them;
    /// stepping through brings Hugin, who nags about going to sleep, more sharply the longer the player
    /// stays awake. After some days Munin joins him and the two run through the story's episodes.
    /// Going to sleep at last starts the dreamed run, and after that every sleep can dream it again.
    /// </summary>
    internal sealed class SurfStory : MonoBehaviour
    {
        public static SurfStory Instance;

        private const string StageKey = "SnakewaySurfer.Story";
        private const string AwakeKey = "SnakewaySurfer.StoryAwake";
        private const string EpisodeKey = "SnakewaySurfer.StoryEpisode";
        private const string BurstKey = "SnakewaySurfer.StoryBurst";
        private const string AgainKey = "SnakewaySurfer.StoryAgain";

        public const int StageNone = 0;
        public const int StageHugin = 1;
        public const int StageMunin = 2;
        public const int StageSlept = 3;

        private SurfAudio m_audio;

        // --- Talking ---
        private float m_nextTalk = 20f;
        /// <summary>
        /// Seconds left on the line now shown; above 0 no other line starts.
        /// </summary>
        private float m_lineLeft;
        private readonly Queue<(bool munin, string text)> m_queue = new Queue<(bool, string)>();
        /// <summary>The next shuffled pick of each pool, so the ravens can't repeat themselves straight away.</summary>
        private readonly Dictionary<string, int> m_shuffle = new Dictionary<string, int>();
        /// <summary>-1 when not arriving, else the next arrival line to say.</summary>
        private int m_arrivalLine = -1;

        // --- Playing and sleeping ---
        private float m_playTime;
        /// <summary>
        /// Last frame's sleeping state, used to catch the moment of waking.
        /// </summary>
        private bool m_wasSleeping;
        private bool m_bedSaid;
        /// <summary>
        /// The local player last seen, so the login check runs once per player.
        /// </summary>
        private Player m_checked;

        // --- The portal back ---
        private GameObject m_portal;
        private Transform m_portalCentre;
        /// <summary>
        /// Time.time before which the portal isn't placed again.
        /// </summary>
        private float m_nextPortalLook;
        /// <summary>
        /// Seconds into the trip, or -1 while there is no trip.
        /// </summary>
        private float m_portalTime = -1f;
        private const float PortalBlack = 1f;
        private const float PortalIn = 0.6f;
        private const float PortalOut = 1.4f;
        private RenderTexture m_waveRt;

        // --- On screen ---
        private Bird m_hugin;
        private Bird m_munin;
        private Transform m_holder;
        private GameObject m_huginTemplate;
        private GameObject m_muninTemplate;
        private bool m_looked;
        private Camera m_birdCam;
        private Light m_birdLight;
        /// <summary>
        /// Distance in front of the camera at which the pictures are placed and measured.
        /// </summary>
        private const float Depth = 9f;
        /// <summary>The picture's height as a fraction of half the view's height at <see cref="Depth"/>.</summary>
        private const float ScreenHeight = 0.16f;

        private sealed class Bird
        {
            public GameObject Go;
            public Animator Anim;
            public bool Munin;
            public float Age;
            public bool Talked;
            public Vector3 Centre;
            public float Yaw;
            public string Fly;
            public Texture2D Portrait;
            public float TextAge;
            public float Leave = -1f;
            public float Size = 1f;
            public float Height = 1f;
            public string Text = "";
        }

        private void Awake()
        {
            Instance = this;
            m_audio = new SurfAudio(gameObject);
            GameObject tpl = new GameObject("Templates");
            // Kept inactive, so copies parked here stay hidden and none of their scripts run.
            tpl.SetActive(false);
            tpl.transform.SetParent(transform, false);
            m_holder = tpl.transform;
        }

        private void OnDestroy()
        {
            if (m_waveRt != null)
            {
                // Released before it is destroyed, so the GPU memory is freed along with the
                // object.
                m_waveRt.Release();
                Destroy(m_waveRt);
                m_waveRt = null;
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ----- Saved state -----

        private static int GetInt(Player p, string key, int fallback = 0)
        {
            // Missing or unreadable values read as the fallback, which is 0.
            return p.m_customData.TryGetValue(key, out string v) && int.TryParse(v, out int r) ? r : fallback;
        }

        private static double GetDouble(Player p, string key)
        {
            return p.m_customData.TryGetValue(key, out string v) &&
                   double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0.0;
        }

        private static void Set(Player p, string key, object value)
        {
            // Written in the invariant culture, so GetDouble reads it back the same way on any
            // locale.
            p.m_customData[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Stage(Player p)
        {
            return GetInt(p, StageKey);
        }

        /// <summary>The world's clock in seconds; it keeps running while nobody is online.</summary>
        private static double Now
        {
            // Falls back to Time.time while no world is loaded.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        private static double DayLength
        {
            // Falls back to 1800 s when there is no EnvMan or its day length isn't positive.
            get { return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800.0; }
        }

        private static double DaysAwake(Player p)
        {
            // With no saved start this counts from the world clock's zero.
            return (Now - GetDouble(p, AwakeKey)) / DayLength;
        }

        /// <summary>The run has been dreamt already: the ravens' story is over for this player.</summary>
        public static void MarkDreamed(Player p)
        {
            p.m_customData.Remove(AgainKey);
            // The awake time is reset only when the stage actually changes.
            if (Stage(p) != StageSlept)
            {
                Set(p, StageKey, StageSlept);
                Set(p, AwakeKey, Now);
                Plugin.Log.LogInfo("Already dreamt the run: the ravens' story is done.");
            }
            if (Instance != null)
            {
                Instance.RemoveBirds();
                Instance.m_queue.Clear();
                Instance.RemovePortal();
            }
        }

        // ----- Updating -----

        private void Update()
        {
            Player player = Player.m_localPlayer;

            if (player != m_checked)
            {
                m_checked = player;
                // Checked once per player: a run dreamt before, outside the portal's trip, counts as the dream.
                if (player != null && Stage(player) != StageSlept &&
                    !player.m_customData.ContainsKey(AgainKey) && player.m_customData.ContainsKey("SnakewaySurfer.FirstRun"))
                {
                    MarkDreamed(player);
                }
            }

            // While dead or with the story off, the ravens already on screen stay. They are only
            // cleared for a run or when there is no player.
            bool blocked = player == null ||
                           SurfGame.Active != null ||
                           !Plugin.RavenStory.Value ||
                           player.IsDead();

            // Sleep is followed even while blocked. That way waking is always seen, and OnWoke can
            // clear the ravens.
            if (player != null && SurfGame.Active == null)
            {
                UpdateSleep(player);
            }

            if (blocked)
            {
                if (SurfGame.Active != null || player == null)
                {
                    RemoveBirds();
                    m_queue.Clear();
                }
                if (player == null)
                {
                    RemovePortal();
                    // Play time counts afresh for the next player, so the portal waits its full
                    // time again.
                    m_playTime = 0f;
                }
                // Called here too, so a trip already under way still clears the screen and hands
                // over to Hugin.
                UpdatePortalScreen(player);
                return;
            }

            float dt = Time.deltaTime;
            int stage = Stage(player);

            if (stage == StageNone)
            {
                UpdatePortal(player, dt);
            }
            else
            {
                RemovePortalIfIdle();
                if (stage == StageHugin || stage == StageMunin)
                {
                    UpdateNagging(player, stage, dt);
                }
            }

            UpdatePortalScreen(player);
            UpdateTalk(dt);
            UpdateBirds(dt);
        }

        private void LateUpdate()
        {
            PlaceBirds();
            // Captured in LateUpdate, after the camera has moved for this frame.
            if (m_portalTime >= 0f)
            {
                SurfGame.CaptureWave(Utils.GetMainCamera(), ref m_waveRt);
            }
        }

        private void UpdateSleep(Player p)
        {
            int stage = Stage(p);
            bool sleeping = p.IsSleeping();

            // Told about the bed as soon as the player is in one, once per time in bed.
            if (p.InBed() && !m_bedSaid && (stage == StageHugin || stage == StageMunin) && Plugin.RavenStory.Value)
            {
                m_bedSaid = true;
                m_queue.Clear();
                Say(Pick(stage == StageMunin ? StoryLines.BedTogether : StoryLines.Bed, "bed"));
            }
            if (!p.InBed() && !sleeping)
            {
                m_bedSaid = false; // out of bed: the next bed gets its line again
            }

            // Waking is the edge from sleeping to not sleeping; m_wasSleeping carries the last
            // frame's state.
            if (m_wasSleeping && !sleeping)
            {
                OnWoke(p, stage);
            }
            m_wasSleeping = sleeping;
        }

        /// <summary>The player woke up: the first sleep in the story, or any later one if so configured, dreams the run.</summary>
        private void OnWoke(Player p, int stage)
        {
            RemoveBirds();
            m_queue.Clear();
            if (!Plugin.RavenStory.Value)
            {
                return;
            }

            // The stage from before waking decides this. Hugin or Munin means this is the first
            // sleep of the story.
            bool first = stage == StageHugin || stage == StageMunin;
            p.m_customData.Remove(AgainKey);
            if (first)
            {
                Set(p, StageKey, StageSlept);
            }
            // Days awake count again from this waking.
            Set(p, AwakeKey, Now);

            if (first || (stage == StageSlept && Plugin.DreamEverySleep.Value))
            {
                Plugin.Log.LogInfo(first ? "Slept at last: dreaming the run." : "Slept: dreaming the run again.");
                SurfGame.Begin(p, null, null, first ? SurfGame.FirstDream : Pick(StoryLines.LaterDreams, "dream"));
            }
        }

        // ----- The portal -----

        /// <summary>
        /// After enough minutes of play a strange portal is put down near the player; walking into it starts
        /// the trip. Going far away from it takes it down, and it comes back a little sooner.
        /// </summary>
        private void UpdatePortal(Player p, float dt)
        {
            if (m_portalTime >= 0f)
            {
                return; // already on the trip
            }
            m_playTime += dt;

            if (m_portal == null)
            {
                if (m_playTime >= Plugin.PortalMinutes.Value * 60f && Time.time >= m_nextPortalLook)
                {
                    // Also holds off the next try for 20 s when no spot fits.
                    m_nextPortalLook = Time.time + 20f; // not every frame
                    TrySpawnPortal(p);
                }
                return;
            }

            Vector3 centre = m_portalCentre != null ? m_portalCentre.position : m_portal.transform.position + Vector3.up;
            Vector3 d = p.transform.position - centre;
            float across = new Vector2(d.x, d.z).magnitude;
            if (across > 200f)
            {
                RemovePortal();
                // With PortalMinutes 10 this sets 480 s of the 600 s, so the portal comes back
                // after about 2 minutes instead of 10.
                m_playTime = Mathf.Max(0f, Plugin.PortalMinutes.Value * 60f - 120f); // and soon enough
                return;
            }
            // Entering needs the player within 1.3 m across and 2.5 m up or down of the portal's
            // centre.
            if (across < 1.3f && Mathf.Abs(d.y) < 2.5f && !p.IsTeleporting() && !p.InBed())
            {
                EnterPortal(p);
            }
        }

        /// <summary>Puts the portal down at once, right in front of the player when none of the usual spots fits.</summary>
        private bool SpawnPortalNow(Player p)
        {
            TrySpawnPortal(p);
            if (m_portal != null)
            {
                return true;
            }

            // Used when none of the usual spots fits: 5 m straight ahead, with no water, slope or
            // room checks.
            GameObject fallback = Pictures.Prefab("portal_wood");
            if (fallback == null)
            {
                return false;
            }
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 at = p.transform.position + fwd * 5f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000))
            {
                at.y = h;
            }
            MakePortal(fallback, at, Quaternion.LookRotation(-fwd));
            return m_portal != null;
        }

        /// <summary>A portal the player built: the story's trip, or the run straight away when the story is off.</summary>
        public void EnterBuiltPortal(Player p)
        {
            // A built portal does nothing during a run or during a trip already under way.
            if (SurfGame.Active != null || m_portalTime >= 0f)
            {
                return;
            }
            if (!Plugin.RavenStory.Value)
            {
                SurfGame.Begin(p, null, null, null);
                return;
            }

            RemovePortal();

            // After the story is done, going through starts it over.
            if (Stage(p) == StageSlept)
            {
                Set(p, StageKey, StageNone);
                Set(p, EpisodeKey, 0);
                Set(p, BurstKey, 0);
                // AgainKey keeps the login check in Update from marking this new story as dreamed
                // straight away.
                Set(p, AgainKey, 1);
                RemoveBirds();
                m_queue.Clear();
            }
            EnterPortal(p);
            // Only when the story was already under way. A fresh trip sets its own timer once the
            // screen clears.
            if (Stage(p) != StageNone)
            {
                m_nextTalk = Mathf.Min(m_nextTalk, 3f);
            }
        }

        private void TrySpawnPortal(Player p)
        {
            if (p.InInterior() || p.InWater() || p.IsTeleporting() || ZoneSystem.instance == null)
            {
                return;
            }
            GameObject prefab = Pictures.Prefab("portal_wood");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No portal to borrow for the ravens' story.");
                return;
            }

            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            float water = ZoneSystem.instance.m_waterLevel;

            // Where they're looking first, then further round.
            float[] angles = { 0f, 35f, -35f, 70f, -70f, 120f, -120f, 180f };
            foreach (float a in angles)
            {
                Vector3 dir = Quaternion.Euler(0f, a, 0f) * fwd;
                Vector3 at = p.transform.position + dir * 16f;
                if (!ZoneSystem.instance.GetSolidHeight(at, out float y, 1000))
                {
                    continue;
                }
                if (y < water + 0.6f || Mathf.Abs(y - p.transform.position.y) > 6f)
                {
                    continue; // under water, or too far up or down
                }
                at.y = y;
                // All layers are tested, triggers ignored, with a 0.9 m sphere at about head
                // height.
                if (Physics.CheckSphere(at + Vector3.up * 1.6f, 0.9f, -1, QueryTriggerInteraction.Ignore))
                {
                    continue; // something in the way
                }

                // Turned to face back along the direction, towards the player.
                MakePortal(prefab, at, Quaternion.LookRotation(-dir));
                Plugin.Log.LogInfo("A strange portal stands at " + at + ".");
                break;
            }
        }

        /// <summary>A copy of the game's wooden portal, stripped of its workings and lit green.</summary>
        private void MakePortal(GameObject prefab, Vector3 at, Quaternion rotation)
        {
            // The copy is made under the inactive holder, so none of its scripts wake up before it
            // is stripped. Its TeleportWorld references are read first, while they are still
            // there.
            GameObject go = Instantiate(prefab, m_holder, false);
            go.name = "SurfStrangePortal";

            TeleportWorld link = go.GetComponent<TeleportWorld>();
            GameObject target = (link != null) && (link.m_target_found != null) ? link.m_target_found.gameObject : null;
            MeshRenderer doorway = (link != null) ? link.m_model : null;
            m_portalCentre = (link != null) && (link.m_proximityRoot != null) ? link.m_proximityRoot : null;

            Pictures.Strip(go);
            // Moved out of the inactive holder, the copy becomes active in the world.
            go.transform.SetParent(null, false);
            go.transform.position = at;
            go.transform.rotation = rotation;

            if (target != null)
            {
                target.SetActive(true);
                foreach (ParticleSystem ps in target.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.gameObject.SetActive(true);
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(0.55f, 0.95f, 0.35f), new Color(0.6f, 0.2f, 0.85f));
                    ps.Play(true);
                }
                foreach (Light light in target.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = true;
                    light.color = new Color(0.55f, 0.9f, 0.4f);
                }
            }
            if (doorway != null)
            {
                // Reading .material gives this renderer its own copy, so other wooden portals keep
                // their look.
                Material mat = doorway.material;
                mat.EnableKeyword("_EMISSION");
                // The factor of 2.2 pushes the emission past 1 so the doorway glows.
                mat.SetColor("_EmissionColor", new Color(0.35f, 0.9f, 0.25f) * 2.2f);
            }

            m_portal = go;
            m_audio.Play("sfx_OpenPortal|sfx_portal_activate", 0.25f, 0.8f);
        }

        private void RemovePortal()
        {
            if (m_portal != null)
            {
                Destroy(m_portal);
            }
            m_portal = null;
            m_portalCentre = null;
        }

        private void RemovePortalIfIdle()
        {
            if (m_portal != null && m_portalTime < 0f)
            {
                RemovePortal();
            }
        }

        private void EnterPortal(Player p)
        {
            m_portalTime = 0f;
            m_audio.Play("sfx_demister_start|sfx_runestone_interact", 0.4f, 0.8f);
            Plugin.Log.LogInfo("Through the strange portal.");
        }

        // ----- The portal on screen -----

        /// <summary>
        /// Runs the trip through the portal: the screen covers, holds and clears again; once it has cleared,
        /// Hugin is on his way.
        /// </summary>
        private void UpdatePortalScreen(Player p)
        {
            if (m_portalTime < 0f)
            {
                return;
            }
            // Unscaled time, so a paused or slowed game still gets through the trip.
            m_portalTime += Time.unscaledDeltaTime;
            // At 0.6 s the screen is fully covered, so the portal can go unseen.
            if (m_portal != null && m_portalTime > PortalIn)
            {
                RemovePortal(); // it has to have closed by the time the screen is clear
            }
            if (m_portalTime >= PortalBlack + PortalOut)
            {
                m_portalTime = -1f;
                EndPortalScreen();
                // Only a player still at the start moves on. A built portal taken mid-story leaves
                // the stage as it was.
                if (p != null && Stage(p) == StageNone)
                {
                    Set(p, StageKey, StageHugin);
                    Set(p, AwakeKey, Now);
                    m_nextTalk = 2.5f;
                    m_arrivalLine = 0;
                }
            }
        }

        /// <summary>How much of the portal's screen is on now: coming in, fully on, then going out.</summary>
        private float PortalCover
        {
            // Timeline: 0–0.6 s covering, 0.6–1 s fully on, 1–2.4 s clearing. At 1.7 s the cover
            // is 1 − 0.7/1.4 = 0.5.
            get
            {
                if (m_portalTime < 0f)
                {
                    return 0f;
                }
                if (m_portalTime < PortalIn)
                {
                    return m_portalTime / PortalIn;
                }
                if (m_portalTime < PortalBlack)
                {
                    return 1f;
                }
                return 1f - (m_portalTime - PortalBlack) / PortalOut;
            }
        }

        private void ApplyPortalScreen()
        {
        }

        private void OnGUI()
        {
            if (Event.current.type == EventType.Repaint && m_portalTime < 0f)
            {
                // The ravens' pictures and words, unless the portal's screen is up.
                GUI.depth = -900;
                foreach (Bird b in new[] { m_hugin, m_munin })
                {
                    if (b != null)
                    {
                        // Munin takes the second slot only while Hugin is also on screen.
                        RavenUi.Draw(b.Portrait, b.Leave >= 0f ? "" : b.Text, b.TextAge, b.Age, b.Leave, b.Munin && m_hugin != null ? 1 : 0, b.Munin, 1f);
                    }
                }
            }
            if (m_portalTime < 0f || Event.current.type != EventType.Repaint)
            {
                return;
            }

            GUI.depth = -1000;
            float a = Mathf.Clamp01(PortalCover);
            SurfGame.DrawWaveFrom(m_waveRt, a);
            SurfGame.DrawHaze(a);
        }

        private void EndPortalScreen()
        {
        }

        // ----- Hugin and Munin -----

        /// <summary>
        /// Hugin talks about once every `RavenMinutes`: politely at first, ruder the longer the player stays awake,
        /// now and then with a night line after dark. After `MuninDays` days Munin joins him and the episodes run.
        /// Nothing is said while the player is in bed.
        /// </summary>
        private void UpdateNagging(Player p, int stage, float dt)
        {
            // Nothing new starts while lines are still queued or one is still on screen, so bursts
            // never interleave.
            if (m_queue.Count > 0 || m_lineLeft > 0f || p.InBed() || p.IsSleeping())
            {
                return;
            }
            m_nextTalk -= dt;
            if (m_nextTalk > 0f)
            {
                return;
            }

            // RavenMinutes below 0.5 still gives a 30 s gap.
            float gap = Mathf.Max(0.5f, Plugin.RavenMinutes.Value) * 60f;

            // Just arrived: the arrival lines first, a few seconds apart.
            if (m_arrivalLine >= 0 && m_arrivalLine < StoryLines.Arrival.Length)
            {
                Say(StoryLines.Arrival[m_arrivalLine++]);
                // Arrival lines come 6 s apart. After the last one the usual gap follows.
                m_nextTalk = m_arrivalLine < StoryLines.Arrival.Length ? 6f : gap * UnityEngine.Random.Range(0.8f, 1.2f);
                return;
            }

            double days = DaysAwake(p);

            // Hugin on his own until `MuninDays` days awake, after which the two of them take turns.
            if (stage == StageHugin)
            {
                if (days >= Plugin.MuninDays.Value)
                {
                    // Episode and burst start over at 0 each time Munin joins.
                    Set(p, StageKey, StageMunin);
                    Set(p, EpisodeKey, 0);
                    Set(p, BurstKey, 0);
                    Plugin.Log.LogInfo("Munin joins Hugin.");
                    NextBurst(p, gap);
                    return;
                }

                // How far towards Munin's arrival the player is. With MuninDays 3 and 1 day awake
                // this is 0.33, which picks the snide pool. The 0.05 floor keeps a zero setting
                // from dividing by zero.
                float angry = (float)(days / Mathf.Max(0.05f, Plugin.MuninDays.Value));
                string[][] pool = angry < 0.3f ? StoryLines.Polite :
                                  angry < 0.65f ? StoryLines.Snide : StoryLines.Rude;
                if (EnvMan.IsNight() && UnityEngine.Random.value < 0.35f)
                {
                    pool = StoryLines.Night;
                }
                Say(Pick(pool, pool == StoryLines.Polite ? "polite" : pool == StoryLines.Snide ? "snide" : pool == StoryLines.Rude ? "rude" : "night"));
                // The gap shrinks as anger grows: at 0.5 it is 0.8 × gap before the ±25% jitter,
                // and at 1 or more it is half the gap.
                m_nextTalk = gap * Mathf.Lerp(1.1f, 0.5f, Mathf.Clamp01(angry)) * UnityEngine.Random.Range(0.75f, 1.25f);
                return;
            }

            NextBurst(p, gap);
        }

        /// <summary>
        /// Says the next burst of the current episode and moves on to the next episode after its last burst.
        /// Once all episodes are told, reruns are picked.
        /// </summary>
        private void NextBurst(Player p, float gap)
        {
            // Episode and burst are saved on the player, with 0 as the start. Both are written
            // before the pause check, so a "~N" burst counts as said and the next call moves past
            // it.
            int episode = GetInt(p, EpisodeKey);
            int burst = GetInt(p, BurstKey);
            string[][][] episodes = StoryLines.Episodes;
            // Once the last episode is told the episode index stays at the pool's length, and
            // every later call picks a rerun.
            if (episode >= episodes.Length)
            {
                Say(Pick(StoryLines.Reruns, "rerun"));
                m_nextTalk = gap * UnityEngine.Random.Range(0.9f, 1.8f);
                return;
            }

            string[] lines = episodes[episode][burst];
            burst++;
            // Burst back at 0 after this step means the episode just ended; the talk timer below
            // relies on that.
            if (burst >= episodes[episode].Length)
            {
                episode++;
                burst = 0;
            }
            Set(p, EpisodeKey, episode);
            Set(p, BurstKey, burst);

            // A burst of just "~N" is a pause of N minutes instead of the ravens saying anything.
            if (lines.Length == 1 && lines[0].StartsWith("~") &&
                float.TryParse(lines[0].Substring(1), out float pauseMinutes))
            {
                m_nextTalk = pauseMinutes * 60f;
                return;
            }

            Say(lines);
            // A longer breath after an episode's last burst.
            m_nextTalk = gap * (burst == 0 ? UnityEngine.Random.Range(1.2f, 1.8f) : UnityEngine.Random.Range(0.5f, 0.9f));
        }

        /// <summary>
        /// Each pool's key stores the next pick plus one, so 0 means "never picked". After a pick
        /// the stored value moves on one, and 30% of the time two, so a line never comes twice in a
        /// row. With a pool of 4, a pick at stored 3 gives index 2 and stores 4 or 5; 5 wraps to
        /// index 0. The pool must hold at least one entry.
        /// </summary>
        private string[] Pick(string[][] pool, string key)
        {
            m_shuffle.TryGetValue(key, out int at);
            if (at == 0)
            {
                at = UnityEngine.Random.Range(0, pool.Length) + 1; // first time: anywhere in the pool
            }
            // The stored value may run one past the pool's length; the modulo on the next line
            // wraps it back round.
            m_shuffle[key] = at % pool.Length + 1 + (UnityEngine.Random.value < 0.3f ? 1 : 0);
            return pool[(at - 1) % pool.Length];
        }

        /// <summary>Lines starting with "M:" are Munin's; everything else is Hugin's.</summary>
        private void Say(string[] lines)
        {
            // Any two-character "X:" prefix is stripped, not only "M:". An "H:" line shows without
            // its prefix and goes to Hugin.
            foreach (string line in lines)
            {
                bool munin = line.StartsWith("M:");
                string text = line.Length > 2 && line[1] == ':' ? line.Substring(2) : line;
                m_queue.Enqueue((munin, text));
            }
        }

        // ----- Showing them -----

        /// <summary>Reading time for a line.</summary>
        private static float ReadTime(string text)
        {
            // Lines up to 33 characters get the 5 s floor; 80 characters read for 2.5 + 6 = 8.5 s.
            return Mathf.Max(5f, 2.5f + text.Length * 0.075f);
        }

        /// <summary>Puts the next line on, brings up whoever is due with it, and sends them off once all is said.</summary>
        private void UpdateTalk(float dt)
        {
            if (m_lineLeft > 0f)
            {
                m_lineLeft -= dt;
                // The last line has run out: both ravens leave together.
                if (m_lineLeft <= 0f && m_queue.Count == 0)
                {
                    m_lineLeft = 0f;
                    Dismiss(m_hugin);
                    Dismiss(m_munin);
                }
                return;
            }
            if (m_queue.Count == 0)
            {
                return;
            }

            bool anyMunin = false;
            foreach ((bool munin, string _) in m_queue)
            {
                anyMunin |= munin;
            }

            // Hugin always comes along. Munin comes only when one of the queued lines is his.
            Bird bird = Arrive(false);
            Bird other = anyMunin ? Arrive(true) : null;

            var (forMunin, text) = m_queue.Peek();
            Bird speaks = forMunin ? other : bird;
            if (speaks == null)
            {
                speaks = bird ?? other;
            }
            // No template or no camera: the lines are dropped rather than waited on forever.
            if (speaks == null)
            {
                m_queue.Clear();
                return;
            }
            // A line starts only 0.8 s after its speaker arrived.
            if (speaks.Age < 0.8f)
            {
                return; // they're still arriving
            }

            m_queue.Dequeue();
            float seconds = ReadTime(text);
            m_lineLeft = seconds;
            Speak(speaks, text, seconds);
        }

        /// <summary>
        /// Copies the game's own raven visuals the first time one of them is needed, with the exclamation mark
        /// hidden. When the game has no Munin of its own, he is a pale copy of Hugin.
        /// </summary>
        private void FindTemplates()
        {
            if (m_looked)
            {
                return;
            }
            // Looked for once only; if the game has no ravens loaded at that time, none are shown
            // later either.
            m_looked = true;
            foreach (Raven raven in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (raven == null || raven.m_visual == null)
                {
                    continue;
                }
                if ((raven.m_isMunin && m_muninTemplate != null) || (!raven.m_isMunin && m_huginTemplate != null))
                {
                    continue;
                }

                GameObject copy = Pictures.MakePicture(raven.m_visual, m_holder, Plugin.RenderLayer.Value);

                string exclamation = raven.m_exclamation != null ? raven.m_exclamation.name : "";
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                {
                    if (exclamation.Length > 0 && t.name == exclamation)
                    {
                        t.gameObject.SetActive(false);
                    }
                }

                if (raven.m_isMunin)
                {
                    m_muninTemplate = copy;
                }
                else
                {
                    m_huginTemplate = copy;
                }
            }

            if (m_muninTemplate == null && m_huginTemplate != null)
            {
                m_muninTemplate = UnityEngine.Object.Instantiate(m_huginTemplate, m_holder, false); // same as Hugin, bone for bone
                foreach (Renderer r in m_muninTemplate.GetComponentsInChildren<Renderer>(true))
                {
                    // Reading .materials gives the copy its own materials, so Hugin's colour stays
                    // as it was.
                    foreach (Material mat in r.materials)
                    {
                        mat.color = new Color(0.9f, 0.9f, 0.88f);
                    }
                }
            }
        }

        private Bird Arrive(bool munin)
        {
            Bird existing = munin ? m_munin : m_hugin;
            // A raven already on screen is reused. One that is leaving is removed and a fresh one
            // arrives.
            if (existing != null && existing.Leave < 0f)
            {
                return existing;
            }
            if (existing != null)
            {
                RemoveBird(existing);
            }

            FindTemplates();
            GameObject template = munin ? m_muninTemplate : m_huginTemplate;
            Camera cam = Utils.GetMainCamera();
            if (template == null || cam == null)
            {
                return null;
            }
            EnsureBirdCamera(cam);

            GameObject go = Instantiate(template, transform, false);
            go.name = munin ? "StoryMunin" : "StoryHugin";
            go.SetActive(true);

            var bird = new Bird
            {
                Go = go,
                Anim = go.GetComponentInChildren<Animator>(),
                Munin = munin,
            };
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Keeps the skinned bounds following the animation while the renderers are off,
                // which the sizing below reads.
                smr.updateWhenOffscreen = true;
            }

            // Size and offset from the mesh's bounds.
            Measure(bird, cam);

            // Hidden in the world: the picture is drawn in OnGUI so the blur can go over it.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            bird.Portrait = RavenUi.Portrait(template);

            // A flight clip if the animator has one, else the fly-in trigger.
            bird.Fly = bird.Anim != null ? FlyClip(bird.Anim) : null;
            if (bird.Fly != null)
            {
                // Started 30% into the clip.
                bird.Anim.Play(bird.Fly, 0, 0.3f);
            }
            else if (bird.Anim != null && SurfGame.SetTrigger(bird.Anim, "flyin") == null)
            {
                SurfGame.SetTrigger(bird.Anim, "teleportin");
            }
            m_audio.Play("sfx_raven_flap|sfx_raven_teleport", 0.6f, 1f);
            m_audio.Play("sfx_raven_kaw", 0.5f, munin ? UnityEngine.Random.Range(0.8f, 0.88f) : UnityEngine.Random.Range(0.95f, 1.08f));

            if (munin)
            {
                m_munin = bird;
            }
            else
            {
                m_hugin = bird;
            }
            Place(bird, cam);
            return bird;
        }

        /// <summary>
        /// The best flight clip the raven's animator has: hovering first, then flapping and flight loops, then
        /// flying, then flying in, then any other fly clip that isn't flying away.
        /// </summary>
        internal static string FlyClip(Animator anim)
        {
            RuntimeAnimatorController controller = anim.runtimeAnimatorController;
            if (controller == null)
            {
                return null;
            }
            string best = null;
            int bestRank = 0;
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip == null)
                {
                    continue;
                }
                string n = clip.name.ToLowerInvariant();
                // Examples: "Raven_Hover" ranks 5, "fly_loop" 4, "fly_away" 0. The HasState test
                // skips clips that have no state of their own name.
                int rank = n.Contains("hover") ? 5
                         : n.Contains("flap") || (n.Contains("fly") && n.Contains("loop")) ? 4
                         : n.Contains("flying") ? 3
                         : n.Contains("flyin") || n.Contains("fly_in") ? 2
                         : n.Contains("fly") && !n.Contains("away") ? 1
                         : 0;
                if (rank > bestRank && anim.HasState(0, Animator.StringToHash(clip.name)))
                {
                    best = clip.name;
                    bestRank = rank;
                }
            }
            Plugin.Log.LogInfo("Raven flight: " + (best ?? "none") +
                               " (clips: " + string.Join(", ", Array.ConvertAll(controller.animationClips,
                                   (AnimationClip c) => c != null ? c.name : "")) + ")");
            return best;
        }

        private static void KeepFlying(Bird b)
        {
            if (b.Leave < 0f)
            {
                HoldFlight(b.Anim, b.Fly);
            }
        }

        /// <summary>
        /// Keeps a raven on its flight clip: crossfades back into it when another state has taken over, and
        /// restarts it near its end when the clip doesn't loop.
        /// </summary>
        internal static void HoldFlight(Animator anim, string fly)
        {
            // Skipped during a transition, so a crossfade already running isn't restarted every
            // frame.
            if (fly == null || anim == null || anim.IsInTransition(0))
            {
                return;
            }
            AnimatorStateInfo st = anim.GetCurrentAnimatorStateInfo(0);
            if (!st.IsName(fly))
            {
                anim.CrossFade(fly, 0.2f, 0, 0.3f);
            }
            else if (!st.loop && st.normalizedTime > 0.7f)
            {
                anim.Play(fly, 0, 0.3f);
            }
        }

        /// <summary>Which way round the mesh's head sits: the horizontal turn (degrees) that faces it at the camera.</summary>
        internal static float HeadYaw(GameObject go)
        {
            if (!Pictures.MeshBounds(go, out Bounds box))
            {
                return 0f;
            }
            Transform parent = go.transform;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.ToLowerInvariant().Contains("head"))
                {
                    Vector3 off = Quaternion.Inverse(parent.rotation) * (t.position - box.center);
                    off.y = 0f;
                    if (off.sqrMagnitude <= 0.000001f)
                    {
                        return 0f;
                    }
                    // A head offset straight along +x gives -90, and one straight ahead along +z
                    // gives 0.
                    return -Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Nudges a picture's scale towards the wanted height and its centre towards where the mesh really sits,
        /// a little every frame.
        /// </summary>
        internal static void FitLive(GameObject go, Vector3 at, float want, float half,
                                     ref Vector3 centre, ref float size, ref float height)
        {
            if (!Pictures.MeshBounds(go, out Bounds box) || box.size.y < 0.01f)
            {
                return;
            }
            // Counting 0.6 × the width as well lets spread wings count towards the size.
            float natural = Mathf.Max(box.size.y, box.size.x * 0.6f);
            // Each frame closes half the gap, capped at ±15%. Within 3% nothing changes, so the
            // size doesn't jitter. Example: wanted 0.4, measured 0.5 gives a target of 0.8,
            // clamped to 0.85, so the size is multiplied by 0.925.
            float target = Mathf.Clamp(want / natural, 0.85f, 1.15f);
            if (Mathf.Abs(target - 1f) > 0.03f)
            {
                size = Mathf.Clamp(size * Mathf.Lerp(1f, target, 0.5f), 0.02f, 3f);
                go.transform.localScale = Vector3.one * size;
            }
            height = box.size.y / Mathf.Max(0.01f, size);
            Vector3 off = Vector3.ClampMagnitude(box.center - at, half);
            // Only 30% of the centre's error is taken each frame, and at most half the view's
            // height, so the picture settles without jumps.
            centre += Quaternion.Inverse(go.transform.rotation) * off / Mathf.Max(0.01f, size) * 0.3f;
        }

        private void Measure(Bird b, Camera cam)
        {
            Transform t = b.Go.transform;
            t.localScale = Vector3.one;
            if (!Pictures.MeshBounds(b.Go, out Bounds box) || box.size.y < 0.01f)
            {
                // With no usable bounds the scale falls back to 1.3 and the centre stays at the
                // pivot.
                b.Size = 1.3f;
                t.localScale = Vector3.one * b.Size;
                return;
            }
            b.Centre = Quaternion.Inverse(t.rotation) * (box.center - t.position);
            b.Height = box.size.y;
            foreach (Transform h in b.Go.GetComponentsInChildren<Transform>(true))
            {
                if (!h.name.ToLowerInvariant().Contains("head"))
                {
                    continue;
                }
                Vector3 off = Quaternion.Inverse(t.rotation) * (h.position - box.center);
                off.y = 0f; // which way round the mesh is, the rotation across is all we keep
                if (off.sqrMagnitude > 0.000001f)
                {
                    b.Yaw = -Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
                }
                break;
            }

            // At a 60° field of view this is tan 30° × 9 ≈ 5.2 m. A mesh 0.5 m tall then wants
            // 0.16 × 5.2 / 0.5 ≈ 1.66, which is capped to 0.936. The smallest size is 0.187.
            float worldHalfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * Depth;
            float maxH = 0.936f;
            b.Size = Mathf.Clamp(ScreenHeight * worldHalfH / b.Height, maxH * 0.2f, maxH);
            t.localScale = Vector3.one * b.Size;
        }

        private void Speak(Bird b, string text, float seconds)
        {
            if (b.Anim != null && b.Fly == null)
            {
                SurfGame.SetTrigger(b.Anim, "talk");
            }
            m_audio.Play("sfx_raven_talk|sfx_raven_kaw", 0.35f, b.Munin ? 0.85f : 1f);

            // Only the speaker's words show.
            foreach (Bird other in new[] { m_hugin, m_munin })
            {
                if (other != null)
                {
                    other.Text = "";
                }
            }
            b.Text = text;
            b.TextAge = 0f;
        }

        private void Dismiss(Bird b)
        {
            if (b == null || b.Leave >= 0f)
            {
                return;
            }
            // Leave counts up from 0; UpdateBirds removes the raven after 2 s.
            b.Leave = 0f;
            if (Chat.instance != null)
            {
                Chat.instance.ClearNpcText(b.Go);
            }
            if (b.Anim != null && SurfGame.SetTrigger(b.Anim, "flyaway") == null)
            {
                SurfGame.SetTrigger(b.Anim, "poff");
            }
            m_audio.Play("sfx_raven_flap|sfx_raven_poof", 0.5f, 1f);
        }

        private void UpdateBirds(float dt)
        {
            foreach (Bird b in new[] { m_hugin, m_munin })
            {
                if (b == null)
                {
                    continue;
                }
                b.Age += dt;
                b.TextAge += dt;
                if (b.Leave >= 0f)
                {
                    b.Leave += dt;
                    if (b.Leave > 2f) // after flying off
                    {
                        RemoveBird(b);
                    }
                }
            }

            // The bird camera stays off: the pictures are drawn in OnGUI.
            bool show = false;
            if (m_birdCam != null && m_birdCam.enabled != show)
            {
                m_birdCam.enabled = show;
                m_birdLight.enabled = show;
            }
        }

        private void PlaceBirds()
        {
            Camera main = Utils.GetMainCamera();
            if (main == null)
            {
                return;
            }
            if (m_hugin != null)
            {
                KeepFlying(m_hugin);
                Place(m_hugin, main);
            }
            if (m_munin != null)
            {
                KeepFlying(m_munin);
                Place(m_munin, main);
            }
            if (m_birdCam != null)
            {
                m_birdCam.fieldOfView = main.fieldOfView;
            }
        }

        /// <summary>Up and to the right in front of the camera, Munin a little further in than Hugin.</summary>
        private static void Place(Bird b, Camera cam)
        {
            float halfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * Depth;
            // A near-zero aspect falls back to 16:9.
            float halfW = halfH * (cam.aspect > 0.1f ? cam.aspect : 16f / 9f);
            // In camera space, 9 m ahead: Hugin at 82% across and 62% up, Munin at 60% and 58%.
            Vector3 goal = new Vector3((b.Munin ? 0.6f : 0.82f) * halfW, (b.Munin ? 0.58f : 0.62f) * halfH, Depth);

            Transform ct = cam.transform;
            Vector3 spot = ct.position + ct.rotation * goal;
            Vector3 toCam = ct.position - spot;
            toCam.y = 0f;
            if (toCam.sqrMagnitude > 0.01f)
            {
                // Whichever way round the mesh sits, their head comes out turned slightly towards the middle.
                b.Go.transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(0f, b.Yaw + (b.Munin ? 15f : -15f), 0f);
            }
            // Set after the rotation, which it uses, so the measured mesh centre lands exactly on
            // the spot.
            b.Go.transform.position = spot - b.Go.transform.rotation * (b.Centre * b.Size);

            if (Pictures.MeshBounds(b.Go, out Bounds box) && box.size.y > 0.01f)
            {
                // Size and centre settle over the frames as the animation moves the mesh.
                float want = ScreenHeight * halfH;
                float natural = Mathf.Max(box.size.y, box.size.x * 0.6f);
                float target = Mathf.Clamp(want / natural, 0.85f, 1.15f);
                if (Mathf.Abs(target - 1f) > 0.03f)
                {
                    b.Size = Mathf.Clamp(b.Size * Mathf.Lerp(1f, target, 0.5f), 0.02f, 3f);
                    b.Go.transform.localScale = Vector3.one * b.Size;
                }
                b.Height = box.size.y / Mathf.Max(0.01f, b.Size);

                Vector3 off = Vector3.ClampMagnitude(box.center - spot, halfH);
                b.Centre += Quaternion.Inverse(b.Go.transform.rotation) * off / Mathf.Max(0.01f, b.Size) * 0.3f;
            }
        }

        /// <summary>
        /// A camera that sees only the render layer, drawn over the main one, lit by its own key, rim and
        /// fill lights without shadows.
        /// </summary>
        private void EnsureBirdCamera(Camera main)
        {
            if (m_birdCam != null)
            {
                // Re-parented when the main camera has changed, so it keeps following the view.
                if (m_birdCam.transform.parent != main.transform)
                {
                    m_birdCam.transform.SetParent(main.transform, false);
                }
                return;
            }

            GameObject cgo = new GameObject("StoryRavenCamera");
            cgo.transform.SetParent(main.transform, false);
            m_birdCam = cgo.AddComponent<Camera>();
            // Clearing only depth lets it draw over the main camera's picture.
            m_birdCam.clearFlags = CameraClearFlags.Depth;
            m_birdCam.cullingMask = 1 << Plugin.RenderLayer.Value;
            m_birdCam.depth = main.depth + 5f;
            m_birdCam.nearClipPlane = 0.2f;
            m_birdCam.farClipPlane = 40f;
            m_birdCam.fieldOfView = main.fieldOfView;
            m_birdCam.allowHDR = false;
            m_birdCam.allowMSAA = false;

            GameObject keyGo = new GameObject("StoryRavenLight");
            keyGo.transform.SetParent(transform, false);
            keyGo.transform.rotation = Quaternion.Euler(40f, -30f, 0f);
            m_birdLight = keyGo.AddComponent<Light>();
            m_birdLight.type = LightType.Directional;
            m_birdLight.intensity = 1.6f;
            m_birdLight.color = new Color(1f, 0.96f, 0.88f);
            m_birdLight.cullingMask = 1 << Plugin.RenderLayer.Value;
            m_birdLight.shadows = LightShadows.None;

            GameObject rimGo = new GameObject("StoryRavenRim");
            rimGo.transform.SetParent(keyGo.transform, false);
            // Turned 180° from the key light, so it lights the raven from behind.
            rimGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Light rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Directional;
            rim.intensity = 1.5f;
            rim.color = new Color(0.7f, 0.82f, 1f);
            rim.cullingMask = 1 << Plugin.RenderLayer.Value;
            rim.shadows = LightShadows.None;

            GameObject fillGo = new GameObject("StoryRavenFill"); // softens the shadow side
            fillGo.transform.SetParent(cgo.transform, false);
            fillGo.transform.localRotation = Quaternion.Euler(10f, 0f, 0f);
            Light fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.intensity = 0.9f;
            fill.color = new Color(0.85f, 0.85f, 0.95f);
            fill.cullingMask = 1 << Plugin.RenderLayer.Value;
            fill.shadows = LightShadows.None;
        }

        private void RemoveBird(Bird b)
        {
            if (b.Go != null)
            {
                if (Chat.instance != null)
                {
                    Chat.instance.ClearNpcText(b.Go);
                }
                UnityEngine.Object.Destroy(b.Go);
            }
            if (b == m_hugin)
            {
                m_hugin = null;
            }
            if (b == m_munin)
            {
                m_munin = null;
            }
        }

        private void RemoveBirds()
        {
            if (m_hugin != null)
            {
                RemoveBird(m_hugin);
            }
            if (m_munin != null)
            {
                RemoveBird(m_munin);
            }
            // With no raven left, the next queued line can start at once.
            m_lineLeft = 0f;
        }

        /// <summary>
        /// Dev helper for testing: `surfstory` reads the state, `surfstory reset` puts it back at the start,
        /// `portal` puts the portal down now, `hugin` and `munin` skip ahead, `next` says the next line now.
        /// </summary>
        public static string Command(Player p, string[] args)
        {
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";

            if (sub == "reset")
            {
                Set(p, StageKey, StageNone);
                Set(p, EpisodeKey, 0);
                Set(p, BurstKey, 0);
                if (Instance != null)
                {
                    Instance.RemoveBirds();
                    Instance.m_queue.Clear();
                    Instance.RemovePortal();
                    Instance.m_playTime = 0f;
                }
                return "Story reset: the strange portal comes again after a while.";
            }
            if (sub == "portal")
            {
                Set(p, StageKey, StageNone);
                if (Instance != null)
                {
                    // No grace: put the portal in front of the player now so it can be seen and stepped through.
                    Instance.RemovePortal();
                    // Large play time and a 20 s hold: if placing fails, the usual placing tries
                    // again soon, from wherever the player is.
                    Instance.m_playTime = 99999f;
                    Instance.m_nextPortalLook = Time.time + 20f;
                    if (!Instance.SpawnPortalNow(p))
                    {
                        return "Couldn't place the strange portal here. Try in the open.";
                    }
                }
                return Plugin.RavenStory.Value
                    ? "A strange portal stands in front of you."
                    : "A strange portal stands in front of you (Raven Story is off in the config, so it won't do anything).";
            }
            if (sub == "hugin")
            {
                Set(p, StageKey, StageHugin);
                // Moves the saved start back by the given days. Two days at 1800 s a day puts it
                // 3600 s earlier.
                Set(p, AwakeKey, Now - ((args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float days) ? days : 0f) * DayLength)); // extra days as if already awake that long
                if (Instance != null)
                {
                    Instance.m_nextTalk = 1f;
                }
                return "Hugin is on his way.";
            }
            if (sub == "munin")
            {
                Set(p, StageKey, StageMunin);
                // Negative episodes become 0.
                Set(p, EpisodeKey, args.Length > 2 && int.TryParse(args[2], out int ep) ? Mathf.Max(0, ep) : 0);
                Set(p, BurstKey, 0);
                if (Instance != null)
                {
                    Instance.m_nextTalk = 1f;
                }
                return "Hugin and Munin are on their way.";
            }
            if (sub == "next")
            {
                if (Instance != null)
                {
                    Instance.m_nextTalk = 0f;
                }
                return "Next line now.";
            }

            return "Story stage " + Stage(p) + ", " + DaysAwake(p).ToString("0.00") + " days awake, episode " + GetInt(p, EpisodeKey) + " burst " + GetInt(p, BurstKey) + ". " +
                   "surfstory [reset | portal | hugin [days awake] | munin [episode] | next]";
        }
    }
}
