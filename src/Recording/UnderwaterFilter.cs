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
		_cutoff = (submerged ? 700f : 20000f);
	}

	public void Apply(float[] buffer, int frames, int channels, int rate, bool submerged)
	{
		float num = (submerged ? 700f : 20000f);
		float num2 = (float)frames / (float)rate * 10f;
		_cutoff = Mathf.Lerp(_cutoff, num, Mathf.Clamp01(num2));
		if (_cutoff >= 19000f)
		{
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
		if (channels >= 2)
		{
			int num3 = 0;
			int num4 = 0;
			while (num3 < frames)
			{
				buffer[num4] = _two.Left(_one.Left(buffer[num4]));
				buffer[num4 + 1] = _two.Right(_one.Right(buffer[num4 + 1]));
				num3++;
				num4 += channels;
			}
			return;
		}
		for (int i = 0; i < frames; i++)
		{
			buffer[i] = _two.Left(_one.Left(buffer[i]));
		}
	}
}
