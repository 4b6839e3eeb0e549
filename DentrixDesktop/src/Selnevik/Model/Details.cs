using System.Reflection;

namespace Selnevik.Model
{
    /// <summary>
    /// Reports the running assembly's version for comparison with the published latest version.
    /// </summary>
    public class Details
    {
        public static string version()
        {
            // Get the assembly information
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Get the version
            return assembly.GetName().Version.ToString();
        }
    }
}
