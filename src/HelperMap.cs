/*
 * Builds a table from file extension to helper registration by reading each map.json the adapter
 * reports, once, in the constructor. Each map file becomes a HelperMapInfo tied to a URI for its
 * folder, and only valid ones are stored; Find then answers from that table without touching disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SyveTia.Common;
using SyveTia.Common.Logging;

namespace SyveTia.Publish.Adapters.Helper
{
    internal class HelperMap
    {
        private Dictionary<string, HelperMapInfo> mMap;
        private HelperAdapter mAdapter;

        public HelperMap(HelperAdapter helperAdapter)
        {
            // Extension keys compare case-insensitively, so ".XML" and ".xml" share one slot in
            // FillInInfo and Find.
            mMap = new Dictionary<string, HelperMapInfo>(StringComparer.OrdinalIgnoreCase);
            mAdapter = helperAdapter;
            Initialize(helperAdapter);
        }

        private void FillInInfo(JObject map, string directoryUriAsString)
        {
            HelperMapInfo lInfo = new HelperMapInfo(mAdapter, directoryUriAsString, map);
            if (lInfo.Valid)
            {
                // The first valid registration for an extension wins; the warning fires only when
                // a later one comes from a different folder, so the same folder registering twice
                // stays silent.
                if (!mMap.ContainsKey(lInfo.Extension))
                {
                    mMap.Add(lInfo.Extension, lInfo);
                }
                else
                {
                    HelperMapInfo lPriorInfo = mMap[lInfo.Extension];
                    if (string.Compare(lInfo.DirectoryUriAsString, lPriorInfo.DirectoryUriAsString, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        Log.User.Warn(string.Format("Two or more helpers have tried to register this extension: {0}", lInfo.Extension));
                    }
                }
            }
        }

        private void Initialize(HelperAdapter helperAdapter)
        {
            List<string> lPaths = helperAdapter.GetHelperPaths(new string[] { "map.json" });
            JoinMaps(lPaths);
        }

        private void JoinMaps(List<string> mapPaths)
        {
            Uri lBaseUri = new Uri("wwhelperadapter:");
            foreach (string lMapPath in mapPaths)
            {
                string lFileContents = string.Empty;
                using (StreamReader lSr = new StreamReader(lMapPath))
                {
                    lFileContents = lSr.ReadToEnd();
                }

                // Nothing is caught here: an unreadable file or invalid JSON throws out of the
                // constructor and the remaining maps are not loaded.
                JObject lJson = JObject.Parse(lFileContents);
                // Only the name of the map's parent folder plus a trailing slash is resolved
                // against the wwhelperadapter: base; for a map at helpers/foo/map.json that
                // relative part is "foo/".
                string lDirAsString = new Uri(lBaseUri, Path.GetFileName(FileUtil.GetDirectoryName(lMapPath)) + "/").ToString();
                FillInInfo(lJson, lDirAsString);
            }
        }

        public HelperMapInfo Find(string extension)
        {
            if (mMap.ContainsKey(extension))
            {
                return mMap[extension];
            }
            else
            {
                // Callers get null for an unregistered extension.
                return null;
            }
        }
    }
}
