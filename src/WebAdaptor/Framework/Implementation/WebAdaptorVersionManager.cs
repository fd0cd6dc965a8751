/*
 * Reports a fixed product version of 11.5.0, and a build number read from the assembly's file
 * version attribute that is kept in a static field once found.
 */
namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    public static class WebAdaptorVersionManager
    {
        internal static readonly int s_majorVersion = 11;
        internal static readonly int s_minorVersion = 5;
        internal static readonly int s_revision = 0;

        internal static string s_buildNumber = string.Empty;

        /// <summary>
        /// Static field initializers run in text order, so the three constants are already set when
        /// this line uses them.
        /// </summary>
        internal static readonly Version webAdaptorVersion = new System.Version(s_majorVersion, s_minorVersion, s_revision);

        public static System.Version GetCurrentVersion()
        {
            return webAdaptorVersion;
        }

        public static string GetMajorAndMinorVersion()
        {
            // Gives major and minor only; for example, 11.5.0 gives "11.5".
            return $"{webAdaptorVersion.Major}.{webAdaptorVersion.Minor}";
        }

        public static string GetBuildNumber()
        {
            // An empty value is never treated as cached, so each call repeats the lookup until a
            // build number is found.
            if (string.IsNullOrEmpty(s_buildNumber))
            {
                try
                {
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    object[] attributes = assembly.GetCustomAttributes(
                    typeof(System.Reflection.AssemblyFileVersionAttribute), true);

                    if (attributes.Length > 0)
                    {
                        var fileVersion = ((System.Reflection.AssemblyFileVersionAttribute)attributes[0]).Version;
                        // Takes the text after the last dot, so "11.5.0.1234" gives "1234". No
                        // dot, or a last dot at index 0 or 1, leaves the number empty.
                        if (fileVersion.LastIndexOf(".") > 1)
                        {
                            s_buildNumber = fileVersion.Substring(fileVersion.LastIndexOf(".") + 1);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading attributes yields an empty string, and the next
                    // call tries again.
                    s_buildNumber = string.Empty;
                }
            }
            return s_buildNumber;
        }
    }
}
