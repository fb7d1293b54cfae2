/*
 * Drives a short quarter-turn animation on a Windows Forms timer, calling a frame callback about
 * every 15 ms and a finish callback once 180 ms have passed. Angle eases from -90 towards 0
 * degrees with a cubic ease-out, so motion slows at the end.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DRARIRA.Jigsaw.App.Board
{
    internal sealed class TurnAnimation : IDisposable
    {
        public const int DurationMilliseconds = 180;

        private readonly Timer _timer = new Timer { Interval = 15 };
        private readonly Stopwatch _clock = new Stopwatch();
        private Action? _onFrame;
        private Action? _onFinish;

        public TurnAnimation()
        {
            _timer.Tick += OnTick;
        }

        public bool IsRunning => _onFinish is not null;
        public float Angle
        {
            get
            {
                var linear = Math.Min(1d, _clock.Elapsed.TotalMilliseconds / DurationMilliseconds);
                // At 90 ms, linear is 0.5, eased is 0.875, and the angle is -90 × 0.125 = -11.25
                // degrees.
                var eased = 1d - Math.Pow(1d - linear, 3d);
                return (float)(-90d * (1d - eased));
            }
        }

        public void Start(Action onFrame, Action onFinish)
        {
            // A turn still running is completed first, so its finish callback runs before the new
            // one is stored.
            Finish();

            _onFrame = onFrame;
            _onFinish = onFinish;
            _clock.Restart();
            _timer.Start();
            onFrame();
        }

        public void Finish()
        {
            if (_onFinish is null)
            {
                return;
            }

            // Callbacks are cleared before onFinish runs, so onFinish can call Start without its
            // new callbacks being wiped.
            var onFinish = _onFinish;
            _timer.Stop();
            _clock.Reset();
            _onFinish = null;
            _onFrame = null;
            onFinish();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // The last frame is drawn before finishing, so the caller still sees the final angle.
            _onFrame?.Invoke();

            if (_clock.Elapsed.TotalMilliseconds >= DurationMilliseconds)
            {
                Finish();
            }
        }
    }
}
