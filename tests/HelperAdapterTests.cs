/*
 * Tests give each test a fresh random folder under the temp path with a helpers/ sub-folder, and
 * register a host uri table as the container's IUriMapper. Each test then builds a HelperAdapter
 * over helpers/ and checks the replies, the warnings sent to standard error, and the catalog
 * lookups.
 */
using System;
using System.IO;
using System.Threading.Tasks;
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
            // UserLog.Warn writes to Console.Error, so this writer collects every warning the
            // adapter logs during the test.
            Console.SetError(mWarnings);
            // The trailing slash makes "runtimes" a folder for Uri resolution: "python" resolved
            // against .../runtimes/ gives .../runtimes/python, but without the slash it would give
            // .../python.
            mHostMapper.Add("wwhelper:", new Uri(Path.Combine(mRoot, "runtimes") + "/"));
            // This must happen before NewAdapter, because the HelperAdapter constructor fetches
            // IUriMapper from the container, and the dictionary indexer throws when nothing is
            // registered.
            SyveTiaContainerApplication.RegisterService<IUriMapper>(mHostMapper);
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        private string Write(string pHelper, string pName, string pText)
        {
            string lPath = Path.Combine(mRoot, "helpers", pHelper, pName);
            Directory.CreateDirectory(Path.GetDirectoryName(lPath));
            File.WriteAllText(lPath, pText);
            return lPath;
        }

        /// <summary>
        /// A helper folder whose map.json registers the extension for run.sh, a shell script.
        /// </summary>
        private void WriteHelper(string pHelper, string pExtension, string pCmd, string pScript)
        {
            // The values are put into the JSON unescaped, so they must hold no quote or backslash.
            Write(pHelper, "map.json", "{ \"extension\": \"" + pExtension + "\", \"cmd\": \"" + pCmd + "\" }");
            string lScript = Write(pHelper, "run.sh", "#!/bin/sh\n" + pScript + "\n");
            // The mode is read and execute for the owner only, which is enough to run the script
            // itself. SetUnixFileMode throws on Windows, so these tests need a Unix host.
            File.SetUnixFileMode(lScript, UnixFileMode.UserRead | UnixFileMode.UserExecute);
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
            // The script reads one line of the message from standard input, echoes it back as
            // "got", and writes "complained" to standard error. The next asserts expect that line
            // and then the reply's "log" value, in that order, as warnings.
            WriteHelper("echo", ".txt", "run.sh", "read m; printf '{\"got\": \"%s\", \"log\": \"logged\"}' \"$m\"; echo complained >&2");
            HelperAdapter lAdapter = NewAdapter();
            Assert.Equal("hello", (string)lAdapter.ExecuteHelper(".txt", "hello")["got"]);
            Assert.Equal("complained\nlogged\n", mWarnings.ToString());
            Assert.Null(lAdapter.ExecuteHelper(".doc", "hello"));
            // This writes 3000 lines of about 36 bytes to standard error, roughly 108 KB, which is
            // more than a typical pipe buffer holds.
            WriteHelper("loud", ".log", "run.sh", "i=0; while [ $i -lt 3000 ]; do echo a line to fill the error pipe >&2; i=$((i+1)); done; echo '{}'");
            // Task.Run keeps a hang from blocking the test, so it fails the 20-second wait
            // instead.
            Task<JObject> lLoud = Task.Run(() => NewAdapter().ExecuteHelper(".log", ""));
            Assert.True(lLoud.Wait(20000));
        }

        [Fact]
        public void MapsAPublicIdThroughTheCatalogs()
        {
            // The folders sort ordinally as "dtds" before "more", so a.dtd is expected to win, and
            // the duplicate is expected to leave no second entry.
            WriteCatalog("dtds", "<DTD public-id=\"-//T//A\" system-uri=\"http://t/a.dtd\"/>");
            WriteCatalog("more", "<DTD public-id=\"-//T//A\" system-uri=\"http://t/b.dtd\"/>");
            IUriMapper lCatalog = NewAdapter().UriMapper;
            Assert.Equal(new Uri("http://t/a.dtd"), lCatalog.MapUri("-//T//A"));
            Assert.Equal(new[] { new Uri("http://t/a.dtd") }, lCatalog.PossibleMappedUris("-//T//A"));
        }

        [Fact]
        public void FirstHelperKeepsAnExtensionWhateverItsCase()
        {
            // "a" sorts before "b", and the two extensions differ only in case. The first helper
            // keeps the extension, and the warning names it as ".txt".
            WriteHelper("a", ".TXT", "run.sh", "echo '{\"by\": \"a\"}'");
            WriteHelper("b", ".txt", "run.sh", "echo '{\"by\": \"b\"}'");
            // c lacks "cmd" and d lacks "extension", so HelperMapInfo.Valid is false for both, and
            // ".md" gets no helper.
            Write("c", "map.json", "{ \"extension\": \".md\" }");
            Write("d", "map.json", "{ \"cmd\": \"run.sh\" }");
            HelperAdapter lAdapter = NewAdapter();
            Assert.Equal("a", (string)lAdapter.ExecuteHelper(".txt", "")["by"]);
            Assert.Equal("Two or more helpers have tried to register this extension: .txt\n", mWarnings.ToString());
            Assert.Null(lAdapter.ExecuteHelper(".md", ""));
        }

        [Fact]
        public void MalformedMapStopsConstruction()
        {
            Write("a", "map.json", "{ \"extension\": ");
            // ThrowsAny also accepts types derived from JsonException, such as the reader's own
            // parse error.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => NewAdapter());
        }

        [Fact]
        public void ScriptGetsItsArgumentsAndOnlyTheRuntimesOnItsPath()
        {
            // The first word of cmd is the script and the rest are its arguments. $PATH is
            // expected to be the colon-joined python and nodejs folders under the mapped
            // runtimes/.
            WriteHelper("a", ".txt", "run.sh one two", "printf '{\"args\": \"%s\", \"path\": \"%s\"}' \"$*\" \"$PATH\"");
            JObject lReply = NewAdapter().ExecuteHelper(".txt", "");
            Assert.Equal("one two", (string)lReply["args"]);
            Assert.Equal(Path.Combine(mRoot, "runtimes", "python") + ":" + Path.Combine(mRoot, "runtimes", "nodejs"), (string)lReply["path"]);
        }

        [Fact]
        public void NoOutputOrOutputThatIsNoJsonGivesAnEmptyReply()
        {
            WriteHelper("a", ".txt", "run.sh", "echo not json");
            WriteHelper("b", ".md", "run.sh", "exit 0");
            HelperAdapter lAdapter = NewAdapter();
            // ".md" is run first, because warnings accumulate and the empty check must come before
            // the non-JSON run logs anything.
            Assert.Empty(lAdapter.ExecuteHelper(".md", ""));
            Assert.Equal("", mWarnings.ToString());
            Assert.Empty(lAdapter.ExecuteHelper(".txt", ""));
            Assert.NotEqual("", mWarnings.ToString());
        }

        [Fact]
        public void CatalogMapsFurtherThroughTheHostAndLeavesBadEntriesOut()
        {
            // B lacks system-uri, C lacks public-id, and D has a relative system-uri; all three
            // are expected to be left out.
            WriteCatalog("a", "<DTD public-id=\"-//T//A\" system-uri=\"http://t/a.dtd\"/><DTD public-id=\"-//T//B\"/>"
                + "<DTD system-uri=\"http://t/c.dtd\"/><DTD public-id=\"-//T//D\" system-uri=\"d.dtd\"/>");
            mHostMapper.Add("http://t/a.dtd", new Uri("file:///dtds/a.dtd"));
            mHostMapper.Add("-//T//E", new Uri("file:///dtds/e.dtd"));
            IUriMapper lCatalog = NewAdapter().UriMapper;
            Assert.Equal(new Uri("file:///dtds/a.dtd"), lCatalog.MapUri("-//T//A"));
            Assert.Equal(new[] { new Uri("file:///dtds/a.dtd") }, lCatalog.PossibleMappedUris("-//T//A"));
            // -//T//E is in no catalog, so the answer comes from the host table alone.
            Assert.Equal(new Uri("file:///dtds/e.dtd"), lCatalog.MapUri("-//T//E"));
            Assert.Equal(new[] { new Uri("file:///dtds/e.dtd") }, lCatalog.PossibleMappedUris("-//T//E"));
            Assert.Null(lCatalog.MapUri("-//T//B"));
            Assert.Null(lCatalog.MapUri("-//T//D"));
        }
    }
}
