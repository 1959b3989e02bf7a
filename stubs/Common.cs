// Stand-in for the publishing host's common library (SyveTia.Common): the host's log and service
// container, and the path helper that the adapter calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace SyveTia.Common.Logging
{
    public static class Log
    {
        public static readonly UserLog User = new UserLog();
    }

    public class UserLog
    {
        /// <summary>
        /// Writes the message as one line to standard error.
        /// </summary>
        public void Warn(string pMessage)
        {
            Console.Error.WriteLine(pMessage);
        }
    }
}

namespace SyveTia.Common
{
    public static class FileUtil
    {
        public static string GetDirectoryName(string pPath)
        {
            return Path.GetDirectoryName(pPath);
        }
    }

    /// <summary>
    /// The host's service container: one service per type.
    /// </summary>
    public static class SyveTiaContainerApplication
    {
        private static Dictionary<Type, object> mServices = new Dictionary<Type, object>();

        public static void RegisterService<T>(T pService)
        {
            mServices[typeof(T)] = pService;
        }

        public static T GetService<T>()
        {
            return (T)mServices[typeof(T)];
        }
    }
}

namespace SyveTia.Common.Xsl.Extension
{
    public class URI
    {
        private System.Xml.XmlResolver mResolver;

        public URI(System.Xml.XmlResolver pResolver)
        {
            mResolver = pResolver;
        }

        /// <summary>
        /// The local file path of what the resolver resolves the uri to.
        /// </summary>
        public string AsFilePath(string pUri)
        {
            return mResolver.ResolveUri(null, pUri).LocalPath;
        }
    }
}
