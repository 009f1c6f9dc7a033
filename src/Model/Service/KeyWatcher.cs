using System;
using System.Threading;

namespace GyStationNet.Model.Service
{
    /// <summary>
    /// Polls one key and raises OnKeyPressed once each time it goes down.
    /// </summary>
    public class KeyWatcher
    {
        private const int PollingIntervalMilliseconds = 50;

        private readonly KeyStateService _keyStateService;
        private Timer _timer;
        private bool _wasPressed;

        public event EventHandler OnKeyPressed;

        public KeyWatcher(KeyStateService keyStateService)
        {
            _keyStateService = keyStateService;
        }

        public void StartWatching(int keyCode)
        {
            _timer = new Timer(Poll, keyCode, PollingIntervalMilliseconds, Timeout.Infinite);
        }

        // One poll at a time: the next is due only after this one ends.
        private void Poll(object keyCode)
        {
            var isPressed = _keyStateService.IsKeyPressed((int)keyCode);
            if (isPressed && !_wasPressed)
            {
                OnKeyPressed?.Invoke(this, EventArgs.Empty);
            }
            _wasPressed = isPressed;
            _timer.Change(PollingIntervalMilliseconds, Timeout.Infinite);
        }
    }
}
