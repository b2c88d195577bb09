namespace TorraTra.Utils
{
    /// <summary>
    /// How SecureConfigStore.Load ended.
    /// </summary>
    public enum ConfigLoadResult
    {
        Loaded,
        Missing,
        RestoredFromBackup,
        Unreadable
    }
}
