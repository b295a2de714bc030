namespace SelraNix.ML
{
    /// <summary>
    /// Services the host offers to its plug-ins
    /// </summary>
    public enum Services
    {
        DirectoryService
    }

    /// <summary>
    /// The mail-processing host as its plug-ins see it
    /// </summary>
    public interface IHost
    {
        object QueryForService(Services service);
    }
}
