using System;
using System.IO;
using Newtonsoft.Json.Linq;
using SyveTia.Common;
using SyveTia.Common.Xml.Resolver;
using Xunit;

namespace SyveTia.Publish.Adapters.Helper.Tests
{
    /// <summary>
    /// Runs the adapter as the host does, over helper folders that each test writes. One class, so
    /// that the tests, which share the host's container and standard error, run one at a time.
    /// </summary>
    public class HelperAdapterTests : IDisposable
    {
        private string mRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private StringWriter mWarnings = new StringWriter();
        private UriTableMapper mHostMapper = new UriTableMapper();

        public HelperAdapterTests()
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "helpers"));
            Console.SetError(mWarnings);
            mHostMapper.Add("wwhelper:", new Uri(Path.Combine(mRoot, "runtimes") + "/"));
            SyveTiaContainerApplication.RegisterService<IUriMapper>(mHostMapper);
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        private void Write(string pHelper, string pName, string pText)
        {
            string lPath = Path.Combine(mRoot, "helpers", pHelper, pName);
            Directory.CreateDirectory(Path.GetDirectoryName(lPath));
            File.WriteAllText(lPath, pText);
        }

        /// <summary>
        /// A helper folder whose map.json registers the extension for run.sh, a shell script.
        /// </summary>
        private void WriteHelper(string pHelper, string pExtension, string pCmd, string pScript)
        {
            Write(pHelper, "map.json", "{ \"extension\": \"" + pExtension + "\", \"cmd\": \"" + pCmd + "\" }");
            Write(pHelper, "run.sh", "#!/bin/sh\n" + pScript + "\n");
            File.SetUnixFileMode(Path.Combine(mRoot, "helpers", pHelper, "run.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }

        private void WriteCatalog(string pHelper, string pDtds)
        {
            Write(pHelper, "catalog.xml", "<XmlCatalog xmlns=\"urn:SyveTia-XmlToolAdapter-Xml-Catalog-Schema\">" + pDtds + "</XmlCatalog>");
        }

        private HelperAdapter NewAdapter()
        {
            return new HelperAdapter(Path.Combine(mRoot, "helpers"));
        }

        [Fact]
        public void RunsTheHelperRegisteredForAnExtension()
        {
            WriteHelper("echo", ".txt", "run.sh", "read m; printf '{\"got\": \"%s\", \"log\": \"logged\"}' \"$m\"; echo complained >&2");
            HelperAdapter lAdapter = NewAdapter();
            Assert.Equal("hello", (string)lAdapter.ExecuteHelper(".txt", "hello")["got"]);
            Assert.Equal("complained\nlogged\n", mWarnings.ToString());
            Assert.Null(lAdapter.ExecuteHelper(".doc", "hello"));
        }

        [Fact]
        public void MapsAPublicIdThroughTheCatalogs()
        {
            WriteCatalog("dtds", "<DTD public-id=\"-//T//A\" system-uri=\"http://t/a.dtd\"/>");
            IUriMapper lCatalog = NewAdapter().UriMapper;
            Assert.Equal(new Uri("http://t/a.dtd"), lCatalog.MapUri("-//T//A"));
            Assert.Equal(new[] { new Uri("http://t/a.dtd") }, lCatalog.PossibleMappedUris("-//T//A"));
        }
    }
}
