/*
 * Holds process-wide settings for the API library: a User-Agent string, an OS name and a .NET
 * runtime version, each computed from the environment on first read and then cached. It also holds
 * credentials that callers set but only this assembly can read.
 */
using System;
using System.Reflection;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary
{
    public static class APIConfig
    {
        private static string userAgent = "";
        private static string xOS;
        private static string xDotNetVersion;

        public static string UserAgent
        {
            get
            {
                // Null or empty means not yet computed, so assigning either value makes the next
                // read rebuild the string.
                if (string.IsNullOrEmpty(userAgent))
                {
                    try
                    {
                        Assembly assembly = Assembly.GetEntryAssembly();
                        string appName = assembly.GetName().Name;
                        string appVer = assembly.GetName().Version.ToString(4);

                        // Format: "<app> <a.b.c.d>-WellaNo Foundation API;<platform> [Version <os
                        // version>] 64bit;<machine>". ToString(4) always gives four version parts.
                        userAgent = appName + " " + appVer + "-" + "WellaNo Foundation API;"
                             + Environment.OSVersion.Platform.ToString() + " " + "[" + "Version " + Environment.OSVersion.Version + "]"
                             + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit") + ";"
                             + Environment.MachineName;
                    }
                    catch
                    {
                        // Any failure lands here, such as GetEntryAssembly returning null when
                        // there is no managed entry point. The fallback is non-empty, so it is
                        // cached and the build is not retried.
                        userAgent = "WellaNo Foundation API";
                    }
                }

                return userAgent;
            }

            set
            {
                userAgent = value;
            }
        }
        public static string XOS
        {
            get
            {
                // Setting this to null or empty makes the next read reset it to the platform name.
                if (string.IsNullOrEmpty(xOS))
                {
                    xOS = Environment.OSVersion.Platform.ToString();
                }
                return xOS;
            }

            set
            {
                xOS = value;
            }
        }
        public static string XDotNetVersion
        {
            get
            {
                // As with XOS, assigning null or empty makes the next read fall back to the
                // running runtime version.
                if (string.IsNullOrEmpty(xDotNetVersion))
                {
                    xDotNetVersion = Environment.Version.ToString();
                }
                return xDotNetVersion;
            }

            set
            {
                xDotNetVersion = value;
            }
        }

        /// <summary>
        /// The setters are public but the getters are internal, so outside code can supply
        /// credentials yet cannot read them back. Both are null until set.
        /// </summary>
        public static string UserName { internal get; set; }
        public static string UserPassword { internal get; set; }

    }
}
