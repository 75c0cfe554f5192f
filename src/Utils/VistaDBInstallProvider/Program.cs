/*
 * Registers a .NET data provider in the machine-wide configuration and, when the provider's web
 * assembly is also present, adds a default connection string plus ASP.NET membership, role and
 * profile providers; it can also remove all of these entries again. Main picks install or
 * uninstall from the first argument. Both paths then choose a registry view (32-bit redirected or
 * native) and read the install folder from HKLM. They load the provider assembly from that folder
 * and use its reported runtime version to find a machine.config under each framework folder.
 * Install updates or creates each add element by key, and uninstall deletes the same elements.
 * Each touched file is rewritten in place.
 */
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace InstallProvider
{
    /// <summary>
    /// Holds only static configuration constants and per-call locals, so the instance created in
    /// Main carries no state between DoInstall or DoUninstall and their helpers.
    /// </summary>
    class Program
    {
        private const string InvariantName = "VistaDB.NET20";
        private const string ProviderFileName = "VistaDB.NET20.dll";
        private const string WebFileName = "VistaDB.NET20.Web.dll";
        /// <summary>
        /// Each entry fills the first slot of MachineConfigPathFormat, so both the 32-bit and the
        /// 64-bit framework folders are visited in turn; a folder without a machine.config is
        /// skipped.
        /// </summary>
        private static readonly string[] Frameworks = new[] { "Framework", "Framework64" };
        private const string ProviderName = "VistaDB Data Provider";
        private const string ProviderDescription = ".Net Framework Data Provider for VistaDB";

        /// <summary>
        /// The {0} slot takes the prefix chosen in DoInstall/DoUninstall: empty on a 32-bit system,
        /// or "Wow6432Node\" so a 64-bit system reads the key that 32-bit setup wrote into the
        /// redirected registry view.
        /// </summary>
        private const string VistaDBRootKey = @"Software\{0}VistaDB Software Inc\VistaDB3\Assemblies";
        private const string ProviderPathKey = "NET20EnginePath";
        private const string DataPathKey = "DataPath";
        private const string CompactProviderPathKey = "CF20EnginePath";
        private const string ProviderFactoryClassName = "VistaDB.Provider.VistaDBProviderFactory";
        private const string MembershipProviderClassName = "VistaDB.Web.VistaDBMembershipProvider";
        private const string RoleProviderClassName = "VistaDB.Web.VistaDBRoleProvider";
        private const string ProfileProviderClassName = "VistaDB.Web.VistaDBProfileProvider";
        private const string DefaultConnectionStringName = "LocalVistaDBDatabase";
        /// <summary>
        /// |DataDirectory| is left unexpanded here; it is resolved by the consuming application at
        /// runtime, so the same entry works for every site.
        /// </summary>
        private const string DefaultConnectionString = @"data source=""|DataDirectory|\aspnetdb.vdb3""";
        private const string DefaultMembershipName = "AspNetVistaDBMembershipProvider";
        private const string DefaultRoleProviderName = "AspNetVistaDBRoleProvider";
        private const string DefaultProfileProviderName = "AspNetVistaDBProfileProvider";
        private const string PathSeparator = @"\";


        /// <summary>
        /// Environment variables are expanded before string.Format runs, and the braces survive
        /// expansion. With "Framework64" the path becomes %WinDir% expanded, then
        /// \Microsoft.Net\Framework64\, then the assembly's runtime version string, then
        /// \CONFIG\machine.config.
        /// </summary>
        private const string MachineConfigPathFormat = @"%WinDir%\Microsoft.Net\{0}\{1}\CONFIG\machine.config";

        /// <summary>
        /// These section paths are evaluated relative to the document element, that is
        /// &lt;configuration&gt;, so "system.data/DbProviderFactories" matches
        /// &lt;configuration&gt;&lt;system.data&gt;&lt;DbProviderFactories&gt;.
        /// </summary>
        private const string DbProviderFactoriesXPath = @"system.data/DbProviderFactories";
        /// <summary>
        /// The key is inserted between single quotes in the predicate, which works only because
        /// every value formatted in here contains no apostrophe.
        /// </summary>
        private const string DbProviderXPath = "add[@invariant='{0}']";

        private const string ConnectionStringsXPath = @"connectionStrings";
        private const string ConnectionStringXPath = "add[@name='{0}']";

        private const string MembershipsXPath = @"system.web/membership/providers";
        private const string MembershipXPath = "add[@name='{0}']";

        private const string RolesXPath = @"system.web/roleManager/providers";
        private const string RoleXPath = "add[@name='{0}']";

        private const string ProfilesXPath = @"system.web/profile/providers";
        private const string ProfileXPath = "add[@name='{0}']";

        /// <summary>
        /// Only args[0] is examined, and any later arguments are ignored. "/u" uninstalls without
        /// forcing 64-bit, so the uninstall still runs the WMI check.
        /// </summary>
        static void Main(string[] args)
        {
            bool install = false;
            bool force64bit = false;
            Console.WriteLine("Install Provider VistaDB 3.x for Windows");


            // No arguments means a default install with automatic architecture detection.
            if (args.Length == 0)
            {
                install = true;
            }

            if (args.Length > 0)
            {
                // Lower-casing makes the switches case-insensitive, so "/U" and "/XP64" are
                // accepted too.
                switch (args[0].ToLower())
                {
                    case "/u":
                        install = false;
                        break;
                    case "/xp64":
                        install = true;
                        force64bit = true;
                        break;
                    default:
                        Console.WriteLine("Unknown command line option");
                        Console.WriteLine("Valid options are:");
                        Console.WriteLine("blank - (default install) detects 64 bit Vista and Server 2003");
                        Console.WriteLine("/u  - Uninstall");
                        Console.WriteLine("/xp64  - Force 64 bit XP since it fails to detect within Dot Net Framework");
                        // An unknown option prints usage and exits before any registry or file
                        // work happens.
                        return;
                }
            }
            
            Program P = new Program();

            if (install)
                P.DoInstall(force64bit);
            else
                P.DoUninstall(force64bit);
        }

        private Program()
        {
        }

        /// <summary>
        /// Returns true as soon as the DLL file exists at the folder path. Assembly.GetType returns
        /// null for a missing type name, so factory can still be null on a true result.
        /// providerPath must already end with a backslash, which GetRegistryPathInformation
        /// ensures.
        /// </summary>
        private bool LoadProviderAssembly(string providerPath, out Assembly provider, out Type factory)
        {
            provider = null;
            factory = null;
            if (File.Exists(providerPath + ProviderFileName))
            {
                provider = Assembly.LoadFrom(providerPath + ProviderFileName);
                factory = provider.GetType(ProviderFactoryClassName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like LoadProviderAssembly for the web DLL. Its boolean result alone decides
        /// whether DoInstall writes the ASP.NET sections, and each of the three out types can be
        /// null even when it returns true.
        /// </summary>
        private bool LoadWebAssembly(
            string providerPath,
            out Assembly web,
            out Type membership,
            out Type role,
            out Type profile)
        {
            web = null;
            membership = null;
            role = null;
            profile = null;
            if (File.Exists(providerPath + WebFileName))
            {
                web = Assembly.LoadFrom(providerPath + WebFileName);
                membership = web.GetType(MembershipProviderClassName);
                role = web.GetType(RoleProviderClassName);
                profile = web.GetType(ProfileProviderClassName);
                return true;
            }
            return false;
        }

        public void DoInstall(bool force64bit)
        {
            string providerPath;
            string compactProviderPath;

            // The forced flag short-circuits Is64Bit, so "/xp64" skips the WMI query and its
            // console message.
            string prefix = (force64bit || Is64Bit() ? @"Wow6432Node\" : string.Empty);

            try
            {
                // The boolean result is not checked here. Any failure to read the paths surfaces
                // later as an exception that the outer catch turns into the setup-incomplete
                // message.
                GetRegistryPathInformation(prefix, out providerPath, out compactProviderPath);

                Assembly provider = null;
                Type factory = null;
                LoadProviderAssembly(providerPath, out provider, out factory);

                Assembly web = null;
                Type membership = null;
                Type role = null;
                Type profile = null;
                // When the web DLL is absent, only the DbProviderFactories entry is written, and
                // the connection string and the membership, role and profile providers are left
                // untouched.
                bool AspNetSupport = LoadWebAssembly(
                    providerPath, out web, out membership, out role, out profile);

                foreach (string framework in Frameworks)
                {
                    // The runtime version reported by the loaded provider assembly picks the
                    // framework version folder. A provider built against one runtime therefore
                    // registers only in that runtime's machine.config, once per bitness folder.
                    string configPath = string.Format(Environment.ExpandEnvironmentVariables(MachineConfigPathFormat), framework, provider.ImageRuntimeVersion);
                    if (!File.Exists(configPath))
                        continue;

                    // Loaded without PreserveWhitespace. The indented writer below reformats the
                    // whole file rather than keeping its original spacing.
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(configPath);

                    // All changes and the save itself sit inside this null check. A machine.config
                    // without the DbProviderFactories section is neither modified nor rewritten,
                    // even when ASP.NET support is available.
                    XmlNode dbProviderFactories = xmlDocument.DocumentElement.SelectSingleNode(DbProviderFactoriesXPath);
                    if (dbProviderFactories != null)
                    {
                        // add DbProviderFactory
                        XmlNode dbProviderNode = dbProviderFactories.SelectSingleNode(string.Format(DbProviderXPath, InvariantName));
                        // Upsert pattern: an existing element matched by invariant is reused,
                        // otherwise a new <add> is appended. Running install twice therefore
                        // overwrites the attributes instead of adding a duplicate registration.
                        if (dbProviderNode == null)
                        {
                            dbProviderNode = xmlDocument.CreateElement("add");
                            dbProviderFactories.AppendChild(dbProviderNode);
                        }

                        // GetAttribute creates any missing attribute, so these assignments work on
                        // both freshly created and existing elements and keep any extra attributes
                        // already present.
                        GetAttribute(dbProviderNode, "name").Value = ProviderName;
                        GetAttribute(dbProviderNode, "description").Value = ProviderDescription;
                        GetAttribute(dbProviderNode, "invariant").Value = InvariantName;
                        // The assembly-qualified name includes version, culture and public key
                        // token, so upgrading the DLL requires a rerun to update this entry.
                        GetAttribute(dbProviderNode, "type").Value = factory.AssemblyQualifiedName;

                        if (AspNetSupport)
                        {
                            // The three provider sections are written only inside this
                            // connectionStrings check, because each of them refers to
                            // DefaultConnectionStringName by name.
                            XmlNode connectionStringsNode = xmlDocument.DocumentElement.SelectSingleNode(ConnectionStringsXPath);
                            if (connectionStringsNode != null)
                            {
                                // add LocalVistaDBDatabase connection string
                                XmlNode connectionStringNode = connectionStringsNode.SelectSingleNode(string.Format(ConnectionStringXPath, DefaultConnectionStringName));
                                if (connectionStringNode == null)
                                {
                                    connectionStringNode = xmlDocument.CreateElement("add");
                                    connectionStringsNode.AppendChild(connectionStringNode);
                                }

                                GetAttribute(connectionStringNode, "name").Value = DefaultConnectionStringName;
                                GetAttribute(connectionStringNode, "providerName").Value = InvariantName;
                                GetAttribute(connectionStringNode, "connectionString").Value = DefaultConnectionString;

                                XmlNode membershipsNode = xmlDocument.DocumentElement.SelectSingleNode(MembershipsXPath);
                                if (membershipsNode != null)
                                {
                                    // add default membership provider
                                    XmlNode membershipNode = membershipsNode.SelectSingleNode(string.Format(MembershipXPath, DefaultMembershipName));
                                    if (membershipNode == null)
                                    {
                                        membershipNode = xmlDocument.CreateElement("add");
                                        membershipsNode.AppendChild(membershipNode);
                                    }

                                    GetAttribute(membershipNode, "name").Value = DefaultMembershipName;
                                    GetAttribute(membershipNode, "type").Value = membership.AssemblyQualifiedName;
                                    GetAttribute(membershipNode, "connectionStringName").Value = DefaultConnectionStringName;
                                    // These values are written on every install, overwriting any
                                    // local edits made to this named membership entry since the
                                    // last run.
                                    GetAttribute(membershipNode, "enablePasswordRetrieval").Value = "false";
                                    GetAttribute(membershipNode, "enablePasswordReset").Value = "true";
                                    GetAttribute(membershipNode, "requiresQuestionAndAnswer").Value = "true";
                                    GetAttribute(membershipNode, "applicationName").Value = "/";
                                    GetAttribute(membershipNode, "requiresUniqueEmail").Value = "false";
                                    GetAttribute(membershipNode, "passwordFormat").Value = "Hashed";
                                    GetAttribute(membershipNode, "maxInvalidPasswordAttempts").Value = "5";
                                    GetAttribute(membershipNode, "minRequiredPasswordLength").Value = "7";
                                    GetAttribute(membershipNode, "minRequiredNonalphanumericCharacters").Value = "1";
                                    GetAttribute(membershipNode, "passwordAttemptWindow").Value = "10";
                                    GetAttribute(membershipNode, "passwordStrengthRegularExpression").Value = "";
                                }

                                XmlNode rolesNode = xmlDocument.DocumentElement.SelectSingleNode(RolesXPath);
                                if (rolesNode != null)
                                {
                                    // add default role provider
                                    XmlNode roleNode = rolesNode.SelectSingleNode(string.Format(RoleXPath, DefaultRoleProviderName));
                                    if (roleNode == null)
                                    {
                                        roleNode = xmlDocument.CreateElement("add");
                                        rolesNode.AppendChild(roleNode);
                                    }

                                    GetAttribute(roleNode, "name").Value = DefaultRoleProviderName;
                                    GetAttribute(roleNode, "type").Value = role.AssemblyQualifiedName;
                                    GetAttribute(roleNode, "connectionStringName").Value = DefaultConnectionStringName;
                                    GetAttribute(roleNode, "applicationName").Value = "/";
                                }

                                XmlNode profilesNode = xmlDocument.DocumentElement.SelectSingleNode(ProfilesXPath);
                                if (profilesNode != null)
                                {
                                    // add default profile provider
                                    XmlNode profileNode = profilesNode.SelectSingleNode(string.Format(ProfileXPath, DefaultProfileProviderName));
                                    if (profileNode == null)
                                    {
                                        profileNode = xmlDocument.CreateElement("add");
                                        profilesNode.AppendChild(profileNode);
                                    }

                                    GetAttribute(profileNode, "name").Value = DefaultProfileProviderName;
                                    GetAttribute(profileNode, "type").Value = profile.AssemblyQualifiedName;
                                    GetAttribute(profileNode, "connectionStringName").Value = DefaultConnectionStringName;
                                    GetAttribute(profileNode, "applicationName").Value = "/";
                                }
                            }
                        }

                        // The write happens once per framework file, after all edits to that
                        // document are complete.
                        try
                        {
                            // XmlTextWriter truncates and overwrites the file in place using the
                            // system's default ANSI encoding. Writing under the Windows directory
                            // usually needs elevated rights, and a denied write lands in the catch
                            // below.
                            using (var xtw = new XmlTextWriter(configPath, Encoding.Default))
                            {
                                xtw.Formatting = Formatting.Indented;
                                xmlDocument.Save(xtw);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(
                                "Failed to update machine.config for {0} {1}!",
                                framework, provider.ImageRuntimeVersion);
                            Console.WriteLine("Error: {0}", ex.Message);
                            // Returning here stops the framework loop. If the 32-bit file fails,
                            // the 64-bit file is not attempted, though earlier successful writes
                            // stay in place.
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception detail is discarded. Registry, assembly-load and XML-load failures
                // all produce this single message.
                Console.WriteLine(
                    "An error occurred please ensure this utility is run on a machine after " +
                    "setup has completed, and the DLLs are in the same local path.");
            }
        }

        /// <summary>
        /// Gets an attribute from an XmlNode, adding the attribute if it does not exist.
        /// </summary>
        /// <param name="node">Node containing the attribute</param>
        /// <param name="name">Name of the attribute</param>
        /// <returns>The attribute</returns>
        private static XmlAttribute GetAttribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                // New attributes must be created through the node's owning document before they
                // can be appended to that node.
                attribute = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attribute);
            }

            return attribute;
        }

        /// <summary>
        /// Asks WMI for the operating system's architecture string and treats any value containing
        /// "64" as 64-bit. Any failure (WMI unavailable, property missing or null) falls through to
        /// the 32-bit answer.
        /// </summary>
        private bool Is64Bit()
        {
            try
            {
                var query = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                var collection = query.Get();

                foreach (var mo in collection)
                {
                    // OSArchitecture holds a human-readable string such as "64-bit", so a
                    // substring test is used rather than a numeric comparison.
                    var architecture = mo["OSArchitecture"].ToString();

                    if (architecture.Contains("64"))
                    {
                        Console.WriteLine("64 Bit OS Architecture detected - installing the provider driver for 32 bit windows");
                        return true;
                    }
                }
            }
            catch
            {
                //  just need to do 32 bit install of the files
            }

            // Reached when no instance reports 64 or when the query threw.
            Console.WriteLine("32 Bit OS Architecture detected - installing the provider driver for 32 bit windows");
            return false;
        }


        /// <summary>
        /// Mirrors DoInstall, but checks the registry and assembly-load results up front and
        /// reports each failure with its own message, since there is no outer catch.
        /// </summary>
        public void DoUninstall(bool force64bit)
        {
            string providerPath;
            string compactProviderPath;

            string prefix = (force64bit || Is64Bit() ? @"Wow6432Node\" : string.Empty);

            // False covers both a missing key and a missing value, because
            // GetRegistryPathInformation catches the exception either one raises.
            if (!GetRegistryPathInformation(prefix, out providerPath, out compactProviderPath))
            {
                Console.WriteLine("Could not find registry entries required for uninstall.");
                return;
            }

            Assembly provider = null;
            Type factory = null;
            // Only the file's existence matters here. The factory type is not used, and the
            // assembly is loaded only for its runtime version, which locates the config files.
            if (!LoadProviderAssembly(providerPath, out provider, out factory))
            {
                Console.WriteLine("Could not find {0} required for uninstall.", ProviderFileName);
                return;
            }

            // Unlike install, removal does not depend on the web DLL. The default connection
            // string and all three named providers are deleted whenever they exist.
            foreach (string framework in Frameworks)
            {
                string configPath = string.Format(Environment.ExpandEnvironmentVariables(MachineConfigPathFormat), framework, provider.ImageRuntimeVersion);
                if (!File.Exists(configPath)) continue;

                XmlDocument xmlDocument = new XmlDocument();
                // Whitespace is preserved on load, yet the indented writer below still applies its
                // own formatting to the saved output.
                xmlDocument.PreserveWhitespace = true;
                xmlDocument.Load(configPath);

                XmlNode dbProviderFactories =
                    xmlDocument.DocumentElement.SelectSingleNode(DbProviderFactoriesXPath);
                // Every removal is nested under this check. If the DbProviderFactories section is
                // missing, the ASP.NET entries are not removed either and the file is not
                // rewritten.
                if (dbProviderFactories != null)
                {
                    // remove DbProviderFactory
                    XmlNode dbProviderNode =
                        dbProviderFactories.SelectSingleNode(string.Format(DbProviderXPath, InvariantName));
                    // Elements are matched by the same keys that install writes: the invariant for
                    // the factory and the name attribute for the others. Entries with other names
                    // are never touched.
                    if (dbProviderNode != null)
                        dbProviderFactories.RemoveChild(dbProviderNode);

                    // remove LocalVistaDBDatabase and all associated providers
                    XmlNode connectionStringsNode =
                        xmlDocument.DocumentElement.SelectSingleNode(ConnectionStringsXPath);
                    if (connectionStringsNode != null)
                    {
                        // remove LocalVistaDBDatabase connection string
                        XmlNode connectionStringNode =
                            connectionStringsNode.SelectSingleNode(string.Format(ConnectionStringXPath,
                                                                            DefaultConnectionStringName));
                        if (connectionStringNode != null)
                            connectionStringsNode.RemoveChild(connectionStringNode);
                    }

                    XmlNode membershipsNode =
                        xmlDocument.DocumentElement.SelectSingleNode(MembershipsXPath);
                    if (membershipsNode != null)
                    {
                        // remove default membership provider
                        XmlNode membershipNode =
                            membershipsNode.SelectSingleNode(string.Format(MembershipXPath,
                                                                            DefaultMembershipName));
                        if (membershipNode != null)
                            membershipsNode.RemoveChild(membershipNode);
                    }

                    XmlNode rolesNode =
                        xmlDocument.DocumentElement.SelectSingleNode(RolesXPath);
                    if (rolesNode != null)
                    {
                        // remove default role provider
                        XmlNode roleNode =
                            rolesNode.SelectSingleNode(string.Format(RoleXPath, DefaultRoleProviderName));
                        if (roleNode != null)
                            rolesNode.RemoveChild(roleNode);
                    }

                    XmlNode profilesNode =
                        xmlDocument.DocumentElement.SelectSingleNode(ProfilesXPath);
                    if (profilesNode != null)
                    {
                        // remove default profile provider
                        XmlNode profileNode =
                            profilesNode.SelectSingleNode(string.Format(ProfileXPath,
                                                                        DefaultProfileProviderName));
                        if (profileNode != null)
                            profilesNode.RemoveChild(profileNode);
                    }

                    // The save is inside the dbProviderFactories block, so only files that had
                    // that section are rewritten, even when nothing matched for removal.
                    try
                    {
                        using (var xtw = new XmlTextWriter(configPath, Encoding.Default))
                        {
                            xtw.Formatting = Formatting.Indented;
                            xmlDocument.Save(xtw);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(
                            "Failed to update machine.config for {0} {1}!",
                            framework, provider.ImageRuntimeVersion);
                        Console.WriteLine("Error: {0}", ex.Message);
                        // Break ends the framework loop, just as return does in DoInstall, so the
                        // remaining framework file keeps its entries after a write failure.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the provider engine path and the compact engine path from the HKLM key selected by
        /// prefix and appends a trailing backslash to each, so callers can concatenate file names
        /// directly. Example: "C:\Prog\Engine" becomes "C:\Prog\Engine\".
        /// </summary>
        private static bool GetRegistryPathInformation(string prefix, out string providerPath, out string compactProviderPath)
        {
            providerPath = string.Empty;
            compactProviderPath = string.Empty;

            try
            {
                // OpenSubKey returns null when the key is absent. The GetValue call then throws,
                // and the catch turns that into a false result.
                using (RegistryKey pathsKey = Registry.LocalMachine.OpenSubKey(string.Format(VistaDBRootKey, prefix)))
                {
                    providerPath = (string)pathsKey.GetValue(ProviderPathKey);
                    // GetValue returns null for a missing value, making EndsWith throw. Both path
                    // values must therefore exist for this method to succeed.
                    if (!providerPath.EndsWith(PathSeparator))
                        providerPath += PathSeparator;

                    compactProviderPath = (string)pathsKey.GetValue(CompactProviderPathKey);
                    if (!compactProviderPath.EndsWith(PathSeparator))
                        compactProviderPath += PathSeparator;
                }

                // True only after both values were read and normalised.
                return true;
            }
            catch (Exception)
            {
                // Any registry failure, whether a missing key, a missing value, a non-string value
                // or denied access, ends up here with out values that may be empty or only half
                // set.
                Console.WriteLine("Failed to load setup information from registry.  This machine does not appear to have completed setup correctly.");
                return false;
            }
        }
    }
}
