using System.IO;
using System.Reflection;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Reads files embedded in an assembly as manifest resources.
    /// </summary>
    public static class Embedded
    {
        /// <summary>
        /// Gets the text of the named manifest resource.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="name">The full resource name.</param>
        /// <returns>The text, or null when the assembly has no such resource.</returns>
        public static string GetString(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return null;

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
