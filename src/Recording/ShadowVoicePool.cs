/*
 * Mixes a fixed pool of sample-playback voices into an audio buffer. Each voice is reached from
 * outside through a handle that packs its slot index and a generation number. Claim hands out a
 * free slot, and the Set methods change gain, cutoff, rate and a sync frame through volatile
 * fields. Mix walks every active voice on each buffer and either interpolates, filters and adds
 * its samples or only advances its position. Follow keeps each voice near the frame reported
 * through SetSyncFrame. Open must run before Claim can succeed; Close silences every voice but
 * keeps the pool.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
namespace Operator.Recording;
internal sealed class ShadowVoicePool
{
	/// <summary>
	/// One slot. The handle setters write the volatile fields and mixing reads them; the plain
	/// fields are used by the mixing path, apart from the reset in Claim.
	/// </summary>
	private sealed class Voice
	{
		public volatile bool Active;

		public volatile float GainFlat;

		public volatile float GainLeft;

		public volatile float GainRight;

		public volatile float Rate;

		/// <summary>
		/// -1 means no sync frame was reported, which Follow treats as out of range, so playback
		/// runs free.
		/// </summary>
		public volatile int SyncFrame = -1;

		/// <summary>
		/// Counts SetSyncFrame calls, so Follow can tell the same frame written again apart from no
		/// write at all.
		/// </summary>
		public volatile int SyncWrites;

		public volatile float Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;

		/// <summary>
		/// Bumped on each Claim. A handle or a mix step carrying an older value no longer touches
		/// this voice.
		/// </summary>
		public volatile int Generation;

		public volatile bool Loop;

		public ShadowClipCache.Pcm Pcm;

		public double Position;

		public LowPass BandOne;

		public LowPass BandTwo;

		/// <summary>
		/// Cutoff the two filter stages were last set for. Claim sets it to 0 so a filtered voice
		/// reconfigures on its first mix.
		/// </summary>
		public float BandAt;

		/// <summary>
		/// Generation that the sync-tracking fields below belong to. When it differs, Follow resets
		/// them.
		/// </summary>
		public int SyncOwner;

		public int SeenSync = -1;

		public int SeenWrites;

		public float SyncAge;

		public bool Frozen;
	}

	private Voice[] _pool;

	private float _outputRate = 48000f;

	/// <summary>
	/// Claims that found no free voice; TakeStarved reads it and zeroes it.
	/// </summary>
	private int _starved;

	internal bool Active { get; private set; }

	internal int TakeStarved()
	{
		int result = _starved;
		_starved = 0;
		return result;
	}

	internal void Open()
	{
		int outputSampleRate = AudioSettings.outputSampleRate;
		// Falls back to 48000 when Unity reports no positive output rate.
		_outputRate = ((outputSampleRate > 0) ? outputSampleRate : 48000f);
		CreatePool();
		Active = true;
	}

	internal void Close()
	{
		Active = false;
		Voice[] pool = _pool;
		if (pool == null)
		{
			return;
		}
		for (int i = 0; i < pool.Length; i++)
		{
			pool[i].Active = false;
			// Clearing Pcm drops the pool's reference to the clip data; the pool itself stays for
			// the next Open.
			pool[i].Pcm = null;
		}
	}

	private void CreatePool()
	{
		if (_pool != null)
		{
			return;
		}
		int count = Constants.Audio.ShadowVoiceCount;
		Voice[] pool = new Voice[count];
		for (int i = 0; i < count; i++)
		{
			pool[i] = new Voice();
		}
		_pool = pool;
	}

	internal long Claim(ShadowClipCache.Pcm pcm, bool loop, double startFrame, float rate)
	{
		if (!Active || pcm == null)
		{
			return -1L;
		}
		CreatePool();
		Voice[] pool = _pool;
		// The first free slot wins. When all ShadowVoiceCount slots are busy, the claim returns -1
		// and is counted as starved.
		foreach (Voice voice in pool)
		{
			if (!voice.Active)
			{
				voice.Pcm = pcm;
				voice.Loop = loop;
				voice.Position = startFrame;
				voice.Rate = rate;
				voice.SyncFrame = -1;
				voice.GainFlat = 0f;
				voice.GainLeft = 0f;
				voice.GainRight = 0f;
				voice.Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;
				voice.BandAt = 0f;
				voice.BandOne.Reset();
				voice.BandTwo.Reset();
				// Generation is bumped before Active is set, so a handle from the slot's previous
				// use fails the check in GetVoice.
				voice.Generation++;
				voice.Active = true;
				return MakeHandle(Array.IndexOf(pool, voice), voice.Generation);
			}
		}
		_starved++;
		return -1L;
	}

	internal void Release(long handle)
	{
		Voice voice = GetVoice(handle);
		if (voice != null)
		{
			voice.Active = false;
		}
	}

	internal bool IsLive(long handle)
	{
		return GetVoice(handle) != null;
	}

	internal void SetGain(long handle, float flat, float left, float right)
	{
		Voice voice = GetVoice(handle);
		if (voice != null)
		{
			voice.GainFlat = flat;
			voice.GainLeft = left;
			voice.GainRight = right;
		}
	}

	internal void SetCutoff(long handle, float hertz)
	{
		Voice voice = GetVoice(handle);
		if (voice != null)
		{
			voice.Cutoff = hertz;
		}
	}

	internal void SetRate(long handle, float rate)
	{
		Voice voice = GetVoice(handle);
		if (voice != null)
		{
			voice.Rate = rate;
		}
	}

	internal void SetSyncFrame(long handle, int frame)
	{
		Voice voice = GetVoice(handle);
		if (voice != null)
		{
			voice.SyncFrame = frame;
			voice.SyncWrites++;
		}
	}

	private static long MakeHandle(int index, int generation)
	{
		// Generation goes in the high 32 bits and the slot index in the low 32. For example, slot
		// 3 with generation 2 gives 2 × 2^32 + 3 = 8589934595. The uint cast keeps the index from
		// sign-extending over the generation.
		return ((long)generation << 32) | (uint)index;
	}

	private Voice GetVoice(long handle)
	{
		if (handle < 0)
		{
			return null;
		}
		Voice[] pool = _pool;
		if (pool == null)
		{
			return null;
		}
		int index = (int)(handle & 0xFFFFFFFFu);
		if (index < 0 || index >= pool.Length)
		{
			return null;
		}
		Voice voice = pool[index];
		// A released or reclaimed slot fails here, so a stale handle makes every setter a no-op.
		if (!voice.Active || voice.Generation != (int)(handle >> 32))
		{
			return null;
		}
		return voice;
	}

	internal void Mix(float[] destination, int count, int channels, float scale)
	{
		Voice[] pool = _pool;
		if (pool == null || count <= 0)
		{
			return;
		}
		// count is interleaved samples, so 2048 samples with 2 channels is 1024 frames. A channel
		// count of zero or below is taken as mono.
		int outChannels = ((channels > 0) ? channels : 1);
		int frames = count / outChannels;
		if (frames <= 0)
		{
			return;
		}
		// A null destination, or a scale of zero or below, turns mixing off but not playback.
		bool mixing = destination != null && scale > 0f;
		for (int i = 0; i < pool.Length; i++)
		{
			Voice voice = pool[i];
			if (!voice.Active)
			{
				continue;
			}
			if (mixing)
			{
				MixVoice(voice, destination, frames, outChannels, scale, _outputRate);
				continue;
			}
			// With nothing to mix into, the voices still advance so they stay in time.
			Advance(voice, frames, _outputRate);
		}
	}

	private static void Advance(Voice voice, int frames, float outputRate)
	{
		// Generation is captured once so that Commit and Retire skip their writes if the slot was
		// reclaimed meanwhile.
		int generation = voice.Generation;
		if (voice.Pcm is not { } pcm)
		{
			Retire(voice, generation);
			return;
		}
		double position = voice.Position;
		// Elapsed time is frames over the output rate; 1024 frames at 48000 Hz is about 0.0213 s.
		// While Follow reports a freeze, the position stays at the sync frame instead of advancing
		// by Rate per output frame.
		if (Follow(voice, generation, pcm.Frames, frames / outputRate, ref position))
		{
			position += (double)voice.Rate * frames;
		}
		Step(voice, generation, pcm.Frames, position);
	}

	private static void Step(Voice voice, int generation, int sourceFrames, double position)
	{
		// A clip with zero frames is neither wrapped nor ended. Otherwise a loop wraps, so 10050
		// in a 10000-frame clip becomes 50, and a one-shot past its end is retired.
		if (sourceFrames > 0)
		{
			if (voice.Loop)
			{
				position %= sourceFrames;
			}
			else if (position >= sourceFrames)
			{
				Retire(voice, generation);
				return;
			}
		}
		Commit(voice, generation, position);
	}

	private static void Commit(Voice voice, int generation, double position)
	{
		// Skips the write if Claim or Release changed the slot after the mix step started, so a
		// new owner's start position survives.
		if (voice.Generation != generation || !voice.Active)
		{
			return;
		}
		voice.Position = position;
	}

	private static void Retire(Voice voice, int generation)
	{
		if (voice.Generation != generation || !voice.Active)
		{
			return;
		}
		voice.Position = 0.0;
		voice.Active = false;
	}

	// A move keeps the sample playing, a stop goes quiet where it stands. A stop is only trusted once the same frame has been written again after 75 ms, otherwise one missed read would look like a stop.
	private static bool Follow(Voice voice, int generation, int sourceFrames, float elapsed, ref double position)
	{
		// Both values are read once, so the checks below see one snapshot even if SetSyncFrame
		// runs meanwhile.
		int syncWrites = voice.SyncWrites;
		int syncFrame = voice.SyncFrame;
		// On the first call for a new claim, the previous owner's sync history is forgotten and
		// the current write count is taken as already seen.
		if (voice.SyncOwner != generation)
		{
			voice.SyncOwner = generation;
			voice.SeenSync = -1;
			voice.SeenWrites = syncWrites;
			voice.SyncAge = 0f;
			voice.Frozen = false;
		}
		bool syncInRange = syncFrame >= 0 && syncFrame < sourceFrames;
		bool syncMoved = syncFrame != voice.SeenSync;
		if (syncMoved)
		{
			if (voice.Frozen && syncInRange)
			{
				// New sync after a freeze: jump to it instead of catching up.
				position = syncFrame;
			}
			voice.SeenSync = syncFrame;
			voice.SyncAge = 0f;
			voice.Frozen = false;
		}
		else if (syncInRange && syncWrites != voice.SeenWrites && voice.SyncAge >= Constants.Audio.ShadowFreezeDelay)
		{
			voice.Frozen = true;
		}
		// SeenWrites is refreshed on every call, so a freeze needs a write since the previous mix
		// call, not one counted earlier.
		voice.SeenWrites = syncWrites;
		voice.SyncAge += elapsed;
		// While frozen, the voice holds the sync frame and returns false, so callers neither
		// advance it nor mix it.
		if (voice.Frozen)
		{
			position = syncFrame;
			return false;
		}
		if (syncMoved && syncInRange)
		{
			// Snap to the game's frame when it is more than 4800 frames away instead of catching up from the old place.
			double drift = position - syncFrame;
			if (voice.Loop)
			{
				// For a loop, drift is measured the short way round. For example, a 10000-frame
				// loop at 9900 with sync 100 gives 9800; minus one length that is -200, so there
				// is no snap.
				drift -= sourceFrames * Math.Round(drift / sourceFrames);
			}
			if (drift < 0.0)
			{
				drift = 0.0 - drift;
			}
			if (drift > Constants.Audio.ShadowResyncFrames)
			{
				position = syncFrame;
			}
		}
		return true;
	}

	private static void MixVoice(Voice voice, float[] destination, int frames, int outChannels, float scale, float outputRate)
	{
		int generation = voice.Generation;
		if (voice.Pcm is not { } pcm)
		{
			Retire(voice, generation);
			return;
		}
		int sourceFrames = pcm.Frames;
		if (sourceFrames <= 0)
		{
			Retire(voice, generation);
			return;
		}
		bool loop = voice.Loop;
		// scale applies to all three gains. If every gain ends at zero or below, the voice
		// advances without reading samples.
		float gainFlat = voice.GainFlat * scale;
		float gainLeft = voice.GainLeft * scale;
		float gainRight = voice.GainRight * scale;
		double rate = voice.Rate;
		double position = voice.Position;
		int channels = pcm.Channels;
		float[] samples = pcm.Samples;
		float cutoff = voice.Cutoff;
		bool filtering = cutoff < Constants.Audio.ShadowOccludeBypassCutoff;
		// Filter coefficients are recomputed only when the cutoff changes, not on every buffer.
		if (filtering && voice.BandAt != cutoff)
		{
			voice.BandOne.Set(cutoff, outputRate, 0.5411961f);
			voice.BandTwo.Set(cutoff, outputRate, 1.3065629f);
			voice.BandAt = cutoff;
		}
		if (!Follow(voice, generation, sourceFrames, frames / outputRate, ref position))
		{
			Commit(voice, generation, position);
			return;
		}
		if (gainFlat <= 0f && gainLeft <= 0f && gainRight <= 0f)
		{
			Step(voice, generation, sourceFrames, position + rate * frames);
			return;
		}
		for (int i = 0; i < frames; i++)
		{
			// Checked on every output frame, because a rate above 1 can cross the end partway
			// through a buffer.
			if (position >= sourceFrames)
			{
				if (!loop)
				{
					Retire(voice, generation);
					return;
				}
				position %= sourceFrames;
			}
			int frame = (int)position;
			if (frame < 0)
			{
				frame = 0;
			}
			// The next frame wraps to 0 on a loop and repeats the last frame on a one-shot, so
			// interpolation never reads past the clip.
			int nextFrame = frame + 1;
			if (nextFrame >= sourceFrames)
			{
				nextFrame = (loop ? 0 : frame);
			}
			// Linear interpolation: position 10.25 mixes 75% of frame 10 with 25% of frame 11.
			float fraction = (float)(position - frame);
			float left;
			float right;
			float sum;
			if (channels >= 2)
			{
				int at = frame * channels;
				int nextAt = nextFrame * channels;
				left = samples[at] + (samples[nextAt] - samples[at]) * fraction;
				right = samples[at + 1] + (samples[nextAt + 1] - samples[at + 1]) * fraction;
				sum = left + right;
			}
			else
			{
				float sample = samples[frame] + (samples[nextFrame] - samples[frame]) * fraction;
				left = sample;
				right = sample;
				sum = sample;
			}
			int outAt = i * outChannels;
			// GainFlat keeps the source's left and right separate, while GainLeft and GainRight
			// put the summed left plus right on each side.
			float outLeft = left * gainFlat + sum * gainLeft;
			float outRight = right * gainFlat + sum * gainRight;
			if (filtering)
			{
				outLeft = voice.BandTwo.Left(voice.BandOne.Left(outLeft));
				outRight = voice.BandTwo.Right(voice.BandOne.Right(outRight));
			}
			if (outChannels >= 2)
			{
				destination[outAt] += outLeft;
				destination[outAt + 1] += outRight;
			}
			else
			{
				destination[outAt] += (outLeft + outRight) * 0.5f;
			}
			position += rate;
		}
		Commit(voice, generation, position);
	}
}
