/*
 * Runs the server side of the camera's cassette and lens damage, plus the client-side glass
 * rendering. An encode result from a client either confirms the take, rolls it back to a shadowed
 * earlier take, or refunds a blank. Ejecting copies the pending cassette fields into a newly
 * spawned networked cassette, launches it on an arc or drops it, primes its scan nodes, and tells
 * clients to clear the wallet decor. Crack hits reach ApplyHit, directly on the server or through
 * CrackHitServerRpc, and raise networked crack stages. DrawGlassDamage turns those stages into
 * baked render textures, blits the feed through the apply material, and feeds a crack grid to the
 * rain simulation by GPU readback.
 */
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Operator.Cassette;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
	/// <summary>Accepts or rejects result of cassette encode on server.</summary>
	/// <param name="rpcParams">Carries sender id, so a forged result is ignored.</param>
	[ServerRpc(RequireOwnership = false)]
	private void SubmitEncodeResultServerRpc(string fileName, bool ok, float duration,
		ServerRpcParams rpcParams = default)
	{
		// Without a listening network manager there is no session, so the call is dropped: nothing
		// is sent and the body does not run.
		var manager = NetworkManager;
		if (manager is null || !manager.IsListening)
		{
			return;
		}

		// When this call is not yet at the server execution stage and this peer is a client or
		// host, the arguments are serialized and sent reliably to the server. The numeric id must
		// match the one registered in the static constructor.
		if (__rpc_exec_stage != __RpcExecStage.Server && (manager.IsClient || manager.IsHost))
		{
			FastBufferWriter writer = __beginSendServerRpc(2912928695u, rpcParams, RpcDelivery.Reliable);
			// A null name is written as a false flag with no string, so the handler rebuilds null
			// rather than an empty string. The write order is flag, name, ok, duration, and the
			// handler reads in that same order.
			bool hasName = fileName != null;
			writer.WriteValueSafe(in hasName);
			if (hasName)
			{
				writer.WriteValueSafe(fileName, false);
			}
			writer.WriteValueSafe(in ok);
			writer.WriteValueSafe(in duration);
			__endSendServerRpc(ref writer, 2912928695u, rpcParams, RpcDelivery.Reliable);
		}

		// Only the server-stage invocation on a server or host runs the body. A plain client
		// returns here after sending.
		if (__rpc_exec_stage != __RpcExecStage.Server || (!manager.IsServer && !manager.IsHost))
		{
			return;
		}

		// Resets the stage so that a later direct call on this object takes the send path again.
		__rpc_exec_stage = __RpcExecStage.None;
		// The sender id comes from the received parameters and not from any argument, so
		// ServerFinishEncode checks ownership against the client that actually sent the result.
		ServerFinishEncode(rpcParams.Receive.SenderClientId, fileName, ok, duration);
	}

	/// <summary>Marks stored cassette ready after client encode, or rolls back shadow state when encode failed.</summary>
	/// <param name="sender">Client id that is allowed to finish encode.</param>
	/// <param name="fileName">Stored cassette clip file name.</param>
	/// <param name="ok">True when clip was encoded and saved.</param>
	/// <param name="duration">Actual clip length in seconds.</param>
	private void ServerFinishEncode(ulong sender, string fileName, bool ok, float duration)
	{
		// Every later branch matches on the file name, so a null or empty name, or a call on a
		// non-server peer, is ignored.
		if (!IsServer || string.IsNullOrEmpty(fileName))
		{
			return;
		}

		// A failed encode of the ejected take this same client was awaited for forgets the stored
		// state first. The names are compared case-insensitively. Execution then continues into
		// the lookups below.
		if (!ok && sender == _serverStoredAwaitOwner &&
			string.Equals(fileName, _serverStoredAwait, StringComparison.OrdinalIgnoreCase))
		{
			ServerForgetStored("the ejected take could not be written");
		}

		// When a spawned cassette item carries this file, the cassette was ejected while encoding
		// and the result belongs to it. Otherwise the result can only match the cassette still
		// pending inside the camera.
		var stored = CassetteItem.FindByFile(fileName);
		if (stored != null)
		{
			// On failure, if this sender is still encoding and an earlier take is shadowed, the
			// cassette is given the earlier take with encoding false. No blank is refunded,
			// because the cassette still holds a valid take.
			if (!ok && stored.IsEncodingBy(sender) && _serverShadowTake is { } shadow)
			{
				_serverShadowTake = null;
				Plugin.Log.LogWarning($"Cassette '{stored.CassetteId.ToUpperInvariant()}' could not be written, so it carries earlier take instead.");
				stored.ServerSetMetadata(stored.CassetteId, shadow.File, shadow.Timestamp, shadow.Duration, shadow.Value, shadow.Breakdown, false);
				return;
			}

			// The cassette decides whether this sender may finish. Only when it accepts is the
			// shadow dropped, and a blank refunded on failure. A rejected result changes nothing.
			if (stored.ServerFinishEncode(sender, ok, duration))
			{
				_serverShadowTake = null;
				if (!ok)
				{
					ServerRefundBlank();
				}
			}

			return;
		}

		// The in-camera path needs a pending cassette that is still encoding and owned by this
		// sender. Any mismatch drops the result, so a stale or foreign result cannot alter the
		// pending take.
		if (!_serverHasPendingCassette || !_serverPendingEncoding || _serverPendingOwner != sender)
		{
			return;
		}

		if (!string.Equals(_serverPendingFileName, fileName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		_serverPendingEncoding = false;
		// The reported duration goes through CassetteLimits with the sender id instead of being
		// stored raw.
		_serverPendingDuration = CassetteLimits.ClampDuration(duration, sender);
		if (ok)
		{
			_serverShadowTake = null;
		}
		else if (_serverShadowTake is { } shadow)
		{
			// The pending cassette reverts to the earlier take, with its value raised to at least
			// 1. Clients are then sent the restored id, value and timestamp so the wallet decor
			// matches.
			_serverShadowTake = null;
			_serverPendingFileName = shadow.File;
			_serverPendingTimestamp = shadow.Timestamp;
			_serverPendingDuration = shadow.Duration;
			_serverPendingValue = Mathf.Max(1, shadow.Value);
			_serverPendingBreakdown = shadow.Breakdown;
			UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
			Plugin.Log.LogWarning("Take could not be written, so cassette in camera carries earlier take instead.");
		}
		else
		{
			// With no earlier take to fall back on, the pending cassette is emptied to value 0 and
			// the blank spent on the take is returned.
			_serverPendingFileName = string.Empty;
			_serverPendingValue = 0;
			_serverPendingBreakdown = string.Empty;
			ServerRefundBlank();
		}
	}

	/// <summary>Gives back blank cassette once take could not be recorded.</summary>
	private void ServerRefundBlank()
	{
		// Only a spawned server object writes the blank counters.
		if (!IsServer || !IsSpawned)
		{
			return;
		}

		// The config picks a shared ship pool, which is not capped here, or the per-camera count,
		// which is capped at BlankMax. A refund on a camera already at BlankMax leaves it
		// unchanged.
		if (VideoCameraConfig.BlanksPerShip.Value)
		{
			SetShipBlanks(GetShipBlanks() + 1);
		}
		else
		{
			_blanksRemaining.Value = Mathf.Min(_blanksRemaining.Value + 1, BlankMax);
		}
	}

	/// <summary>Returns world position just in front of holding player for ejected cassette.</summary>
	private Vector3 GetEjectPosition()
	{
		// Reads the local player, so the result differs per peer. The local holder gets a point
		// 0.3 ahead of the body and 0.6 up; every other case gets 1 unit above the camera.
		var player = StartOfRound.Instance.localPlayerController;
		if (this != null && playerHeldBy != null && player != null && playerHeldBy == player)
		{
			Vector3 fromError = player.transform.position + (player.transform.forward * 0.3f) + (Vector3.up * 0.6f);
			return fromError;
		}

		Vector3 fallback = transform.position + (Vector3.up * 1f);
		return fallback;
	}

	/// <summary>Server spawns pending cassette if any, hand it off.</summary>
	/// <param name="spawnWorldPosition">Fallback world position around camera.</param>
	private void ServerTryEjectCassette(Vector3 spawnWorldPosition)
	{
		if (!IsServer)
		{
			return;
		}

		if (!_serverHasPendingCassette)
		{
			return;
		}

		// When CassetteLimits rejects the requested point relative to the camera, it falls back to
		// one unit above the camera.
		if (!CassetteLimits.IsSaneSpawn(spawnWorldPosition, transform.position))
		{
			spawnWorldPosition = transform.position + Vector3.up;
		}

		// The prefab is checked before any pending state is cleared, so the cassette stays in the
		// camera if the prefab is missing.
		if (CassetteRegistrar.CassettePrefab == null)
		{
			Plugin.Log.LogError("Could not eject cassette, cassette prefab is not registered.");
			return;
		}

		// Pending fields are copied into locals because the camera's pending state is reset before
		// the spawned cassette receives them.
		string cassetteId = _serverPendingCassetteId;
		string fileName = _serverPendingFileName;
		string timestamp = _serverPendingTimestamp;
		float duration = _serverPendingDuration;
		int value = _serverPendingValue;
		string breakdown = _serverPendingBreakdown;
		bool encoding = _serverPendingEncoding;
		ulong owner = _serverPendingOwner;
		// Clears both the server flag and the networked flag, so clients see an empty camera.
		_serverHasPendingCassette = false;
		_hasPendingCassette.Value = false;
		// While recording is still on, the server marks a take as open once the cassette has left.
		if (_recordingState.Value)
		{
			_serverTakeOpen = true;
		}

		ServerSyncBlanks();
		// With recording off, the session is closed once the cassette is out.
		if (!_recordingState.Value)
		{
			TrySetSessionOpen(false);
		}

		_serverPendingCassetteId = string.Empty;
		_serverPendingFileName = string.Empty;
		_serverPendingTimestamp = string.Empty;
		_serverPendingDuration = 0f;
		_serverPendingValue = 0;
		_serverPendingBreakdown = string.Empty;
		_serverPendingEncoding = false;
		_serverPendingOwner = 0ul;
		// TakeStored returns chain parts for this file or null. They are closed only after the new
		// cassette has been spawned and given its metadata.
		var chainParts = TakeStored(fileName);
		Vector3 release;
		Quaternion rotation;
		// Pose priority is TryGetEjectPose first, then the eject anchor, then the wallet, and
		// finally the requested position with the camera's rotation.
		if (!TryGetEjectPose(out release, out rotation))
		{
			Transform anchor = GetEjectAnchor();
			if (anchor == null)
			{
				anchor = GetWallet();
			}

			release = anchor != null ? anchor.position : spawnWorldPosition;
			rotation = anchor != null ? anchor.rotation : transform.rotation;
		}

		// The holder is read before spawning. It chooses the container and supplies the elevator
		// and ship-room flags.
		GameNetcodeStuff.PlayerControllerB holder = playerHeldBy;
		Transform scrapContainer = GetScrapContainer(holder);
		var spawned = UnityEngine.Object.Instantiate(CassetteRegistrar.CassettePrefab, release, rotation);
		// Without a NetworkObject the instance is destroyed. By this point the pending state in
		// the camera has already been cleared.
		if (!spawned.TryGetComponent<NetworkObject>(out var networkObject))
		{
			Plugin.Log.LogError("Cassette prefab has no NetworkObject, ejected cassette was destroyed.");
			UnityEngine.Object.Destroy(spawned);
			return;
		}

		// The true argument ties the spawned object's lifetime to the scene it is in.
		networkObject.Spawn(true);
		var ejectedCassette = spawned.GetComponent<CassetteItem>();
		if (ejectedCassette != null)
		{
			// Metadata is set right after spawning. If encoding is still running, the cassette
			// watches the owner, and a later encode result finds it through FindByFile.
			ejectedCassette.ServerSetMetadata(cassetteId, fileName, timestamp, duration, value, breakdown, encoding);
			if (encoding)
			{
				ejectedCassette.ServerWatchEncode(owner);
			}

			// Elevator and ship-room flags follow the holder when there is one, otherwise the
			// camera's own flags.
			ejectedCassette.isInElevator = holder != null ? holder.isInElevator : isInElevator;
			ejectedCassette.isInShipRoom = holder != null ? holder.isInHangarShipRoom : isInShipRoom;
		}

		if (chainParts is not null)
		{
			ServerCloseStored(chainParts);
		}

		// Each step from here on is wrapped separately, so a failure in one step logs a message
		// and the remaining steps still run.
		try
		{
			if (scrapContainer != null)
			{
				spawned.transform.SetParent(scrapContainer, true);
			}
		}
		catch (Exception exception)
		{
			Plugin.Log.LogWarning($"Failed to parent ejected cassette '{cassetteId}' to scrap container: {exception}");
		}

		if (ejectedCassette != null)
		{
			try
			{
				ejectedCassette.Start();
			}
			catch (Exception exception)
			{
				Plugin.Log.LogWarning($"Failed to start ejected cassette '{cassetteId}': {exception}");
			}

			// The pose is reapplied after parenting and Start. When parented, the falling start
			// point is converted into the parent's local space.
			ejectedCassette.transform.SetPositionAndRotation(release, rotation);
			ejectedCassette.startFallingPosition = ejectedCassette.transform.position;
			Transform parent = ejectedCassette.transform.parent;
			if (parent != null)
			{
				ejectedCassette.startFallingPosition = parent.InverseTransformPoint(ejectedCassette.startFallingPosition);
			}
			try
			{
				ejectedCassette.EnableItemMeshes(true);
			}
			catch (Exception exception)
			{
				Plugin.Log.LogWarning($"Failed to show ejected cassette '{cassetteId}': {exception}");
			}
			// An arc launch is tried first. An exception or a false result falls back to
			// FallToGround.
			bool launched = false;
			try
			{
				launched = TryLaunchCassette(ejectedCassette, release, rotation);
			}
			catch (Exception exception)
			{
				Plugin.Log.LogDebug($"Failed to launch ejected cassette '{cassetteId}': {exception}");
			}

			if (!launched)
			{
				try
				{
					ejectedCassette.FallToGround(false);
				}
				catch (Exception exception)
				{
					Plugin.Log.LogWarning($"Failed to drop ejected cassette '{cassetteId}' to ground: {exception}");
				}
			}

			// Inactive scan nodes are included. Each one is primed with the "Cassette" header, the
			// value and an ID/value sub line.
			ScanNodeProperties[] ejectedScanNodes = spawned.GetComponentsInChildren<ScanNodeProperties>(true);
			if (ejectedScanNodes is not null && ejectedScanNodes.Length > 0)
			{
				string subText = BuildSubText(cassetteId, value);
				for (int index = 0; index < ejectedScanNodes.Length; index++)
				{
					var scanNode = ejectedScanNodes[index];
					if (scanNode == null)
					{
						continue;
					}

					PrimeScanNode(scanNode, spawned.transform, value, "Cassette", subText);
				}
			}
		}

		// The cassette has left the camera, so every client clears its wallet decor.
		UpdateWalletDecorScanClientRpc(false, string.Empty, 0, string.Empty);
	}

	/// <summary>
	/// Picks a landing spot behind the camera, clipped by walls and snapped to the floor, and asks
	/// the cassette to fly there. A false result means the caller drops the cassette instead.
	/// </summary>
	private bool TryLaunchCassette(CassetteItem cassette, Vector3 release, Quaternion rotation)
	{
		// The launch direction is the camera's backward axis flattened onto the horizontal. A
		// squared length under 0.0001 is a length under 0.01, meaning the camera points almost
		// straight up or down; then its flattened up axis is used, and failing that, world
		// forward.
		Vector3 away = Vector3.ProjectOnPlane(-transform.forward, Vector3.up);
		if (away.sqrMagnitude < 0.0001f)
		{
			away = Vector3.ProjectOnPlane(transform.up, Vector3.up);
		}

		if (away.sqrMagnitude < 0.0001f)
		{
			away = Vector3.forward;
		}

		away.Normalize();
		// A horizontal side vector perpendicular to the launch direction. It adds a random
		// sideways offset of up to ±0.08 to the throw.
		Vector3 side = Vector3.Cross(Vector3.up, away);
		const float spread = 0.08f;
		Vector3 direction = (away * Constants.Camera.EjectDistance) + (side * UnityEngine.Random.Range(-spread, spread));
		float distance = direction.magnitude;
		Vector3 heading = direction / distance;
		// A sphere cast runs along the throw. On a hit the distance stops EjectWallGap short of
		// the hit, never below 0.1. For example, a hit at 0.5 with a gap of 0.1 gives 0.4.
		if (Physics.SphereCast(release, Constants.Camera.EjectProbeRadius, heading, out var groundHit, distance,
				Constants.Cassette.FloorRaycastMask, QueryTriggerInteraction.Ignore))
		{
			distance = Mathf.Max(0.1f, groundHit.distance - Constants.Camera.EjectWallGap);
		}

		Vector3 landing = release + (heading * distance);
		// The floor probe starts 1 above the higher of the release and landing heights. If the
		// floor found lies above the release point, the probe is repeated from release height so
		// the cassette is not set on something overhead. A miss on either probe returns false.
		if (!TryFindFloor(landing, Mathf.Max(release.y, landing.y) + 1f, out float floorY))
		{
			return false;
		}

		if (floorY > release.y && !TryFindFloor(landing, release.y, out floorY))
		{
			return false;
		}

		float offset = cassette.itemProperties != null ? cassette.itemProperties.verticalOffset : 0f;
		// The resting height is the floor, plus the item's vertical offset, plus RestHeight.
		landing.y = floorY + offset + Constants.Cassette.RestHeight;
		// The end yaw comes from the eject rotation's right axis flattened. Atan2(x, z) gives
		// degrees around up, with 0 along +Z. A fixed spin and random jitter are then added.
		Vector3 flat = Vector3.ProjectOnPlane(rotation * Vector3.right, Vector3.up);
		if (flat.sqrMagnitude < 0.0001f)
		{
			flat = away;
		}

		float twirl = Constants.Camera.EjectSpinJitter;
		float endYaw = (Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg) + Constants.Camera.EjectSpin + UnityEngine.Random.Range(-twirl, twirl);
		return cassette.ServerStartArc(this, landing, endYaw, Constants.Camera.EjectUpSpeed);
	}

	/// <summary>
	/// Casts a ray straight down at the point's x and z starting from fromY. The ray length covers
	/// the gap down to at.y plus 80 more; for example, fromY 5 and at.y 2 give 83. A miss returns
	/// false with floorY 0.
	/// </summary>
	private static bool TryFindFloor(Vector3 at, float fromY, out float floorY)
	{
		Vector3 origin = new(at.x, fromY, at.z);
		if (Physics.Raycast(origin, Vector3.down, out var hit, fromY - at.y + 80f,
				Constants.Cassette.FloorRaycastMask, QueryTriggerInteraction.Ignore))
		{
			floorY = hit.point.y;
			return true;
		}

		floorY = 0f;
		return false;
	}

	/// <summary>Container where ejected cassette belongs, inside ship for player coming from ship.</summary>
	private static Transform GetScrapContainer(GameNetcodeStuff.PlayerControllerB holder)
	{
		// A holder standing in the ship gets the elevator transform. Otherwise the round's scrap
		// container is used, then the elevator, and finally null, which leaves the cassette
		// unparented.
		var start = StartOfRound.Instance;
		var roundManager = RoundManager.Instance;
		bool fromShip = holder != null && holder.isInHangarShipRoom;
		if (fromShip && start.elevatorTransform != null)
		{
			return start.elevatorTransform;
		}

		if (roundManager.spawnedScrapContainer != null)
		{
			return roundManager.spawnedScrapContainer;
		}

		return start.elevatorTransform != null ? start.elevatorTransform : null;
	}

	/// <summary>Caches camera wallet root once, used for fallback position.</summary>
	private Transform GetWallet()
	{
		// A null cache, including a child that was not found, searches again on every call.
		if (_walletTransform != null)
		{
			return _walletTransform;
		}

		_walletTransform = FindDeepChild(transform, Constants.Assets.PocketObjectName);
		return _walletTransform;
	}

	/// <summary>Caches cassette eject anchor on model.</summary>
	private Transform GetEjectAnchor()
	{
		if (_ejectAnchor != null)
		{
			return _ejectAnchor;
		}

		_ejectAnchor = FindDeepChild(transform, Constants.Assets.EjectAnchorObjectName);
		return _ejectAnchor;
	}

	/// <summary>Binds first cassette object under wallet as decor and gives it a hidden scan node.</summary>
	private bool TryBindDecor(Transform wallet)
	{
		// Takes the first descendant in hierarchy order whose name contains "cassette" in any
		// case, inactive ones included. The wallet itself is skipped.
		Transform decorTransform = null;
		Transform[] transforms = wallet.GetComponentsInChildren<Transform>(true);
		for (int index = 0; index < transforms.Length; index++)
		{
			var transform = transforms[index];
			if (transform == null || transform == wallet)
			{
				continue;
			}

			if (transform.name.IndexOf("cassette", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				decorTransform = transform;
				break;
			}
		}

		if (decorTransform == null)
		{
			return false;
		}

		_walletDecor = decorTransform.gameObject;
		_decorBase = decorTransform.localPosition;
		StripDecorInteractables(_walletDecor);
		_walletDecorScan = _walletDecor.GetComponentInChildren<ScanNodeProperties>(true);
		// A decor with no scan node gets a new empty child at its origin to hold one.
		if (_walletDecorScan == null)
		{
			var scanObj = new GameObject("VideoCamWalletScan");
			scanObj.transform.SetParent(_walletDecor.transform, false);
			scanObj.transform.localPosition = Vector3.zero;
			_walletDecorScan = scanObj.AddComponent<ScanNodeProperties>();
		}

		// PrimeScanNode keeps an existing header, so the header and sub text are forced
		// afterwards. The node is then hidden again, because priming activated it.
		PrimeScanNode(_walletDecorScan, _walletDecor.transform, 0, "Recorded Cassette", string.Empty);
		_walletDecorScan.headerText = "Recorded Cassette";
		_walletDecorScan.subText = string.Empty;
		_walletDecorScan.gameObject.SetActive(false);
		return true;
	}

	/// <summary>Disables colliders and clears physics prop tags under decor.</summary>
	private static void StripDecorInteractables(GameObject decor)
	{
		if (decor == null)
		{
			return;
		}

		// Every collider under the decor is disabled, and PhysicsProp tags are reset, so the decor
		// does not act as an interactable object. An exception on any single transform skips that
		// transform only.
		var babyCameras = decor.GetComponentsInChildren<Collider>(true);
		for (int index = 0; index < babyCameras.Length; index++)
		{
			if (babyCameras[index] != null)
			{
				babyCameras[index].enabled = false;
			}
		}

		var tagged = decor.GetComponentsInChildren<Transform>(true);
		for (int index = 0; index < tagged.Length; index++)
		{
			var transform = tagged[index];
			if (transform == null)
			{
				continue;
			}

			try
			{
				if (transform.CompareTag("PhysicsProp"))
				{
					transform.tag = "Untagged";
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>Locates cassette decor in wallet once and binds it.</summary>
	private void FindWalletDecor()
	{
		// Once binding succeeds, later calls return at once. A failed bind is retried on the next
		// call.
		if (_walletDecor != null)
		{
			return;
		}

		var wallet = GetWallet();
		if (wallet == null)
		{
			return;
		}

		TryBindDecor(wallet);
	}

	/// <summary>Activates every inactive parent between scan node leaf and wallet root.</summary>
	/// <param name="leaf">Transform of scan node whose hierarchy should be visible.</param>
	/// <param name="root">Transform of camera wallet that owns leaf.</param>
	private static void ActivateScanHierarchy(Transform leaf, Transform root)
	{
		// Walks upward from the leaf, activating any object that is inactive by itself, and stops
		// after the root. If the root is not an ancestor, the walk goes up to the top of the
		// hierarchy.
		for (Transform current = leaf; current != null; current = current.parent)
		{
			if (!current.gameObject.activeSelf)
			{
				current.gameObject.SetActive(true);
			}

			if (current == root)
			{
				break;
			}
		}
	}

	/// <summary>Sets values and makes scan node safe for selector.</summary>
	/// <param name="scanNode">Scan node to configure.</param>
	/// <param name="root">Transform used for activating hierarchy when node was inactive.</param>
	/// <param name="value">Sale value displayed by scan node.</param>
	/// <param name="header">Header text displayed by scan node.</param>
	/// <param name="subText">Sub text displayed by scan node.</param>
	private static void PrimeScanNode(ScanNodeProperties scanNode, Transform root, int value, string header, string subText)
	{
		// The hierarchy is activated first so the scanner can see the node.
		ActivateScanHierarchy(scanNode.transform, root);
		// The layer is found by name, with a fixed index as the fallback when the name is not
		// defined.
		int scanNodeLayer = LayerMask.NameToLayer("ScanNode");
		if (scanNodeLayer < 0)
		{
			scanNodeLayer = 22;
		}

		if (scanNodeLayer >= 0)
		{
			scanNode.gameObject.layer = scanNodeLayer;
		}

		scanNode.enabled = true;
		Collider collider = scanNode.GetComponent<Collider>();
		// A node without a collider gets a 0.28 trigger box. An existing collider is forced to be
		// enabled and to act as a trigger.
		if (collider == null)
		{
			BoxCollider boxCollider = scanNode.gameObject.AddComponent<BoxCollider>();
			boxCollider.size = new Vector3(0.28f, 0.28f, 0.28f);
			collider = boxCollider;
		}

		collider.enabled = true;
		collider.isTrigger = true;
		// Only a blank header is replaced. The value is clamped to zero or above, and the sub text
		// is always overwritten.
		if (string.IsNullOrWhiteSpace(scanNode.headerText))
		{
			scanNode.headerText = header;
		}

		scanNode.scrapValue = Mathf.Max(0, value);
		scanNode.subText = subText;
		scanNode.nodeType = 2;
		scanNode.requiresLineOfSight = true;
		scanNode.minRange = Constants.Cassette.MinScanRange;
		scanNode.maxRange = Constants.Cassette.MaxScanRange;
	}

	/// <summary>Builds sub line for cassette scan node with id and value.</summary>
	/// <param name="cassetteId">Id of cassette.</param>
	/// <param name="value">Sale value of cassette in credits.</param>
	private static string BuildSubText(string cassetteId, int value)
	{
		// An id of " ab12 " with value 40 gives "ID: AB12 | Value: $40". A blank id shows "?" and
		// a negative value shows 0.
		string displayId = string.IsNullOrWhiteSpace(cassetteId) ? "?" : cassetteId.Trim().ToUpperInvariant();
		return $"ID: {displayId} | Value: ${Mathf.Max(0, value)}";
	}

	/// <summary>Colors or clears cassette decor in wallet and refreshes blanks and tooltips.</summary>
	/// <param name="enable">True colors decor, false clears it.</param>
	/// <param name="id">Cassette id.</param>
	/// <param name="value">Cassette sale value in credits.</param>
	private void ApplyWalletDecor(bool enable, string id, int value)
	{
		// The decor is found lazily. Blanks and tooltips are refreshed even when no decor exists.
		FindWalletDecor();
		if (_walletDecor != null)
		{
			if (enable)
			{
				CassetteShellColor.Apply(_walletDecor.transform, id, value);
			}
			else
			{
				CassetteShellColor.Clear(_walletDecor.transform);
			}
		}

		RefreshBlanks();
		RefreshTooltips();
	}

	/// <summary>Tells clients to show or clear cassette decor in wallet.</summary>
	/// <param name="enable">True shows decor, false clears it.</param>
	/// <param name="id">Cassette id.</param>
	/// <param name="value">Cassette sale value in credits.</param>
	/// <param name="timestamp">Recording timestamp of take.</param>
	[ClientRpc]
	private void UpdateWalletDecorScanClientRpc(bool enable, string id, int value, string timestamp)
	{
		var manager = NetworkManager;
		if (manager is null || !manager.IsListening)
		{
			return;
		}

		// On a server or host not yet at the execute stage, the call is sent to all clients. The
		// value is bit-packed and null strings are sent as false flags.
		if (__rpc_exec_stage != __RpcExecStage.Execute &&
			(manager.IsServer || manager.IsHost))
		{
			FastBufferWriter writer = __beginSendClientRpc(3562363617u, default(ClientRpcParams), RpcDelivery.Reliable);
			writer.WriteValueSafe(in enable);
			bool hasId = id != null;
			writer.WriteValueSafe(in hasId);
			if (hasId)
			{
				writer.WriteValueSafe(id, false);
			}

			BytePacker.WriteValueBitPacked(writer, value);
			bool hasTimestamp = timestamp != null;
			writer.WriteValueSafe(in hasTimestamp);
			if (hasTimestamp)
			{
				writer.WriteValueSafe(timestamp, false);
			}

			__endSendClientRpc(ref writer, 3562363617u, default, RpcDelivery.Reliable);
		}

		// The body runs only at the execute stage on a client or host. A null id becomes an empty
		// string before decor is applied.
		if (__rpc_exec_stage != __RpcExecStage.Execute ||
			(!manager.IsClient && !manager.IsHost))
		{
			return;
		}

		__rpc_exec_stage = __RpcExecStage.None;
		ApplyWalletDecor(enable, id ?? string.Empty, value);
	}

	/// <summary>Client asks server to resend decor for cassette held in camera.</summary>
	[ServerRpc(RequireOwnership = false)]
	private void RequestPendingServerRpc()
	{
		var manager = NetworkManager;
		if (manager is null || !manager.IsListening)
		{
			return;
		}

		if (__rpc_exec_stage != __RpcExecStage.Server &&
			(manager.IsClient || manager.IsHost))
		{
			// The request carries no payload. The server replies to every client, not just the one
			// that asked.
			FastBufferWriter writer = __beginSendServerRpc(3188655991u, default(ServerRpcParams), RpcDelivery.Reliable);
			__endSendServerRpc(ref writer, 3188655991u, default, RpcDelivery.Reliable);
		}

		if (__rpc_exec_stage != __RpcExecStage.Server ||
			(!manager.IsServer && !manager.IsHost))
		{
			return;
		}

		__rpc_exec_stage = __RpcExecStage.None;
		// With nothing pending the server sends no reply, and the asking client keeps whatever
		// decor it already shows.
		if (!_serverHasPendingCassette)
		{
			return;
		}

		UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
	}

	/// <summary>Input hook for ejecting cassette from held or hovered camera.</summary>
	private void OnEjectCassetteInput(InputAction.CallbackContext context)
	{
		// A debounce of 0.25 seconds of unscaled time. The window is set before the readiness
		// checks, so a press while the network is not ready also starts it.
		if (Time.unscaledTimeAsDouble < _nextEjectTime)
		{
			return;
		}

		_nextEjectTime = Time.unscaledTimeAsDouble + 0.25;
		if (!_networkReady)
		{
			return;
		}

		// The held path goes first. Otherwise only a camera lying unheld and hovered can be
		// ejected, and only by a local player who is alive and not in the terminal or chat.
		if (CanUse())
		{
			RequestEjectCassette();
			return;
		}

		var player = StartOfRound.Instance.localPlayerController;
		if (player == null)
		{
			return;
		}

		if (this == null || playerHeldBy != null)
		{
			return;
		}

		if (!_isHovered)
		{
			return;
		}

		if (player.isPlayerDead || player.inTerminalMenu || player.isTypingChat)
		{
			return;
		}

		RequestEjectCassette();
	}

	/// <summary>Marks camera hovered while local player's crosshair rests on it, within grab reach.</summary>
	private void UpdateHoverState()
	{
		// Casts a ray from the player's camera out to grab distance. The camera counts as hovered
		// only if the first collider hit belongs, through its parents, to this camera.
		var player = StartOfRound.Instance.localPlayerController;
		Camera eye = player != null ? player.gameplayCamera : null;
		// 832 is the game's interactable object layers, the ones its own grab ray uses.
		_isHovered = eye != null
			&& Physics.Raycast(eye.transform.position, eye.transform.forward, out var hit, player.grabDistance, 832)
			&& hit.collider.GetComponentInParent<VideoCameraItem>() == this;
	}

	/// <summary>Tracks last holder, and cracks front lens when dropped camera lands after a long fall.</summary>
	private void UpdateCrackDetection()
	{
		// Runs on the server only. While the camera is held, the holder id and time are recorded
		// and the ground flag is set true, so a landing shows up as a false-to-true change of
		// hasHitGround after the drop.
		if (!IsServer || !_networkReady)
		{
			return;
		}

		var holder = playerHeldBy;
		if (holder != null)
		{
			_lastHolderId = holder.actualClientId;
			_lastHeldAt = Time.time;
			_crackWasOnGround = true;
			return;
		}

		bool grounded = hasHitGround;
		if (grounded && !_crackWasOnGround)
		{
			// Drop height is the start of the fall minus the floor target; for example, 10 minus 2
			// is 8, which is compared with MinFallHeight. Fall damage always hits the front lens
			// and counts as heavy.
			float drop = startFallingPosition.y - targetFloorPosition.y;
			if (drop >= Constants.Cracks.MinFallHeight)
			{
				BumpCrackStage(false, true);
			}
		}

		_crackWasOnGround = grounded;
	}

	/// <summary>Reports a hit on camera to server.</summary>
	internal void ReportHit(int damage)
	{
		// The server applies the hit directly with its own client id, while a client forwards the
		// damage by RPC.
		if (!_networkReady)
		{
			return;
		}

		if (IsServer)
		{
			ApplyHit(damage, NetworkManager.LocalClientId);
		}
		else
		{
			CrackHitServerRpc(damage);
		}
	}

	/// <summary>
	/// Client-to-server path for ReportHit. The server learns the reporting client from the
	/// received parameters.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	private void CrackHitServerRpc(int damage, ServerRpcParams rpcParams = default)
	{
		var manager = NetworkManager;
		if (manager is null || !manager.IsListening)
		{
			return;
		}

		if (__rpc_exec_stage != __RpcExecStage.Server &&
			(manager.IsClient || manager.IsHost))
		{
			FastBufferWriter writer = __beginSendServerRpc(4117400607u, rpcParams, RpcDelivery.Reliable);
			BytePacker.WriteValueBitPacked(writer, damage);
			__endSendServerRpc(ref writer, 4117400607u, rpcParams, RpcDelivery.Reliable);
		}

		if (__rpc_exec_stage != __RpcExecStage.Server ||
			(!manager.IsServer && !manager.IsHost))
		{
			return;
		}

		__rpc_exec_stage = __RpcExecStage.None;
		ApplyHit(damage, rpcParams.Receive.SenderClientId);
	}

	/// <summary>Server authority on lens damage, only real current or recent holder may crack their own camera.</summary>
	private void ApplyHit(int damage, ulong sender)
	{
		// A sender must be the current holder or, with no holder, the last holder within DropGrace
		// seconds. Accepted hits are limited by a HitCooldown per camera. The lens comes from
		// camera mode, true meaning back, and a hit of at least HeavyDamage counts as heavy.
		if (!IsServer || !IsSpawned || damage <= 0)
		{
			return;
		}

		var holder = playerHeldBy;
		bool current = holder != null && holder.actualClientId == sender;
		bool recent = holder == null && _lastHolderId == sender && Time.time - _lastHeldAt <= Constants.Cracks.DropGrace;
		if (!current && !recent)
		{
			return;
		}

		float now = Time.time;
		if (now - _crackHitAt < Constants.Cracks.HitCooldown)
		{
			return;
		}

		_crackHitAt = now;
		bool back = _cameraMode.Value;
		var variable = back ? _crackStageBack : _crackStageFront;
		int before = variable.Value;
		BumpCrackStage(back, damage >= Constants.Cracks.HeavyDamage);
		// Logs only when the stage actually rose, that is, when the lens was not already at its
		// cap.
		if (variable.Value != before)
		{
			Plugin.Log.LogDebug($"Camera {NetworkObjectId} cracked by a {damage} damage hit.");
		}
	}

	/// <summary>Raises crack stage of one lens and marks heavy hits in star mask.</summary>
	private void BumpCrackStage(bool back, bool heavy)
	{
		// The configured cap is clamped to 1..3. Heavy hits set the bit for the new stage:
		// reaching stage 2 sets bit value 4. Both lenses share one star mask.
		int cap = Mathf.Clamp(VideoCameraConfig.CrackMaxStages.Value, 1, 3);
		var variable = back ? _crackStageBack : _crackStageFront;
		if (variable.Value >= cap)
		{
			return;
		}

		variable.Value += 1;
		if (heavy)
		{
			_crackStarMask.Value |= 1 << variable.Value;
		}
	}

	/// <summary>Server repairs every camera, inactive ones too, and clears stored cracks.</summary>
	/// <param name="reason">Short description for log, like "ship landing".</param>
	internal static void ServerRepairAllLenses(string reason)
	{
		// Inactive cameras are included. A failure on one camera is logged and the rest are still
		// repaired before the stored cracks are cleared.
		var cameras = UnityEngine.Object.FindObjectsOfType<VideoCameraItem>(true);
		for (int index = 0; index < cameras.Length; index++)
		{
			try
			{
				cameras[index].ServerRepairLenses();
			}
			catch (Exception exception)
			{
				Plugin.Log.LogWarning($"Failed to repair camera lenses on {reason}: {exception.Message}");
			}
		}

		try
		{
			CameraPersistence.ClearCracks();
		}
		catch (Exception exception)
		{
			Plugin.Log.LogWarning($"Failed to repair stored camera lenses on {reason}: {exception.Message}");
		}
	}

	/// <summary>Clears crack state back to whole lens on server and re-renders every client.</summary>
	internal void ServerRepairLenses()
	{
		if (!IsServer)
		{
			return;
		}

		if (_crackStageFront.Value == 0 && _crackStageBack.Value == 0)
		{
			return;
		}

		// Each networked value is written only when it is nonzero.
		if (_crackStageFront.Value != 0)
		{
			_crackStageFront.Value = 0;
		}

		if (_crackStageBack.Value != 0)
		{
			_crackStageBack.Value = 0;
		}

		if (_crackStarMask.Value != 0)
		{
			_crackStarMask.Value = 0;
		}

		Plugin.Log.LogDebug($"Camera {NetworkObjectId} lenses repaired.");
	}

	/// <summary>Pulls optional glass shaders from bundle once, caches availability, if missing lens just stays whole.</summary>
	private bool LoadGlassShaders()
	{
		// The outcome of the first attempt is cached, failure included, so a missing shader is
		// reported once and later calls return false at once.
		if (_glassShadersChecked)
		{
			return _glassShadersAvailable;
		}

		_glassShadersChecked = true;
		Shader bake = AssetsLoader.LoadOptionalAsset<Shader>(Constants.Cracks.BakeShaderAssetName);
		Shader apply = AssetsLoader.LoadOptionalAsset<Shader>(Constants.Cracks.ApplyShaderAssetName);
		if (bake == null || apply == null)
		{
			Plugin.Log.LogWarning("Glass damage shaders are missing from bundle, cracked lenses are disabled.");
			return false;
		}

		_crackBakeMat = new Material(bake) { name = "VC_CrackBake" };
		_glassApplyMat = new Material(apply) { name = "VC_GlassApply" };
		LogIfShaderStale(_crackBakeMat, Constants.Cracks.BakeShaderAssetName);
		LogIfShaderStale(_glassApplyMat, Constants.Cracks.ApplyShaderAssetName);
		// BakeCracks draws with separate line and face passes, so a bake shader with a single pass
		// is treated as unusable.
		if (_crackBakeMat.passCount <= 1)
		{
			Plugin.Log.LogWarning("Glass damage bake shader in bundle has no face pass, cracked lenses are disabled.");
			return false;
		}

		_glassShadersAvailable = true;
		return true;
	}

	/// <summary>Stable per lens seed so all clients render cracks for an item the same way.</summary>
	private float LensSeed(bool back)
	{
		// NetworkObjectId is the same on every client, so the seed matches everywhere. Id 200
		// gives 200 mod 91, which is 18, plus 1, for 19 on the front lens and 62 on the back.
		float baseSeed = (NetworkObjectId % 91) + 1f;
		if (!back)
		{
			return baseSeed;
		}

		return baseSeed + 43f;
	}

	/// <summary>Draws cracks of lens in use and rain on its glass over feed, crack edges lit by lamps around camera.</summary>
	internal void DrawGlassDamage()
	{
		if (_feedTexture == null || !LoadGlassShaders())
		{
			return;
		}

		bool back = _cameraMode.Value;
		// With cracks turned off in config the stage reads 0. A stage of 0 with masks still
		// allocated frees them.
		int stage = VideoCameraConfig.CrackOnLens.Value ? (back ? _crackStageBack.Value : _crackStageFront.Value) : 0;
		if (stage <= 0 && _crackMaskRt != null)
		{
			ReleaseCrackRts();
		}

		float rainAmount = UpdateRain();
		// With no cracks and rain at or below 0.001, the feed is left untouched.
		if (stage <= 0 && rainAmount <= 0.001f)
		{
			return;
		}

		int width = _feedTexture.width;
		int height = _feedTexture.height;
		int star = _crackStarMask.Value;
		// The cracks are rebaked only when the stage, star mask, lens or feed size differ from the
		// last bake.
		if (stage > 0 && (stage != _bakedStage || star != _bakedStar || back != _bakedBack
			|| width != _bakedWidth || height != _bakedHeight))
		{
			BakeCracks(stage, star, back, width, height);
		}

		if (_glassSceneCopy == null || _glassSceneCopy.width != width || _glassSceneCopy.height != height)
		{
			ReleaseGlassRt(ref _glassSceneCopy);
			_glassSceneCopy = CreateGlassRt("VC_GlassSceneCopy", width, height, _feedTexture.format, true);
		}

		Material mat = _glassApplyMat;
		bool cracked = stage > 0;
		mat.SetFloat(StageId, stage);
		// An uncracked lens gets black textures, so the material still has valid inputs and only
		// rain shows.
		mat.SetTexture(CrackMaskId, cracked ? _crackMaskRt : Texture2D.blackTexture);
		mat.SetTexture(CrackFaceId, cracked ? _crackFaceRt : Texture2D.blackTexture);
		mat.SetTexture(CrackRoughId, cracked ? _crackRoughRt : Texture2D.blackTexture);
		mat.SetFloat(AspectId, (float)width / height);
		mat.SetFloat(IntensityId, Constants.Cracks.EffectIntensity);
		mat.SetFloat(WarpId, Constants.Cracks.Warp);
		mat.SetFloat(CaId, Constants.Cracks.ChromaticAberration);
		mat.SetFloat(DarkenId, Constants.Cracks.Darken);
		mat.SetFloat(GlowId, Constants.Cracks.Glow);
		mat.SetFloat(SpecLoId, Constants.Cracks.SpecLo);
		// Wet glass glints harder.
		mat.SetFloat(SpecHiId, Constants.Cracks.SpecHi + (Constants.Cracks.WetGlintBoost * _rainWetness));
		mat.SetFloat(MilkId, Constants.Cracks.Milk);
		mat.SetFloat(SeedSparkId, LensSeed(back));
		// Room brightness uses the Rec. 709 luminance weights on the raw ambient color.
		mat.SetFloat(RoomLumId, (0.2126f * _rawAmbient.r) + (0.7152f * _rawAmbient.g) + (0.0722f * _rawAmbient.b));
		mat.SetColor(RoomColorId, _rawAmbient);
		// The back lens sits turned around on the item, so its shard faces point the other way.
		mat.SetFloat(FaceOutId, back ? -1f : 1f);
		Camera cam = ActiveCamera;
		// Face orientation and lamps are set only for a cracked lens with an active camera.
		// Otherwise the lamp inputs are cleared.
		if (cracked && cam != null)
		{
			Transform view = cam.transform;
			mat.SetVector(FaceRightId, view.right);
			mat.SetVector(FaceUpId, view.up);
			mat.SetVector(FaceForwardId, view.forward);
			mat.SetFloat(FaceTanId, Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
			_lamps.Update(cam, transform, playerHeldBy != null ? playerHeldBy.transform : null, !IsInside);
			_lamps.Apply(mat);
		}
		else
		{
			_lamps.Clear(mat);
		}

		BindRainParams(mat, rainAmount);
		// The feed is copied out and given mips, then drawn back into itself through the material.
		// This way the pass never reads and writes the same texture.
		Graphics.Blit(_feedTexture, _glassSceneCopy);
		_glassSceneCopy.GenerateMips();
		Graphics.Blit(_glassSceneCopy, _feedTexture, mat);
	}

	/// <summary>Bakes crack lines and shard faces of one lens, supersampled up to bake width, and hands their layout to rain.</summary>
	private void BakeCracks(int stage, int star, bool back, int width, int height)
	{
		ReleaseGlassRt(ref _crackMaskRt);
		ReleaseGlassRt(ref _crackFaceRt);
		ReleaseGlassRt(ref _crackRoughRt);
		// The mask is at most MaskSupersampleMax times the feed width and keeps the feed's aspect
		// ratio, with a height of at least 1. A 640x480 feed baked at width 1280 gives height 960.
		int maskWidth = Mathf.Min(Constants.Cracks.MaskBakeWidth, width * Constants.Cracks.MaskSupersampleMax);
		int maskHeight = Mathf.Max(1, Mathf.RoundToInt(maskWidth * (float)height / width));
		_crackMaskRt = CreateGlassRt("VC_CrackMask", maskWidth, maskHeight, RenderTextureFormat.R8, false);
		_crackFaceRt = CreateGlassRt("VC_CrackFace", maskWidth, maskHeight, RenderTextureFormat.ARGBHalf, false);
		// The roughness map is a quarter of the mask size on each side, at least 1 texel.
		_crackRoughRt = CreateGlassRt("VC_CrackRough", Mathf.Max(1, maskWidth / 4), Mathf.Max(1, maskHeight / 4), RenderTextureFormat.R8, false);

		_crackBakeMat.SetFloat(StageId, stage);
		_crackBakeMat.SetFloat(SeedId, LensSeed(back));
		_crackBakeMat.SetFloat(AspectId, (float)width / height);
		_crackBakeMat.SetFloat(FlipYId, Constants.Cracks.BakeFlipY);
		_crackBakeMat.SetFloat(StarSitesId, star);
		_crackBakeMat.SetFloat(CrushRadiusId, Constants.Cracks.CrushRadius);
		_crackBakeMat.SetFloat(CrushStrengthId, Constants.Cracks.CrushStrength);
		_crackBakeMat.SetFloat(FaceDepthId, Constants.Cracks.FaceDepth);
		_crackBakeMat.SetVector(MaskTexelId, new Vector4(1f / maskWidth, 1f / maskHeight, maskWidth, maskHeight));
		// The apply material gets the same texel size so it samples the baked masks consistently.
		_glassApplyMat.SetVector(MaskTexelId, new Vector4(1f / maskWidth, 1f / maskHeight, maskWidth, maskHeight));
		// The line pass draws the mask from nothing. The face pass then reads that mask, and the
		// roughness map is a plain downscaled copy of it.
		Graphics.Blit(null, _crackMaskRt, _crackBakeMat, LinePass);
		_crackBakeMat.SetTexture(CrackMaskId, _crackMaskRt);
		Graphics.Blit(_crackMaskRt, _crackFaceRt, _crackBakeMat, FacePass);
		Graphics.Blit(_crackMaskRt, _crackRoughRt);
		// These values are the bake inputs compared in DrawGlassDamage to decide whether to
		// rebake.
		_bakedStage = stage;
		_bakedStar = star;
		_bakedBack = back;
		_bakedWidth = width;
		_bakedHeight = height;

		// Rain runs along cracks: the mask is read back on the rain's crack grid.
		RenderTexture grid = RenderTexture.GetTemporary(FeedCrackFlow.GridW, FeedCrackFlow.GridH, 0, RenderTextureFormat.R8);
		Graphics.Blit(_crackMaskRt, grid);
		UnityEngine.Rendering.AsyncGPUReadback.Request(grid, 0, TextureFormat.R8, OnCrackFlowReadback);
		RenderTexture.ReleaseTemporary(grid);
	}

	/// <summary>
	/// Receives the crack grid read back from the GPU and hands it to the rain simulation's crack
	/// flow.
	/// </summary>
	private void OnCrackFlowReadback(UnityEngine.Rendering.AsyncGPUReadbackRequest request)
	{
		// The callback can arrive after the object was destroyed or the masks were freed. Then it
		// is ignored, so a cleared crack flow is not refilled with stale data.
		if (this == null || request.hasError || _crackMaskRt == null)
		{
			return;
		}

		_rainSim.CrackFlow.SetGrid(request.GetData<byte>().ToArray());
	}

	/// <summary>
	/// Builds a render target with no depth buffer, clamped and bilinear. When mips are on, they
	/// are generated only by explicit calls.
	/// </summary>
	private static RenderTexture CreateGlassRt(string name, int width, int height, RenderTextureFormat format, bool mips)
	{
		var rt = new RenderTexture(width, height, 0, format)
		{
			name = name,
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear,
			useMipMap = mips,
			autoGenerateMips = false,
		};
		rt.Create();
		return rt;
	}

	/// <summary>
	/// Null is a no-op. Otherwise the GPU memory is released, the object destroyed, and the
	/// caller's field set to null through the ref.
	/// </summary>
	private static void ReleaseGlassRt(ref RenderTexture rt)
	{
		if (rt == null)
		{
			return;
		}

		rt.Release();
		UnityEngine.Object.Destroy(rt);
		rt = null;
	}

	/// <summary>Frees baked crack masks and glass scene copy, next crack draw bakes again.</summary>
	private void ReleaseCrackRts()
	{
		ReleaseGlassRt(ref _crackMaskRt);
		ReleaseGlassRt(ref _crackFaceRt);
		ReleaseGlassRt(ref _crackRoughRt);
		ReleaseGlassRt(ref _glassSceneCopy);
		// Cracked stages start at 1, so -1 forces a rebake on the next cracked draw. The crack
		// flow is cleared along with the masks.
		_bakedStage = -1;
		_bakedStar = -1;
		_rainSim.CrackFlow.Clear();
	}

	/// <summary>
	/// A material lacking the revision property counts as revision 0. A material below the required
	/// revision is still used; only a warning is logged.
	/// </summary>
	private static void LogIfShaderStale(Material mat, string label)
	{
		int revision = mat.HasProperty(ShaderRevId) ? Mathf.RoundToInt(mat.GetFloat(ShaderRevId)) : 0;
		if (revision >= Constants.Cracks.ShaderRevision)
		{
			return;
		}

		Plugin.Log.LogWarning($"Shader {label} in bundle is revision {revision} but mod needs {Constants.Cracks.ShaderRevision}.");
	}

	/// <summary>
	/// Maps each RPC id to its handler. The ids must match the ones passed when the calls are sent
	/// above.
	/// </summary>
	static VideoCameraItem()
	{
		__registerRpc(2912928695u, __rpc_handler_2912928695, "SubmitEncodeResultServerRpc");
		__registerRpc(3562363617u, __rpc_handler_3562363617, "UpdateWalletDecorScanClientRpc");
		__registerRpc(3188655991u, __rpc_handler_3188655991, "RequestPendingServerRpc");
		__registerRpc(4117400607u, __rpc_handler_4117400607, "CrackHitServerRpc");
	}

	private static void __rpc_handler_2912928695(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
	{
		// Reads the fields in exactly the order SubmitEncodeResultServerRpc wrote them.
		reader.ReadValueSafe(out bool hasName);
		string fileName = null;
		if (hasName)
		{
			reader.ReadValueSafe(out fileName, false);
		}

		reader.ReadValueSafe(out bool ok);
		reader.ReadValueSafe(out float duration);
		((VideoCameraItem)target).SubmitEncodeResultServerRpc(fileName, ok, duration, rpcParams.Server);
	}

	private static void __rpc_handler_3562363617(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
	{
		// Mirrors the write order of UpdateWalletDecorScanClientRpc: enable, id flag and id,
		// bit-packed value, timestamp flag and timestamp.
		reader.ReadValueSafe(out bool enable);
		reader.ReadValueSafe(out bool hasId);
		string id = null;
		if (hasId)
		{
			reader.ReadValueSafe(out id, false);
		}

		ByteUnpacker.ReadValueBitPacked(reader, out int value);
		reader.ReadValueSafe(out bool hasTimestamp);
		string timestamp = null;
		if (hasTimestamp)
		{
			reader.ReadValueSafe(out timestamp, false);
		}

		((VideoCameraItem)target).UpdateWalletDecorScanClientRpc(enable, id, value, timestamp);
	}

	private static void __rpc_handler_3188655991(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
		((VideoCameraItem)target).RequestPendingServerRpc();

	private static void __rpc_handler_4117400607(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
	{
		// Reads the bit-packed damage and forwards the server parameters so the sender id reaches
		// ApplyHit.
		ByteUnpacker.ReadValueBitPacked(reader, out int damage);
		((VideoCameraItem)target).CrackHitServerRpc(damage, rpcParams.Server);
	}
}
