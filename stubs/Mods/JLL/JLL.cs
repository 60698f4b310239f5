// Stand-in for JLL (JacobG5's library for content mods): JClientAttatchedObject, which a weather's pieces use to ride along with the local player.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace JLL
{
    [BepInPlugin("JacobG5.JLL", "JLL", "1.9.7")]
    public sealed class JLLPlugin : BaseUnityPlugin
    {
    }
}

namespace JLL.Components
{
    // Puts its target under the local player (again when the local player changes).
    public class JClientAttatchedObject : MonoBehaviour
    {
        public GameObject target;

        private void LateUpdate()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (target == null || player == null || target.transform.parent == player.transform) return;
            target.transform.SetParent(player.transform, false);
            target.transform.localPosition = Vector3.zero;
        }
    }
}
