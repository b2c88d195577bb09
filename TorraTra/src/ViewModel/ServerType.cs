namespace TorraTra.ViewModel
{
    /// <summary>
    /// The receiving centre a ServerViewModel builds its server for.
    /// </summary>
    public enum ServerType
    {
        Standalone,
        Manitou,
        SBN,
        VDM,
        S24,
        Avante,
        Softguard
    }

    /// <summary>
    /// The link mode chosen in the server settings.
    /// </summary>
    public enum ServerCommType
    {
        Continuous,
        Discontinuous
    }
}
