namespace GyStationNet.Model.Capture
{
    /// <summary>
    /// The state of a capture session. Each state is a nested class.
    /// </summary>
    public abstract class CaptureSessionState
    {
        public class WatingForAreaSelect : CaptureSessionState
        {
        }

        public class Recording : CaptureSessionState
        {
        }

        public class RecordingPausing : CaptureSessionState
        {
        }

        public class RecordingPaused : CaptureSessionState
        {
        }

        public class RecordingFinalizing : CaptureSessionState
        {
        }

        public class Encoding : CaptureSessionState
        {
        }

        public class Uploading : CaptureSessionState
        {
        }

        /// <summary>
        /// The upload is done: it carries the uploaded image's URL and whether to open the browser.
        /// </summary>
        public class WatingForFinish : CaptureSessionState
        {
            public ImageURL ImageURL { get; }
            public bool OpenBrowser { get; }

            public WatingForFinish(ImageURL imageURL, bool openBrowser)
            {
                ImageURL = imageURL;
                OpenBrowser = openBrowser;
            }
        }

        public class RecordingCancelling : CaptureSessionState
        {
        }

        public class Exit : CaptureSessionState
        {
        }
    }
}
