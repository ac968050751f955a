/*
 * Implements a console toggle that spawns the minigame's rendering of a looked-at creature beside
 * that creature and keeps the two in step. Run either tears down the single live instance held in
 * s_active, or picks a target, finds its prefab and creates a host object whose Setup builds and
 * arms the copy. Each LateUpdate then moves the copy to the real creature's right, mirrors its
 * animator and logs both every three seconds. This lasts until the real creature is gone or Life
 * seconds pass, and OnDestroy then frees s_active for the next Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>
    /// surfcompare: put a copy of what the minigame does with a creature right beside the real one, and log both.
    /// </summary>
    internal sealed class Compare : MonoBehaviour
    {
        /// <summary>
        /// Seconds the copy lives before LateUpdate destroys it; Run's message also quotes this
        /// value.
        /// </summary>
        private const float Life = 90f;

        /// <summary>
        /// Run reads this to choose between starting and stopping a comparison, and OnDestroy
        /// clears it.
        /// </summary>
        private static Compare s_active;
        private Character m_real;
        private Animator m_realAnim;
        private Animator m_picAnim;
        private GameObject m_picture;
        private Transform m_holder;
        private float m_life = Life;
        private float m_offset;
        /// <summary>
        /// Starts at zero, so the first LateUpdate logs a 'now' line at once; after that it is
        /// reset to 3 s.
        /// </summary>
        private float m_logTimer;

        /// <summary>
        /// Setup fills this once; LateUpdate and Log both read it.
        /// </summary>
        private readonly List<(string, AnimatorControllerParameterType)> m_params = new List<(string, AnimatorControllerParameterType)>();

        public static void Run(Terminal terminal)
        {
            // A second run takes the first one down instead of stacking copies up.
            if (s_active != null)
            {
                // Destroy is deferred to the end of the frame, so s_active is cleared straight
                // away rather than waiting for OnDestroy.
                UnityEngine.Object.Destroy(s_active.gameObject);
                s_active = null;
                terminal.AddString("surfcompare: off.");
                return;
            }

            Character character = Target();
            if (character == null)
            {
                terminal.AddString("surfcompare: look at a creature within " + 40 + " m first.");
                return;
            }

            // The prefab is found by the live object's prefab name; without a ZNetScene the lookup
            // is skipped.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(character.gameObject))
                : null;
            if (prefab == null)
            {
                terminal.AddString("surfcompare: couldn't find that creature's prefab.");
                return;
            }

            GameObject host = new GameObject("SurfCompare");
            // AddComponent and Setup run in the same call, so every field is filled before the
            // first LateUpdate.
            Compare compare = host.AddComponent<Compare>();
            compare.Setup(character, prefab);
            s_active = compare;
            terminal.AddString("surfcompare: the minigame's " + prefab.name + " is beside the real one for " + Life + " s (type surfcompare again to remove it). Details in the log.");
        }

        /// <summary>
        /// Returns the non-player character nearest the centre of view, limited to 40 m from the
        /// camera and 25° from its forward direction. The lowest score of angle + 0.2 × distance
        /// wins, so one at 10° and 30 m (16) beats one at 20° and 5 m (21). Returns null when there
        /// is no main camera or no candidate.
        /// </summary>
        private static Character Target()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return null;
            }
            Character best = null;
            float bestScore = Mathf.Infinity;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player)
                {
                    continue;
                }
                Vector3 toward = c.GetCenterPoint() - cam.transform.position;
                float distance = toward.magnitude;
                if (distance > 40f)
                {
                    continue;
                }
                float angle = Vector3.Angle(cam.transform.forward, toward);
                if (angle > 25f)
                {
                    continue;
                }
                float score = angle + distance * 0.2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// The Templates child is made inactive before anything goes into it, so whatever
        /// Pictures.MakePicture puts under m_holder stays inactive in the hierarchy. The visible
        /// copy is instantiated straight under the host, and destroying the host removes both.
        /// </summary>
        private void Setup(Character real, GameObject prefab)
        {
            m_real = real;
            m_realAnim = real.GetComponentInChildren<Animator>();

            GameObject templates = new GameObject("Templates");
            templates.SetActive(false);
            templates.transform.SetParent(transform, false);
            m_holder = templates.transform;

            CreatureInfo info = CreatureInfo.Of(prefab);
            GameObject template = Pictures.MakePicture(prefab, m_holder, real.gameObject.layer);
            m_picture = Instantiate(template, transform, false);
            // Scale is copied before Arm runs, because Arm reads the copy's localScale.x to size
            // the weapon.
            m_picture.transform.localScale = real.transform.localScale;
            // The offset grows with height but never drops below 1.5 m: height 0.5 gives 1.3, so
            // 1.5 is used, while height 4 gives 3.4.
            m_offset = Mathf.Max(1.5f, info.Height * 0.6f + 1f);
            m_picAnim = m_picture.GetComponentInChildren<Animator>();
            // A melee attack is preferred and a ranged one is the fallback; with neither, the copy
            // stays unarmed.
            CreatureAttack move = info.PickMelee("") ?? info.PickRanged();
            if (move != null)
            {
                Arm(m_picture, info, move);
            }

            // The real creature's animator parameters (all but triggers) are copied across every frame.
            if (m_realAnim != null)
            {
                // Moves started by a trigger reach the copy only through the state cross-fade in
                // LateUpdate.
                foreach (AnimatorControllerParameter param in m_realAnim.parameters)
                {
                    if (param.type != AnimatorControllerParameterType.Trigger)
                    {
                        m_params.Add((param.name, param.type));
                    }
                }
            }

            Place();
            Log(info, "start");
        }

        /// <summary>
        /// Attaches the attack's Attach model to the left or right hand bone named by info. It
        /// returns without change when there is no model, no hand name, or Transform.Find cannot
        /// reach the bone from the creature's root.
        /// </summary>
        private void Arm(GameObject creature, CreatureInfo info, CreatureAttack attack)
        {
            string hand = attack.LeftHand ? info.LeftHand : info.RightHand;
            if (attack.Attach == null || string.IsNullOrEmpty(hand))
            {
                return;
            }
            Transform bone = creature.transform.Find(hand);
            if (bone == null)
            {
                return;
            }
            GameObject model = Pictures.MakePicture(attack.Attach, m_holder, creature.layer);
            GameObject weapon = UnityEngine.Object.Instantiate(model, bone, false);
            weapon.transform.localPosition = Vector3.zero;
            weapon.transform.localRotation = Quaternion.identity;
            // Undo the bone's own scale so the weapon ends up at its intended size.
            Vector3 want = attack.AttachScale * creature.transform.localScale.x;
            // AttachScale (1,1,1) on a creature of scale 2 wants size 2, and a bone with lossy
            // scale 0.01 then gives a local scale of 200. The 0.0001 floor prevents division by
            // zero on a collapsed axis.
            Vector3 parent = bone.lossyScale;
            weapon.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.0001f, Mathf.Abs(parent.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(parent.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(parent.z)));
        }

        private void Place()
        {
            Transform source = m_real.transform;
            m_picture.transform.SetPositionAndRotation(
                source.position + source.right * m_offset,
                source.rotation);
        }

        /// <summary>
        /// Runs after Update each frame, so the copy follows the real creature's latest position
        /// and animator values. Destroying here fires OnDestroy, which clears s_active.
        /// </summary>
        private void LateUpdate()
        {
            m_life -= Time.deltaTime;
            if (m_real == null || m_life <= 0f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Place();
            if (m_realAnim != null && m_picAnim != null)
            {
                foreach ((string name, AnimatorControllerParameterType type) in m_params)
                {
                    switch (type)
                    {
                        case AnimatorControllerParameterType.Float:
                            m_picAnim.SetFloat(name, m_realAnim.GetFloat(name));
                            break;
                        case AnimatorControllerParameterType.Int:
                            m_picAnim.SetInteger(name, m_realAnim.GetInteger(name));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            m_picAnim.SetBool(name, m_realAnim.GetBool(name));
                            break;
                    }
                }
                AnimatorStateInfo want = m_realAnim.GetCurrentAnimatorStateInfo(0);
                AnimatorStateInfo have = m_picAnim.GetCurrentAnimatorStateInfo(0);
                // Cross-fades only when layer 0's states differ and the copy is not already
                // mid-transition, so the fade is not restarted every frame. Passing normalizedTime
                // lets the copy join at the same point in the clip.
                if (want.fullPathHash != have.fullPathHash && !m_picAnim.IsInTransition(0))
                {
                    m_picAnim.CrossFade(want.fullPathHash, 0.15f, 0, want.normalizedTime);
                }
                m_picAnim.speed = m_realAnim.speed;
            }
            m_logTimer -= Time.deltaTime;
            if (m_logTimer <= 0f)
            {
                // With Life at 90 s, this gives about thirty 'now' lines per comparison.
                m_logTimer = 3f;
                Log(null, "now");
            }
        }

        /// <summary>
        /// Logs the sizes, animation clips and animator parameters of the real creature and its copy in one line.
        /// </summary>
        private void Log(CreatureInfo info, string when)
        {
            StringBuilder m = new StringBuilder();
            m.Append("[surfcompare] " + m_real.name + " " + when + ": ");
            if (info != null)
            {
                // The logged shrink factor for Height 2.5 with Monster Height 1.0 is 0.40. Any
                // Height at or below 0.3 shows 1, and the factor never exceeds 1.
                m.Append(string.Format("minigame height {0:0.00} (Monster Height {1:0.0} shrinks it x{2:0.00}), walk {3:0.0} run {4:0.0}; ",
                    info.Height, Plugin.MonsterHeight.Value, info.Height > 0.3f ? Mathf.Min(1f, Plugin.MonsterHeight.Value / info.Height) : 1f, info.WalkSpeed, info.RunSpeed));
            }
            m.Append(string.Format("real scale {0:0.00} level {1}", m_real.transform.lossyScale.x, m_real.GetLevel()));
            CapsuleCollider col = m_real.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                m.Append(string.Format(" collider h {0:0.00}", col.height * m_real.transform.lossyScale.y));
            }
            Bounds realSize;
            if (Pictures.MeshBounds(m_real.gameObject, out realSize))
            {
                m.Append(string.Format(" render h {0:0.00} w {1:0.00}", realSize.size.y, realSize.size.x));
            }
            // The feet (the mesh floor's height above the transform's own position) are logged for both.
            Bounds picSize;
            if (Pictures.MeshBounds(m_picture, out picSize))
            {
                Bounds realMesh;
                bool hasReal = Pictures.MeshBounds(m_real.gameObject, out realMesh);
                // Feet are the mesh bottom minus the transform's y, so a negative value means the
                // mesh reaches below its pivot. The real creature's value is 0 when its bounds
                // cannot be measured.
                m.Append(string.Format("; picture render h {0:0.00} w {1:0.00}, feet {2:+0.00;-0.00} vs real {3:+0.00;-0.00}", picSize.size.y, picSize.size.x, picSize.min.y - m_picture.transform.position.y, hasReal ? realMesh.min.y - m_real.transform.position.y : 0f));
            }
            m.Append(string.Format("; anim real {0} speed {1:0.00}, picture {2}", Clips(m_realAnim), m_realAnim != null ? m_realAnim.speed : 0f, Clips(m_picAnim)));
            if (m_realAnim != null)
            {
                List<string> values = new List<string>();
                foreach ((string name, AnimatorControllerParameterType type) in m_params)
                {
                    // Any entry that is neither Int nor Float can only be a Bool, since Setup
                    // dropped the triggers.
                    values.Add(type == AnimatorControllerParameterType.Int
                        ? name + "=" + m_realAnim.GetInteger(name)
                        : type == AnimatorControllerParameterType.Float
                            ? name + "=" + m_realAnim.GetFloat(name).ToString("0.00")
                            : name + "=" + m_realAnim.GetBool(name));
                }
                m.Append("; real params " + string.Join(" ", values));
            }
            Plugin.Log.LogInfo(m.ToString());
        }

        /// <summary>
        /// Joins layer 0's current clips as name(weight) with '+'. Returns 'none' when there is no
        /// animator and '?' when the animator has no clip playing.
        /// </summary>
        private static string Clips(Animator anim)
        {
            if (anim == null)
            {
                return "none";
            }
            List<string> names = new List<string>();
            foreach (AnimatorClipInfo clip in anim.GetCurrentAnimatorClipInfo(0))
            {
                names.Add(clip.clip.name + "(" + clip.weight.ToString("0.0") + ")");
            }
            return names.Count > 0 ? string.Join("+", names) : "?";
        }

        private void OnDestroy()
        {
            // Only the registered instance clears s_active, so destroying an older instance cannot
            // wipe a newer one's record.
            if (s_active == this)
            {
                s_active = null;
            }
        }
    }
}
