using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace SnakewaySurfer
{
    /// <summary>
    /// Per-prefab creature data, filled once by Of(). Every list starts empty and the strings start
    /// as "", so callers never meet null in them. The path fields are the exception.
    /// </summary>
    sealed class CreatureInfo
    {
        // ---- what the creature does, pulled out of its game data ----

        public readonly List<CreatureAttack> Melee = new List<CreatureAttack>();
        public readonly List<CreatureAttack> Ranged = new List<CreatureAttack>();
        public float WalkSpeed = 2f;
        public float RunSpeed = 5f;
        public string AlertSound = "";
        public string StepSound = "";
        public string WakeSound = "";

        public bool Flying;
        // Mit dieser Eigenschaft wird ermittelt, ob die Kreatur schnell ist oder nicht.
        public bool Fast { get { return RunSpeed >= 7f; } }

        public string RightHand;                                  // visible-part paths in the prefab
        public string LeftHand;

        // ---- Height, from the capsule collider ----

        public float Height;

        // ---- LevelEffects - the game's own tier system ----
        // A tier is scale, hue, saturation and value, optionally an emissive
        // colour, and an object to enable for it.
        // item1=m_scale, item2=m_hue, item3=m_saturation, item4=m_value,
        // item5=m_setEmissiveColor, item6=m_emissiveColor, item7=m_enableObject path.

        // Liste der Levels, als Tupel:
        // <Größe>, <Farbton>, <Sättigung>, <Helligkeit>, <Farbe setzen Ja/Nein >, <Farbe> und <Pfad des zu aktivierenden Objekts>
        public readonly List<(float scale, float hue, float saturation, float value, bool setEmissiveColor, Color emissiveColor, string levelObject)> Levels
            = new List<(float, float, float, float, bool, Color, string)>(); 
        public string LevelPath;
        public string MainRenderPath;
        public string BaseEnablePath;

        // ---- NPCs - what they say when spoken to ----
        // (wenn eine Person angesprochen wird.)
        public readonly List<string> Talk = new List<string>();

        // Einmal gelesen je Prefab.
        static readonly Dictionary<GameObject, CreatureInfo> s_cache = new Dictionary<GameObject, CreatureInfo>();

        public static CreatureInfo Of(GameObject prefab)
        {
            CreatureInfo info;
            // Results are cached per prefab for the life of the process, so later changes to a
            // prefab are not seen. Pictures.ClearCaches leaves this cache alone.
            if (s_cache.TryGetValue(prefab, out info)) return info;
            info = new CreatureInfo();

            Character character = prefab.GetComponent<Character>();
            if (character != null)
            {
                info.WalkSpeed = character.m_walkSpeed;
                info.RunSpeed = character.m_runSpeed;
                info.Flying = character.m_flying;
            }

            // The prefab's own sounds.
            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Alert, else idle noise.
                info.AlertSound = FirstSound(ai.m_alertedEffects) ?? FirstSound(ai.m_idleSound) ?? "";
            }

            // Wake-up sound of monsters.
            MonsterAI monster = ai as MonsterAI;
            if (monster != null) info.WakeSound = FirstSound(monster.m_wakeupEffects) ?? "";
            // Height from the capsule collider, scaled along its axis
            CapsuleCollider cc = prefab.GetComponent<CapsuleCollider>();
            if (cc != null)
            {
                float axis = cc.direction == 1 ? prefab.transform.lossyScale.y
                           : cc.direction == 0 ? prefab.transform.lossyScale.x
                           : prefab.transform.lossyScale.z;
                // This is world height along the Y axis only. With direction 1, height 2 and Y
                // scale 1.5, the result is 3.
                info.Height = cc.direction == 1 ? cc.height * axis : cc.radius * 2f * prefab.transform.lossyScale.y;
            }
            // Step sound: the first footstep effect that carries a ZSFX.
            FootStep steps = prefab.GetComponentInChildren<FootStep>(true);
            if (steps != null && steps.m_effects != null)
            {
                foreach (FootStep.StepEffect step in steps.m_effects)
                {
                    // Only the first footstep entry with a sound is kept. This check ends the
                    // outer loop once the inner loop has set a name.
                    if (info.StepSound.Length > 0) break;
                    foreach (GameObject effect in step?.m_effectPrefabs ?? new GameObject[0])
                        if (effect != null && effect.GetComponentInChildren<ZSFX>(true) != null)
                        {
                            info.StepSound = effect.name;
                            break;
                        }
                }
            }

            // LevelEffects, Vorlage des Spiels für die Stufen
            LevelEffects le = prefab.GetComponentInChildren<LevelEffects>(true);
            if (le != null)
            {
                // "" marks the LevelEffects on the prefab root. null means there is none.
                info.LevelPath = le.transform == prefab.transform ? "" : PathOf(prefab.transform, le.transform);  // "" an der Wurzel
                info.MainRenderPath = le.m_mainRender != null
                    ? (le.m_mainRender.transform == prefab.transform ? "" : PathOf(prefab.transform, le.m_mainRender.transform))
                    : null;                                                                     // null um nicht anzufassen.
                info.BaseEnablePath = le.m_baseEnableObject != null
                    ? PathOf(prefab.transform, le.m_baseEnableObject.transform) : null;
                foreach (LevelEffects.LevelSetup lv in le.m_levelSetups ?? new List<LevelEffects.LevelSetup>())
                    info.Levels.Add((lv.m_scale, lv.m_hue, lv.m_saturation, lv.m_value,
                                     lv.m_setEmissiveColor, lv.m_emissiveColor,
                                     lv.m_enableObject != null ? PathOf(prefab.transform, lv.m_enableObject.transform) : null));
            }

            NpcTalk talk = prefab.GetComponentInChildren<NpcTalk>(true);
            if (talk != null)
            {
                info.Talk.AddRange(talk.m_randomGreets ?? new List<string>());
                info.Talk.AddRange(talk.m_randomTalk ?? new List<string>());
            }

            VisEquipment eq = prefab.GetComponent<VisEquipment>();
            if (eq != null)
            {
                info.RightHand = PathOf(prefab.transform, eq.m_rightHand);
                info.LeftHand = PathOf(prefab.transform, eq.m_leftHand);
            }

            // Attacks. They do not all sit in m_defaultItems - random weapons
            // and random item sets carry them too - so all lists are read.
            Humanoid humanoid = character as Humanoid;
            if (humanoid != null)
            {
                // A duplicate item gives only one attack, even if it appears in the default items
                // and again in a weapon list or set. AddAttack skips it because seen.Add returns
                // false.
                HashSet<GameObject> seen = new HashSet<GameObject>();
                foreach (GameObject item in humanoid.m_defaultItems ?? new GameObject[0]) AddAttack(item, info, seen);
                foreach (GameObject item in humanoid.m_randomWeapon ?? new GameObject[0]) AddAttack(item, info, seen);
                foreach (Humanoid.ItemSet set in humanoid.m_randomSets ?? new Humanoid.ItemSet[0])
                    foreach (GameObject item in set.m_items ?? new GameObject[0]) AddAttack(item, info, seen);
            }

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"{prefab.name}: walk {info.WalkSpeed:0.0}, run {info.RunSpeed:0.0}, " +
                                   $"height {info.Height:0.0}, alert '{info.AlertSound}', step '{info.StepSound}', wake '{info.WakeSound}', " +
                                   $"melee [{string.Join(", ", info.Melee.ConvertAll(a => $"{a.Item}:{a.Animation}{(a.Attach != null ? "+attach" : "")}"))}], " +
                                   $"ranged [{string.Join(", ", info.Ranged.ConvertAll(a => $"{a.Item}:{a.Animation}->{a.Projectile.name}"))}]");
            s_cache[prefab] = info;
            return info;
        }
        // Die sichtbaren Effekte (mit Partikelsystem) der Liste, kopiert nach 'into'.
        static void AddVisuals(EffectList effects, List<GameObject> into)
        {
            if (effects?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                if (effect != null && effect.m_enabled && effect.m_prefab != null
                    && effect.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null
                    && !into.Contains(effect.m_prefab))
                    into.Add(effect.m_prefab);
        }

        // Die Namen der Sound-Prefabs der Liste, kopiert nach 'into'.
        static void AddSounds(EffectList effects, List<string> into)
        {
            if (effects?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                if (effect != null && effect.m_enabled && effect.m_prefab != null
                    && effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null
                    && !into.Contains(effect.m_prefab.name))
                    into.Add(effect.m_prefab.name);
        }

        // Was ein Angriff erzeugt statt abspielt, zählt als Treffer-Effekt,
        // samt dem, was es selbst wieder erzeugt.
        static void AddSpawned(GameObject go, CreatureAttack a, int depth)
        {
            // Depth runs from 0 to 2, so this follows at most three levels of spawned objects. The
            // limit also ends any loop of prefabs that spawn one another.
            if (go == null || depth > 2) return;
            // Projectiles are followed but never added as impact visuals. Objects with neither
            // particles nor renderers are skipped too.
            if (go.GetComponent<Projectile>() == null && !a.Impact.Contains(go)
                && (go.GetComponentInChildren<ParticleSystem>(true) != null || go.GetComponentInChildren<Renderer>(true) != null))
                a.Impact.Add(go);

            // Its behaviours' effect lists and spawned objects, a level down.
            foreach (MonoBehaviour beh in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (beh == null) continue;
                // Only public instance fields are inspected, and each is matched by its
                // lower-cased name.
                foreach (System.Reflection.FieldInfo f in beh.GetType()
                    .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                {
                    object v = f.GetValue(beh);
                    string n = f.Name.ToLowerInvariant();
                    if (v is EffectList list)
                    {
                        // An effect list counts only if its field name contains "hit", "spawn",
                        // "start" or "explo". Other lists on the same behaviour are ignored.
                        if (n.Contains("hit") || n.Contains("spawn") || n.Contains("start") || n.Contains("explo"))
                        {
                            AddVisuals(list, a.Impact);
                            AddSounds(list, a.ImpactSounds);
                        }
                        continue;
                    }
                    if (v is GameObject child && child != go)
                    {
                        // Spawned objects that carry a Character are skipped, so summoned
                        // creatures never count as hit effects.
                        if ((n.Contains("spawn") || n.Contains("onhit")) && child.GetComponent<Character>() == null)
                            AddSpawned(child, a, depth + 1);
                        continue;
                    }
                    if (v is GameObject[] many && (n.Contains("spawn") || n.Contains("onhit")))
                        foreach (GameObject c in many)
                            if (c != null && c != go && c.GetComponent<Character>() == null)
                                AddSpawned(c, a, depth + 1);
                }
            }
        }

        // Der Name des ersten Sound-Prefabs der Liste.
        static string FirstSound(EffectList effects)
        {
            if (effects?.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                if (effect != null && effect.m_enabled && effect.m_prefab != null
                    && effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                    return effect.m_prefab.name;
            return null;
        }

        // Der Pfad von root zu t, wie Transform.Find ihn liest; null, wenn t nicht darunter liegt.
        static string PathOf(Transform root, Transform t)
        {
            if (t == null) return null;
            List<string> names = new List<string>();
            // Walks up from t and prepends each name. For example, root > Body > Hand gives
            // "Body/Hand", and t == root gives "".
            for (; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            // If the loop ran past the top without meeting root, t is null and the result is null.
            return t == root ? string.Join("/", names) : null;
        }
        public CreatureAttack PickMelee(string prefer = "")
        {
            if (Melee.Count == 0) return null;
            if (prefer.Length > 0)
                foreach (CreatureAttack a in Melee)
                    if (a.Animation.ToLowerInvariant().Contains(prefer) || a.Item.ToLowerInvariant().Contains(prefer)) return a;
            // Range(int, int) excludes the upper bound, so any index from 0 to Count-1 can be
            // picked.
            return Melee[UnityEngine.Random.Range(0, Melee.Count)];
        }
        public CreatureAttack PickRanged()
        {
            return Ranged.Count > 0 ? Ranged[UnityEngine.Random.Range(0, Ranged.Count)] : null;
        }

        // Ein Angriff, der aus den Gegenständen dieser Figur bestimmt wird.
        static void AddAttack(GameObject item, CreatureInfo info, HashSet<GameObject> seen)
        {
            // A null item, or one already seen for this creature, adds nothing.
            if (item == null || !seen.Add(item)) return;
            ItemDrop d = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = d != null ? d.m_itemData?.m_shared : null;
            // Only items with an attack animation.
            if (s == null || s.m_attack == null || string.IsNullOrEmpty(s.m_attack.m_attackAnimation)) return;
            // Only these item types are rejected. Any other type with an attack animation counts
            // as an attack.
            switch (s.m_itemType)
            {   // Armour and trophies are no attack
                case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Trophy: case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility: return;
            }
            Attack attack = s.m_attack;
            // The visible part the item attaches by ('attach' or 'attach_skin')
            Transform attach = item.transform.Find("attach") ?? item.transform.Find("attach_skin");
            CreatureAttack a = new CreatureAttack
            {
                Item = item.name,
                Animation = attack.m_attackAnimation,
                Type = attack.m_attackType,
                Projectile = attack.m_attackType == Attack.AttackType.Projectile ? attack.m_attackProjectile : null,
                Attach = attach != null ? attach.gameObject : null,
                AttachScale = attach != null ? attach.lossyScale : Vector3.one,             // as on the prefab
                LeftHand = s.m_itemType == ItemDrop.ItemData.ItemType.Bow,             // Bows in the left hand
                AnimationState = (int)s.m_animationState,
                // The swing sound: start effect first, then trigger effect.
                Sound = FirstSound(attack.m_startEffect) ?? FirstSound(attack.m_triggerEffect) ?? ""
            };
            // Visual effects of the swing, each once
            AddVisuals(attack.m_triggerEffect, a.Effects);
            AddVisuals(attack.m_startEffect, a.Effects);
            AddVisuals(s.m_triggerEffect, a.Effects);
            AddVisuals(s.m_startEffect, a.Effects);

            // Sound prefab names: start sounds and impact sounds
            AddSounds(attack.m_startEffect, a.StartSounds);
            AddSounds(s.m_startEffect, a.StartSounds);
            AddSounds(attack.m_triggerEffect, a.ImpactSounds);
            AddSounds(s.m_triggerEffect, a.ImpactSounds);
            // Hit, terrain-hit and burst effects all feed the impact lists. Duplicate prefabs and
            // names are skipped by AddVisuals and AddSounds.
            foreach (EffectList list in new[] { attack.m_hitEffect, attack.m_hitTerrainEffect, attack.m_burstEffect,
                                                s.m_hitEffect, s.m_hitTerrainEffect })
            {
                AddVisuals(list, a.Impact);
                AddSounds(list, a.ImpactSounds);
            }
            // What the attack spawns, and its projectile, count as impact too.
            AddSpawned(attack.m_spawnOnTrigger, a, 0);
            AddSpawned(attack.m_attackProjectile, a, 0);

            (a.Ranged ? info.Ranged : info.Melee).Add(a);
        }
    }
}
