/*
 * Networked cassette tape that carries one recording's metadata (id, file name, timestamp,
 * duration, value, breakdown) and shows it through scan nodes, tooltips, shell colour and HUD
 * icon. The server decides the metadata and broadcasts it with PushMetadataClientRpc. Clients that
 * spawn later ask for it with RequestMetadataServerRpc, and saved data loaded earlier is applied
 * in OnNetworkSpawn. A static set tracks tapes whose recording is still being written; the server
 * watches the writing client until ServerFinishEncode, a disconnect or a deadline clears the flag.
 * A tape ejected from a camera either flies as a physics body until SettleAfterToss freezes it, or
 * follows a scripted arc that each peer computes from parent-local coordinates and plays in
 * LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dawn.Utils;
using Unity.Netcode;
using Operator.Shared.Components;
using UnityEngine;

namespace Operator.Cassette
{
    /// <summary>
    /// A scrap item whose visible state is rebuilt from networked metadata; the base-class falling
    /// logic is suspended while a toss or arc drives the transform.
    /// </summary>
    public sealed class CassetteItem : GrabbableObject
    {
        /// <summary>
        /// Set only in PushMetadataClientRpc, and lowercased by ServerSetMetadata before sending.
        /// While empty, nothing is saved and metadata requests are ignored.
        /// </summary>
        public string CassetteId { get; private set; } = string.Empty;
        public float Duration    { get; private set; }
        public string FileName   { get; private set; } = string.Empty;
        public string Timestamp  { get; private set; } = string.Empty;
        /// <summary>
        /// True while the recording is still being written. It is mirrored into the static
        /// _encoding set on every peer that receives the push.
        /// </summary>
        public bool IsEncoding { get; private set; }
        public string BreakdownRaw { get; private set; } = string.Empty;
        /// <summary>
        /// Upper bound on how long WaitForEncode keeps a tape marked as encoding, in real seconds.
        /// </summary>
        private const float _encodeWatchMaxSeconds = 150f;
        /// <summary>
        /// Layer mask for the downward floor probes in SettleAfterToss.
        /// </summary>
        private const int _floorRaycastMask = 268437760;
        /// <summary>
        /// Client id given to ServerWatchEncode. Only this sender may finish the encode (see
        /// IsEncodingBy), and its disconnect ends the watch.
        /// </summary>
        private ulong _encodingOwner;
        private Coroutine _scanRefreshRoutine;
        private bool? _wasScannable;
        /// <summary>
        /// Makes SetupItem run once per instance.
        /// </summary>
        private bool _setupDone;


        /// <summary>
        /// Runs in Awake so the base-class fields are set before Start and network spawn read them.
        /// </summary>
        private void Awake() => SetupItem();

        private void SetupItem()
        {
            if (_setupDone) return;
            _setupDone = true;

            // Falls back to the registered item definition when the prefab has none, because
            // tooltips, resting rotation and audio read itemProperties.
            if (itemProperties == null && CassetteRegistrar.CassetteItemSO != null)
                itemProperties = CassetteRegistrar.CassetteItemSO;

            // Resets pickup state to a free, ungrabbed item.
            grabbable = true;
            grabbableToEnemies = true;
            deactivated     = false;
            isHeld          = false;
            isPocketed      = false;
            heldByPlayerOnServer = false;

            // NameToLayer returns -1 when the layer does not exist, so the object is only moved
            // when the layer is found.
            int props = LayerMask.NameToLayer("Props");
            if (props >= 0 && gameObject.layer != props)
                gameObject.layer = props;

            // Collects colliders only when none are assigned, skipping inactive children and any
            // collider that carries a scan node, so the scan trigger is never treated as a prop
            // collider.
            if (propColliders == null || propColliders.Length == 0)
            {
                Collider[] all = GetComponentsInChildren<Collider>(false);
                List<Collider> list = new List<Collider>(all.Length);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    if (all[i].GetComponent<ScanNodeProperties>() != null) continue;
                    list.Add(all[i]);
                }
                propColliders = list.ToArray();
            }

            if (mainObjectRenderer == null)
                mainObjectRenderer = GetComponentInChildren<MeshRenderer>(false);

            // Includes inactive children (true) and enables each renderer and its own object.
            // Parents of that object are not activated here.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                if (!renderers[i].enabled) renderers[i].enabled = true;
                if (!renderers[i].gameObject.activeSelf)
                    renderers[i].gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Prunes destroyed tapes first (Unity's == null is true for destroyed objects), then
        /// reports whether any live tape is still being written.
        /// </summary>
        internal static bool AnyEncoding
        {
            get
            {
                _encoding.RemoveWhere(t => t == null);
                return _encoding.Count > 0;
            }
        }

        /// <summary>
        /// Case-insensitive match against tapes in the encoding set. A null or empty name is never
        /// considered encoding.
        /// </summary>
        internal static bool IsEncodingFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            foreach (CassetteItem tape in _encoding)
                if (tape != null && string.Equals(tape.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Scans every active CassetteItem in the loaded scenes and returns the first whose id and
        /// file name both match, ignoring case. Returns null if either argument is empty or nothing
        /// matches.
        /// </summary>
        internal static CassetteItem FindById(string id, string fileName)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(fileName)) return null;
            foreach (CassetteItem tape in UnityEngine.Object.FindObjectsOfType<CassetteItem>())
            {
                if (tape == null) continue;
                if (!string.Equals(tape.CassetteId, id, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(tape.FileName, fileName, StringComparison.OrdinalIgnoreCase)) continue;
                return tape;
            }
            return null;
        }

        /// <summary>
        /// Returns whichever matching tape FindObjectsOfType lists first, so it is ambiguous when
        /// several tapes share a recording.
        /// </summary>
        internal static CassetteItem FindByFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            foreach (CassetteItem tape in UnityEngine.Object.FindObjectsOfType<CassetteItem>())
            {
                if (tape == null) continue;
                if (string.Equals(tape.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    return tape;
            }
            return null;
        }

        /// <summary>
        /// Server-only entry point for all metadata changes. It clamps the value, trims the id, and
        /// generates an id when the id is blank, using a random GUID if fileName is null. It
        /// lowercases the id and floors the duration at 0, then broadcasts. The properties
        /// themselves change only when PushMetadataClientRpc runs. For example, " AB12 " is sent as
        /// "ab12".
        /// </summary>
        public void ServerSetMetadata(string cassetteId, string fileName, string timestamp,
                                            float durationSec, int totalValue, string breakdown,
                                            bool encoding)
        {
            if (!IsServer) return;
            try
            {
                // Written directly on the server before broadcasting, so the pushed value is
                // already clamped.
                scrapValue = CassetteLimits.ClampStoredValue(totalValue);
                string id = (cassetteId ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(id))
                    id = CassetteIdGenerator.GenerateId(fileName ?? Guid.NewGuid().ToString());

                PushMetadataClientRpc(id.ToLowerInvariant(), fileName ?? string.Empty,
                                      timestamp ?? string.Empty, Mathf.Max(0f, durationSec),
                                      scrapValue, breakdown ?? string.Empty, encoding);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers continue as if the call
                // returned normally.
                Plugin.Log.LogError($"Failed to set metadata for cassette '{cassetteId}' with recording '{fileName}': {ex}");
            }
        }


        /// <summary>
        /// Key into CassettePersistence; 0 means no record has been allocated. Once set, the same
        /// handle is reused for every later save.
        /// </summary>
        internal int SaveHandle;
        /// <summary>
        /// Loaded record held until OnNetworkSpawn, which pushes it through ServerSetMetadata on
        /// the server.
        /// </summary>
        private CassetteSaveData _pendingLoadedData;

        /// <summary>
        /// The int returned is what the game saves for this item. It returns 0 (nothing stored)
        /// without an id or without persistence. Otherwise it stores a fresh snapshot under the
        /// handle and returns that handle.
        /// </summary>
        public override int GetItemDataToSave()
        {
            if (string.IsNullOrEmpty(CassetteId)) return 0;
            if (!CassettePersistence.IsAvailable) return 0;
            if (SaveHandle == 0) SaveHandle = CassettePersistence.AllocateHandle();

            CassettePersistence.Store(SaveHandle, new CassetteSaveData
            {
                Id        = CassetteId,
                FileName  = FileName,
                Timestamp = Timestamp,
                Duration  = Duration,
                Value     = scrapValue,
                Breakdown = BreakdownRaw
            });
            return SaveHandle;
        }

        /// <summary>
        /// Non-positive values mean nothing was saved. The handle is kept even when TryLoad fails,
        /// so the next save overwrites the same slot.
        /// </summary>
        public override void LoadItemSaveData(int saveData)
        {
            if (saveData <= 0) return;
            SaveHandle = saveData;

            if (CassettePersistence.IsAvailable &&
                CassettePersistence.TryLoad(saveData, out CassetteSaveData data))
            {
                _pendingLoadedData = data;
            }
        }

        /// <summary>
        /// Optional Rigidbody used for eject tosses. ReleaseTossBody destroys it shortly after
        /// spawn once no motion is running.
        /// </summary>
        private Rigidbody _tossBody;
        /// <summary>
        /// Enabled only while the tape rests in the world (see UpdateNetTransform).
        /// </summary>
        private ClientNetworkTransform _netTransform;
        private Coroutine _settleRoutine;
        private bool _motionComponentsCached;
        /// <summary>
        /// True from ServerBeginEjectToss until SettleAfterToss finishes. While set, Update skips
        /// the base logic and the Rigidbody is kept.
        /// </summary>
        private bool _physicsDriven;
        /// <summary>
        /// Height the toss started from, so floor probes start above both it and the current
        /// position.
        /// </summary>
        private Vector3 _tossOriginPosition;

        /// <summary>
        /// Arc state. _arcEnd is stored relative to the parent so the landing point follows a
        /// moving parent. _arcLandY is the landing height when the arc began, and the vertical path
        /// is corrected by any change from it.
        /// </summary>
        private bool    _arcActive;
        private bool    _arcLanded;
        private bool    _arcPinning;
        private float   _arcTime;
        private float   _arcAir;
        private float   _arcUp;
        private float   _arcGravity;
        private float   _arcHop;
        private float   _arcTip;
        private float   _arcLandY;
        private Vector3 _arcTipAxis;
        private Vector3 _arcStart;
        private Vector3 _arcEnd;
        private Quaternion _arcStartRot;
        private Quaternion _arcEndRot;
        private Quaternion _arcTurn;

        /// <summary>
        /// Order matters here. The network transform is synced to the held state first, and
        /// Rigidbody removal is scheduled. The server then squares up a resting tape and applies
        /// any loaded save. Clients ask the server for current metadata.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            UpdateNetTransform();
            StartCoroutine(ReleaseTossBody());

            if (IsServer && !isHeld && !isPocketed && !_physicsDriven)
                ApplyRestingRotation();

            if (IsServer && _pendingLoadedData != null)
            {
                CassetteSaveData data = _pendingLoadedData;
                _pendingLoadedData = null;
                ServerSetMetadata(data.Id, data.FileName, data.Timestamp,
                                  data.Duration, data.Value, data.Breakdown, false);
            }

            if (!IsServer) RequestMetadataServerRpc();
        }

        /// <summary>
        /// Keeps the current yaw but forces the item's resting pitch and roll. For example, rest
        /// (90,0,90) with yaw 37 gives Euler(90,37,90). The Rigidbody rotation is set too, so
        /// physics does not restore the old pose.
        /// </summary>
        private void ApplyRestingRotation()
        {
            if (itemProperties == null) return;
            Vector3 rest = itemProperties.restingRotation;
            Quaternion rot = Quaternion.Euler(rest.x, transform.eulerAngles.y, rest.z);
            transform.rotation = rot;

            CacheMotionComponents();
            if (_tossBody != null) _tossBody.rotation = rot;
        }

        /// <summary>
        /// Component lookups happen once per instance. A component removed later is tracked by
        /// clearing the field (see DestroyTossBody).
        /// </summary>
        private void CacheMotionComponents()
        {
            if (_motionComponentsCached) return;
            _motionComponentsCached = true;
            _tossBody     = GetComponent<Rigidbody>();
            _netTransform = GetComponent<ClientNetworkTransform>();
        }

        private void DestroyTossBody()
        {
            CacheMotionComponents();
            if (_tossBody != null)
            {
                Destroy(_tossBody);
                _tossBody = null;
            }
        }

        /// <summary>
        /// Waits 0.25 s, then for any toss, settle or arc to end, before removing the Rigidbody.
        /// After that, ServerBeginEjectToss returns false.
        /// </summary>
        private IEnumerator ReleaseTossBody()
        {
            yield return new WaitForSeconds(0.25f);
            while (_physicsDriven || _settleRoutine != null || _arcActive)
                yield return null;
            DestroyTossBody();
        }

        /// <summary>
        /// While held or pocketed, the holder drives the position, so the network transform runs
        /// only while the tape is free.
        /// </summary>
        private void UpdateNetTransform()
        {
            CacheMotionComponents();
            if (_netTransform == null) return;

            bool rest = !isHeld && !isPocketed;
            if (_netTransform.enabled != rest)
                _netTransform.enabled = rest;
        }

        /// <summary>
        /// Server-only. Returns false when the Rigidbody is already gone. A near-zero direction
        /// falls back to transform.forward. Velocities are zeroed before the impulse so earlier
        /// motion does not add to the toss, and the random spin is scaled by outForce. Any running
        /// settle coroutine is replaced.
        /// </summary>
        public bool ServerBeginEjectToss(Vector3 direction, float outForce, float upForce,
                                          float settleVelocity, float timeoutSeconds)
        {
            if (!IsServer) return false;
            CacheMotionComponents();
            if (_tossBody == null) return false;

            UpdateNetTransform();

            Vector3 dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;

            _physicsDriven = true;

            _tossOriginPosition = transform.position;

            _tossBody.isKinematic              = false;
            _tossBody.collisionDetectionMode   = CollisionDetectionMode.ContinuousDynamic;
            _tossBody.interpolation            = RigidbodyInterpolation.Interpolate;
            _tossBody.useGravity               = true;
            _tossBody.velocity                 = Vector3.zero;
            _tossBody.angularVelocity          = Vector3.zero;
            _tossBody.AddForce(dir * outForce + Vector3.up * upForce, ForceMode.Impulse);
            _tossBody.AddTorque(UnityEngine.Random.insideUnitSphere * outForce, ForceMode.Impulse);

            if (_settleRoutine != null) StopCoroutine(_settleRoutine);
            _settleRoutine = StartCoroutine(SettleAfterToss(settleVelocity, timeoutSeconds));
            return true;
        }

        /// <summary>
        /// The landing point is sent in the parent's local space so each peer resolves it against
        /// its own parent transform. The server starts its arc locally because the client RPC
        /// ignores the server.
        /// </summary>
        internal bool ServerStartArc(VideoCameraItem camera, Vector3 land, float yaw, float up)
        {
            if (!IsServer) return false;
            Transform parent = transform.parent;
            Vector3 localLand = parent != null ? parent.InverseTransformPoint(land) : land;
            StartArc(camera, localLand, yaw, up);
            StartEjectArcClientRpc(camera.NetworkObject, localLand, yaw, up);
            return true;
        }

        [ClientRpc]
        private void StartEjectArcClientRpc(NetworkObjectReference camera, Vector3 landLocal, float yaw, float up)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // The server already started its arc in ServerStartArc.
            if (IsServer) return;

            VideoCameraItem cam = null;
            NetworkObject nob;
            // If the camera cannot be resolved, cam stays null and the arc starts from the tape's
            // current pose.
            if (camera.TryGet(out nob, null))
                cam = nob.GetComponent<VideoCameraItem>();
            StartArc(cam, landLocal, yaw, up);
        }

        /// <summary>
        /// Precomputes a ballistic flight from the camera's eject pose to the landing point.
        /// Nothing happens while the tape is held or parented.
        /// </summary>
        private void StartArc(VideoCameraItem camera, Vector3 landLocal, float yaw, float up)
        {
            if (isHeld || parentObject != null) return;

            _arcStart    = transform.position;
            _arcStartRot = transform.rotation;
            Vector3 pos; Quaternion rot;
            if (camera != null && camera.TryGetEjectPose(out pos, out rot))
            {
                _arcStart    = pos;
                _arcStartRot = rot;
                camera.HideEjectDecor();
            }

            _arcEnd = landLocal;
            Vector3 land = GetLandPoint();
            _arcLandY = land.y;

            // (90,0,90) is the fallback resting rotation when no item definition exists.
            Vector3 rest = itemProperties != null
                ? itemProperties.restingRotation
                : new Vector3(90f, 0f, 90f);
            _arcEndRot = Quaternion.Euler(rest.x, yaw, rest.z);

            // Splits the rotation into a tip about the start's right axis, sized so forward swings
            // toward the target forward projected on that plane. _arcTurn is the remaining turn to
            // the end rotation, and it is blended in during flight.
            _arcTipAxis = _arcStartRot * Vector3.right;
            Vector3 targetFwd = Vector3.ProjectOnPlane(_arcEndRot * Vector3.forward, _arcTipAxis);
            _arcTip = targetFwd.sqrMagnitude > 0.0001f
                ? Vector3.SignedAngle(_arcStartRot * Vector3.forward, targetFwd, _arcTipAxis)
                : 0f;

            Quaternion onAxis = Quaternion.AngleAxis(_arcTip, _arcTipAxis) * _arcStartRot;
            _arcTurn = _arcEndRot * Quaternion.Inverse(onAxis);

            // Upward gravity magnitude, floored at 0.01 to avoid dividing by zero below.
            _arcGravity = Mathf.Max(0.01f, -Physics.gravity.y);

            // Raises launch speed so the apex clears the landing height plus clearance, using v =
            // sqrt(2·g·dy). For example, g 9.81 and dy 0.6 need at least 3.43.
            float dyLand = land.y - _arcStart.y + Constants.Camera.EjectClearance;
            if (dyLand > 0f) up = Mathf.Max(up, Mathf.Sqrt(2f * _arcGravity * dyLand));
            _arcUp  = up;

            // Air time is the rise to the apex (up/g) plus the fall from the apex to the landing
            // height. With up 3, g 9.81 and a flat landing, the apex is 0.459 above the start and
            // the air time is 0.306 + 0.306 = 0.612 s. The hop height scales with the fall height,
            // capped at a 1 m fall.
            float apexY = up * up / (2f * _arcGravity) + _arcStart.y;
            float h     = Mathf.Max(0f, apexY - land.y);
            _arcAir     = up / _arcGravity + Mathf.Sqrt(2f * h / _arcGravity);
            _arcHop     = Constants.Camera.EjectHop * Mathf.Clamp01(h);

            _arcTime     = 0f;
            _arcLanded   = false;
            _arcPinning  = false;
            _arcActive   = true;

            // Turns off Rigidbody interpolation while the transform is written directly each
            // frame.
            CacheMotionComponents();
            if (_tossBody != null)
                _tossBody.interpolation = RigidbodyInterpolation.None;

            transform.SetPositionAndRotation(_arcStart, _arcStartRot);
        }

        /// <summary>
        /// Recomputed every frame, so a moving parent carries the landing point with it.
        /// </summary>
        private Vector3 GetLandPoint()
        {
            Transform parent = transform.parent;
            if (parent != null)
                return parent.TransformPoint(_arcEnd);
            return _arcEnd;
        }

        /// <summary>
        /// Called from LateUpdate. It plays the flight, then a short hop, a wobble and the final
        /// placement. On clients it then enters pinning. Pickup or parenting cancels everything at
        /// once.
        /// </summary>
        private void UpdateArc()
        {
            if (!_arcActive && !_arcPinning) return;

            if (isHeld || parentObject != null)
            {
                _arcActive  = false;
                _arcPinning = false;
                return;
            }

            if (_arcPinning)
            {
                UpdatePin();
                return;
            }

            _arcTime += Time.deltaTime;
            float t = _arcTime;
            Vector3 land = GetLandPoint();

            if (t < _arcAir)
            {
                // Horizontal position moves linearly with progress p. Height follows the ballistic
                // curve plus any vertical move of the landing point since launch. Rotation is
                // eased with SmoothStep so the tip and turn start and end gently.
                float p = t / _arcAir;
                float c = Mathf.SmoothStep(0f, 1f, p);
                Vector3 pos = Vector3.Lerp(_arcStart, land, p);
                pos.y = _arcStart.y + _arcUp * t - 0.5f * _arcGravity * t * t + (land.y - _arcLandY) * p;
                Quaternion onAxis = Quaternion.AngleAxis(_arcTip * c, _arcTipAxis) * _arcStartRot;
                transform.SetPositionAndRotation(pos, Quaternion.Slerp(Quaternion.identity, _arcTurn, c) * onAxis);
                return;
            }

            // The drop sound plays once, on the first frame past the air time.
            if (!_arcLanded)
            {
                _arcLanded = true;
                if (itemProperties != null) PlayDropSFX();
            }

            float lt = t - _arcAir;
            const float hopDur = 0.12f;
            const float wobDur = 0.20f;
            Quaternion rot = _arcEndRot;
            if (lt < hopDur)
            {
                // One half-sine bump of height _arcHop over 0.12 s.
                land.y += _arcHop * Mathf.Sin(Mathf.PI * lt / hopDur);
            }
            else if (lt < hopDur + wobDur)
            {
                // Decaying wobble of 1.5 sine cycles about the local right axis over 0.2 s. For
                // example, at p 0.5 the angle is (1−0.5)·sin(1.5π) = −0.5 × EjectRock.
                float p = (lt - hopDur) / wobDur;
                float wobble = Constants.Camera.EjectRock * (1f - p) * Mathf.Sin(p * Mathf.PI * 3f);
                rot = _arcEndRot * Quaternion.AngleAxis(wobble, Vector3.right);
            }
            else
            {
                FinishArc();
                return;
            }
            transform.SetPositionAndRotation(land, rot);
        }

        /// <summary>
        /// Puts the tape on its exact landing pose. It sets the base-class fall fields to the
        /// current local position so the base logic treats the item as already grounded and does
        /// not make it fall. Clients then pin the pose until the network transform agrees.
        /// </summary>
        private void FinishArc()
        {
            _arcActive = false;
            transform.SetPositionAndRotation(GetLandPoint(), _arcEndRot);

            Vector3 localRest = transform.localPosition;
            fallTime            = 1f;
            hasHitGround        = true;
            reachedFloorTarget  = true;
            startFallingPosition = localRest;
            targetFloorPosition  = localRest;

            if (!IsServer)
            {
                _arcPinning = true;
                _arcTime    = 0f;
            }
            RefreshScanNodes();
        }

        /// <summary>
        /// The pin ends once the network transform has brought the tape within 5 mm and within
        /// EjectPinAngle of the landing pose, or after EjectPinTimeout. Until then, the landing
        /// pose is reimposed each frame.
        /// </summary>
        private void UpdatePin()
        {
            _arcTime += Time.deltaTime;
            Vector3 land = GetLandPoint();
            const float posEps = 0.005f;
            bool synced = (transform.position - land).sqrMagnitude < posEps * posEps
                       && Quaternion.Angle(transform.rotation, _arcEndRot) < Constants.Camera.EjectPinAngle;
            if (synced || _arcTime >= Constants.Camera.EjectPinTimeout)
            {
                _arcPinning = false;
                return;
            }
            transform.SetPositionAndRotation(land, _arcEndRot);
        }

        /// <summary>
        /// Runs on physics steps, and the timeout counts simulated time. Each step probes down from
        /// 1 m above the higher of the current and origin heights to 80 m below the tape. It stops
        /// as soon as the tape is at or below floor height plus offsets, then clamps it there. It
        /// also stops when the body sleeps, or after 0.4 s once both speeds fall below
        /// settleVelocity.
        /// </summary>
        private IEnumerator SettleAfterToss(float settleVelocity, float timeoutSeconds)
        {
            float elapsed = 0f;
            float verticalOffset = itemProperties != null ? itemProperties.verticalOffset : 0f;
            bool clampToFloor = false;
            Vector3 floorRest = transform.position;

            // Lets one physics step apply the impulse before any checks.
            yield return new WaitForFixedUpdate();

            while (elapsed < timeoutSeconds)
            {
                if (_tossBody == null)
                {
                    _settleRoutine = null;
                    yield break;
                }

                Vector3 p = transform.position;
                float rayStart = Mathf.Max(p.y, _tossOriginPosition.y) + 1f;
                if (Physics.Raycast(new Vector3(p.x, rayStart, p.z), Vector3.down,
                        out RaycastHit floor, rayStart - p.y + 80f,
                        _floorRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    float floorY = floor.point.y + verticalOffset + Constants.Cassette.EjectRestHeightOffset;
                    if (p.y <= floorY)
                    {
                        floorRest  = new Vector3(p.x, floorY, p.z);
                        clampToFloor = true;
                        break;
                    }
                }

                if (_tossBody.IsSleeping()) break;

                if (elapsed > 0.4f &&
                    _tossBody.velocity.magnitude < settleVelocity &&
                    _tossBody.angularVelocity.magnitude < settleVelocity)
                    break;

                elapsed += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            _settleRoutine = null;

            // Final probe when the loop ended for another reason. Here only a position below the
            // bare hit point triggers clamping.
            if (!clampToFloor)
            {
                Vector3 p = transform.position;
                float rayStart = Mathf.Max(p.y, _tossOriginPosition.y) + 1f;
                if (Physics.Raycast(new Vector3(p.x, rayStart, p.z), Vector3.down,
                        out RaycastHit floor, rayStart - p.y + 80f,
                        _floorRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    if (p.y < floor.point.y)
                    {
                        floorRest = new Vector3(p.x, floor.point.y + verticalOffset + Constants.Cassette.EjectRestHeightOffset, p.z);
                        clampToFloor = true;
                    }
                }
            }

            // Freezes the body so it no longer moves under physics.
            if (_tossBody != null)
            {
                _tossBody.velocity        = Vector3.zero;
                _tossBody.angularVelocity = Vector3.zero;
                _tossBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
                _tossBody.isKinematic     = true;
                _tossBody.useGravity      = false;
                _tossBody.interpolation   = RigidbodyInterpolation.None;
            }

            if (clampToFloor)
            {
                transform.position = floorRest;
            }

            if (itemProperties != null)
            {
                Vector3 rest = itemProperties.restingRotation;
                Quaternion rotation = Quaternion.Euler(rest.x, transform.eulerAngles.y, rest.z);
                transform.rotation = rotation;
                if (_tossBody != null) _tossBody.rotation = rotation;
            }

            // The base fall fields use parent-local space, matching FinishArc, so the base logic
            // leaves the tape where it came to rest.
            Vector3 worldRest = transform.position;
            Vector3 localRest = transform.parent != null
                ? transform.parent.InverseTransformPoint(worldRest)
                : worldRest;

            fallTime            = 1f;
            hasHitGround        = true;
            reachedFloorTarget  = true;
            startFallingPosition = localRest;
            targetFloorPosition  = localRest;

            // Clearing this lets Update run the base logic again and lets ReleaseTossBody remove
            // the Rigidbody.
            _physicsDriven = false;
            RefreshScanNodes();
        }

        /// <summary>
        /// Any client may ask, and the reply goes only to the sender. Nothing is sent while the
        /// server has no id yet, and the client then relies on a later broadcast.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestMetadataServerRpc(ServerRpcParams rpcParams = default)
        {
            if (!IsServer) return;
            if (string.IsNullOrEmpty(CassetteId)) return;

            ulong sender = rpcParams.Receive.SenderClientId;
            ClientRpcParams target = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { sender } }
            };

            PushMetadataClientRpc(CassetteId, FileName, Timestamp, Duration,
                                scrapValue, BreakdownRaw, IsEncoding, target);
        }

        /// <summary>
        /// Applies metadata on each peer that receives it. It keeps the encoding set in step,
        /// rebuilds tooltips, scan nodes, shell colour and HUD icon, and registers the id for
        /// terminal playback. Null strings become empty and a negative value becomes 0.
        /// </summary>
        [ClientRpc]
        private void PushMetadataClientRpc(string cassetteId, string fileName, string timestamp,
                                            float duration, int value, string breakdown,
                                            bool encoding, ClientRpcParams rpcParams = default)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;

            CassetteId    = cassetteId ?? string.Empty;
            FileName      = fileName   ?? string.Empty;
            Timestamp     = timestamp  ?? string.Empty;
            Duration      = duration;
            BreakdownRaw  = breakdown  ?? string.Empty;
            scrapValue    = Mathf.Max(0, value);
            IsEncoding = encoding;

            if (encoding) _encoding.Add(this);
            else          _encoding.Remove(this);

            UpdateScrapTooltip();
            RefreshScanNodes();
            CassetteShellColor.Apply(transform, CassetteId, scrapValue);
            CassetteHudIcon.Refresh(this);
            TerminalCassettePlayback.RegisterCassetteId(CassetteId);
        }

        /// <summary>
        /// Records the writing client and starts a watcher. IsEncoding should already be true, or
        /// the watcher exits at once.
        /// </summary>
        public void ServerWatchEncode(ulong owner)
        {
            if (!IsServer) return;
            _encodingOwner = owner;
            StartCoroutine(WaitForEncode());
        }

        /// <summary>
        /// Polls once per real second (realtimeSinceStartup ignores time scale). It ends quietly
        /// when encoding finishes. If the owner disconnects or 150 s pass, it rebroadcasts the same
        /// metadata with encoding off.
        /// </summary>
        private IEnumerator WaitForEncode()
        {
            WaitForSeconds wait = new WaitForSeconds(1f);
            float deadline = Time.realtimeSinceStartup + _encodeWatchMaxSeconds;
            while (IsEncoding)
            {
                yield return wait;
                if (!IsEncoding) yield break;

                bool lost = NetworkManager == null || !IsOwnerConnected();
                bool stuck = Time.realtimeSinceStartup >= deadline;
                if (lost || stuck)
                {
                    if (stuck)
                        Plugin.Log.LogWarning($"Stopped waiting for tape '{CassetteId.ToUpperInvariant()}' to finish writing after {_encodeWatchMaxSeconds:0}s.");
                    ServerSetMetadata(CassetteId, FileName, Timestamp, Duration, scrapValue, BreakdownRaw, false);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Linear search of connected client ids for the encoding owner.
        /// </summary>
        private bool IsOwnerConnected()
        {
            NetworkManager nm = NetworkManager;
            if (nm == null) return false;

            IReadOnlyList<ulong> connected = nm.ConnectedClientsIds;
            for (int i = 0; i < connected.Count; i++)
                if (connected[i] == _encodingOwner) return true;
            return false;
        }

        internal bool IsEncodingBy(ulong sender)
        {
            return IsServer && IsEncoding && sender == _encodingOwner;
        }

        /// <summary>
        /// Returns false only when this sender is not the active writer. On success, the tape keeps
        /// its metadata with a clamped duration. On failure, the file name, duration, value and
        /// breakdown are cleared while the id and timestamp stay. Either way, encoding is switched
        /// off.
        /// </summary>
        public bool ServerFinishEncode(ulong sender, bool ok, float duration)
        {
            if (!IsEncodingBy(sender)) return false;

            if (ok)
            {
                ServerSetMetadata(CassetteId, FileName, Timestamp,
                                  CassetteLimits.ClampDuration(duration, sender),
                                  scrapValue, BreakdownRaw, false);
                return true;
            }

            // The blank-tape warning is only logged for remote writers.
            if (NetworkManager != null && sender != NetworkManager.LocalClientId)
                Plugin.Log.LogWarning($"Tape '{CassetteId.ToUpperInvariant()}' came out blank, its recording could not be written.");

            ServerSetMetadata(CassetteId, string.Empty, Timestamp, 0f, 0, string.Empty, false);
            return true;
        }

        /// <summary>
        /// Keeps the static set from holding tapes that are gone.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            _encoding.Remove(this);
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            _encoding.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// While an arc runs, or while a network transform drives a tape this peer does not own or
        /// that is in a physics toss, the base Update is skipped. This stops its falling logic from
        /// overriding the pose. The use cooldown still ticks.
        /// </summary>
        public override void Update()
        {
            CacheMotionComponents();
            if (!isHeld && parentObject == null &&
                (_arcActive || (_netTransform != null && _netTransform.enabled &&
                                (!IsOwner || _physicsDriven))))
            {
                if (currentUseCooldown >= 0f) currentUseCooldown -= Time.deltaTime;
                return;
            }

            base.Update();
        }

        public override void LateUpdate()
        {
            // The arc runs after the base LateUpdate so its pose is the one rendered this frame.
            base.LateUpdate();
            UpdateArc();
        }

        public override void Start()
        {
            base.Start();
            SetupAudio();
            UpdateScrapTooltip();
            RefreshScanNodes();
            // Started once per instance and runs for the object's lifetime.
            if (_scanRefreshRoutine == null)
                _scanRefreshRoutine = StartCoroutine(ScanRefreshLoop());
        }

        /// <summary>
        /// Full 3D sound with linear falloff between the configured distances.
        /// </summary>
        private void SetupAudio()
        {
            AudioSource src = GetComponent<AudioSource>();
            if (src == null) return;
            src.playOnAwake    = false;
            src.spatialBlend   = 1f;
            src.rolloffMode    = AudioRolloffMode.Linear;
            src.minDistance    = Constants.Cassette.MinSoundDistance;
            src.maxDistance    = Constants.Cassette.MaxSoundDistance;
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // Each state change re-syncs the network transform and the scan nodes with the new
            // held or pocketed state.
            UpdateNetTransform();

            UpdateScrapTooltip();
            RefreshScanNodes();
        }

        public override void PocketItem()
        {
            base.PocketItem();
            UpdateNetTransform();

            RefreshScanNodes();
        }

        public override void DiscardItem()
        {
            base.DiscardItem();
            UpdateNetTransform();

            RefreshScanNodes();
        }

        /// <summary>
        /// Polls every 0.5 s to catch state changes that no override handles, such as an enemy
        /// picking the tape up.
        /// </summary>
        private IEnumerator ScanRefreshLoop()
        {
            while (true)
            {
                RefreshScanNodes();
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Writes the text onto itemProperties rather than this instance. For example, id "ab12"
        /// and value 40 give "ID: AB12  •  $40" and "Terminal: 'play AB12'". Only the local
        /// holder's HUD is updated immediately.
        /// </summary>
        private void UpdateScrapTooltip()
        {
            if (itemProperties == null) return;
            string idShown = string.IsNullOrEmpty(CassetteId) ? "?" : CassetteId.ToUpperInvariant();
            itemProperties.toolTips = new[]
            {
                $"ID: {idShown}  •  ${scrapValue}",
                $"Terminal: 'play {idShown}'"
            };

            if (playerHeldBy != null && playerHeldBy == StartOfRound.Instance.localPlayerController)
                HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
        }

        /// <summary>
        /// Scan nodes are shown only while the tape is free. A node on the root object has its
        /// component and collider disabled rather than its object, since deactivating the root
        /// would hide the whole item. Child nodes have their objects deactivated. Shown nodes get
        /// their ancestors activated, a trigger collider and current text and value.
        /// </summary>
        private void RefreshScanNodes()
        {
            ScanNodeProperties[] nodes = GetComponentsInChildren<ScanNodeProperties>(true);
            if (nodes == null || nodes.Length == 0) return;

            bool scannable = !isHeld &&
                             !isPocketed &&
                             !isHeldByEnemy &&
                             playerHeldBy == null;

            if (_wasScannable != scannable)
                _wasScannable = scannable;

            // Falls back to a fixed layer index when the named layer is missing.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer < 0) scanLayer = 22;

            string idShown = string.IsNullOrWhiteSpace(CassetteId) ? "?" : CassetteId.ToUpperInvariant();
            string subText = BuildScanSubText(idShown, Mathf.Max(0, scrapValue));

            for (int i = 0; i < nodes.Length; i++)
            {
                ScanNodeProperties node = nodes[i];
                if (node == null) continue;

                if (!scannable)
                {
                    if (node.transform == transform)
                    {
                        node.enabled = false;
                        Collider disabledCol = node.GetComponent<Collider>();
                        if (disabledCol != null)
                            disabledCol.enabled = false;
                    }
                    else if (node.gameObject.activeSelf)
                    {
                        node.gameObject.SetActive(false);
                    }

                    continue;
                }

                ActivateScanHierarchy(node.transform, transform);
                if (scanLayer >= 0)
                    node.gameObject.layer = scanLayer;

                node.enabled = true;
                Collider col = node.GetComponent<Collider>();
                if (col == null)
                {
                    BoxCollider box = node.gameObject.AddComponent<BoxCollider>();
                    box.size    = new Vector3(0.28f, 0.28f, 0.28f);
                    col = box;
                }

                col.enabled   = true;
                col.isTrigger = true;

                BoxCollider boxCol = col as BoxCollider;
                // Boxes too small to hit are regrown. For example, size 0.05 on each axis gives
                // sqrMagnitude 0.0075, which is under 0.01.
                if (boxCol != null && boxCol.size.sqrMagnitude < 0.01f)
                    boxCol.size = new Vector3(0.28f, 0.28f, 0.28f);

                if (string.IsNullOrWhiteSpace(node.headerText))
                    node.headerText = "Cassette";

                node.scrapValue       = Mathf.Max(0, scrapValue);
                node.subText          = subText;
                node.nodeType         = 2;
                node.requiresLineOfSight = true;
                node.minRange         = Constants.Cassette.MinScanRange;
                node.maxRange         = Constants.Cassette.MaxScanRange;
            }
        }

        /// <summary>
        /// Walks from the leaf up to root, inclusive, activating each inactive object. If root is
        /// not an ancestor, it walks to the top of the hierarchy.
        /// </summary>
        private static void ActivateScanHierarchy(Transform leaf, Transform root)
        {
            for (Transform t = leaf; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
                if (t == root) break;
            }
        }

        private static string BuildScanSubText(string idShown, int value)
        {
            return $"ID: {idShown} | Value: ${Mathf.Max(0, value)}";
        }

        /// <summary>
        /// Returns null without a file name. Otherwise it returns the first candidate path for the
        /// merged name that exists on disk, or null if none does.
        /// </summary>
        public string FindLocalPath()
        {
            if (string.IsNullOrWhiteSpace(FileName)) return null;
            string merged = CassetteLibrary.GetMergedName(FileName);
            foreach (string candidate in CassetteLibrary.GetCandidatePaths(merged, null))
                if (System.IO.File.Exists(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Process-wide set shared by all tapes, updated by every metadata push on this peer and
        /// pruned on despawn and destroy.
        /// </summary>
        private static readonly HashSet<CassetteItem> _encoding = new HashSet<CassetteItem>();
    }
}
