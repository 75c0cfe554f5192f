// Stand-ins for VistaDB's ASP.NET providers: the installer only writes their assembly-qualified names into machine.config.
namespace VistaDB.Web
{
    /// <summary>
    /// Unlike VistaDB's real provider, this derives from no MembershipProvider base.
    /// </summary>
    public class VistaDBMembershipProvider
    {
    }

    public class VistaDBRoleProvider
    {
    }

    public class VistaDBProfileProvider
    {
    }
}
