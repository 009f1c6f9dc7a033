using System.Globalization;

namespace GyStationNet.Model
{
    /// <summary>
    /// UI texts in Japanese and English.
    /// </summary>
    public static class Multilingual
    {
        public enum Key
        {
            UrlCopiedTitle,
            UrlCopiedMessage,
        }

        /// <summary>
        /// The text in the current UI language: Japanese where the UI culture is Japanese,
        /// English otherwise.
        /// </summary>
        public static string Search(Key key)
        {
            var japanese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
            switch (key)
            {
                case Key.UrlCopiedTitle:
                    return japanese ? "URLをコピーしました" : "URL copied";
                case Key.UrlCopiedMessage:
                    return japanese ? "URLをクリップボードにコピーしました。" : "The URL has been copied to the clipboard.";
                default:
                    return key.ToString();
            }
        }
    }
}
