// Stand-in for VistaDB's ADO.NET provider factory: the installer only writes its assembly-qualified name into machine.config.
namespace VistaDB.Provider
{
    /// <summary>
    /// Unlike VistaDB's factory, this has no DbProviderFactory base or static Instance field.
    /// </summary>
    public class VistaDBProviderFactory
    {
    }
}
