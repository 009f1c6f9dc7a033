namespace GyStationNet.Model
{
    /// <summary>
    /// The URLs of an uploaded image: one to open in the browser, one to copy to the clipboard.
    /// </summary>
    public class ImageURL
    {
        public string URLForBrowser { get; }
        public string URLForClipboard { get; }

        public ImageURL(string urlForBrowser, string urlForClipboard)
        {
            URLForBrowser = urlForBrowser;
            URLForClipboard = urlForClipboard;
        }
    }
}
