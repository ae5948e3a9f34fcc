using System;

namespace Framework
{
    static class Native
    {
        /// <summary>
        /// (major, minor, patch) of the running OS; on Windows the patch is the build number.
        /// </summary>
        internal static (int major, int minor, int patch) GetOSVersion()
        {
            Version version = Environment.OSVersion.Version;
            return (version.Major, version.Minor, version.Build);
        }
    }
}
