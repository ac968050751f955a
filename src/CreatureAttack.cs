/*
 * Plain data for one minigame attack with two derived flags: Area follows Type, while Ranged
 * depends only on whether a Projectile is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>One attack a creature can make in the minigame.</summary>
    internal sealed class CreatureAttack
    {
        public Attack.AttackType Type;
        public GameObject Projectile;
        public GameObject Attach;
        public bool LeftHand;
        public int AnimationState;
        public string Item = "";
        public string Animation = "";
        public Vector3 AttachScale = Vector3.one;
        public string Sound = "";
        public readonly List<GameObject> Effects = new List<GameObject>();
        public readonly List<GameObject> Impact = new List<GameObject>();
        public readonly List<string> StartSounds = new List<string>();
        public readonly List<string> ImpactSounds = new List<string>();

        public bool Area
        {
            get { return Type == Attack.AttackType.Area; }
        }

        /// <summary>
        /// Independent of Type: any attack with a Projectile counts as ranged.
        /// </summary>
        public bool Ranged
        {
            get { return Projectile != null; }
        }
    }
}
