using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SyveTia.Common;
using SyveTia.Common.Xml.Resolver;

namespace SyveTia.Publish.Adapters.Helper
{
    /// <summary>
    /// The plug-in's start, created by the host over the helpers folder: a sub-folder per helper,
    /// holding its map.json, its script and, where it has one, its catalog.xml.
    /// </summary>
    public class HelperAdapter
    {
        private string mHelpersDirectory;
        private HelperMap mHelperMap;
        private XmlCatalog mXmlCatalog;

        public HelperAdapter(string pHelpersDirectory)
        {
            mHelpersDirectory = pHelpersDirectory;
            mHelperMap = new HelperMap(this);
            mXmlCatalog = new XmlCatalog(this, SyveTiaContainerApplication.GetService<IUriMapper>());
        }

        /// <summary>
        /// The helpers' catalogs, over the host's uri mapper.
        /// </summary>
        public IUriMapper UriMapper
        {
            get { return mXmlCatalog; }
        }

        /// <summary>
        /// Runs the helper registered for the extension with the message and returns its reply;
        /// null when no helper registered the extension.
        /// </summary>
        public JObject ExecuteHelper(string pExtension, string pMessage)
        {
            HelperMapInfo lInfo = mHelperMap.Find(pExtension);
            if (lInfo == null)
            {
                return null;
            }
            return Runner.ExecuteHelper(lInfo, pMessage);
        }

        /// <summary>
        /// Each helper folder's path joined with each name, folders in ordinal name order, whether
        /// or not the file exists.
        /// </summary>
        internal List<string> GetScriptEntryPaths(string[] fileNames)
        {
            string[] lDirectories = Directory.GetDirectories(mHelpersDirectory);
            Array.Sort(lDirectories, StringComparer.Ordinal);
            List<string> lPaths = new List<string>();
            foreach (string lDirectory in lDirectories)
            {
                foreach (string lFileName in fileNames)
                {
                    lPaths.Add(Path.Combine(lDirectory, lFileName));
                }
            }
            return lPaths;
        }

        /// <summary>
        /// As GetScriptEntryPaths, only the files that exist.
        /// </summary>
        internal List<string> GetHelperPaths(string[] fileNames)
        {
            return GetScriptEntryPaths(fileNames).FindAll(File.Exists);
        }

        /// <summary>
        /// The helper folder's path for its "wwhelperadapter:NAME/" uri.
        /// </summary>
        internal string GetHelperDirectory(string pDirectoryUriAsString)
        {
            return Path.Combine(mHelpersDirectory, Uri.UnescapeDataString(new Uri(pDirectoryUriAsString).AbsolutePath));
        }
    }
}
