/*
 * Finalizes a patch only when started with the "-patchfinalize" argument. It reads an optional ini
 * file that can turn logging off, then waits for the launcher named by "exeName" to exit. Next it
 * deletes the paths listed in a JSON removal file and moves the contents of a temporary folder
 * over the current directory. Afterwards it restarts the launcher if that launcher had closed.
 * Paths are built by joining strings onto the current directory and are normalized by ConvertPath,
 * whose character pair is static state that StartFinalizePatch may swap. Every failure goes to
 * WriteLog, which overwrites the log file on its first write and appends after that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Custom.PatcherJALRATO
{
    sealed class Program
    {
        /// <summary>
        /// The one argument that gates all work; without it Main returns having done nothing.
        /// </summary>
        const string startKey = "-patchfinalize";
        const string jalratoLogFileName = "spclog.txt";
        const string jalratoIniFileName = "jalrato.ini";

        /// <summary>
        /// curDir is the working directory at start and the root of every built path; logPath stays
        /// null when logging is off, which WriteLog treats as disabled.
        /// </summary>
        static string curDir, logPath;
        /// <summary>
        /// Default name of the JSON removal list; the "remove" argument replaces it, and an empty
        /// value disables removal entirely.
        /// </summary>
        static string jalratoRemoveFileName = "spcinfo.json";

        /// <summary>
        /// firstLog makes the first written message create or overwrite the log file, so each run
        /// starts a fresh log.
        /// </summary>
        static bool useLog = true;
        static bool firstLog = true;

        /// <summary>
        /// Character pair for ConvertPath; StartFinalizePatch may change it, but only to the exact
        /// reverse swap of backslash and slash.
        /// </summary>
        static char convertIn = '\\';
        static char convertOut ='/';

        [STAThread]
        static void Main(string[] args)
        {
            EnvironmentArguments.SetArguments(args);
            if (EnvironmentArguments.Contains(startKey))
            {
                curDir = Environment.CurrentDirectory;
                // Runs before logPath is set because the ini decides useLog; messages logged
                // earlier than that are dropped.
                TryReadIniFile(Path.Combine(curDir, jalratoIniFileName));

                if (useLog)
                    logPath = Path.Combine(curDir, jalratoLogFileName);

                string exePath = null;
                string launcherExeName;
                if (EnvironmentArguments.TryGetValue("exeName", out launcherExeName))
                {
                    // Built with the default mapping, since convIn/convOut are only read later in
                    // StartFinalizePatch.
                    exePath = ConvertPath(curDir + '/' + launcherExeName);
                }
                else
                {
                    WriteLog("Launcher exe not found!");
                }

                string val;
                if (EnvironmentArguments.TryGetValue("remove", out val))
                    jalratoRemoveFileName = val;

                // Called even when exePath is null; the result only matters when a launcher path
                // exists.
                bool launcherClosed = ClosedLauncher(exePath);

                // Short-circuit order means files are moved only once the launcher is known and
                // its process has gone.
                if (exePath != null && launcherClosed && StartFinalizePatch())
                {
                    WriteLog("Succesfully finalized patch!");
                }
                else
                {
                    WriteLog("Failed to finalize patch!");
                }

                if (exePath != null)
                {
                    // Restarts the launcher whenever it had closed, even if finalization failed;
                    // if it never closed, no second copy is started.
                    if (!launcherClosed || !Started(exePath))
                    {
                        WriteLog("Failed to start " + exePath + "!");
                    }
                }
            }
        }

        /// <summary>
        /// Plain character replacement over the whole string; with the defaults "C:\Game\a.exe"
        /// becomes "C:/Game/a.exe".
        /// </summary>
        public static string ConvertPath(string path)
        {
            return path.Replace(convertIn, convertOut);
        }

        /// <summary>
        /// Polls at most five times, sleeping 1.2 s before each check, so it returns false after
        /// roughly 6 s if the process remains; an exception during a check is logged and counts as
        /// not closed.
        /// </summary>
        public static bool ClosedLauncher(string exePath)
        {
            bool closed = false;
            int count = 0;
            while(!closed && count < 5)
            {
                count++;
                Thread.Sleep(1200);
                try
                {
                    if (!IsProgramRunning(exePath))
                    {
                        closed = true;
                    }
                }
                catch(Exception ex)
                {
                    WriteLog(ex.ToString());
                }
            }

            return closed;
        }

        /// <summary>
        /// True only when Process.Start returns a process object; any exception is logged and
        /// yields false.
        /// </summary>
        static bool Started(string exePath)
        {
            bool started = false;
            try
            {
                var process = Process.Start(exePath);
                if(null != process)
                    started = true;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
            }

            return started;
        }

        /// <summary>
        /// Matches by file name without extension, so any running process of that name counts, not
        /// just the one at exePath; "C:/Game/Launcher.exe" looks up "Launcher".
        /// </summary>
        static bool IsProgramRunning(string exePath)
        {
            bool isRunning = false;
            string processName = Path.GetFileNameWithoutExtension(exePath);
            var processes = Process.GetProcessesByName(processName);

            if (processes != null && processes.Length > 0)
            {
                isRunning = true;
            }

            return isRunning;
        }

        static bool StartFinalizePatch()
        {
            bool result = false;

            string tmpFolder;
            // Without a "tmpFolder" argument nothing is removed or moved and the result is false.
            if (EnvironmentArguments.TryGetValue("tmpFolder", out tmpFolder))
            {
                string tmpConvIn;
                string tmpConvOut;
                if (EnvironmentArguments.TryGetValue("convIn", out tmpConvIn) && tmpConvIn.Length == 1)
                {
                    if(EnvironmentArguments.TryGetValue("convOut", out tmpConvOut) && tmpConvOut.Length == 1)
                    {
                        // The pair is taken only when both values are single characters forming
                        // one of the two swaps; otherwise the current mapping stays.
                        if ((tmpConvIn[0] == '\\' && tmpConvOut[0] == '/') || (tmpConvIn[0] == '/' && tmpConvOut[0] == '\\'))
                        {
                            convertIn = tmpConvIn[0];
                            convertOut = tmpConvOut[0];
                        }
                    }
                }

                // tmpFolder is appended with no separator, so it must carry its own, e.g.
                // "C:\Game" plus "/tmp" gives "C:/Game/tmp".
                string tmpPath = ConvertPath(curDir + tmpFolder);
                // Removal runs before the move and even when the temporary folder is missing.
                StartRemoveOldUnusedFiles();
                bool state = false;
                if (Directory.Exists(tmpPath))
                {
                    int count = 0;
                    // Up to five attempts, 500 ms apart after each failure; a retry continues with
                    // whatever files remain, since files already moved have left the temporary
                    // folder.
                    while (!state && count <= 4)
                    {
                        count++;
                        if (MoveDirectoryContents(tmpPath, curDir, true))
                        {
                            state = true;
                            WriteLog("Succesfully moved data: " + curDir);
                        }
                        else
                        {
                            WriteLog("Failed to move data: " + curDir);
                            Thread.Sleep(500);
                        }
                    }
                }

                if (state)
                {
                    result = true;
                    // Cleanup happens only after a full move; its result is ignored, so a leftover
                    // folder does not fail the patch.
                    DeleteDirectory(ConvertPath(curDir + tmpFolder));
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a JSON string array of paths relative to curDir and deletes each path that
        /// resolves inside curDir. An entry with an extension is treated as a file, and one without
        /// as a folder. The list file is deleted afterwards even when it is empty, so the list is
        /// applied once. Errors on a single path are logged and the loop goes on; any other error
        /// stops the rest.
        /// </summary>
        static void StartRemoveOldUnusedFiles()
        {
            try
            {
                if (!string.IsNullOrEmpty(jalratoRemoveFileName))
                {
                    string fPath = ConvertPath(curDir + "/" + jalratoRemoveFileName);
                    if (File.Exists(fPath))
                    {
                        var pathsLocal = JsonHelper.ReadFromJsonFile(fPath, false, typeof(string[])) as string[];
                        if (pathsLocal != null && pathsLocal.Length > 0)
                        {
                            WriteLog("Remove count: " + pathsLocal.Length);
                            for (int i = 0; i < pathsLocal.Length; i++)
                            {
                                // Entries are concatenated directly, so each needs a leading
                                // separator such as "/data/old.bin".
                                string tmpPath = ConvertPath(curDir + pathsLocal[i]);
                                // Entries resolving outside the install folder, such as
                                // "/../x.dll", are skipped.
                                if (!IsInsideFolder(curDir, tmpPath))
                                {
                                    WriteLog("Skipped path outside install folder: " + tmpPath);
                                    continue;
                                }
                                try
                                {
                                    if (Path.HasExtension(tmpPath))
                                    {
                                        if (File.Exists(tmpPath))
                                        {
                                            File.Delete(tmpPath);
                                            WriteLog("Removed file: " + tmpPath);
                                        }
                                        else
                                        {
                                            WriteLog("Failed to remove file. File does not exist: " + tmpPath);
                                        }
                                    }
                                    else
                                    {
                                        if (Directory.Exists(tmpPath))
                                        {
                                            DeleteDirectory(tmpPath);
                                            WriteLog("Removed folder: " + tmpPath);
                                        }
                                        else
                                        {
                                            WriteLog("Failed to remove folder. Folder does not exist: " + tmpPath);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(string.Format("Failed to remove path {0}: {1}", tmpPath, ex.ToString()));
                                }
                            }
                        }

                        File.Delete(fPath);
                        WriteLog("Removed file: " + fPath);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Failed to remove old unused files: " + ex.ToString());
            }
        }

        /// <summary>
        /// Requires the full path to start case-insensitively with the base plus one separator and
        /// to be longer than that. For base "C:/Game", the base itself and a sibling like
        /// "C:/GameOld" both return false. Any path error also returns false.
        /// </summary>
        static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Log(string text)
        {
            WriteLog(text);
        }

        /// <summary>
        /// Silent while useLog is false or before logPath is set.
        /// </summary>
        static void WriteLog(string text)
        {
            if (useLog && logPath != null)
            {
                if (firstLog)
                {
                    File.WriteAllText(logPath, text);
                }
                else
                {
                    File.AppendAllText(logPath, "\n" + text);
                }
                firstLog = false;
            }
        }

        /// <summary>
        /// Moves files first, then recurses into subfolders; only the top level honours
        /// deleteContentsOutputPath, while nested levels always replace existing files. It stops at
        /// the first failed subfolder, so the target can be partly updated, and emptied source
        /// folders are left in place. A missing inputPath returns true.
        /// </summary>
        public static bool MoveDirectoryContents(string inputPath, string outputPath, bool deleteContentsOutputPath)
        {
            bool failed = false;
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(inputPath);
                
                if (dirInfo.Exists)
                {
                    Directory.CreateDirectory(outputPath);
                    foreach (FileInfo file in dirInfo.GetFiles())
                    {
                        var outPath = ConvertPath(outputPath + '/' + file.Name);
                        if (deleteContentsOutputPath && File.Exists(outPath))
                        {
                            File.Delete(outPath);
                        }
                        file.MoveTo(outPath);
                    }

                    foreach (DirectoryInfo dir in dirInfo.GetDirectories())
                    {
                        var outPath = ConvertPath(outputPath + '/' + dir.Name);
                        if (!MoveDirectoryContents(dir.FullName, outPath, true))
                        {
                            failed = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                failed = true;
                WriteLog(ex.ToString());
            }

            return !failed;
        }

        /// <summary>
        /// Depth-first: deletes files, then subfolders, and removes the folder itself only if every
        /// subfolder went; a missing folder counts as success, and any exception is logged and
        /// returns false.
        /// </summary>
        public static bool DeleteDirectory(string inputPath)
        {
            bool fail = false;
            try
            {
                if (Directory.Exists(inputPath))
                {
                    foreach (var file in Directory.GetFiles(inputPath))
                    {
                        File.Delete(file);
                    }

                    foreach (var dir in Directory.GetDirectories(inputPath))
                    {
                        if (!DeleteDirectory(dir))
                        {
                            fail = true;
                            break;
                        }
                    }

                    if (!fail)
                    {
                        Directory.Delete(inputPath);
                    }
                }
            }
            catch (Exception ex)
            {
                fail = true;
                WriteLog(ex.ToString());
            }

            return !fail;
        }

        /// <summary>
        /// With overWrite the target is deleted before the move; any exception is logged and gives
        /// false.
        /// </summary>
        public static bool MoveFile(string inputPath, string outputPath, bool overWrite)
        {
            bool completed = false;
            try
            {
                if (overWrite)
                {
                    File.Delete(outputPath);
                }
                File.Move(inputPath, outputPath);
                completed = true;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
            }

            return completed;
        }

        /// <summary>
        /// Only the UseLog key of the JALRATO section is read; any exception is swallowed, leaving
        /// useLog at true.
        /// </summary>
        static void TryReadIniFile(string path)
        {
            try
            {
                IniParser parser = new IniParser(path);
                if (parser.CanRead)
                {
                    parser.TryReadBool("JALRATO", "UseLog", ref useLog);
                }
            }
            catch
            {
            }
        }
    }
}
