/*
 * Moves and hurts a player as one networked action. A Harmony postfix on PlayerAvatar.Start adds a
 * PlayerTeleportHelper to each avatar that lacks one, so the static triggers can find it and send
 * an RPC through the avatar's PhotonView. The RPC is accepted only from the master. It moves the
 * physics body on the host, snaps the avatar's transforms and cached positions on every client,
 * and resets the controller and camera on the victim's own client. Damage is applied only on the
 * host. The impulse variant runs the same steps and then shoves the local victim.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    [HarmonyLib.HarmonyPatch(typeof(PlayerAvatar), "Start")]
    internal static class PlayerAvatar_Start_Patch
    {
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (__instance != null && __instance.GetComponent<PlayerTeleportHelper>() == null)
                    __instance.gameObject.AddComponent<PlayerTeleportHelper>();
            }
            catch (Exception e) { Plugin.Log.LogError($"[Snatcher] PlayerAvatar_Start_Patch error: {e}"); }
        }
    }

    public class PlayerTeleportHelper : MonoBehaviour
    {
        private PhotonView _pv;
        private PlayerAvatar _avatar;

        void Awake()
        {
            _pv = GetComponent<PhotonView>();
            _avatar = GetComponent<PlayerAvatar>();
        }

        public static void Trigger(PlayerAvatar player, Vector3 pos, int damage, int enemyIndex)
        {
            PlayerTeleportHelper helper = player.GetComponent<PlayerTeleportHelper>();
            // Does nothing if the avatar has no helper or PhotonView. In singleplayer, the RPC
            // method is called directly with default message info.
            if (helper == null || helper._pv == null) return;
            if (SemiFunc.IsMultiplayer())
                helper._pv.RPC("TeleportAndHurtRPC", RpcTarget.All, pos, damage, enemyIndex);
            else
                helper.TeleportAndHurtRPC(pos, damage, enemyIndex);
        }

        // Hurt + snap to `pos`, then — only on the snatched player's own client — apply the exit impulse.
        public static void TriggerWithImpulse(PlayerAvatar player, Vector3 pos, int damage, int enemyIndex, Vector3 exitImpulse)
        {
            PlayerTeleportHelper helper = player.GetComponent<PlayerTeleportHelper>();
            if (helper == null || helper._pv == null) return;
            if (SemiFunc.IsMultiplayer())
                helper._pv.RPC("TeleportHurtImpulseRPC", RpcTarget.All, pos, damage, enemyIndex, exitImpulse);
            else
                helper.TeleportHurtImpulseRPC(pos, damage, enemyIndex, exitImpulse);
        }

        [PunRPC]
        void TeleportHurtImpulseRPC(Vector3 pos, int damage, int enemyIndex, Vector3 exitImpulse, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // Passes its own info on, so the nested master check sees the same sender.
            TeleportAndHurtRPC(pos, damage, enemyIndex, info);

            // Only the victim's own client applies the local-motion shove.
            if (_avatar == null || !FusionShared.IsLocalPlayer(_avatar)) return;
            try
            {
                _avatar.ForceImpulse(exitImpulse);
            }
            catch { }
        }

        [PunRPC]
        void TeleportAndHurtRPC(Vector3 pos, int damage, int enemyIndex, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            try
            {
                if (_avatar == null) return;

                // Move the player's physics body in the networked (master sim) world.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // Only the host moves the networked physics body and zeroes its velocities, so
                    // no momentum from before the teleport carries over.
                    PhysGrabObject physObj = FusionShared.GetPlayerPhysGrabObject(_avatar);
                    if (physObj != null)
                    {
                        physObj.Teleport(pos, _avatar.transform.rotation);
                        if (physObj.rb != null)
                        {
                            physObj.rb.linearVelocity = Vector3.zero;
                            physObj.rb.angularVelocity = Vector3.zero;
                        }
                    }
                }

                // Snap the rendered avatar + client-position caches.
                _avatar.transform.position = pos;
                FusionShared.SetPlayerClientPosition(_avatar, pos);

                // On the victim's own client, the controller's position, rigidbody velocities and
                // the private VelocityImpulse and positionPrevious fields are reset, so no
                // leftover motion or old previous position remains. The camera is moved with the
                // player.
                if (FusionShared.IsLocalPlayer(_avatar) && PlayerController.instance != null)
                {
                    PlayerController pc = PlayerController.instance;
                    pc.transform.position = pos;
                    if (pc.rb != null)
                    {
                        pc.rb.position = pos;
                        pc.rb.linearVelocity = Vector3.zero;
                        pc.rb.angularVelocity = Vector3.zero;
                    }
                    pc.Velocity = Vector3.zero;
                    ReworkAccess.Write(pc, "VelocityImpulse", Vector3.zero);
                    ReworkAccess.Write(pc, "positionPrevious", pos);

                    if (CameraPosition.instance != null)
                        CameraPosition.instance.transform.position = pos;
                    if (CameraAim.Instance != null)
                        CameraAim.Instance.OverrideNoSmooth(0.25f);
                }

                // Visuals, then hurt (master only)
                if (_avatar.playerAvatarVisuals != null)
                {
                    _avatar.playerAvatarVisuals.transform.position = pos;
                    FusionShared.SetPlayerVisualPosition(_avatar.playerAvatarVisuals, pos);
                }
                // Damage is applied once, on the host. enemyIndex is passed through as the source
                // of the hurt.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    _avatar.playerHealth.HurtOther(damage, pos, false, enemyIndex, false);
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so one failed RPC does not break message
                // handling.
                Plugin.Log.LogError($"[Snatcher] teleport RPC error: {e}");
            }
        }
    }
}
