using Newtonsoft.Json.Linq;

namespace SyveTia.Publish.Adapters.Helper
{
    /// <summary>
    /// One helper's map.json: the extension it registers and the command that runs it.
    /// </summary>
    internal class HelperMapInfo
    {
        public HelperMapInfo(HelperAdapter pHelperAdapter, string pDirectoryUriAsString, JObject pMap)
        {
            DirectoryUriAsString = pDirectoryUriAsString;
            Directory = pHelperAdapter.GetHelperDirectory(pDirectoryUriAsString);
            Extension = (string)pMap["extension"];
            Cmd = (string)pMap["cmd"];
        }

        /// <summary>
        /// With its dot, as ".txt".
        /// </summary>
        public string Extension { get; private set; }

        /// <summary>
        /// The script, relative to its helper folder, then its arguments.
        /// </summary>
        public string Cmd { get; private set; }

        public string DirectoryUriAsString { get; private set; }

        public string Directory { get; private set; }

        public bool Valid
        {
            get { return !string.IsNullOrEmpty(Extension) && !string.IsNullOrEmpty(Cmd); }
        }
    }
}
