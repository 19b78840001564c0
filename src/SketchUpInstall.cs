/*
 * Plain data record for one installation: name, year, plugins folder, executable path and an
 * installed flag.
 */
namespace WelveNor
{
    public class SketchUpInstall
    {
        public string Name { get; set; }
        public string Year { get; set; }
        public string PluginsDir { get; set; }
        public string ExePath { get; set; }

        public bool HasBrireRioInstalled { get; set; }

        /// <summary>
        /// Displays as the name, two spaces, then the plugins folder in parentheses.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}  ({1})", Name, PluginsDir);
        }
    }
}
