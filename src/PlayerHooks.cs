/*
 * Harmony patches that, while SurfGame.Active is set, change how the local player looks, animates
 * and takes input, and hand the camera to the run. IsSurfer is the shared gate for the
 * per-character patches. Menu and chat updates are skipped outright during a run. RefreshHelmet
 * re-runs the equipment setup so the helmet postfix is checked again against the current run
 * state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SnakewaySurfer
{
    internal static class PlayerHooks
    {
        /// <summary>
        /// Remote players and other characters fail the local-player check and keep their normal
        /// behaviour.
        /// </summary>
        private static bool IsSurfer(Character c)
        {
            return SurfGame.Active != null && c != null && c == Player.m_localPlayer;
        }

        /// <summary>
        /// Passing false for isRagdoll lets CircletPatch's postfix apply the circlet.
        /// </summary>
        public static void RefreshHelmet(Player player)
        {
            if (player != null && player.m_visEquipment != null)
                player.SetupVisEquipment(player.m_visEquipment, false);
        }

        // Helmet slot shows the configured circlet item during a run.
        [HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment))]
        static class CircletPatch
        {
            static void Postfix(Player __instance, VisEquipment visEq, bool isRagdoll)
            {
                // Ragdolls keep the game's own helmet.
                if (isRagdoll || !IsSurfer(__instance) || visEq == null) return;
                // An empty or whitespace-only config value leaves the game's helmet choice in
                // place.
                var item = Plugin.CircletItem.Value.Trim();
                if (item.Length > 0)
                    visEq.SetHelmetItem(item.GetStableHashCode());
            }
        }

        // Run in place: force the run animation every frame the
        // character processes walking.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        static class RunInPlacePatch
        {
            static void Postfix(Character __instance)
            {
                // RunningInPlace is a separate flag, so a run can be active without forcing the
                // run animation.
                if (!SurfGame.RunningInPlace || !IsSurfer(__instance)) return;
                if (__instance.m_zanim == null) return;
                // The animator gets full run speed with zero sideways speed and grounded set, so
                // it plays a straight-ahead run while SetControlsPatch zeroes movement input.
                __instance.m_zanim.SetFloat(Character.s_forwardSpeed, __instance.m_runSpeed);
                __instance.m_zanim.SetFloat(Character.s_sidewaySpeed, 0f);
                __instance.m_zanim.SetBool(Character.s_onGround, true);
            }
        }

        // Block ALL in-game control input while a run is active (WASD, space,
        // attack, etc.).
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        static class TakeInputPatch
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // The postfix overwrites whatever the game computed, so input is refused whatever
                // the game's own checks returned.
                if (IsSurfer(__instance)) __result = false;
            }
        }

        // Belt & suspenders: zero every movement/action input too.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class SetControlsPatch
        {
            static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
                ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
                ref bool run, ref bool autoRun, ref bool dodge)
            {
                // As a prefix, the zeroed values are what the original SetControls receives.
                if (!IsSurfer(__instance)) return;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = crouch = run = autoRun = dodge = false;
            }
        }

        // Pause menu and chat cannot open mid-run.
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        static class MenuPatch
        {
            /// <summary>
            /// Returning false skips Menu.Update for as long as a run is active.
            /// </summary>
            static bool Prefix() { return SurfGame.Active == null; }
        }
        [HarmonyPatch(typeof(Chat), nameof(Chat.Update))]
        static class ChatPatch
        {
            static bool Prefix(object __instance)
            {
                return !(SurfGame.Active != null && __instance is Chat);
            }
        }

        // Drive the game camera during a run, after the game's own update.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        static class GameCameraPatch
        {
            /// <summary>
            /// Running after LateUpdate lets the run's camera settings override the game's own
            /// camera placement. Outside a run the call does nothing.
            /// </summary>
            static void Postfix() { SurfGame.Active?.ApplyGameCamera(); }
        }
    }
}
