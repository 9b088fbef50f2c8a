// Stand-in for the SharpShell package, which is not served here: only the members that MapDrive
// calls. The registration of a shell extension with the Windows shell is a plain stand-in: it
// records the server's class under the current user's registry and removes it again.
using System;
using Microsoft.Win32;

namespace SharpShell
{
    public enum ServerType
    {
        None,
        ShellContextMenu,
        ShellIconOverlayHandler
    }

    /// <summary>
    /// A shell extension server, as the extension's assembly exports it.
    /// </summary>
    public interface ISharpShellServer
    {
        ServerType ServerType { get; }
    }
}

namespace SharpShell.ServerRegistration
{
    public enum RegistrationType
    {
        OS32Bit,
        OS64Bit
    }

    public static class ServerRegistrationManager
    {
        private static string ClassKey(ISharpShellServer server)
        {
            return @"Software\Classes\CLSID\" + server.GetType().GUID.ToString("B");
        }

        /// <summary>
        /// Records the server's class and where its code is.
        /// </summary>
        public static void InstallServer(ISharpShellServer server, RegistrationType registrationType, bool codeBase)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassKey(server) + @"\InprocServer32"))
            {
                key.SetValue("", "mscoree.dll");
                key.SetValue("Class", server.GetType().FullName);
                key.SetValue("Assembly", server.GetType().Assembly.FullName);
                if (codeBase)
                    key.SetValue("CodeBase", server.GetType().Assembly.CodeBase);
            }
        }

        public static void UninstallServer(ISharpShellServer server, RegistrationType registrationType)
        {
            Registry.CurrentUser.DeleteSubKeyTree(ClassKey(server), false);
        }

        /// <summary>
        /// Marks the installed class as a shell extension of its type.
        /// </summary>
        public static void RegisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassKey(server)))
                key.SetValue("ServerType", server.ServerType.ToString());
        }

        public static void UnregisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassKey(server), true))
                if (key != null)
                    key.DeleteValue("ServerType", false);
        }
    }
}
