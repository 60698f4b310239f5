using System;

namespace Operator.Cassette;

// The arithmetic behind the archive card, kept apart from the card's render target
// so it can be checked without a Unity main thread.
internal static class CardLayout
{
	internal const int GlyphPitch = 6;  // five columns and one of spacing
	internal const int LinePitch = 8;   // seven rows and one of spacing

	// One scale for the whole card, taken from the longest line.
	internal static int FitScale(string[] lines, int targetWidth, int targetHeight, float widthShare, float heightShare)
	{
		int longest = 0;
		foreach (string line in lines) longest = Math.Max(longest, line.Length);
		// No lines or only empty ones give scale 1, avoiding a negative width divisor.
		if (longest == 0) return 1;

		// Minus one drops the trailing spacing column: ten characters span 59 columns.
		float byWidth = targetWidth * widthShare / (longest * GlyphPitch - 1);
		float byHeight = targetHeight * heightShare / (lines.Length * LinePitch);
		// Floored and at least 1, so very long text may overflow the target.
		return Math.Max(1, (int)Math.Floor(Math.Min(byWidth, byHeight)));
	}

	internal static float LineWidth(string line, float scale)
	{
		return line.Length <= 0 ? 0f : (line.Length * GlyphPitch - 1) * scale;
	}

	// Centred on both axes.
	internal static (float X, float Y) LineOrigin(string line, int index, int lineCount, float scale, float targetWidth, float targetHeight)
	{
		float x = (targetWidth - LineWidth(line, scale)) / 2f;
		float y = (targetHeight - lineCount * LinePitch * scale) / 2f + index * LinePitch * scale;
		return (x, y);
	}
}
