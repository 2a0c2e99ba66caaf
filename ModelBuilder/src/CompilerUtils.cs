/*
 * Builds a plugin by running the CompileAll.bat script through cmd.exe and records where its
 * output landed. Compile creates a fresh TEMP_ folder under the application base directory, builds
 * a space-separated command from short paths, saves it to compilecmd.bat and hands it to
 * CompileCode. CompileCode captures the script's standard output into compilerResponse and judges
 * success by exit code, after which Compile fills or clears resultingPE and resultingDLL. Callers
 * read these static fields after Compile returns.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ModelBuilder
{
    public static class CompilerUtils
    {
        /// <summary>
        /// Win32 call that writes the short (8.3) form of a path into the caller's buffer, up to
        /// shortPathLength characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);
        
        /// <summary>
        /// Set only by a successful Compile; emptied when a version 1 or 2 build fails.
        /// </summary>
        public static string resultingPE = "";
        public static string resultingDLL = "";
        public static string compilerResponse = "";

        /// <summary>
        /// Re-lists the folder after each delete and stops once no .cs file remains.
        /// </summary>
        public static void CleanEnvironment()
        {
            string[] lFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.cs");
            while (lFiles.Length > 0)
            {
                File.Delete(lFiles[0]);
                lFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.cs");
            }
       }

        /// <summary>
        /// Uses a 255-character buffer; the native return value isn't checked, so the result is
        /// whatever was written into the buffer.
        /// </summary>
        public static string GetShortPathName(string aLongPath)
        {
            StringBuilder shortPath = new StringBuilder(255);
            GetShortPathName(aLongPath, shortPath, shortPath.Capacity);
            return shortPath.ToString();
        }

        public static bool Compile()
        {
            // Short forms keep these arguments free of spaces, because the command joins its
            // arguments with plain spaces and no quotes.
            string lBatchFile = GetShortPathName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CompileAll.bat"));

            bool lResult = false;
            // Ticks change on every call, so each build writes into its own folder.
            string lPluginDir = "TEMP_" + DateTime.Now.Ticks.ToString();
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, lPluginDir));
            string lCommand = "";
            // The two branches differ only in the resource folder argument; for any other version
            // no command runs, false is returned and the result paths keep their old values.
            if (Program.OutputDLLVersion == 1)
            {
                lCommand = lBatchFile + " " +
                GetShortPathName(AppDomain.CurrentDomain.BaseDirectory) + " " +
                Path.Combine(lPluginDir, "Plugin") + " "
                + GetShortPathName(RuntimeEnvironment.GetRuntimeDirectory()) + " CompilerResources";
            
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "compilecmd.bat"), lCommand);

                lResult = CompileCode(lCommand);
                if (lResult) //success
                {
                    resultingPE = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, lPluginDir), "Plugin.pe");
                    resultingDLL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, lPluginDir), "Plugin.dll");
                }
                else
                {
                    resultingPE = "";
                    resultingDLL = "";
                }
            }
            else if (Program.OutputDLLVersion == 2)
            {
                lCommand = lBatchFile + " " +
                GetShortPathName(AppDomain.CurrentDomain.BaseDirectory) + " " +
                Path.Combine(lPluginDir, "Plugin") + " "
                + GetShortPathName(RuntimeEnvironment.GetRuntimeDirectory()) + " CompilerResourcesV2";
            
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "compilecmd.bat"), lCommand);

                lResult = CompileCode(lCommand);
                if (lResult) //success
                {
                    resultingPE = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, lPluginDir), "Plugin.pe");
                    resultingDLL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, lPluginDir), "Plugin.dll");
                }
                else
                {
                    resultingPE = "";
                    resultingDLL = "";
                }
            }
  
          
            return lResult;
        }

        public static bool CompileCode(string command)
        {
            bool lResult = false;
            try
            {


                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;

                Process proc = System.Diagnostics.Process.Start(psi);
                // Reading stderr asynchronously keeps that pipe drained while stdout is read to
                // the end, so the child can't stall on a full stderr buffer; no handler is
                // attached, so stderr lines are discarded.
                proc.BeginErrorReadLine();
                compilerResponse = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                lResult = (proc.ExitCode == 0);

                proc.Close();
                proc.Dispose();
                proc = null;



            }
            catch (Exception ex)
            {
                // Any failure to start or read the process counts as a failed build.
                lResult = false;
            }

            return lResult;

        }
    }
    
}
