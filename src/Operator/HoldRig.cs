/*
 * Adds a camera hold pose to a player's body animator. A playable graph feeds the hold clip, plus
 * an optional left-hand clip, into outputs that start at zero weight. Each frame Update checks
 * whether this player is actively holding a video camera and eases the hold weight toward one or
 * zero. The left-hand output's weight is the hold weight times the screen-open amount, so it can
 * never show without the hold pose.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace Operator
{
    internal sealed class HoldRig : MonoBehaviour
    {
        PlayerControllerB _player;
        PlayableGraph _graph;
        AnimationPlayableOutput _output, _leftOutput;
        float _weight, _left;

        internal static void Add(PlayerControllerB player)
        {
            var animator = player.playerBodyAnimator;
            // The component check keeps a player from getting two rigs and two graphs.
            if (animator != null &&
                animator.GetComponent<HoldRig>() == null)
                animator.gameObject.AddComponent<HoldRig>();
        }

        void Awake()
        {
            _player = GetComponentInParent<PlayerControllerB>();
            var animator = GetComponent<Animator>();
            var clip = AssetsLoader.HoldClip;
            // If anything is missing, the graph stays invalid and Update returns at once every
            // frame.
            if (_player == null || animator == null || clip == null) return;

            _graph = PlayableGraph.Create("CameraHoldPose");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _output = AddOutput(animator, clip, "CameraHoldPose", Constants.Camera.HoldSortingOrder);
            var left = AssetsLoader.HoldLeftClip;
            if (left != null)
                _leftOutput = AddOutput(animator, left, "CameraHoldLeft", Constants.Camera.HoldLeftSortingOrder);
            _graph.Play();
        }

        AnimationPlayableOutput AddOutput(Animator animator, AnimationClip clip, string name, ushort order)
        {
            var playable = AnimationClipPlayable.Create(_graph, clip);
            var output = AnimationPlayableOutput.Create(_graph, name, animator);
            output.SetAnimationStreamSource(AnimationStreamSource.DefaultValues);
            output.SetSortingOrder(order);
            output.SetSourcePlayable(playable);
            output.SetWeight(0f);
            return output;
        }

        void Update()
        {
            if (!_graph.IsValid() || !_output.IsOutputValid() || _player == null) return;
            var item = _player.currentlyHeldObjectServer as VideoCameraItem;
            if (item == null || !item.isActiveAndEnabled || !item.isHeld ||
                item.isPocketed || item.playerHeldBy != _player)
            {
                // Losing the camera zeroes both weights at once, without a fade.
                _weight = 0f;
                _left = 0f;
            }
            else
            {
                // Anything else driving the arms (death, ladders, interactions,
                // vehicles, emotes) drops the hold pose; the local player lets
                // go faster than remote ones.
                bool override_ = _player.isPlayerDead || _player.isClimbingLadder
                    || _player.inSpecialInteractAnimation || _player.inVehicleAnimation
                    || _player.performingEmote;
                bool localPlayer = StartOfRound.Instance.localPlayerController == _player;
                float fade = override_ && localPlayer ? Constants.Camera.HoldReleaseTime : Constants.Camera.HoldBlendTime;
                // Stepping by deltaTime / fade makes a full 0-to-1 change take fade seconds at any
                // frame rate.
                _weight = Mathf.MoveTowards(_weight, override_ ? 0f : 1f, Time.deltaTime / fade);
                // The left hand follows the screen: opening snaps to it,
                // closing eases back.
                float target = item.ScreenOpenAmount;
                // For example, from 0.2 toward 0.9 the weight jumps straight to 0.9; from 0.9
                // toward 0.3 it steps down by deltaTime / HoldLeftReleaseTime each frame.
                _left = target >= _left ? target :
                    Mathf.MoveTowards(_left, target, Time.deltaTime / Constants.Camera.HoldLeftReleaseTime);
            }
            _output.SetWeight(_weight);
            if (_leftOutput.IsOutputValid())
                _leftOutput.SetWeight(_weight * _left);
        }

        void OnDestroy()
        {
            // The guard covers rigs whose Awake returned early before the graph was created.
            if (_graph.IsValid()) _graph.Destroy();
        }
    }
}
