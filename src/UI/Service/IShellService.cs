using System.Threading.Tasks;

namespace GyStationNet.UI.Service
{
    /// <summary>
    /// The desktop around the recorder.
    /// </summary>
    public interface IShellService
    {
        void OpenURLInBrowser(string url);
        void SendBalloonMessage(string title, string message);
        Task SetClipboardText(string text);

        /// <summary>
        /// Starts the image-capture app.
        /// </summary>
        void LaunchGyazo();
    }
}
