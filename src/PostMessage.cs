/*
 * Builds the postMessage frame page from embedded resources on first use and caches it in a static
 * field for later reads.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VALMEBEX.Server
{
    public class PostMessage
    {
        private static Regex ImportRegex = new Regex(@"{!(?<import>[^}]+)}");

        private static string _Frame = null;

        /// <summary>
        /// Gets the postMessage frame.
        /// </summary>
        /// <value>
        /// The frame.
        /// </value>
        public static string Frame
        {
            get
            {
                // An empty result is not cached, so a later read loads the resources again. The
                // check takes no lock, so concurrent first reads may each build the page.
                if (String.IsNullOrEmpty(_Frame))
                {
                    _Frame = ReadFrame();
                }

                return _Frame;
            }
        }

        /// <summary>
        /// Reads and recursively loads the postMessage frame with its dependent files
        /// in place.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.ApplicationException"></exception>
        private static string ReadFrame()
        {
            string prefix = "VALMEBEX.Server.PostMessage.";
            Assembly assembly = Assembly.GetExecutingAssembly();

            string content = Embedded.GetString(assembly, prefix + "index.htm");
            Match match;

            // Each pass searches from the start, so markers inside an inserted file are expanded
            // too. For example, {!a.js} is replaced with the resource named by the prefix plus
            // a.js.
            while ((match = ImportRegex.Match(content)).Success)
            {
                string fileName = match.Groups["import"].Value;
                string replacement = Embedded.GetString(assembly, prefix + fileName);

                // A missing or empty import stops the build with an exception instead of leaving
                // the marker in place.
                if (String.IsNullOrEmpty(replacement))
                {
                    throw new ApplicationException(String.Format("Missing import for postMessage frame ({0}).", fileName));
                }

                content = content.Substring(0, match.Index)
                    + replacement
                    + content.Substring(match.Index + match.Length);
            }

            return content;
        }
    }
}
