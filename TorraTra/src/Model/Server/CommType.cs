namespace TorraTra.Model.Server
{
    /// <summary>
    /// How a server keeps its link: NULL and NONE both mean no mode set yet; TIMEOUT marks a link
    /// that stopped answering until the checker restores the remembered mode.
    /// </summary>
    public enum CommType
    {
        NULL = 0,
        NONE = NULL,
        CONTINOUS,
        DISCONTINOUS,
        TIMEOUT
    }
}
