using System;
using System.IO;
using Newtonsoft.Json.Linq;
using SyveTia.Common;
using SyveTia.Common.Xml.Resolver;

namespace SyveTia.Publish.Adapters.Helper.Example
{
    /// <summary>
    /// Does the host's part: registers its uri mapper, with "wwhelper:" at runtimes/, creates the
    /// adapter over helpers/, then runs the helper for an extension with a message, or maps a
    /// public id.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            string lRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
            UriTableMapper lHostMapper = new UriTableMapper();
            lHostMapper.Add("wwhelper:", new Uri(Path.Combine(lRoot, "runtimes") + "/"));
            SyveTiaContainerApplication.RegisterService<IUriMapper>(lHostMapper);
            HelperAdapter lAdapter = new HelperAdapter(Path.Combine(lRoot, "helpers"));
            if (args.Length > 1)
            {
                JObject lReply = lAdapter.ExecuteHelper(args[0], args[1]);
                Console.WriteLine(lReply == null ? "No helper is registered for " + args[0] : lReply.ToString());
            }
            else
            {
                Console.WriteLine(lAdapter.UriMapper.MapUri(args[0]));
            }
        }
    }
}
