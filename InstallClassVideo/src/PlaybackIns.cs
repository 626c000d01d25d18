/*
 * Runs as a setup custom action that adds the install folder to the machine-wide search path on
 * install and removes it on uninstall. On Windows NT-family systems it edits the Path value under
 * the Session Manager environment key and broadcasts WM_SETTINGCHANGE so running programs reload
 * the environment. On those systems it also records or deletes the folder under a product registry
 * key. On other platforms it rewrites the SET PATH line of C:\Autoexec.bat using the folder's
 * short 8.3 name. Install and Uninstall both take the folder from the TargetDir context parameter,
 * and Uninstall ends by deleting log files and a temp folder from it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace InstallClassVideo
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.IO;
    using System.Collections;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;


    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil and setup custom actions create
    /// this class and call Install and Uninstall.
    /// </summary>
    [RunInstaller(true)]
    public class PlaybackIns : System.Configuration.Install.Installer
    {
        #region Consts

        /// <summary>
        /// Capacity of the buffer given to GetShortPathName, so the short path can be at most this
        /// many characters including the terminator.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; its Path value is the system-wide PATH that both Install
        /// and Uninstall read and rewrite.
        /// </summary>
        public const string ENVIRONMENT_REGKEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// Passed to SendMessageTimeout so every top-level window gets the WM_SETTINGCHANGE notice;
        /// of the timeout flags, only SMTO_ABORTIFHUNG is passed below.
        /// </summary>
        public const int HWND_BROADCAST = 0xFFFF;
        public const int WM_SETTINGCHANGE = 0x001A;
        public const int SMTO_NORMAL = 0x0;
        public const int SMTO_BLOCK = 0x1;
        public const int SMTO_ABORTIFHUNG = 0x2;
        public const int SMTO_NOTIMEOUTIFNOTHUNG = 0x8;

        public const long HKEY_LOCAL_MACHINE = 0x80000002;

        public const long KEY_QUERY_VALUE = 0x0001L;
        public const long KEY_ENUMERATE_SUB_KEYS = 0x0008L;
        public const long KEY_NOTIFY = 0x0010L;
        public const long STANDARD_RIGHTS_READ = 0x00020000L;
        public const long KEY_READ = (STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY) & (~0x00100000);

        public const int REG_EXPAND_SZ = 2;

        /// <summary>
        /// Read and rewritten only on platforms other than Win32NT.
        /// </summary>
        public const string AUTOEXEC_PATH = @"C:\Autoexec.bat";

        /// <summary>
        /// Install compares the GUILevel parameter with this; a value of 3 or more shows the
        /// closing message box.
        /// </summary>
        public const int INSTALLUILEVEL_BASIC = 3;

        #endregion

        private System.ComponentModel.Container components;

        /// <summary>
        /// Gives the 8.3 short form of a path for Autoexec.bat; both callers ignore the returned
        /// length and take whatever text the buffer holds.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
        [MarshalAs(UnmanagedType.LPTStr)]
        string path,
        [MarshalAs(UnmanagedType.LPTStr)]
        StringBuilder shortPath,
        int shortPathLength);

        /// <summary>
        /// Full key name for the static Registry.SetValue, which creates the key if it is missing;
        /// the next constant is the same key relative to HKEY_LOCAL_MACHINE, the form that
        /// OpenSubKey and DeleteSubKeyTree take.
        /// </summary>
        public const string VideoCodecPackRegistry = @"HKEY_LOCAL_MACHINE\SOFTWARE\Nice Systems\Nice Player\Video Codec Pack";
        public const string VideoCodecPackRegistryToDelete = @"SOFTWARE\Nice Systems\Nice Player\Video Codec Pack";

        public PlaybackIns()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            //
            // PlaybackIns
            //
            this.components = new System.ComponentModel.Container();
        }


        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // The same value is compared against the PATH entries, written to PATH and stored in
            // the registry, so it must be passed as a custom action parameter.
            string targetDir = this.Context.Parameters["TargetDir"];

            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Opened writable so the new Path can be saved; the key is closed after the check
                // whether or not anything was written.
                RegistryKey regSys = Registry.LocalMachine.OpenSubKey(ENVIRONMENT_REGKEY, true);

                // A trailing ';' is added first so that the stored value stays ';'-terminated
                // after the new folder is put in front. For example, "C:\A;C:\B" is stored as
                // "<targetDir>;C:\A;C:\B;". PATH is read unexpanded and written back as REG_EXPAND_SZ,
                // so entries such as %SystemRoot% keep working.
                string path = regSys.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                if (!path.EndsWith(";"))
                {
                    path += ";";
                }

                // Contains compares whole entries as exact strings, so "C:\Codec\" and "C:\Codec"
                // count as different entries and an exact duplicate is not added twice.
                ArrayList pathArray = new ArrayList(path.Split(';'));
                if (!(pathArray.Contains(targetDir)))
                {
                    // The folder goes in front so it is searched before every existing entry.
                    regSys.SetValue("Path", (targetDir + ";" + path), RegistryValueKind.ExpandString);
                    int retCode;
                    // The "Environment" string tells receivers that the environment block changed;
                    // 5000 is the per-window timeout in milliseconds, and retCode is not examined.
                    EnvironmentUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST,
                                    WM_SETTINGCHANGE,
                                    (UIntPtr)0,
                                    "Environment",
                                    SMTO_ABORTIFHUNG,
                                    5000,
                                    out retCode);
                }
                regSys.Close();

                // Only the registry copy loses its trailing backslash; PATH above got the folder
                // as passed. For example "C:\Codec\" is stored as "C:\Codec".
                if (targetDir.EndsWith(@"\"))
                {
                    targetDir = targetDir.Remove(targetDir.Length - 1);
                }

                Microsoft.Win32.Registry.SetValue(VideoCodecPackRegistry, "Path", targetDir);
            }
            else
            {

                // Without an Autoexec.bat, nothing is changed on these platforms.
                if (File.Exists(AUTOEXEC_PATH))
                {
                    StringBuilder shortPath = new StringBuilder(MAX_PATH);
                    GetShortPathName(targetDir, shortPath, shortPath.Capacity);

                    targetDir = shortPath.ToString();

                    StringCollection autoexecLines = ReadStringsFromFile(AUTOEXEC_PATH);

                    bool foundPath = false;

                    for (int i = 0; i < autoexecLines.Count; i++)
                    {
                        if (autoexecLines[i].ToUpper().StartsWith("SET PATH"))
                        {
                            // Everything after the first '=' is kept and the short folder is put
                            // in front. For example "set path=C:\DOS" with folder C:\CODEC becomes
                            // "SET PATH=C:\CODEC;C:\DOS;%PATH%"; a line that already holds %PATH%
                            // gets no second copy.
                            string strPaths = autoexecLines[i].Substring(autoexecLines[i].IndexOf("=", 0) + 1);
                            strPaths = targetDir + ";" + strPaths;
                            if (strPaths.ToUpper().IndexOf("%PATH%") == -1)
                            {
                                strPaths += ";%PATH%";
                            }

                            autoexecLines[i] = "SET PATH=" + strPaths;
                            foundPath = true;
                            // Only the first line starting with SET PATH, in any case, is edited.
                            break;
                        }
                    }

                    // With no SET PATH line, a new one is appended that extends the inherited
                    // PATH.
                    if (foundPath == false)
                        autoexecLines.Add("SET PATH=" + targetDir + ";%PATH%");

                    CreateFileFromStrings(AUTOEXEC_PATH, autoexecLines);


                }
            }

            // Convert.ToInt32 turns a missing (null) parameter into 0, so in that case no message
            // is shown.
            int iGUILevel = Convert.ToInt32(this.Context.Parameters["GUILevel"]);

            if (iGUILevel >= PlaybackIns.INSTALLUILEVEL_BASIC)
            {
                System.Reflection.Assembly ExeAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(ExeAssembly.Location);
                string version = vi.FileMajorPart.ToString() + "." + vi.FileMinorPart.ToString();
                MessageBox.Show("If the Fabrikam Applications Suite is currently open, you must manually logout and close the browser. Then open the browser and login again.",
                                    "Fabrikam Interaction Platform Release " + version + " - Video Codec Pack",
                                    MessageBoxButtons.OK,
                                        MessageBoxIcon.Exclamation);
            }

        }

        public override void Uninstall(IDictionary savedState)
        {
            // Read before base.Uninstall. On non-NT platforms it is replaced by its short form,
            // and that short form is what DeleteFolder gets at the end.
            string targetDir = this.Context.Parameters["TargetDir"];

            base.Uninstall(savedState);
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                RegistryKey regSys = Registry.LocalMachine.OpenSubKey(ENVIRONMENT_REGKEY, true);

                string path = regSys.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                // ArrayList.Remove drops only the first exact match, and the rebuild skips empty
                // entries and ends each kept one with ';'. For example "C:\Codec;C:\A;;C:\B;"
                // without C:\Codec becomes "C:\A;C:\B;".
                ArrayList pathArray = new ArrayList(path.Split(';'));
                if (pathArray.Contains(targetDir))
                {
                    pathArray.Remove(targetDir);
                    Array newPaths = pathArray.ToArray(typeof(string));
                    path = "";

                    foreach (string p in newPaths)
                    {
                        if (p != "")
                        {
                            path += p + ";";
                        }
                    }

                    regSys.SetValue("Path", path, RegistryValueKind.ExpandString);
                    int retCode;
                    EnvironmentUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST,
                                    WM_SETTINGCHANGE,
                                    (UIntPtr)0,
                                    "Environment",
                                    SMTO_ABORTIFHUNG,
                                    5000,
                                    out retCode);
                }
                regSys.Close();

                // A registry error here is traced instead of ending uninstall; a null from
                // OpenSubKey means the key is already gone and nothing is deleted.
                try
                {
                    RegistryKey parameters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(VideoCodecPackRegistryToDelete, true);

                    if (parameters != null)
                    {
                        parameters.Close();
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(VideoCodecPackRegistryToDelete);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.Write(string.Format("Exception while uninstall: {0}", ex));
                }
            }
            else
            {
                if (File.Exists(AUTOEXEC_PATH))
                {
                    StringBuilder shortPath = new StringBuilder(MAX_PATH);
                    GetShortPathName(targetDir, shortPath, shortPath.Capacity);

                    targetDir = shortPath.ToString();

                    StringCollection autoexecLines = ReadStringsFromFile(AUTOEXEC_PATH);

                    bool foundPath = false;

                    for (int i = 0; i < autoexecLines.Count; i++)
                    {
                        // Matches the first SET PATH line holding the short folder followed by ';'
                        // and cuts out exactly that text. For example "SET
                        // PATH=C:\CODEC;C:\DOS;%PATH%" becomes "SET PATH=C:\DOS;%PATH%".
                        if (autoexecLines[i].ToUpper().StartsWith("SET PATH") && (autoexecLines[i].IndexOf(targetDir + ";") != -1))
                        {
                            foundPath = true;
                            string strPath1 = autoexecLines[i].Substring(0, autoexecLines[i].IndexOf(targetDir + ";"));
                            string strPath2 = autoexecLines[i].Substring(autoexecLines[i].IndexOf(targetDir + ";") + targetDir.Length + 1);
                            autoexecLines[i] = strPath1 + strPath2;
                            break;
                        }
                    }

                    // The file is rewritten only when a line was changed.
                    if (foundPath)
                    {
                        CreateFileFromStrings(AUTOEXEC_PATH, autoexecLines);
                    }
                }
            }
            // Runs on every platform, after the path cleanup.
            DeleteFolder(targetDir);
        }

        /// <summary>
        /// Returns the lines without their line-break characters; an empty file gives an empty
        /// collection.
        /// </summary>
        private StringCollection ReadStringsFromFile(string sFilePath)
        {
            StringCollection strings = new StringCollection();

            using (StreamReader sr = File.OpenText(sFilePath))
            {
                String strLine;
                while ((strLine = sr.ReadLine()) != null)
                {
                    strings.Add(strLine);
                }
                sr.Close();
            }
            return strings;
        }

        /// <summary>
        /// The lines are written to a file beside the old one, which is replaced only once they are
        /// all written, so a failed write leaves the old file as it was.
        /// </summary>
        private void CreateFileFromStrings(string sFilePath, StringCollection strings)
        {
            // The temp name is the original path plus ".tmp", for example C:\Autoexec.bat.tmp;
            // File.CreateText overwrites any file already there.
            string tempPath = sFilePath + ".tmp";
            using (StreamWriter sw = File.CreateText(tempPath))
            {
                for (int i = 0; i < strings.Count; i++)
                {
                    sw.WriteLine(strings[i]);
                }

                sw.Flush();
                sw.Close();
            }
            // The old file is deleted first because File.Move does not overwrite an existing
            // target.
            File.Delete(sFilePath);
            File.Move(tempPath, sFilePath);
        }

        /// <summary>
        /// Removes the files picked by DeleteLogSysFiles and leaves the folder itself. If that
        /// throws, the first process named LogSysSrv is killed and the deletion is tried once more;
        /// every failure in that second try, including when no such process exists, is swallowed.
        /// </summary>
        private void DeleteFolder(string path)
        {
            string processName = "LogSysSrv";
            try
            {
                DeleteLogSysFiles(path);
                

            }
            catch
            {

                try
                {
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
                    if (processes[0] != null)
                    {
                        processes[0].Kill();
                        DeleteLogSysFiles(path);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// In this order, deletes the subfolder named temp with all its contents, every .txt file,
        /// and every file whose name starts with logsys unless its extension is .dll or .DLL. Only
        /// the top level of the folder is searched, and a missing folder throws to DeleteFolder.
        /// </summary>
        private void DeleteLogSysFiles(string path)
        {
            System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(path);
            System.IO.DirectoryInfo[] tempDirs = oDir.GetDirectories("temp");
            System.IO.DirectoryInfo oTempDir = tempDirs.Length > 0 ? tempDirs[0] : null;
            if (oTempDir != null)
            {
                oTempDir.Delete(true);
            }
            foreach (System.IO.FileInfo fInfo in oDir.GetFiles("*.txt"))
            {
                fInfo.Delete();
            }
            foreach (System.IO.FileInfo fInfo in oDir.GetFiles("logsys*"))
            {
                if (fInfo.Extension != ".dll" && fInfo.Extension != ".DLL")
                {
                    fInfo.Delete();
                }
            }
        }
    }
}
