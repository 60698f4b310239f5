/*
 * Drives a cassette deck model attached to a television, keeping its keys, slot, reels, lamp,
 * display and sounds in step with the shared playback state in TelevisionCoWatch and
 * TelevisionPlayback. Initialize wires the prefab's interact triggers to handlers that send
 * requests (insert, eject, play, pause, speed) rather than changing state directly. Update then
 * compares that shared state with what the deck last showed and animates only the differences. A
 * new snapshot version makes Snap jump silently to the current state. Presses made on this client
 * animate at once, and the matching broadcast echo is suppressed for a short hold so the key does
 * not thump twice.
 */
using System;
using System.Collections.Generic;

using GameNetcodeStuff;

using Unity.Netcode;

using UnityEngine;
using UnityEngine.InputSystem;

namespace Operator.Cassette;

internal sealed class CassetteTakerDeck : MonoBehaviour
{
	/// <summary>
	/// Speed detents that the speed keys step between, in ascending order; StepSpeed relies on that
	/// order when it clamps the index.
	/// </summary>
	static readonly float[] Speeds = { 0.5f, 1f, 1.5f, 2f };

	TVScript _tv;

	Animator _animator;

	InteractTrigger _slot;

	InteractTrigger _startStop;

	InteractTrigger _pauseResume;

	Transform _frame1;

	Transform _frame2;

	Transform _volumeTrigger;

	Transform _volumeKnob;

	Transform _volumeArrow;

	Vector3 _arrowRestPos;

	Vector3 _knobPivotLocal;

	float _dialRestAngle;

	GameObject _visual;

	/// <summary>
	/// Insert slide progress from 0 (at the slot mouth) to 1 (seated); UpdateDisplay reports
	/// Advancing while it is below 1.
	/// </summary>
	float _slideT;

	/// <summary>
	/// Random phase offset for the insert wobble, so decks do not shake in lockstep.
	/// </summary>
	float _wobbleSeed;

	Quaternion _knobRest = Quaternion.identity;

	Quaternion _arrowRestRot = Quaternion.identity;

	Vector3 _knobAxisLocal = Vector3.forward;

	/// <summary>
	/// Last speed the deck animated; SyncTransport compares against it to choose the speed-up or
	/// speed-down echo.
	/// </summary>
	float _lastSpeed = 1f;

	/// <summary>
	/// Snapshot version last applied; Snap runs whenever TelevisionCoWatch.SnapshotVersion differs
	/// from it.
	/// </summary>
	int _snapshotSeen = -1;

	readonly int _reelSpeedHash = Animator.StringToHash(Constants.Television.ReelSpeedParameter);

	/// <summary>
	/// Cache key for the clock text; int.MinValue matches no real key, so the first call always
	/// builds a string.
	/// </summary>
	int _clockKey = int.MinValue;

	string _clockText = string.Empty;

	Rigidbody _flapAnchor;

	HingeJoint _flap1Joint;

	HingeJoint _flap2Joint;

	/// <summary>
	/// Mirrors of the key positions currently shown, so SyncKeys only plays a state when the
	/// broadcast changes.
	/// </summary>
	bool _playKeyDown;

	bool _pauseKeyDown;

	bool _lastLoaded;

	bool _hasReelSpeed;

	DeckDisplay _display;

	Material _lampMaterial;

	Color _lampColor;

	/// <summary>
	/// Null until the first SetLamp call, so the first call always writes the colour.
	/// </summary>
	bool? _lampLit;

	AudioSource _keySound;

	AudioSource _mechSound;

	AudioSource _motorSound;

	/// <summary>
	/// Setup order matters: the triggers come first, and the knob axis and pivot are set before
	/// DialAngle and UpdateKnobRotation use them. The frame transforms are read before
	/// SetupFlapPhysics reparents them, and the display exists before UpdateDisplay runs.
	/// </summary>
	internal void Initialize(TVScript tv)
	{
		_tv = tv;
		_animator = GetComponent<Animator>();
		// Checked once here, so UpdateReels never sets a float the controller lacks.
		_hasReelSpeed = HasParameter(Constants.Television.ReelSpeedParameter);

		_slot = WireTrigger(Constants.Television.TriggerInsert, OnSlot, "Insert cassette : [E]");
		_startStop = WireTrigger(Constants.Television.TriggerStartStop, OnPlayStop, "Play : [E]");
		_pauseResume = WireTrigger(Constants.Television.TriggerPauseResume, OnPauseResume, "Pause : [E]");
		WireTrigger(Constants.Television.TriggerSpeedUp, OnSpeedUp, "Speed up : [E]");
		WireTrigger(Constants.Television.TriggerSpeedDown, OnSpeedDown, "Speed down : [E]");

		// The volume trigger gets no click handler, because scrolling is read in UpdateVolumeKnob
		// by raycasting at this collider.
		InteractTrigger volume = WireTrigger(Constants.Television.TriggerVolume, null, "Volume : [Scroll]");
		_volumeTrigger = volume != null ? volume.transform : transform.Find(Constants.Television.TriggerVolume);
		_volumeKnob = transform.Find(Constants.Television.VolumeKnobObjectName);
		if (_volumeKnob != null)
		{
			_knobRest = _volumeKnob.localRotation;
			// The knob's own +Y as a fixed local axis. The knob barrel is a pivot-off mesh
			// (it spins about its visual center, not its pivot): the bounds center gives the
			// rotation center, and the dial angle is measured around it with a basis derived
			// from the axis.
			_knobAxisLocal = transform.InverseTransformDirection(_volumeKnob.TransformDirection(Vector3.up)).normalized;
			MeshFilter knobMesh = _volumeKnob.GetComponent<MeshFilter>();
			_knobPivotLocal = knobMesh != null && knobMesh.sharedMesh != null
				? transform.InverseTransformPoint(_volumeKnob.TransformPoint(knobMesh.sharedMesh.bounds.center))
				: _volumeKnob.localPosition;
			_volumeArrow = transform.Find(Constants.Television.VolumeArrowObjectName);
			if (_volumeArrow != null)
			{
				_arrowRestPos = _volumeArrow.localPosition;
				_arrowRestRot = _volumeArrow.localRotation;
				// The arrow's rest angle around the knob axis; UpdateKnobRotation measures each
				// target angle relative to it.
				_dialRestAngle = DialAngle(_arrowRestPos);
			}

			// Turns the knob to the current local volume, so it matches before the first scroll.
			UpdateKnobRotation(TelevisionPlayback.LocalVolume);
		}

		_frame1 = transform.Find(Constants.Television.Frame1ObjectName);
		_frame2 = transform.Find(Constants.Television.Frame2ObjectName);
		// Taken from world positions before BuildFlap moves the frames under pivots; BuildFlap
		// keeps world poses, so the midpoint stays valid.
		_slotMidLocal = _frame1 != null && _frame2 != null
			? transform.InverseTransformPoint((_frame1.position + _frame2.position) * 0.5f)
			: Vector3.zero;
		_wobbleSeed = UnityEngine.Random.Range(0f, 100f);
		SetupFlapPhysics();
		ApplyVanillaHoverIcon();
		RefreshTips();
		_display = DeckDisplay.Create(transform);
		CacheLamp();
		SetupSounds();
		Snap();
		UpdateDisplay();
	}

	/// <summary>
	/// Finds the first trigger under the TV root (the AutoParentToShip ancestor if there is one)
	/// that lies outside this deck and has an icon, then copies that icon to every trigger on the
	/// deck.
	/// </summary>
	void ApplyVanillaHoverIcon()
	{
		// Borrow vanilla's hover icon from the other television controls instead of shipping
		// our own sprite. Fetched at the TV root because the prefab's own triggers don't
		// carry a reference image.
		if (_tv == null)
		{
			return;
		}

		AutoParentToShip host = _tv.GetComponentInParent<AutoParentToShip>();
		Transform tvRoot = host != null ? host.transform : _tv.transform;

		Sprite icon = null;
		foreach (InteractTrigger trigger in tvRoot.GetComponentsInChildren<InteractTrigger>(true))
		{
			if (!trigger.transform.IsChildOf(transform) && trigger.hoverIcon != null)
			{
				icon = trigger.hoverIcon;
				break;
			}
		}

		if (icon == null)
		{
			return; // no template available — leave the prefab's own icon
		}

		foreach (InteractTrigger trigger in GetComponentsInChildren<InteractTrigger>(true))
		{
			trigger.hoverIcon = icon;
		}
	}

	/// <summary>
	/// Returns null and logs a warning when the child or its InteractTrigger is missing. Callers
	/// treat null as an absent control, and every later use checks for it.
	/// </summary>
	InteractTrigger WireTrigger(
		string childName,
		UnityEngine.Events.UnityAction<PlayerControllerB> onInteract,
		string hoverTip)
	{
		Transform child = transform.Find(childName);
		if (child == null)
		{
			Plugin.Log.LogWarning($"Deck trigger '{childName}' not found on prefab.");
			return null;
		}

		InteractTrigger trigger = child.GetComponent<InteractTrigger>();
		if (trigger == null)
		{
			Plugin.Log.LogWarning($"'{childName}' has no InteractTrigger.");
			return null;
		}

		trigger.holdInteraction = false;
		trigger.touchTrigger = false;
		trigger.oneHandedItemAllowed = true;
		trigger.twoHandedItemAllowed = true;
		trigger.hoverTip = hoverTip;
		trigger.disabledHoverTip = string.Empty;
		trigger.interactable = true;
		// Clears earlier listeners so this handler is the only one added from code.
		trigger.onInteract.RemoveAllListeners();
		if (onInteract != null)
		{
			trigger.onInteract.AddListener(onInteract);
		}

		return trigger;
	}

	void Update()
	{
		// Tips refresh every frame because the slot's interactable state depends on what the local
		// player is holding right now.
		RefreshTips();

		// A new snapshot resyncs the deck without replaying its transitions.
		if (TelevisionCoWatch.SnapshotVersion != _snapshotSeen)
		{
			// Snap runs before the sync steps, so they find nothing changed and do not echo the
			// jump.
			Snap();
		}

		SyncKeys();
		SyncTransport();
		UpdateVolumeKnob();
		UpdateInsertVisual();
		UpdateReels();
		UpdateDisplay();
	}

	// Jumps straight to the broadcast state, silently and without echoes.
	void Snap()
	{
		_snapshotSeen = TelevisionCoWatch.SnapshotVersion;
		_lastLoaded = TelevisionCoWatch.HasLoaded;
		_lastSpeed = TelevisionCoWatch.CurrentSpeed;

		DestroyVisual();
		if (_lastLoaded)
		{
			CreateVisual(TelevisionPlayback.LoadedData);
			_slideT = 1f;
			PositionVisual(1f);
			PlayState(Constants.Television.StateLoadIn, 1f);
		}
		else
		{
			PlayState(Constants.Television.StateLoadOut, 1f);
		}

		_playKeyDown = TelevisionCoWatch.IsPlayRequested;
		// The pause key is shown down only while play is requested, the same rule SyncKeys uses.
		_pauseKeyDown = _playKeyDown && TelevisionCoWatch.IsPaused;
		PlayState(_playKeyDown ? Constants.Television.StateStop : Constants.Television.StateStopUp, 1f);
		PlayState(_pauseKeyDown ? Constants.Television.StateResume : Constants.Television.StateResumeUp, 1f);
		if (_animator != null)
		{
			_animator.Update(0f); // apply the key states now — next frame is LateUpdate
		}
	}

	// Presses are animated immediately; releases echo off the confirmed broadcast so every
	// peer sees state-accurate lever thumps.
	void SyncTransport()
	{
		bool loaded = TelevisionCoWatch.HasLoaded;
		float speed = TelevisionCoWatch.CurrentSpeed;

		if (loaded != _lastLoaded)
		{
			_lastLoaded = loaded;
			_lastSpeed = speed;
			Echo(Constants.Television.StateEject);
			if (loaded)
			{
				CreateVisual(TelevisionPlayback.LoadedData);
				_slideT = 0f;
				// A positive kick swings the flaps inward on insert; eject passes a negative speed
				// so they swing the other way, and the hinge spring returns them to rest.
				KickFlaps(Constants.Television.FlapInsertOpenSpeed);
				PlayState(Constants.Television.StateLoadIn, 0f);
			}
			else
			{
				DestroyVisual();
				KickFlaps(-Constants.Television.FlapEjectOpenSpeed);
				PlayState(Constants.Television.StateLoadOut, 0f);
			}

			return;
		}

		// Approximately avoids echoing float noise as a speed change.
		if (Mathf.Approximately(speed, _lastSpeed))
		{
			return;
		}

		// Example: moving from 1 to 1.5 plays StateSpeedUp; moving from 1.5 to 1 plays
		// StateSpeedDown.
		Echo(speed > _lastSpeed ? Constants.Television.StateSpeedUp : Constants.Television.StateSpeedDown);
		_lastSpeed = speed;
	}

	/// <summary>
	/// The reels stop (speed 0) whenever playback is not advancing, even if play is requested, such
	/// as while paused.
	/// </summary>
	void UpdateReels()
	{
		bool advancing = TelevisionPlayback.IsAdvancing;
		float speed = TelevisionCoWatch.CurrentSpeed;
		if (_animator != null && _hasReelSpeed)
		{
			_animator.SetFloat(_reelSpeedHash, advancing ? speed : 0f);
		}

		UpdateMotor(advancing, speed);
	}

	void SetupSounds()
	{
		// Every source is a child of the deck at SoundLocalPosition, with 3D linear rolloff, and
		// borrows the TV sound effect source's mixer group when that source exists.
		DeckSounds.Init();
		AudioSource template = _tv != null ? _tv.tvSFX : null;
		_keySound = CreateSound(Constants.Television.KeySoundObjectName, template);
		_mechSound = CreateSound(Constants.Television.MechSoundObjectName, template);
		_motorSound = CreateSound(Constants.Television.MotorSoundObjectName, template);
		_motorSound.loop = true;
		_motorSound.clip = DeckSounds.Motor;
		_motorSound.volume = Constants.Television.MotorVolume;
	}

	AudioSource CreateSound(string name, AudioSource template)
	{
		GameObject holder = new GameObject(name);
		holder.transform.SetParent(transform, false);
		holder.transform.localPosition = Constants.Television.SoundLocalPosition;
		AudioSource source = holder.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.spatialBlend = 1f;
		source.dopplerLevel = 0f;
		source.spread = 0f;
		source.rolloffMode = AudioRolloffMode.Linear;
		source.minDistance = Constants.Television.SoundMinDistance;
		source.maxDistance = Constants.Television.SoundMaxDistance;
		if (template != null)
		{
			source.outputAudioMixerGroup = template.outputAudioMixerGroup;
		}

		return source;
	}

	/// <summary>
	/// Load and eject slides use the mechanism source; every key state plays a random key click;
	/// any other state is silent.
	/// </summary>
	void PlaySound(string state)
	{
		switch (state)
		{
			case Constants.Television.StateLoadIn:
				PlayOneShot(_mechSound, DeckSounds.Load, Constants.Television.LoadVolume);
				break;
			case Constants.Television.StateLoadOut:
				PlayOneShot(_mechSound, DeckSounds.Eject, Constants.Television.EjectVolume);
				break;
			case Constants.Television.StateEject:
			case Constants.Television.StateStopUp:
			case Constants.Television.StateResumeUp:
			case Constants.Television.StateSpeedUp:
			case Constants.Television.StateStop:
			case Constants.Television.StateResume:
			case Constants.Television.StateSpeedDown:
				PlayKey();
				break;
		}
	}

	void PlayKey()
	{
		AudioClip[] keys = DeckSounds.Keys;
		if (keys.Length == 0)
		{
			return;
		}

		// Random.Range with int bounds excludes the upper bound, so any index from 0 to Length-1
		// can be chosen.
		PlayOneShot(_keySound, keys[UnityEngine.Random.Range(0, keys.Length)], Constants.Television.KeyVolume);
	}

	static void PlayOneShot(AudioSource source, AudioClip clip, float volume)
	{
		if (source == null || clip == null)
		{
			return;
		}

		source.PlayOneShot(clip, volume);
		// Also passes the one-shot to WalkieTalkie.TransmitOneShotAudio with the same clip and
		// volume.
		WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
	}

	void UpdateMotor(bool running, float speed)
	{
		if (_motorSound == null || _motorSound.clip == null)
		{
			return;
		}

		if (running)
		{
			// Pitch equals the broadcast speed, for example 1.5 at the 1.5 detent.
			_motorSound.pitch = speed; // on TV speed — the reels spin audibly faster too
			// Play is called only when stopped, so the loop is not restarted every frame.
			if (!_motorSound.isPlaying)
			{
				_motorSound.Play();
			}
		}
		else if (_motorSound.isPlaying)
		{
			_motorSound.Stop();
		}
	}

	void UpdateDisplay()
	{
		// With no TV the deck counts as powered.
		bool powered = _tv == null || _tv.tvOn;
		SetLamp(powered);
		if (_display == null)
		{
			return;
		}

		bool loaded = TelevisionCoWatch.HasLoaded;
		bool keyDown = TelevisionCoWatch.IsPlayRequested;
		// Checks run in order: no power, then no tape, then a cassette still sliding in, then
		// stopped, then paused or playing. Example: powered, loaded, _slideT 0.4 shows Advancing
		// whatever the play key says.
		DeckMode mode = !powered
			? DeckMode.NoPower
			: !loaded
				? DeckMode.NoTape
				: _visual != null && _slideT < 1f
					? DeckMode.Advancing
					: !keyDown
						? DeckMode.Stopped
						: TelevisionCoWatch.IsPaused ? DeckMode.Paused : DeckMode.Playing;

		float duration = loaded ? TelevisionPlayback.LoadedData.Duration : 0f;
		double position = TelevisionPlayback.Position;
		// Progress is the position divided by the duration, for example 30 / 120 = 0.25. It is 0
		// when there is no tape or the duration is 0, which also avoids dividing by zero.
		float progress = duration > 0f ? (float)(position / duration) : 0f;
		string overlay = mode == DeckMode.NoTape ? GetClockText() : string.Empty;
		_display.Show(mode, TelevisionCoWatch.CurrentSpeed, (int)position, Mathf.RoundToInt(duration), progress, overlay);
	}

	string GetClockText()
	{
		// Before the day starts the clock blinks 12:00; past the last hour it shows 12:00 A.
		StartOfRound round = StartOfRound.Instance;
		TimeOfDay time = TimeOfDay.Instance;
		int key;
		// While idle the key switches between -1 and -2 every 0.5 s of unscaled time, so the text
		// switches between IdleClock and empty.
		if (round.inShipPhase || !time.currentDayTimeStarted)
		{
			const float colonBlink = 0.5f;
			key = Time.unscaledTime % (colonBlink * 2f) < colonBlink ? -1 : -2;
		}
		else
		{
			// Minutes into the day plus 360. Example: normalizedTimeOfDay 0.5 with 18 hours gives
			// 0.5 × 1080 = 540, plus 360 = 900, which FormatClock shows as "3:00 P".
			key = (int)(time.normalizedTimeOfDay * (60f * time.numberOfHours)) + 360;
		}

		// The string is rebuilt only when the minute or blink phase changes, not every frame.
		if (key == _clockKey)
		{
			return _clockText;
		}

		_clockKey = key;
		_clockText = key == -1 ? Constants.Television.IdleClock : key == -2 ? string.Empty : FormatClock(key);
		return _clockText;
	}

	/// <summary>
	/// Takes whole minutes; an hour of 24 or more returns a fixed string, and hours 13 to 23 are
	/// reduced modulo 12, so 900 gives hour 15, then 3, with "P".
	/// </summary>
	static string FormatClock(int minutes)
	{
		int hour = minutes / 60;
		if (hour >= 24)
		{
			return "12:00 A";
		}

		string meridiem = hour < 12 ? "A" : "P";
		if (hour > 12)
		{
			hour %= 12;
		}

		return $"{hour}:{minutes % 60:00} {meridiem}";
	}

	void CacheLamp()
	{
		Transform lens = transform.Find(Constants.Television.LampObjectName);
		MeshRenderer renderer = lens != null ? lens.GetComponent<MeshRenderer>() : null;
		if (renderer == null || renderer.sharedMaterial == null)
		{
			return;
		}

		// The property is checked on the shared material first, so no per-instance copy is made
		// when the lamp cannot be tinted.
		if (!renderer.sharedMaterial.HasProperty(Constants.Television.LampEmissiveColor))
		{
			return;
		}

		_lampMaterial = renderer.material; // per-instance copy, destroyed with the deck
		// The original emissive colour is kept, so SetLamp can restore it after setting black.
		_lampColor = _lampMaterial.GetColor(Constants.Television.LampEmissiveColor);
	}

	void SetLamp(bool lit)
	{
		// Skips repeat writes, because UpdateDisplay calls this every frame.
		if (_lampMaterial == null || _lampLit == lit)
		{
			return;
		}

		_lampLit = lit;
		_lampMaterial.SetColor(Constants.Television.LampEmissiveColor, lit ? _lampColor : Color.black);
	}

	/// <summary>
	/// Key animations follow the broadcast, not the click: OnPlayStop and OnPauseResume only send
	/// requests, and the key moves here once the state changes. Stopping play also raises the pause
	/// key, because paused is forced false when play is not requested.
	/// </summary>
	void SyncKeys()
	{
		bool down = TelevisionCoWatch.IsPlayRequested;
		if (down != _playKeyDown)
		{
			_playKeyDown = down;
			PlayState(down ? Constants.Television.StateStop : Constants.Television.StateStopUp);
		}

		bool paused = down && TelevisionCoWatch.IsPaused;
		if (paused != _pauseKeyDown)
		{
			_pauseKeyDown = paused;
			PlayState(paused ? Constants.Television.StateResume : Constants.Television.StateResumeUp);
		}
	}

	void RefreshTips()
	{
		if (_slot != null)
		{
			bool loaded = TelevisionCoWatch.HasLoaded;
			// Disabled when empty and the local player holds no CassetteItem, so disabledHoverTip
			// is shown instead.
			_slot.interactable = loaded || LocalHeldCassette() != null;
			_slot.hoverTip = loaded ? "Eject cassette : [E]" : "Insert cassette : [E]";
			_slot.disabledHoverTip = "Hold a cassette to insert";
		}

		if (_startStop != null)
		{
			// Shows Stop while a play is still being prepared, matching OnPlayStop, which sends a
			// stop request in that case.
			_startStop.hoverTip = TelevisionCoWatch.IsPlayRequested || TelevisionCoWatch.IsPreparing
				? "Stop : [E]"
				: "Play : [E]";
		}

		if (_pauseResume != null)
		{
			_pauseResume.hoverTip = TelevisionCoWatch.IsPaused ? "Resume : [E]" : "Pause : [E]";
		}
	}

	/// <summary>
	/// The eject key is pressed locally before either branch, so insert and eject both thump at
	/// once. The broadcast echo in SyncTransport is then held back by Echo.
	/// </summary>
	void OnSlot(PlayerControllerB player)
	{
		Press(Constants.Television.StateEject);
		if (TelevisionCoWatch.HasLoaded)
		{
			TelevisionCoWatch.RequestEject();
			return;
		}

		if (player == null)
		{
			return;
		}

		if (player.currentlyHeldObjectServer is not CassetteItem cassetteItem)
		{
			return; // unguided safety — the affordance gate should have kept us out
		}

		// A cassette with no file name is ignored, after the key has already been pressed.
		if (string.IsNullOrEmpty(cassetteItem.FileName))
		{
			return;
		}

		CassetteData data = new CassetteData
		{
			Id = cassetteItem.CassetteId,
			FileName = cassetteItem.FileName,
			Timestamp = cassetteItem.Timestamp,
			Duration = cassetteItem.Duration,
			Value = cassetteItem.scrapValue,
			Breakdown = cassetteItem.BreakdownRaw
		};

		Plugin.Log.LogDebug($"Loading '{data.FileName}' into deck.");
		TelevisionCoWatch.RequestInsert(data);
		// Only the owning player removes the held item, and a failure is logged without undoing
		// the insert request.
		if (player.IsOwner)
		{
			try
			{
				player.DestroyItemInSlotAndSync(player.currentItemSlot);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning($"Failed to remove inserted cassette: {ex.Message}");
			}
		}
	}

	void OnPlayStop(PlayerControllerB player)
	{
		if (!TelevisionCoWatch.HasLoaded)
		{
			return; // idle deck — nothing to drive
		}

		if (TelevisionCoWatch.IsPlayRequested || TelevisionCoWatch.IsPreparing)
		{
			TelevisionCoWatch.RequestStop();
			return;
		}

		// Play is requested only when the deck is loaded and neither playing nor preparing.
		TelevisionCoWatch.RequestPlay();
	}

	void OnPauseResume(PlayerControllerB player)
	{
		if (!TelevisionCoWatch.IsPlayRequested)
		{
			return; // idle deck — paused is meaningless while stopped
		}

		// Sends the opposite of the current pause state, so repeated clicks alternate between
		// pause and resume.
		TelevisionCoWatch.RequestPause(!TelevisionCoWatch.IsPaused);
	}

	/// <summary>
	/// Speed keys animate at once through Press; the later broadcast echo in SyncTransport is held
	/// back by the press hold.
	/// </summary>
	void OnSpeedUp(PlayerControllerB player)
	{
		Press(Constants.Television.StateSpeedUp);
		TelevisionCoWatch.RequestSpeed(StepSpeed(1));
	}

	void OnSpeedDown(PlayerControllerB player)
	{
		Press(Constants.Television.StateSpeedDown);
		TelevisionCoWatch.RequestSpeed(StepSpeed(-1));
	}

	// Steps within the original deck detents; an off-preset speed walks from its
	// nearest one.
	static float StepSpeed(int dir)
	{
		float current = TelevisionCoWatch.CurrentSpeed;
		int index = 0;
		float best = float.MaxValue;
		for (int i = 0; i < Speeds.Length; i++)
		{
			float dist = Mathf.Abs(Speeds[i] - current);
			if (dist < best)
			{
				best = dist;
				index = i;
			}
		}

		index = Mathf.Clamp(index + dir, 0, Speeds.Length - 1);
		return Speeds[index];
	}

	void UpdateVolumeKnob()
	{
		if (_volumeKnob == null || _volumeTrigger == null)
		{
			return;
		}

		// Only the sign of the scroll matters; each notch moves the volume by one VolumeStep,
		// clamped between VolumeMin and 1.
		float scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
		if (Mathf.Abs(scroll) < 0.01f)
		{
			return;
		}

		// Only while actually looking at the knob — the scroll is a game-wide input.
		PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
		Camera cam = local != null ? local.gameplayCamera : null;
		if (cam == null)
		{
			return;
		}

		// Casts from the local gameplay camera up to 4 units, with the given layer mask, and
		// includes trigger colliders because the volume control is an InteractTrigger.
		if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 4f, 512, QueryTriggerInteraction.Collide))
		{
			return;
		}

		// Only a direct hit on the volume trigger's own transform counts; hitting any other
		// collider, including the knob mesh, is ignored.
		if (hit.collider == null || hit.collider.transform != _volumeTrigger)
		{
			return;
		}

		float next = Mathf.Clamp(TelevisionPlayback.LocalVolume + Mathf.Sign(scroll) * Constants.Television.VolumeStep, Constants.Television.VolumeMin, 1f);
		TelevisionPlayback.SetLocalVolume(next);
		UpdateKnobRotation(next);
	}

	/// <summary>
	/// Builds a basis in the plane at right angles to the knob axis (right from the projected deck
	/// up, up from the cross product) and returns the signed angle of the point around the pivot,
	/// in degrees, from -180 to 180.
	/// </summary>
	float DialAngle(Vector3 localPoint)
	{
		Vector3 axis = _knobAxisLocal;
		Vector3 right = Vector3.ProjectOnPlane(Vector3.up, axis).normalized;
		Vector3 up = Vector3.Cross(right, axis).normalized;
		Vector3 v = Vector3.ProjectOnPlane(localPoint - _knobPivotLocal, axis);
		return Mathf.Atan2(Vector3.Dot(v, up), Vector3.Dot(v, right)) * Mathf.Rad2Deg;
	}

	void UpdateKnobRotation(float volume)
	{
		if (_volumeKnob == null)
		{
			return;
		}

		// Example: a volume equal to VolumeMin gives normalized 0, so the target is
		// VolumeMinAngle; each step above adds one VolumeStepAngle in the negative direction.
		float normalized = (Mathf.Clamp(volume, Constants.Television.VolumeMin, 1f) - Constants.Television.VolumeMin) / Constants.Television.VolumeStep; // one detent per 0.1 volume
		float target = Constants.Television.VolumeMinAngle - Constants.Television.VolumeStepAngle * normalized;
		float dial = _dialRestAngle - target;
		// The rotation is applied about _knobPivotLocal rather than the knob's transform pivot, so
		// the arrow is rotated around that point and the knob's rest rotation is composed with the
		// same quaternion.
		Quaternion q = Quaternion.AngleAxis(dial, _knobAxisLocal);
		_volumeKnob.localRotation = q * _knobRest;
		if (_volumeArrow != null)
		{
			_volumeArrow.SetLocalPositionAndRotation(
				_knobPivotLocal + q * (_arrowRestPos - _knobPivotLocal),
				q * _arrowRestRot);
		}
	}

	void UpdateInsertVisual()
	{
		if (_visual == null)
		{
			return;
		}

		// Advances at a rate that fills 0 to 1 in InsertSlideTime seconds, with a 0.05 s floor
		// against a zero time; Snap starts at 1, so it stops right away.
		_slideT = Mathf.MoveTowards(_slideT, 1f, Time.deltaTime / Mathf.Max(0.05f, Constants.Television.InsertSlideTime));
		PositionVisual(_slideT);
	}

	// Clone of the inventory prefab with every gameplay component stripped — a pure
	// model, safe to parent under the deck.
	void CreateVisual(CassetteData data)
	{
		GameObject prefab = CassetteRegistrar.CassettePrefab;
		if (prefab == null)
		{
			return;
		}

		// Instantiate straight into an inactive holder so every start-time component
		// (NetworkBehaviours included) is stripped before it wakes.
		GameObject holder = new GameObject("TvDeckVisualHolder");
		holder.SetActive(false);
		// The clone is active itself but sits under an inactive parent, so none of its components
		// have woken yet.
		GameObject clone = Instantiate(prefab, holder.transform);
		StripToVisual(clone);
		// worldPositionStays false keeps the clone's prefab-local pose under the deck;
		// PositionVisual then sets its world pose.
		clone.transform.SetParent(transform, false);
		clone.transform.localScale = Constants.Television.VisualLocalScale;
		clone.name = "TvDeckCassetteVisual";
		CassetteShellColor.Apply(clone.transform, data.Id, data.Value);
		clone.SetActive(true);
		Destroy(holder);
		_visual = clone;
	}

	static void StripToVisual(GameObject clone)
	{
		// DestroyImmediate is needed because the clone is activated in the same frame; a deferred
		// Destroy would let these components wake first.
		foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
		{
			DestroyImmediate(behaviour);
		}

		foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
		{
			DestroyImmediate(collider);
		}

		foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
		{
			DestroyImmediate(source);
		}

		foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
		{
			DestroyImmediate(body);
		}

		foreach (NetworkObject network in clone.GetComponentsInChildren<NetworkObject>(true))
		{
			DestroyImmediate(network);
		}
	}

	void DestroyVisual()
	{
		if (_visual != null)
		{
			Destroy(_visual);
		}

		_visual = null;
		// Resets the slide, so a later visual starts from the slot mouth unless the caller sets
		// _slideT.
		_slideT = 0f;
	}

	void PositionVisual(float t)
	{
		if (_visual == null)
		{
			return;
		}

		// The slide runs from SlotOutsideOffset outside the slot to SlotInsideDepth inside, along
		// the deck's forward axis, then drops by BasketDrop along the deck's up axis.
		GetSlotGeometry(out Vector3 mid, out Vector3 outward, out Quaternion rot);

		Vector3 start = mid + outward * Constants.Television.SlotOutsideOffset;
		Vector3 end = mid - outward * Constants.Television.SlotInsideDepth;

		float inPart = Settle(t, Constants.Television.InsertDrawStart, Constants.Television.InsertDrawEnd);
		float seat = Settle(t, Constants.Television.InsertDropStart, Constants.Television.InsertDropEnd);

		// Two Settle windows over the same t: the draw-in moves along the slot, and the later seat
		// window drops the cassette into place.
		Vector3 pos = Vector3.LerpUnclamped(start, end, inPart);
		pos -= transform.up * (Constants.Television.BasketDrop * seat);

		// Handoff shake: the cassette body wobbles slightly while it slides in.
		float contact = inPart * (1f - inPart) * 4f;
		float dz = Mathf.Sin((Time.time + _wobbleSeed) * Constants.Television.InsertBuzzRate) * Constants.Television.InsertBuzzAmplitude * contact;
		pos += transform.up * dz;

		_visual.transform.SetPositionAndRotation(pos, rot);
	}

	/// <summary>
	/// Smoothstep of t over the window from start to end: 0 before start, 1 after end, and 0.5
	/// exactly halfway. The 0.001 floor keeps a zero-width window from dividing by zero.
	/// </summary>
	static float Settle(float t, float start, float end)
	{
		float x = Mathf.Clamp01((t - start) / Mathf.Max(0.001f, end - start));
		return x * x * (3f - 2f * x);
	}

	void SetupFlapPhysics()
	{
		try
		{
			// Fixed anchor in deck-local space — both flaps swing free around it
			GameObject anchor = new GameObject("FlapAnchor");
			// A kinematic body parented to the deck, so the hinges move with the deck and are not
			// pushed by the flaps.
			anchor.transform.SetParent(transform, false);
			anchor.transform.localPosition = UnityEngine.Vector3.zero;
			_flapAnchor = anchor.AddComponent<Rigidbody>();
			_flapAnchor.isKinematic = true;
			_flapAnchor.useGravity = false;

			// Opposite axis signs mirror the two hinges, so one kick speed opens both flaps
			// outward from the slot.
			_flap1Joint = BuildFlap(_frame1, +1f);
			_flap2Joint = BuildFlap(_frame2, -1f);
		}
		catch (Exception ex)
		{
			// Failures are logged at debug level and leave the flaps static; KickFlaps then does
			// nothing for any joint that is null.
			Plugin.Log.LogDebug($"Failed to set up deck flaps: {ex.Message}");
		}
	}

	HingeJoint BuildFlap(Transform flap, float dirSign)
	{
		if (flap == null || _flapAnchor == null)
		{
			return null;
		}

		// A new pivot takes the flap's world pose, and the flap is reparented with its world pose
		// kept, so the body and hinge act on the pivot without moving the mesh.
		Transform pivot = new GameObject(flap.name + "_flapPivot").transform;
		pivot.SetParent(transform, false);
		pivot.SetPositionAndRotation(flap.position, flap.rotation);
		flap.SetParent(pivot, true);

		Rigidbody body = pivot.gameObject.AddComponent<Rigidbody>();
		body.mass = Constants.Television.FlapMass;
		body.angularDrag = Constants.Television.FlapAngularDrag;
		body.useGravity = false;
		body.interpolation = RigidbodyInterpolation.Interpolate;

		HingeJoint joint = pivot.gameObject.AddComponent<HingeJoint>();
		joint.connectedBody = _flapAnchor;
		joint.autoConfigureConnectedAnchor = true;
		joint.axis = Constants.Television.FlapHingeAxis * dirSign;
		joint.anchor = UnityEngine.Vector3.zero;
		joint.useLimits = true;
		// The limits bound the swing, and the spring with target 0 pulls the flap back to rest
		// after a kick.
		joint.limits = new JointLimits { min = Constants.Television.FlapHingeMinAngle, max = Constants.Television.FlapHingeMaxAngle };
		joint.useSpring = true;
		joint.spring = new JointSpring
		{
			spring = Constants.Television.FlapHingeSpring,
			damper = Constants.Television.FlapHingeDamper,
			targetPosition = 0f
		};
		return joint;
	}

	void KickFlaps(float openSpeedRadPerSec)
	{
		ApplyFlapKick(_flap1Joint, openSpeedRadPerSec);
		ApplyFlapKick(_flap2Joint, openSpeedRadPerSec);
	}

	static void ApplyFlapKick(HingeJoint joint, float openSpeedRadPerSec)
	{
		if (joint == null)
		{
			return;
		}

		Rigidbody body = joint.GetComponent<Rigidbody>();
		if (body == null || body.isKinematic)
		{
			return;
		}

		// joint.axis is local to the pivot, while angularVelocity is in world space, so the axis
		// is transformed first.
		Vector3 openAxis = joint.transform.TransformDirection(joint.axis).normalized;
		body.angularVelocity = openAxis * openSpeedRadPerSec;
	}

	// Slot mid-point in deck-local space, derived from the prefab's two frame pieces —
	// the cassette's rest must follow whatever the model actually is, not a magic vector.
	Vector3 _slotMidLocal;

	/// <summary>
	/// The cassette's forward faces the deck's up and its up faces the deck's forward, matching the
	/// pose PositionVisual uses.
	/// </summary>
	void GetSlotGeometry(out Vector3 mid, out Vector3 outward, out Quaternion rot)
	{
		mid = transform.TransformPoint(_slotMidLocal);
		outward = transform.forward;
		rot = Quaternion.LookRotation(transform.up, transform.forward);
	}

	// World pose at the mouth of the slot, where an inserted cassette starts its slide.
	internal void GetSlotPose(out Vector3 pos, out Quaternion rot, out Vector3 dir)
	{
		GetSlotGeometry(out Vector3 mid, out Vector3 outward, out Quaternion r);
		dir = outward;
		// The same start point that PositionVisual lerps from, so a handoff animation can meet the
		// slide.
		pos = mid + outward * Constants.Television.SlotOutsideOffset;
		rot = r;
	}

	// A fresh press always plays; duplicates — the broadcast's echo of your own press —
	// only play if they don't land within a beat.
	readonly Dictionary<string, float> _pressedAt = new Dictionary<string, float>();

	void Press(string state)
	{
		// The time is recorded before playing, so an Echo of the same state within LocalPressHold
		// seconds is skipped.
		_pressedAt[state] = Time.time;
		PlayState(state);
	}

	void Echo(string state)
	{
		if (_pressedAt.TryGetValue(state, out float at) && Time.time - at < Constants.Television.LocalPressHold)
		{
			return;
		}

		PlayState(state);
	}

	/// <summary>
	/// A state found on no layer, or an animator with no controller, plays neither animation nor
	/// sound.
	/// </summary>
	void PlayState(string state, float normalizedTime = 0f)
	{
		int layer = FindLayer(state);
		if (layer < 0)
		{
			return;
		}

		_animator.Play(state, layer, normalizedTime);
		if (normalizedTime <= 0f)
		{
			PlaySound(state); // snap-visits stay silent — nobody pressed anything
		}
	}

	/// <summary>
	/// Returns the first layer holding the state, or -1.
	/// </summary>
	int FindLayer(string state)
	{
		if (_animator == null || _animator.runtimeAnimatorController == null)
		{
			return -1;
		}

		int hash = Animator.StringToHash(state);
		for (int i = 0; i < _animator.layerCount; i++)
		{
			if (_animator.HasState(i, hash))
			{
				return i;
			}
		}

		return -1;
	}

	bool HasParameter(string name)
	{
		if (_animator == null || _animator.runtimeAnimatorController == null)
		{
			return false;
		}

		foreach (AnimatorControllerParameter parameter in _animator.parameters)
		{
			if (parameter.name == name)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Reads the local player's held item; any other held object, or none, gives null.
	/// </summary>
	static CassetteItem LocalHeldCassette()
	{
		PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
		return player != null ? player.currentlyHeldObjectServer as CassetteItem : null;
	}

	void OnDestroy()
	{
		DestroyVisual();
		// The display is disposed, and the lamp's instanced material is destroyed with the deck.
		_display?.Dispose();
		_display = null;
		if (_lampMaterial != null)
		{
			Destroy(_lampMaterial);
		}
	}
}
