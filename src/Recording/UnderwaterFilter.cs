using UnityEngine;
namespace Operator.Recording;
// Slides between clear and applied over about a tenth of a second so stepping into water is heard coming.
internal sealed class UnderwaterFilter
{
	private LowPass _one;

	private LowPass _two;

	private float _at;

	private float _cutoff = 20000f;

	// Sets the cutoff at once, without the slide.
	public void Reset(bool submerged)
	{
		_cutoff = (submerged ? Constants.Audio.UnderwaterCutoff : 20000f);
	}

	public void Apply(float[] buffer, int frames, int channels, int rate, bool submerged)
	{
		float target = (submerged ? Constants.Audio.UnderwaterCutoff : 20000f);
		// The step scales with buffer length in seconds, so the glide speed does not depend on
		// buffer size. The clamp keeps a long buffer from overshooting the target.
		float blend = (float)frames / rate * Constants.Audio.UnderwaterGlideRate;
		_cutoff = Mathf.Lerp(_cutoff, target, Mathf.Clamp01(blend));
		if (_cutoff >= 19000f)
		{
			// Filter state is cleared once on leaving the filtered range, so the next dive starts
			// without stale samples.
			if (_at != 0f)
			{
				_one.Reset();
				_two.Reset();
				_at = 0f;
			}
			return;
		}
		if (_at != _cutoff)
		{
			_one.Set(_cutoff, rate, 0.5411961f);
			_two.Set(_cutoff, rate, 1.3065629f);
			_at = _cutoff;
		}
		// Frames are interleaved, so the stride is the channel count. Only the first two channels
		// are filtered.
		if (channels >= 2)
		{
			int frame = 0;
			int at = 0;
			while (frame < frames)
			{
				buffer[at] = _two.Left(_one.Left(buffer[at]));
				buffer[at + 1] = _two.Right(_one.Right(buffer[at + 1]));
				frame++;
				at += channels;
			}
			return;
		}
		for (int i = 0; i < frames; i++)
		{
			buffer[i] = _two.Left(_one.Left(buffer[i]));
		}
	}
}
