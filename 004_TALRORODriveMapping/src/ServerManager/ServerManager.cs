using System;
using SharpShell;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using SharpShell.ServerRegistration;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;

namespace TALRORO.DriveMapping.ServerManager
{
    /// <summary>
    /// The Server Entry represents an entry in the server manager that represents a SharpShell server.
    /// </summary>
    public class ServerEntry
    {
        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value>
        /// The name of the server.
        /// </value>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the path to the server dll.
        /// </summary>
        /// <value>
        /// The path to the server dll.
        /// </value>
        public string ServerPath { get; set; }

        /// <summary>
        /// Gets or sets the type of the server.
        /// </summary>
        /// <value>
        /// The type of the server.
        /// </value>
        public ServerType ServerType { get; set; }

        /// <summary>
        /// Gets or sets the class id.
        /// </summary>
        /// <value>
        /// The class id.
        /// </value>
        public Guid ClassId { get; set; }

        /// <summary>
        /// Gets or sets the server this entry relates to.
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public ISharpShellServer Server { get; set; }

        /// <summary>
        /// Gets the security status of the server DLL.
        /// </summary>
        /// <returns>
        /// A <see cref="string"/> describing the signed status of the server dll.
        /// </returns>
        public string GetSecurityStatus()
        {
            // GetAssemblyName reads metadata without loading the assembly. It throws if the file
            // is missing or is not a .NET assembly.
            AssemblyName _assembly = AssemblyName.GetAssemblyName(this.ServerPath);
            byte[] _byteArrayCertPublicKey = _assembly.GetPublicKey();

            // "Signed" here only means the assembly carries a public key, as a strong name does.
            // No certificate is checked.
            return (_byteArrayCertPublicKey != null && _byteArrayCertPublicKey.Length > 0) ? "Signed" : "Not Signed";
        }
    }

    /// <summary>
    /// ServerManangerController handles the loading, inspecting, registering and installing of a server.
    /// </summary>
    public class ComServerManager : Singleton<ComServerManager>
    {
        /// <summary>
        /// Holds the last entry loaded by AddServer. It is null before any load or after a failed
        /// one. The register and install methods do nothing while it is null.
        /// </summary>
        public ServerEntry _serverEntry;

        /// <summary>
        /// Adds the server.
        /// </summary>
        /// <param name="path">The path.</param>
        public void AddServer(string path)
        {
            // A failed load replaces any earlier entry with null.
            this._serverEntry = LoadServer(path);
        }

        /// <summary>
        /// Loads the server.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public ServerEntry LoadServer(string path)
        {
            // Any failure shows a message box and returns null. Failures include a missing file,
            // no ISharpShellServer export, or more than one export, since GetExport throws unless
            // exactly one matches.
            try
            {
                //  Create a new Server Entry
                ServerEntry serverEntry = new ServerEntry();

                //  Initially, we take the server name to be the file name.
                serverEntry.ServerName = Path.GetFileNameWithoutExtension(path);
                serverEntry.ServerPath = path;

                //  Create an AssemblyCatalog that will load the assembly at that path
                //  and import anything with the correct MEF information.
                var catalogue = new AssemblyCatalog(Path.GetFullPath(path));

                //  Create a container.
                var container = new CompositionContainer(catalogue);

                //  Create the server.
                var server = container.GetExport<ISharpShellServer>().Value;

                //  Set the remaining properties.
                serverEntry.ServerType = server.ServerType;
                // Type.GUID returns the value of the class's GuidAttribute when one is present.
                serverEntry.ClassId = server.GetType().GUID;
                serverEntry.Server = server;

                return serverEntry;
            }
            catch (Exception)
            {
                CustomMsgBox.Show(string.Format("The file '{0}' is not a SharpShell Server.", Path.GetFileName(path)));
                return null;
            }
        }

        /// <summary>
        /// Chosen from the bitness of the OS, not the process. A 32-bit process on 64-bit Windows
        /// still gets OS64Bit.
        /// </summary>
        private SharpShell.ServerRegistration.RegistrationType GetOSType()
        {
            return System.Environment.Is64BitOperatingSystem ? RegistrationType.OS64Bit : RegistrationType.OS32Bit;
        }

        /// <summary>
        /// Registers the server.
        /// </summary>
        public void RegisterServer()
        {
            if (this._serverEntry != null)
            {
                ServerRegistrationManager.RegisterServer(this._serverEntry.Server, this.GetOSType());
            }
        }

        /// <summary>
        /// Unregisters the server.
        /// </summary>
        public void UnRegisterServer()
        {
            if (this._serverEntry != null)
            {
                ServerRegistrationManager.UnregisterServer(this._serverEntry.Server, this.GetOSType());
            }
        }

        /// <summary>
        /// Installs the current server.
        /// </summary>
        public void InstallServer()
        {
            if (this._serverEntry != null)
            {
                ServerRegistrationManager.InstallServer(this._serverEntry.Server, this.GetOSType(), true);
            }
        }

        /// <summary>
        /// Uninstalls the server.
        /// </summary>
        public void UninstallServer()
        {
            if (this._serverEntry != null)
            {
                ServerRegistrationManager.UninstallServer(this._serverEntry.Server, this.GetOSType());
            }
        }

        /// <summary>
        /// There is nothing to set up here; state is only assigned through AddServer.
        /// </summary>
        protected override void Initilize()
        {
        }
    }
}
