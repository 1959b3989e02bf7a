/*
 * Runs one helper command as a child process, writes a message to its stdin and turns its stdout
 * into a JSON object. The bundled Python and Node.js folders are resolved through the wwhelper:
 * scheme and make up the child's whole PATH. Stderr lines and any "log" field in the reply go to
 * the user log as warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyveTia.Common;
using SyveTia.Common.Logging;
using SyveTia.Common.Xml.Resolver;
using SyveTia.Common.Xsl.Extension;

namespace SyveTia.Publish.Adapters.Helper
{
    internal class Runner
    {
        public static JObject ExecuteHelper(HelperMapInfo scriptMapInfo, string message)
        {
            URI uri = new URI(
                new MappingUrlResolver(
                    new UriReplaceSchemeMapper(SyveTiaContainerApplication.GetService<IUriMapper>()), null));
            string lPythonHome = uri.AsFilePath("wwhelper:python");
            string lPythonPath = Path.Combine(lPythonHome, "Lib");
            string lPythonDll = Path.Combine(lPythonHome, "DLLs");
            string lNodeHome = uri.AsFilePath("wwhelper:nodejs");
            // PATH is replaced rather than extended, so the child finds programs by bare name only
            // in these two folders.
            string lPath = lPythonHome + Path.PathSeparator + lNodeHome;

            // split into script.exe argument -- script.exe should just be the first element
            string[] args = scriptMapInfo.Cmd.Split(' ');
            // Cmd is split on every single space with no quote handling; for "python main.py -v"
            // FileName becomes the helper directory joined with "python" and Arguments becomes
            // "main.py -v".
            ProcessStartInfo lStartInfo = new ProcessStartInfo();

            // determine the exe
            lStartInfo.FileName = Path.Combine(scriptMapInfo.Directory, args[0]);

            // working directory
            lStartInfo.WorkingDirectory = scriptMapInfo.Directory;

            lStartInfo.UseShellExecute = false;
            lStartInfo.RedirectStandardError = true;
            lStartInfo.RedirectStandardInput = true;
            lStartInfo.RedirectStandardOutput = true;
            lStartInfo.CreateNoWindow = true;
            lStartInfo.Environment["PATH"] = lPath;
            lStartInfo.EnvironmentVariables["pythonpath"] = lPythonPath + Path.PathSeparator + lPythonDll;

            // skip first element, it's the exe we parsed out above
            if (args.Length > 1)
            {
                string[] restOfargs = new string[args.Length - 1];
                for (int argcount = 1; argcount < args.Length; argcount++)
                {
                    restOfargs[argcount - 1] = args[argcount];
                }
                lStartInfo.Arguments = string.Join(" ", restOfargs);
            }

            // Start process and pass message to standardin
            using Process lProcess = new Process();
            lProcess.StartInfo = lStartInfo;
            lProcess.Start();
            // stderr is read alongside stdin and stdout, so a script that fills the stderr pipe
            // can't block them.
            Task<string> lErrorResult = lProcess.StandardError.ReadToEndAsync();
            lProcess.StandardInput.Write(message);
            // Closing stdin marks end of input, so a script that reads until end of stream can
            // finish and close stdout, which the loop below waits for.
            lProcess.StandardInput.Close();

            // Read Process Standard Out
            List<string> lOutResult = new List<string>();
            // Peek returns -1 only at end of stream, so this reads stdout until the script closes
            // it.
            while (lProcess.StandardOutput.Peek() > -1)
            {
                lOutResult.Add(lProcess.StandardOutput.ReadLine());
            }

            // pump the error stream
            StringReader lErrorReader = new StringReader(lErrorResult.Result);
            while (lErrorReader.Peek() > -1)
            {
                Log.User.Warn(lErrorReader.ReadLine());
            }
            lProcess.WaitForExit();

            // Lines are joined with no separator, so the line breaks are dropped before parsing.
            string lOutJson = string.Join(string.Empty, lOutResult);
            JObject lOut = new JObject();
            // Empty output, or output that fails to parse, yields an empty JObject, not null.
            if (lOutJson.Length > 0)
            {
                try
                {
                    lOut = JObject.Parse(lOutJson);
                    if (lOut["log"] != null)
                    {
                        Log.User.Warn((string)lOut["log"]);
                    }
                }
                catch (Exception ex)
                {
                    // Every message in the exception chain, outermost first, is logged separately.
                    Exception inner = ex;
                    while (inner != null)
                    {
                        Log.User.Warn(inner.Message);
                        inner = inner.InnerException;
                    }
                }
            }

            return lOut;
        }
    }
}
