namespace GyStationNet.Store
{
    /// <summary>
    /// The user's settings: each returns the stored value, or the default when none is stored.
    /// </summary>
    public interface ISettingStore
    {
        bool LoadPlaySound(bool defaultValue);
        bool LoadOpenBrowser(bool defaultValue);
    }
}
