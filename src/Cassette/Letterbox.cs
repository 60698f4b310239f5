/*
 * Fits a video size inside a box while keeping its aspect ratio, either as float extents for
 * display or as even pixel sizes for a texture that never exceeds the source size.
 */
using System;

namespace Operator.Cassette
{
    internal static class Letterbox
    {
        internal static (float, float) Fit(float videoWidth, float videoHeight, float boxWidth, float boxHeight)
        {
            // An unknown video size fills the whole box.
            if (videoWidth <= 0f || videoHeight <= 0f)
            {
                return (boxWidth, boxHeight);
            }

            float scale = Math.Min(boxWidth / videoWidth, boxHeight / videoHeight);
            return (videoWidth * scale, videoHeight * scale);
        }

        internal static (int, int) PickSize(int videoWidth, int videoHeight, int maxWidth, int maxHeight, int fallbackWidth, int fallbackHeight)
        {
            if (videoWidth <= 0 || videoHeight <= 0)
            {
                return (fallbackWidth, fallbackHeight);
            }

            // Capped at 1 so a small video is never scaled up; 1920x1080 into 640x360 gives scale
            // 1/3 and 640x360.
            float scale = Math.Min(1f, Math.Min((float)maxWidth / videoWidth, (float)maxHeight / videoHeight));
            return (RoundEven(videoWidth * scale), RoundEven(videoHeight * scale));
        }

        private static int RoundEven(float value)
        {
            // Rounds to the nearest even number, at least 2; for example, 357.3 halves to 178.65,
            // rounds to 179 and gives 358.
            return Math.Max(2, (int)Math.Round(value / 2f) * 2);
        }
    }
}
