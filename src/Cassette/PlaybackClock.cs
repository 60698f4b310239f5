/*
 * Keeps a base position and a timestamp: while running, the position is the base plus elapsed time
 * times speed. Pause, resume and speed changes fold elapsed time into the base and restamp, and a
 * seek sets the base and restamps, so each later change starts from the exact point reached.
 * Callers pass in the current time, and Restore takes a position, stamp, speed and paused flag as
 * received.
 */
using System;

namespace Operator.Cassette
{
    /// <summary>
    /// How far through the recording we are, so a seek or a speed change is
    /// exact rather than a guess on one machine, and a new arrival lands on
    /// the picture everyone else is watching.
    ///
    /// Zero on start, frozen while paused, scaled by speed while playing.
    /// </summary>
    internal sealed class PlaybackClock
    {
        private const float MinSpeed = 0.1f;
        private const float MaxSpeed = 10f;

        private bool _active;
        private bool _running;
        private double _basePosition;
        private double _stamp;
        private float _speed = 1f;

        internal bool IsActive => _active;

        internal bool IsPaused => _active && !_running;

        internal float Speed => _speed;

        internal void Start(double now)
        {
            _active = true;
            _running = true;
            _basePosition = 0d;
            _stamp = now;
            _speed = 1f;
        }

        internal void Stop()
        {
            _active = false;
            _running = false;
            _basePosition = 0d;
            _speed = 1f;
        }

        internal void Restore(double position, double stamp, float speed, bool paused)
        {
            _active = true;
            _running = !paused;
            // Negative positions are clamped to 0, and speed is clamped like SetSpeed.
            _basePosition = Math.Max(0d, position);
            _stamp = stamp;
            _speed = ClampSpeed(speed);
        }

        internal double Position(double now)
        {
            if (!_active)
            {
                return 0d;
            }

            if (!_running)
            {
                return _basePosition;
            }

            // With base 10, stamp 100 and speed 2, time 103 gives 16; a time earlier than the
            // stamp gives 10.
            return _basePosition + Math.Max(0d, now - _stamp) * _speed;
        }

        internal void Seek(double position, double now)
        {
            // Inactive clocks and NaN, infinite or negative positions are ignored; a paused clock
            // stays frozen at the new spot.
            if (!_active || double.IsNaN(position) || double.IsInfinity(position) || position < 0d)
            {
                return;
            }

            _basePosition = position;
            _stamp = now;
        }

        internal void Pause(double now) => Retime(now, running: false);

        internal void Resume(double now) => Retime(now, running: true);

        internal void SetSpeed(float speed, double now)
        {
            if (!_active)
            {
                return;
            }

            // The position reached so far is fixed at the old speed before the new one applies, so
            // changing speed at 16 s continues from 16 s.
            _basePosition = Position(now);
            _stamp = now;
            _speed = ClampSpeed(speed);
        }

        private void Retime(double now, bool running)
        {
            if (!_active)
            {
                return;
            }

            _basePosition = Position(now);
            _stamp = now;
            _running = running;
        }

        private static float ClampSpeed(float speed)
        {
            // NaN or infinity resets to normal speed; otherwise the value is clamped to 0.1
            // through 10.
            if (float.IsNaN(speed) || float.IsInfinity(speed))
            {
                return 1f;
            }

            return Math.Min(Math.Max(speed, MinSpeed), MaxSpeed);
        }
    }
}
