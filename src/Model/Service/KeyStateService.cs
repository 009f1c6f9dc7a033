using System.Runtime.InteropServices;

namespace GyStationNet.Model.Service
{
    /// <summary>
    /// Reads the keyboard's state.
    /// </summary>
    public class KeyStateService
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKeyCode);

        /// <summary>
        /// True while the key of that Windows virtual-key code is held.
        /// </summary>
        public bool IsKeyPressed(int keyCode)
        {
            return (GetAsyncKeyState(keyCode) & 0x8000) != 0;
        }
    }
}
