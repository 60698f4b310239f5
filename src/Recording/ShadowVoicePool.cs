using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
namespace Operator.Recording;
internal sealed class ShadowVoicePool
{
	private sealed class Voice
	{
		public volatile bool Active;

		public volatile float GainFlat;

		public volatile float GainLeft;

		public volatile float GainRight;

		public volatile float Rate;

		public volatile int SyncFrame = -1;

		public volatile int SyncWrites;

		public volatile float Cutoff = 22000f;

		public volatile int Generation;

		public volatile bool Loop;

		public ShadowClipCache.Pcm Pcm;

		public double Position;

		public LowPass BandOne;

		public LowPass BandTwo;

		public float BandAt;

		public int SyncOwner;

		public int SeenSync = -1;

		public int SeenWrites;

		public float SyncAge;

		public bool Frozen;
	}

	private Voice[] _pool;

	private float _outputRate = 48000f;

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
		_outputRate = ((outputSampleRate > 0) ? ((float)outputSampleRate) : 48000f);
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
			pool[i].Pcm = null;
		}
	}

	private void CreatePool()
	{
		if (_pool != null)
		{
			return;
		}
		int num = 96;
		Voice[] array = new Voice[num];
		for (int i = 0; i < num; i++)
		{
			array[i] = new Voice();
		}
		_pool = array;
	}

	internal long Claim(ShadowClipCache.Pcm pcm, bool loop, double startFrame, float rate)
	{
		if (!Active || pcm == null)
		{
			return -1L;
		}
		CreatePool();
		Voice[] pool = _pool;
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
				voice.Cutoff = 22000f;
				voice.BandAt = 0f;
				voice.BandOne.Reset();
				voice.BandTwo.Reset();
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
		int num = (int)(handle & 0xFFFFFFFFu);
		if (num < 0 || num >= pool.Length)
		{
			return null;
		}
		Voice voice = pool[num];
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
		int num = ((channels > 0) ? channels : 1);
		int num2 = count / num;
		if (num2 <= 0)
		{
			return;
		}
		bool flag = destination != null && scale > 0f;
		for (int i = 0; i < pool.Length; i++)
		{
			Voice voice = pool[i];
			if (!voice.Active)
			{
				continue;
			}
			if (flag)
			{
				MixVoice(voice, destination, num2, num, scale, _outputRate);
				continue;
			}
			// With nothing to mix into, the voices still advance so they stay in time.
			Advance(voice, num2, _outputRate);
		}
	}

	private static void Advance(Voice voice, int frames, float outputRate)
	{
		int generation = voice.Generation;
		if (voice.Pcm is not { } pcm)
		{
			Retire(voice, generation);
			return;
		}
		double position = voice.Position;
		if (Follow(voice, generation, pcm.Frames, (float)frames / outputRate, ref position))
		{
			position += (double)voice.Rate * (double)frames;
		}
		Step(voice, generation, pcm.Frames, position);
	}

	private static void Step(Voice voice, int generation, int sourceFrames, double position)
	{
		if (sourceFrames > 0)
		{
			if (voice.Loop)
			{
				position %= sourceFrames;
			}
			else if (position >= (double)sourceFrames)
			{
				Retire(voice, generation);
				return;
			}
		}
		Commit(voice, generation, position);
	}

	private static void Commit(Voice voice, int generation, double position)
	{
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
		int syncWrites = voice.SyncWrites;
		int syncFrame = voice.SyncFrame;
		if (voice.SyncOwner != generation)
		{
			voice.SyncOwner = generation;
			voice.SeenSync = -1;
			voice.SeenWrites = syncWrites;
			voice.SyncAge = 0f;
			voice.Frozen = false;
		}
		bool flag = syncFrame >= 0 && syncFrame < sourceFrames;
		bool flag2 = syncFrame != voice.SeenSync;
		if (flag2)
		{
			if (voice.Frozen && flag)
			{
				// New sync after a freeze: jump to it instead of catching up.
				position = syncFrame;
			}
			voice.SeenSync = syncFrame;
			voice.SyncAge = 0f;
			voice.Frozen = false;
		}
		else if (flag && syncWrites != voice.SeenWrites && voice.SyncAge >= 0.075f)
		{
			voice.Frozen = true;
		}
		voice.SeenWrites = syncWrites;
		voice.SyncAge += elapsed;
		if (voice.Frozen)
		{
			position = syncFrame;
			return false;
		}
		if (flag2 && flag)
		{
			// Snap to the game's frame when it is more than 4800 frames away instead of catching up from the old place.
			double num = position - syncFrame;
			if (voice.Loop)
			{
				num -= (double)sourceFrames * Math.Round(num / (double)sourceFrames);
			}
			if (num < 0.0)
			{
				num = 0.0 - num;
			}
			if (num > 4800.0)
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
		int frames2 = pcm.Frames;
		if (frames2 <= 0)
		{
			Retire(voice, generation);
			return;
		}
		bool loop = voice.Loop;
		float num = voice.GainFlat * scale;
		float num2 = voice.GainLeft * scale;
		float num3 = voice.GainRight * scale;
		double num4 = voice.Rate;
		double position = voice.Position;
		int channels = pcm.Channels;
		float[] samples = pcm.Samples;
		float num5 = voice.Cutoff;
		bool flag = num5 < 22000f;
		if (flag && voice.BandAt != num5)
		{
			voice.BandOne.Set(num5, outputRate, 0.5411961f);
			voice.BandTwo.Set(num5, outputRate, 1.3065629f);
			voice.BandAt = num5;
		}
		if (!Follow(voice, generation, frames2, (float)frames / outputRate, ref position))
		{
			Commit(voice, generation, position);
			return;
		}
		if (num <= 0f && num2 <= 0f && num3 <= 0f)
		{
			Step(voice, generation, frames2, position + num4 * (double)frames);
			return;
		}
		for (int i = 0; i < frames; i++)
		{
			if (position >= (double)frames2)
			{
				if (!loop)
				{
					Retire(voice, generation);
					return;
				}
				position %= frames2;
			}
			int num6 = (int)position;
			if (num6 < 0)
			{
				num6 = 0;
			}
			int num7 = num6 + 1;
			if (num7 >= frames2)
			{
				num7 = (loop ? 0 : num6);
			}
			float num8 = (float)(position - num6);
			float left;
			float right;
			float num9;
			if (channels >= 2)
			{
				int num10 = num6 * channels;
				int num11 = num7 * channels;
				left = samples[num10] + (samples[num11] - samples[num10]) * num8;
				right = samples[num10 + 1] + (samples[num11 + 1] - samples[num10 + 1]) * num8;
				num9 = left + right;
			}
			else
			{
				float num12 = samples[num6] + (samples[num7] - samples[num6]) * num8;
				left = num12;
				right = num12;
				num9 = num12;
			}
			int num13 = i * outChannels;
			float num14 = left * num + num9 * num2;
			float num15 = right * num + num9 * num3;
			if (flag)
			{
				num14 = voice.BandTwo.Left(voice.BandOne.Left(num14));
				num15 = voice.BandTwo.Right(voice.BandOne.Right(num15));
			}
			if (outChannels >= 2)
			{
				destination[num13] += num14;
				destination[num13 + 1] += num15;
			}
			else
			{
				destination[num13] += (num14 + num15) * 0.5f;
			}
			position += num4;
		}
		Commit(voice, generation, position);
	}
}
