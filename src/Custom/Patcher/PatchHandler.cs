/*
 * Downloads and applies version patches for either a launcher or an application, moving through
 * the State values in coroutines run by Custom.Coroutines and pushing heavy file work onto a
 * thread pool. StartCheckForUpdates reads the local helper catalog and picks UpdateAvailable or
 * Ready. StartPatching then fetches the new catalog into a patch folder, and StartPatchingDownload
 * fills a download queue and a rebuild queue; one download routine and one decompress/delta
 * routine drain them side by side, and the catalogued files are then hash-verified. FinalCallBack
 * asks for a launcher restart, waits for the running application to close, or moves the patch
 * folder into place through FinalizeApplicationPatch; FinalizePatch completes the first two cases
 * later. Worker methods read inputs from the leading slots of an object array and write results
 * into its trailing slots, which the calling coroutine reads once the task stops executing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using Custom.Coroutines;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;
using Routines = Custom.Coroutines.Coroutines;

namespace Custom.Patcher
{
    /// <summary>
    /// Each instance tracks one target, chosen by isLauncher, and keeps its progress, queues and
    /// catalog in fields shared by the coroutines below. isProcessing makes the public entry points
    /// refuse to start a second check or patch while one is running.
    /// </summary>
    public class PatchHandler
    {
        /// <summary>
        /// StartCheckForUpdates sets CheckingForUpdates and then UpdateAvailable or Ready, and
        /// StartPatching sets Patching. FinalCallBack turns a finished patch into
        /// NeedRestartLauncher, NeedCloseApplication or, through FinalizeApplicationPatch, Ready or
        /// Failed, and FinalizePatch consumes the two Need states. As the first member,
        /// CheckingForUpdates is also the state of a new handler that has loaded no catalog.
        /// </summary>
        public enum State
        {
            CheckingForUpdates,
            UpdateAvailable,
            Patching,
            Ready,
            Failed,
            Canceled,
            NeedRestartLauncher,
            NeedCloseApplication
        }

        /// <summary>
        /// Work item for one catalog file. It is created while StartPatchingDownload scans the
        /// catalog, passes through downloadQueue to DownloadQueue and then through rebuildQueue to
        /// DifferentialQueue. needsRetry lets a download with the wrong length be queued once more,
        /// and failedOnce lets a failed rebuild be queued once more.
        /// </summary>
        private sealed class PatchFileEntry
        {
            public PatchFileInfo fileInfo;
            public string downloadUrl;
            public string targetPath;
            public string tempPath;
            public string sourcePath;
            /// <summary>
            /// The base folders are kept beside the joined paths because the check helpers take a
            /// base folder and combine it with fileInfo.filePath themselves.
            /// </summary>
            public string targetBaseFolder;
            public string sourceBaseFolder;
            public bool needsRetry;
            public bool failedOnce;
            /// <summary>
            /// True selects the delta download URL and the DeltaExtension temp name, and makes
            /// DifferentialThread apply a delta onto sourcePath instead of only decompressing.
            /// </summary>
            public bool useDelta;

            public PatchFileEntry(PatchFileInfo fileInfo)
            {
                this.fileInfo = fileInfo;
            }
        }

        /// <summary>
        /// These names are looked up once when the type loads. PatchRootFolderName and
        /// LauncherPatchFolderName are appended to rootPath with no '/' added, and the two
        /// extensions are appended to file paths to name downloaded and intermediate files.
        /// </summary>
        private static readonly string HelperFileName = ResourceStrings.LookupString(-768009428);
        private static readonly string PatchRootFolderName = ResourceStrings.LookupString(-768008759);
        private static readonly string LauncherPatchFolderName = ResourceStrings.LookupString(-768008742);
        private static readonly string DeltaExtension = ResourceStrings.LookupString(-768008259);
        private static readonly string CompressedExtension = ResourceStrings.LookupString(-768008208);

        /// <summary>
        /// Set only after the local helper catalog loads, and cleared at the start of every check.
        /// GetDownloadFolderVersionLink and StartPatchingDownload treat false as needing a full
        /// download.
        /// </summary>
        private bool isLocalVersionKnown;
        /// <summary>
        /// currentVersionNumber is the version in the local catalog and becomes the patched
        /// catalog's version on a successful finalize. expectedVersionNumber comes from
        /// infoContainer, or in the second constructor from the local catalog, or is "???" when
        /// nothing loads.
        /// </summary>
        private string currentVersionNumber;
        private string expectedVersionNumber;

        private bool isLauncher;
        /// <summary>
        /// rootPath is the process working directory at construction time. runPath is rootPath
        /// itself for the launcher and rootPath plus the project folder for the application, and
        /// the patch folders always sit under rootPath.
        /// </summary>
        private string rootPath;
        private string runPath;

        /// <summary>
        /// Set from the repair argument. It makes file comparisons in StartPatchingDownload use
        /// hashes, ignores cached downloads, forces a full-version download and a full copy, and
        /// makes a check that finds work start patching by itself. A passing check, a successful
        /// finalize and both failure/cancel handlers clear it.
        /// </summary>
        private bool forceRepair;
        /// <summary>
        /// Filled by reference from infoContainer.GetNextVersion when stepping through versions,
        /// and cleared when a full version is chosen. When it is true, files may be fetched as
        /// deltas, and a finalize that still leaves currentVersionNumber short of
        /// expectedVersionNumber reports this through onFinalized's second argument.
        /// </summary>
        private bool forceUpdateAvailableEvent;
        /// <summary>
        /// True when the patch folder receives a complete copy of the target. Finalize then deletes
        /// the old data folder and executable before moving files in, and the last hash check
        /// refuses missing files. When false, unchanged files stay in runPath and are never copied.
        /// </summary>
        private bool isDownloadPatchingFiles;

        /// <summary>
        /// Guards StartCheckForUpdates and StartPatching against overlap. CheckForUpdateCallBack,
        /// FinalCallBack and the retry/reset handlers clear it. FinalCallBack also reads it to tell
        /// whether a failure was already counted.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// The first argument is true only on the launcher restart path. The second is true when a
        /// finalize succeeded but another version step remains.
        /// </summary>
        private Action<bool, bool> onFinalized;
        private Action restartLauncherCallback;

        /// <summary>
        /// Application-only list of catalog file names that get a hash check when the installed
        /// version already equals the expected one. Names missing from the catalog are ignored.
        /// </summary>
        private string[] forceHashCheckFileNames;

        /// <summary>
        /// infoContainer supplies version numbers and download links. patchAppInfo is the helper
        /// catalog and is replaced whenever TryLoadHelperInfo runs, so after StartPatching it
        /// describes the version being downloaded, not the installed one.
        /// </summary>
        private PatchInfo.InfoContainer infoContainer;
        private PatchApplicationInfo patchAppInfo;

        /// <summary>
        /// The request and its file handler are reused across downloads through PrepareDownloader.
        /// Only one download can use them at a time, which is why StartPatchingDownload runs a
        /// single DownloadProcess routine.
        /// </summary>
        private RoutineHttpRequest httpDownloader;
        private RoutineFileDownLoad downloadFile;
        /// <summary>
        /// Created per patch run and set to null by FinalCallBack, so the progress properties fall
        /// back to empty text and zero between runs. totalFiles counts files obtained,
        /// overallProgress counts files finished, and fileDownload tracks the bytes of the current
        /// download.
        /// </summary>
        private ProgressTracker totalFiles;
        private ProgressTracker fileDownload;
        private ProgressTracker overallProgress;

        /// <summary>
        /// downloadQueue holds entries still to be fetched or reused. rebuildQueue holds entries
        /// whose compressed file is ready for DifferentialQueue. Both are recreated at the start of
        /// every StartPatchingDownload.
        /// </summary>
        private Queue<PatchFileEntry> downloadQueue;
        private Queue<PatchFileEntry> rebuildQueue;

        /// <summary>
        /// Raised by a failed finalize and by each Failed outcome. A successful finalize, a
        /// completed launcher patch or a cancel reset sets it back to zero.
        /// </summary>
        private int mainOperationErrorCount;
        private State localState;

        public int PatchOperationFailCount => this.mainOperationErrorCount;
        public State PatchState => this.localState;

        /// <summary>
        /// The three progress properties read trackers that exist only during a patch run or a
        /// single-file download.
        /// </summary>
        public string CopyDownloadProgressText => totalFiles == null ? string.Empty : totalFiles.progressText;
        public float DownloadProgress => fileDownload == null ? 0 : fileDownload.GetProgress();
        public float OverallProgress => overallProgress == null ? 0 : overallProgress.GetProgress();

        public bool IsRunning => isProcessing;
        public bool HasApplicationPatchInfo => patchAppInfo != null;
        public bool HasLocalVersionNumber => isLocalVersionKnown;
        public PatchApplicationInfo ApplicationInfo => patchAppInfo;
        public string CurrentVersionNumber => currentVersionNumber;
        public string ExpectedVersionNumber => expectedVersionNumber;

        /// <summary>
        /// Before patching starts, the free space this user may take on the working directory's
        /// drive must be greater than this value; an equal amount is not enough.
        /// </summary>
        private ulong minimumStorageSpace = 5000UL * 1024UL * 1024UL; //5000 MB (Working Memory Space)

        /// <summary>
        /// Starts with expectedVersionNumber from infoContainer and no catalog loaded, so the state
        /// is the default CheckingForUpdates. StartCheckForUpdates must run before StartPatching
        /// will accept this handler.
        /// </summary>
        public PatchHandler(bool isLauncher, string projectFolderName, PatchInfo.InfoContainer infoContainer)
        {
            this.infoContainer = infoContainer;
            this.isLauncher = isLauncher;
            this.expectedVersionNumber = !isLauncher ? infoContainer.GetCurrentApplicationVersionNumber() : infoContainer.GetCurrentLauncherVersionNumber();
            this.rootPath = PatchUtility.ConvertPath(Environment.CurrentDirectory);

            // For the application, a root of C:/Game and a project folder App give the joined
            // string C:/Game/App, which ConvertPath then normalises; the launcher runs directly
            // from the root.
            this.runPath = !isLauncher ? PatchUtility.ConvertPath(this.rootPath + "/" + projectFolderName) : this.rootPath;
        }

        /// <summary>
        /// Reads only the installed catalog and leaves infoContainer null. On success it reports
        /// Ready with current and expected versions equal, so a handler built this way describes an
        /// installation without a remote target.
        /// </summary>
        public PatchHandler(bool isLauncher, string projectFolderName)
        {
            this.isLauncher = isLauncher;
            this.rootPath = PatchUtility.ConvertPath(Environment.CurrentDirectory);

            this.runPath = !isLauncher ? PatchUtility.ConvertPath(this.rootPath + "/" + projectFolderName) : this.rootPath;
            if (TryLoadHelperInfo(this.runPath, HelperFileName))
            {
                this.isLocalVersionKnown = true;
                this.currentVersionNumber = this.patchAppInfo.versionNumber;
                this.expectedVersionNumber = this.patchAppInfo.versionNumber;
                this.localState = State.Ready;
            }
            else
            {
                this.isLocalVersionKnown = false;
                this.currentVersionNumber = string.Empty;
                this.expectedVersionNumber = "???";
            }
        }

        public void SetOnPatchFinalized(Action<bool, bool> onFinalized)
        {
            this.onFinalized = onFinalized;
        }

        public void SetOnRestartLauncher(Action restartCallback)
        {
            this.restartLauncherCallback = restartCallback;
        }

        public void SetForceHashCheckFilesApplication(string[] fileNames)
        {
            this.forceHashCheckFileNames = fileNames;
        }

        /// <summary>
        /// Because the field itself is the out argument, every call replaces patchAppInfo with
        /// whatever TryOpen assigns, including on failure. StartPatching relies on this to swap in
        /// the downloaded catalog.
        /// </summary>
        private bool TryLoadHelperInfo(string folderPath, string fileName)
        {
            bool isSuccessful = false;

            string helperPath = PatchUtility.ConvertPath(folderPath + "/" + fileName);
            if (PatchApplicationInfo.TryOpen(helperPath, out this.patchAppInfo, false))
            {
                isSuccessful = true;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Guards every path built from catalog entries against leaving its folder. Both paths are
        /// resolved with GetFullPath, so '..' segments are collapsed first, and the comparison
        /// ignores case. Any exception during resolution counts as outside.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            try
            {
                // The separator added after trimming stops a sibling with the same prefix from
                // passing. On Windows, base C:/Game/App becomes C:\Game\App\, so C:/Game/AppOld/x
                // fails while C:/Game/App/x passes. The base folder itself lacks the trailing
                // separator and also fails.
                string fullBase = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This will cancel the update process only if there is a update process already running on has patch list.
        /// </summary>
        public void Cancel()
        {
            // Only the state changes here. The queue loop in StartPatchingDownload,
            // FileCheckThread and the reset checks notice Canceled on their next pass, and a call
            // while nothing runs is ignored.
            if (this.isProcessing)
            {
                this.localState = State.Canceled;
            }
        }

        /// <summary>
        /// This will return the full path of the current application/launcher executable file.
        /// </summary>
        /// <returns></returns>
        public string GetExePath()
        {
            // Needs patchAppInfo to be loaded, and takes the application or launcher executable
            // name from the catalog.
            return PatchUtility.ConvertPath(this.runPath + "/" + (!this.isLauncher ? this.patchAppInfo.executableNameApplication : this.patchAppInfo.executableNameLauncher));
        }

        /// <summary>
        /// This will finalize the update patch if the update process have patch list and it was not cancelled.
        /// </summary>
        /// <returns></returns>
        public bool FinalizePatch()
        {
            // Returns true when the pending step was carried out. The launcher always goes on to
            // the restart. The application is finalized only once its executable is no longer
            // running, so a caller can call this repeatedly while waiting. Any other state returns
            // false and does nothing.
            bool finalized = false;
            if (this.localState == State.NeedRestartLauncher || this.localState == State.NeedCloseApplication)
            {
                if (this.isLauncher)
                {
                    this.FinalizeRestart();
                    finalized = true;
                }
                else if (!PatchUtility.IsProgramRunning(new string[] { this.GetExePath() }))
                {
                    this.FinalizeApplicationPatch(true);
                    finalized = true;
                }
            }
            return finalized;
        }

        /// <summary>
        /// This will actually restart the launcher and finish the finalizing process.
        /// </summary>
        private void FinalizeRestart()
        {
            // Hands the launcher update to an external helper program. It builds that program's
            // argument string, writes the list of entries to delete, notifies listeners, closes
            // the thread pools, starts the helper and then closes the current process.
            StringBuilder sb = new StringBuilder();
            // Argument names come from ResourceStrings. The values pass the launcher patch folder
            // name, the launcher executable name, and then a backslash and a forward slash.
            EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011956));
            EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011911), LauncherPatchFolderName);
            EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011927), this.patchAppInfo.executableNameLauncher);
            EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011877), @"\");
            EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011892), @"/");
            try
            {
                // Catalog removal entries are appended directly to rootPath, so they carry their
                // own leading separator. Entries that resolve outside rootPath are logged and
                // dropped instead of being passed on.
                List<string> removeFileFolders = new List<string>();
                if (this.patchAppInfo.HasRemoveFilesOrFolder)
                {
                    for (int i = 0; i < this.patchAppInfo.removeFilesOrFolder.Count; i++)
                    {
                        string removeEntry = this.patchAppInfo.removeFilesOrFolder[i];
                        if (IsPathInsideFolder(this.rootPath, PatchUtility.ConvertPath(this.rootPath + removeEntry)))
                        {
                            removeFileFolders.Add(removeEntry);
                        }
                        else
                        {
                            UnityEngine.Debug.Log("Path outside of folder, can't delete : " + removeEntry);
                        }
                    }
                }

                // A full download replaces the whole launcher, so the old data folder and
                // executable are added in the same leading-slash form as catalog entries. The
                // Contains checks stop an entry the catalog already lists from appearing twice.
                if (this.isDownloadPatchingFiles)
                {
                    string checkCleanDataFolder = PatchUtility.ConvertPath("/" + this.patchAppInfo.dataFolderNameLauncher);
                    string checkCleanExePath = PatchUtility.ConvertPath("/" + this.patchAppInfo.executableNameLauncher);
                    if (!removeFileFolders.Contains(checkCleanDataFolder))
                    {
                        removeFileFolders.Add(checkCleanDataFolder);
                    }
                    if (!removeFileFolders.Contains(checkCleanExePath))
                    {
                        removeFileFolders.Add(checkCleanExePath);
                    }
                }

                // The list is written as JSON into rootPath and its file name is passed to the
                // helper. With nothing to remove, neither the file nor the argument is produced.
                if (removeFileFolders.Count > 0)
                {
                    JsonHelper.WriteToJson(this.rootPath, ResourceStrings.LookupString(-768011842), false, false, removeFileFolders);
                    EnvironmentArguments.Write(sb, ResourceStrings.LookupString(-768011859), ResourceStrings.LookupString(-768011842));
                }

                // Listeners are notified and the restart callback runs before the thread pools are
                // closed, and all of that happens before the helper is launched and this process
                // closes.
                if (this.onFinalized != null)
                {
                    this.onFinalized(true, false);
                }

                this.FinalCallReady();
                UThreadPools.UThreadPooling.CloseAllThreadPools();
                // This process closes itself only after the helper is confirmed running. It first
                // sends a close message to its main window and, if that cannot be sent, uses Kill.
                if (this.LaunchOtherProgram(sb))
                {
                    this.localState = State.Ready;
                    var currProc = Process.GetCurrentProcess();
                    if (!this.ClosingProgramMain(currProc))
                    {
                        this.KillCurrentProgram(currProc);
                    }
                }
                else
                {
                    // If the helper cannot start, the state stays NeedRestartLauncher, so
                    // FinalizePatch can try the restart again.
                    UnityEngine.Debug.Log(ResourceStrings.LookupString(-768011810));
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// This will try to start the cleanup program that relaunches the launcher.
        /// </summary>
        /// <param name="processInfo"></param>
        /// <returns></returns>
        private bool LaunchOtherProgram(StringBuilder processInfo)
        {
            // The helper executable sits in rootPath under a name from ResourceStrings. Any
            // exception from Process.Start is logged and reported as false.
            bool launched = false;
            try
            {
                string processFullName = PatchUtility.ConvertPath(this.rootPath + "/" + ResourceStrings.LookupString(-768011791));
                // Process.Start returns null when no new process was started, which also counts as
                // a failed launch.
                Process process = Process.Start(processFullName, processInfo.ToString());

                if (process != null)
                {
                    if (this.CheckProcess(process))
                    {
                        launched = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return launched;
        }

        /// <summary>
        /// This check if the launcher is successfully start properly.
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        private bool CheckProcess(Process process)
        {
            // Blocks the calling thread for up to 20 polls of 100 ms, about two seconds. Reading
            // StartTime throws while that value cannot be read for the new process, so the first
            // read that succeeds ends the loop.
            bool checkPassed = false;

            int tryCount = 0;
            while (!checkPassed && tryCount < 20)
            {
                tryCount++;
                Thread.Sleep(100);

                try
                {
                    var dummyExceptionCheck = process.StartTime;
                    checkPassed = true;
                }
                catch
                {
                }
            }

            return checkPassed;
        }

        /// <summary>
        /// This will try to close the original running launcher/program. Ready to have the full patched launcher to take place.
        /// </summary>
        /// <param name="runningProcess"></param>
        /// <returns></returns>
        private bool ClosingProgramMain(Process runningProcess)
        {
            // CloseMainWindow returns true when a close message was sent to a main window, and
            // Close then only releases this Process object. True therefore means the request was
            // sent, not that the process has exited.
            bool closed = false;
            try
            {
                if (runningProcess.CloseMainWindow())
                {
                    runningProcess.Close();
                    closed = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return closed;
        }

        /// <summary>
        /// If the ClosingProgramMain failed to close, we can use this to force close.
        /// Which is not recommended because when this program is doing some I/O file operation it may cause corrupted files.
        /// </summary>
        /// <param name="runningProcess"></param>
        /// <returns></returns>
        private bool KillCurrentProgram(Process runningProcess)
        {
            // Used only when no close message could be sent. Kill ends the process at once; any
            // exception is logged and false is returned.
            bool closed = false;
            try
            {
                runningProcess.Kill();
                closed = true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return closed;
        }

        /// <summary>
        /// Call the event indicating the launcher is about to restart.
        /// </summary>
        private void FinalCallReady()
        {
            // A throwing restart callback is logged and swallowed so the restart sequence
            // continues.
            try
            {
                if (this.restartLauncherCallback != null)
                {
                    this.restartLauncherCallback();
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
        }

        /// <summary>
        /// This true 'single thread' nothing else will be running while calling this.
        /// This is to replace all the files that was downloaded to the main application folder.
        /// </summary>
        private void FinalizeApplicationPatch(bool isSecondTime)
        {
            // Runs on the calling thread and writes into runPath directly, so FinalCallBack and
            // FinalizePatch call it only when the application executable is not running. It
            // deletes the catalog removal entries first, then the old full-copy files, then moves
            // the patch folder's contents into runPath.
            string rootPathPatch = PatchUtility.ConvertPath(this.rootPath + PatchRootFolderName);
            bool finalized = false;

            if (Directory.Exists(rootPathPatch))
            {
                //REMOVAL---------------------------------------------------------------------------
                if (this.patchAppInfo.HasRemoveFilesOrFolder)
                {
                    for (int i = 0; i < this.patchAppInfo.removeFilesOrFolder.Count; i++)
                    {
                        string removeFilePathGeneric = this.patchAppInfo.removeFilesOrFolder[i];
                        // Removal entries are appended to runPath without a separator and skipped
                        // when they resolve outside it.
                        string removeFileOrFolder = PatchUtility.ConvertPath(this.runPath + removeFilePathGeneric);
                        if (!IsPathInsideFolder(this.runPath, removeFileOrFolder))
                        {
                            UnityEngine.Debug.Log("Path outside of folder, can't delete : " + removeFileOrFolder);
                            continue;
                        }
                        try
                        {
                            // An extension decides file or folder: /Data/old.dll is deleted as a
                            // file and /Plugins as a folder. A folder whose name contains a dot is
                            // therefore handled as a file.
                            if (Path.HasExtension(removeFileOrFolder))
                            {
                                if (File.Exists(removeFileOrFolder))
                                {
                                    PatchUtility.DeleteFile(removeFileOrFolder);
                                }
                                else
                                {
                                    UnityEngine.Debug.Log("File not exist, can't delete : " + removeFileOrFolder);
                                }
                            }
                            else
                            {
                                if (Directory.Exists(removeFileOrFolder))
                                {
                                    PatchUtility.DeleteDirectory(removeFileOrFolder);
                                }
                                else
                                {
                                    UnityEngine.Debug.Log("Folder not exist, can't delete : " + removeFileOrFolder);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.Log("Unable to remove folder/file : " + removeFileOrFolder);
                            UnityEngine.Debug.LogException(ex);
                        }
                    }
                }

                // A full download brings its own data folder and executable, so the old ones are
                // removed first and no stale files remain beside the new copy.
                if (this.isDownloadPatchingFiles)
                {
                    //REMOVE [...]_Data && [...].exe
                    string dataFolderPath = PatchUtility.ConvertPath(this.runPath + "/" + this.patchAppInfo.dataFolderNameApplication);
                    if (Directory.Exists(dataFolderPath))
                    {
                        PatchUtility.DeleteDirectory(dataFolderPath);
                    }

                    string exePath = PatchUtility.ConvertPath(this.runPath + "/" + this.patchAppInfo.executableNameApplication);
                    if (File.Exists(exePath))
                    {
                        PatchUtility.DeleteFile(exePath);
                    }
                }

                //INSERTION-------------------------------------------------------------------------
                PatchUtility.CreateDirectory(this.runPath);
                bool isPatchMoved = PatchUtility.MoveDirectoryContents(rootPathPatch, this.runPath, true);
                // FinalCallBack passes false, so a normal patch whose move succeeds is finalized
                // without a compare. FinalizePatch passes true, and repair sets forceRepair, so in
                // those cases CompareFiles checks runPath against the catalog, with forceRepair
                // passed along.
                if ((!isSecondTime && !this.forceRepair && isPatchMoved) || PatchUtility.CompareFiles(this.runPath, this.patchAppInfo.patchFilesInfo, this.forceRepair))
                {
                    finalized = true;
                }
            }
            else if ((!isSecondTime && !this.forceRepair) || PatchUtility.CompareFiles(this.runPath, this.patchAppInfo.patchFilesInfo, this.forceRepair))
            {
                finalized = true;
            }

            if (finalized)
            {
                // The patch folder is removed only after success; on failure it is left in place.
                PatchUtility.DeleteDirectory(rootPathPatch);

                this.localState = State.Ready;
                this.forceRepair = false;

                this.mainOperationErrorCount = 0;
                this.currentVersionNumber = this.patchAppInfo.versionNumber;
                // Example: installed 1.0.0, expected 1.0.2, and GetNextVersion chose 1.0.1 and set
                // forceUpdateAvailableEvent. After this finalize current is 1.0.1, which differs
                // from 1.0.2, so listeners receive (false, true) and can run another check and
                // patch.
                if (this.forceUpdateAvailableEvent && this.currentVersionNumber != this.expectedVersionNumber)
                {
                    if (this.onFinalized != null)
                    {
                        this.onFinalized(false, true);
                    }
                }
                else
                {
                    if (this.onFinalized != null)
                    {
                        this.onFinalized(false, false);
                    }
                }
            }
            else
            {
                // A failure leaves the patch folder in place and counts toward
                // PatchOperationFailCount.
                this.localState = State.Failed;
                this.mainOperationErrorCount++;
            }
        }

        /// <summary>
        /// This will trun everything back to its initial state.
        /// </summary>
        private void FinalCallBack()
        {
            // CheckRetryOperation has already counted a failure when it cleared isProcessing.
            bool failureCounted = !this.isProcessing;
            // Clearing the trackers makes the progress properties return their defaults until the
            // next run.
            this.isProcessing = false;
            this.totalFiles = null;
            this.fileDownload = null;
            this.overallProgress = null;
            // Only a run that neither failed nor was canceled moves on. The launcher waits for
            // FinalizePatch to restart it. The application is finalized at once unless its
            // executable is running, in which case FinalizePatch must finish it later.
            if (this.localState != State.Canceled && this.localState != State.Failed)
            {
                if (this.isLauncher)
                {
                    this.localState = State.NeedRestartLauncher;
                    this.mainOperationErrorCount = 0;
                }
                else
                {
                    if (PatchUtility.IsProgramRunning(new string[] { this.GetExePath() }))
                    {
                        this.localState = State.NeedCloseApplication;
                    }
                    else
                    {
                        this.FinalizeApplicationPatch(false);
                    }
                }
            }
            else if (this.localState == State.Failed && !failureCounted)
            {
                this.mainOperationErrorCount++;
            }
        }

        /// <summary>
        /// This will decide whether to go to the next step or not.
        /// If the updates are already up to date it will skip to the finalize process,
        /// else it will wait for the user response.
        /// We can always override this behaviour to skip the confirmation.
        /// </summary>
        private void CheckForUpdateCallBack(bool patchRequired)
        {
            // Clearing isProcessing here lets StartPatching pass its guard, whether a caller
            // starts it next or the repair branch does.
            this.isProcessing = false;
            if (patchRequired)
            {
                this.localState = State.UpdateAvailable;
                Debug.Log("Check Update : UpdateAvailable");
            }
            else
            {
                // Nothing needs patching, so repair mode ends here.
                this.forceRepair = false;
                this.localState = State.Ready;
                Debug.Log("Check Update : Ready(No Update)");
            }
        }

        /// <summary>
        /// For UI button to check if theres an error and restart the state machine.(Only works for the Check Updates but can be modified to cover it's children state)
        /// </summary>
        /// <returns></returns>
        private bool CheckRetryOperation()
        {
            // Called after a step that may have set Failed; a true result tells the caller to
            // stop. It counts the failure and clears isProcessing, which lets a new check start
            // and tells FinalCallBack not to count the same failure again.
            if (this.localState == State.Failed)
            {
                this.mainOperationErrorCount++;
                this.forceRepair = false;
                this.isProcessing = false;
                Debug.Log("FailedRetryCheckUpdate");

                return true;
            }
            return false;
        }

        /// <summary>
        /// For UI button to check to restart or continue the state machine.
        /// This is used to go back to a fresh state from cancel or is in a invalid state.
        /// </summary>
        /// <returns></returns>
        private bool CheckResetOperation()
        {
            // Handles Canceled the same way but resets the failure count. The state stays
            // Canceled, so StartPatching refuses to run until StartCheckForUpdates runs again.
            if (this.localState == State.Canceled)
            {
                this.mainOperationErrorCount = 0;
                this.forceRepair = false;
                this.isProcessing = false;
                Debug.Log("CanceledResetCheckUpdate");

                return true;
            }
            return false;
        }

        /// <summary>
        /// Coroutine that decides whether a patch is needed. It yields nested routines for the
        /// worker-thread checks and ends by calling CheckForUpdateCallBack, unless a failed cleaner
        /// download or a cancel stops it first.
        /// </summary>
        [DebuggerHidden]
        public IEnumerator StartCheckForUpdates(bool repair)
        {
            if (this.isProcessing)
            {
                Debug.Log("process is running");
                yield break;
            }

            // The flag is cleared before loading, so a failed load leaves the version unknown and
            // forces a full download later.
            this.isLocalVersionKnown = false;
            this.isProcessing = true;

            this.forceRepair = repair;
            this.localState = State.CheckingForUpdates;

            bool patchRequired = false;

            //1: LOAD LOCAL PATCH FILE INFO IF ANY-----------------------------------------------
            if (!this.TryLoadHelperInfo(this.runPath, HelperFileName))
            {
                // With no readable local catalog nothing is known about the install, so a patch is
                // always required.
                patchRequired = true;
                this.isLocalVersionKnown = false;
                Debug.Log("Failed to Load Patch File INFO at : " + this.runPath);
            }
            else
            {
                this.isLocalVersionKnown = true;
                this.currentVersionNumber = this.patchAppInfo.versionNumber;
                // A repair or any version difference needs a patch without checking files. Only a
                // matching version leads to the file checks below.
                if (this.forceRepair || this.expectedVersionNumber != this.currentVersionNumber)
                {
                    patchRequired = true;
                }
                else
                {
                    //Launcher Only: Check if all launcher files still match.
                    if (this.isLauncher)
                    {
                        // For the launcher, every catalog file is compared without hashing, and a
                        // missing file counts as a mismatch.
                        IEnumerator hashCheckRoutine = this.FileCheckCondition
                        (
                            this.runPath,
                            false,
                            this.patchAppInfo.patchFilesInfo,
                            false
                        );
                        yield return hashCheckRoutine;

                        // Once the nested routine has finished, its Current is the boolean it
                        // yielded last. Anything other than a boxed true, including an exception
                        // in the worker, counts as a mismatch.
                        if (!object.Equals(hashCheckRoutine.Current, true))
                        {
                            patchRequired = true;
                        }
                    }
                    //2: TRY START PATCHING FILE HASH CHECK----------------------------------------------
                    else if (this.forceHashCheckFileNames != null && this.forceHashCheckFileNames.Length > 0)
                    {
                        // Only names found in the catalog are checked, with hashing. If none are
                        // found, no check runs and the version match alone decides.
                        List<PatchFileInfo> filesToVerify = new List<PatchFileInfo>();
                        for (int i = 0; i < this.forceHashCheckFileNames.Length; i++)
                        {
                            PatchFileInfo fileInfo;
                            if (this.patchAppInfo.TryGetPatchFileInfo(this.forceHashCheckFileNames[i], out fileInfo))
                            {
                                filesToVerify.Add(fileInfo);
                            }
                        }

                        if (filesToVerify.Count > 0)
                        {
                            IEnumerator hashVerifyRoutine = this.FileCheckCondition
                            (
                                this.runPath,
                                true,
                                filesToVerify.ToArray(),
                                false
                            );
                            yield return hashVerifyRoutine;

                            if (!object.Equals(hashVerifyRoutine.Current, true))
                            {
                                patchRequired = true;
                            }
                        }
                    }
                    //--------------------------------------------------------------------------------------

                    if (this.isLauncher && this.patchAppInfo.selfPatchCleanerInfo != null)
                    {
                        // The self-patch cleaner file is hashed in runPath. When it does not
                        // match, it is fetched from the launcher download base and moved into
                        // rootPath before the check finishes.
                        IEnumerator cleanerRoutine = this.FileCheckInBackground
                        (
                            this.runPath,
                            true,
                            this.patchAppInfo.selfPatchCleanerInfo
                        );
                        yield return cleanerRoutine;

                        if (!object.Equals(cleanerRoutine.Current, true))
                        {
                            // The URL joins the launcher base URL and the catalog path. The file
                            // lands first in a temporary folder under rootPath, named from
                            // ResourceStrings, which DownloadMatchingPatchFile deletes after
                            // moving the file out.
                            string selfPatchUrl = PatchUtility.ConvertPathURL(this.infoContainer.launcherDownloadBaseURL + this.patchAppInfo.selfPatchCleanerInfo.filePath);
                            string selfPatchPath = PatchUtility.ConvertPath(this.rootPath + ResourceStrings.LookupString(-768009319));
                            yield return this.DownloadMatchingPatchFile(selfPatchUrl, selfPatchPath, this.patchAppInfo.selfPatchCleanerInfo);

                            // A failed cleaner download ends the check with state Failed and no
                            // decision reported.
                            if (this.CheckRetryOperation())
                            {
                                yield break;
                            }
                        }
                    }
                }
            }
            //--------------------------------------------------------------------------------------

            if (this.CheckResetOperation())
            {
                // A cancel during any of the checks ends the routine here and leaves the state
                // Canceled.
                yield break;
            }

            this.CheckForUpdateCallBack(patchRequired);

            // Repair skips user confirmation: a check that finds work starts patching on the slow
            // update loop straight away.
            if (this.localState == State.UpdateAvailable && this.forceRepair)
            {
                Routines.Start(this.StartPatching(), Routines.UpdateType.UpdateLoopSlow);
            }

            yield return null;
        }

        /// <summary>
        /// Coroutine that downloads the target version's catalog into the patch folder, checks
        /// space, runs StartPatchingDownload and finally calls FinalCallBack. It refuses to start
        /// while another run is active or unless the last check reported UpdateAvailable.
        /// </summary>
        [DebuggerHidden]
        public IEnumerator StartPatching()
        {
            if (this.isProcessing)
            {
                Debug.Log("process is running");
                yield break;
            }
            if (this.localState != State.UpdateAvailable)
            {
                Debug.Log("Not ready");
                yield break;
            }

            this.isProcessing = true;
            this.localState = State.Patching;

            // The application and the launcher use different patch folders, and the new helper
            // catalog is downloaded into that folder before anything else.
            string restartFolderName = !this.isLauncher ? PatchRootFolderName : LauncherPatchFolderName;
            string restartFolder = PatchUtility.ConvertPath(this.rootPath + restartFolderName);
            string tempPatchPath = PatchUtility.ConvertPath(this.rootPath + restartFolderName + "/" + HelperFileName);
            // Computed before the new catalog loads, so the choice between full version and next
            // version step uses the installed catalog's updateFilesOnly flag.
            string downloadUrl = this.GetDownloadFolderVersionLink();
            string downloadFullUrl = downloadUrl + "/" + HelperFileName;
            bool canPatch = false;

            if (PatchUtility.PathIsValid(restartFolder, false) && PatchUtility.PathIsValid(tempPatchPath, true))
            {
                if (PatchUtility.CreateDirectory(restartFolder))
                {
                    bool downloadFailed = false;
                    try
                    {
                        // The downloader is reset and pointed at the new file before the request
                        // is yielded. If the temp file cannot be opened, the request is never
                        // made.
                        this.PrepareDownloader();
                        this.httpDownloader.UriString = downloadFullUrl;
                        this.downloadFile.OpenFileStream(tempPatchPath);
                    }
                    catch (Exception ex)
                    {
                        downloadFailed = true;
                        Debug.Log(string.Format(ResourceStrings.LookupString(-768008724), tempPatchPath, ex.ToString()));
                    }

                    if (!downloadFailed)
                    {
                        yield return this.httpDownloader;

                        // The download fails unless the request finished without error and all
                        // expected bytes arrived.
                        bool sizesMatch = this.downloadFile.ContentLength == this.downloadFile.ContentReceived;
                        if (!this.httpDownloader.IsDone || this.httpDownloader.HasError || !sizesMatch)
                        {
                            downloadFailed = true;
                        }

                        // A body that is too short or too long, with no HTTP error, is logged with
                        // both byte counts.
                        if (!this.httpDownloader.HasError && !sizesMatch)
                        {
                            Debug.Log(string.Format(ResourceStrings.LookupString(-768008665), this.downloadFile.ContentLength, this.downloadFile.ContentReceived));
                        }
                    }

                    if (!downloadFailed)
                    {
                        // Loading from restartFolder replaces patchAppInfo with the downloaded
                        // catalog, so the rest of the run works from the new version's file list.
                        if (this.TryLoadHelperInfo(restartFolder, HelperFileName))
                        {
                            canPatch = true;
                        }
                        else
                        {
                            Debug.Log(ResourceStrings.LookupString(-768008548) + this.runPath);
                        }
                    }
                }
                else
                {
                    Debug.Log(ResourceStrings.LookupString(-768008496) + restartFolder);
                }
            }
            else
            {
                Debug.Log(string.Format(ResourceStrings.LookupString(-768008478), restartFolder, tempPatchPath));
            }

            // A cancel during the catalog download ends the run here; CheckResetOperation has
            // already cleared isProcessing.
            if (this.CheckRetryOperation() || this.CheckResetOperation())
            {
                yield break;
            }

            // Any earlier failure, or too little disk space or memory, marks the run Failed.
            // FinalCallBack still runs afterwards and counts that failure.
            if (canPatch && this.AllocateMemoryCheckRequirement())
            {
                yield return this.StartPatchingDownload(downloadUrl, restartFolder, this.runPath);
            }
            else
            {
                this.localState = State.Failed;
            }

            this.FinalCallBack();
        }

        /// <summary>
        /// This will select the next version link to download or the full current version link.
        /// </summary>
        /// <returns></returns>
        private string GetDownloadFolderVersionLink()
        {
            // A full copy of the expected version is chosen when the install is unknown, under
            // repair, or when the installed catalog asks for whole-file updates. Otherwise only
            // the version after the installed one is fetched, and GetNextVersion decides
            // forceUpdateAvailableEvent.
            string downloadedFolderVersionLink = string.Empty;

            bool appInfoUpdateFilesOnly = this.patchAppInfo == null ? false : this.patchAppInfo.updateFilesOnly;

            if (!this.isLocalVersionKnown || this.forceRepair || appInfoUpdateFilesOnly)
            {
                //This will download the full version of the current version number.
                downloadedFolderVersionLink = this.infoContainer.GetDownloadLinkVersionFolder(this.isLauncher, this.expectedVersionNumber);
                this.forceUpdateAvailableEvent = false;
            }
            else
            {
                //This will auto download the next version in line (e.g. 1.0.0 to 1.0.1 then to 1.0.2).
                string downloadVersionNextNumber = this.infoContainer.GetNextVersion(this.isLauncher, this.currentVersionNumber, ref this.forceUpdateAvailableEvent);
                downloadedFolderVersionLink = this.infoContainer.GetDownloadLinkVersionFolder(this.isLauncher, downloadVersionNextNumber);
            }

            return downloadedFolderVersionLink;
        }

        /// <summary>
        /// This check for minimum working memory size (Extracting Files) 
        /// </summary>
        /// <returns></returns>
        private bool AllocateMemoryCheckRequirement()
        {
            // When disk space can be read, both the space test and SystemUtility.AllocateMemory
            // must pass.
            bool memoryAllocated = false;

            ulong memTotalBytes;
            ulong memTotalFree;
            ulong memFreeUser;
            if (SystemUtility.GetDiskSpace(Path.GetPathRoot(Environment.CurrentDirectory), out memTotalBytes, out memTotalFree, out memFreeUser))
            {
                // The free space this user may take is compared against 5000 MB (5000 × 1024 ×
                // 1024 = 5,242,880,000 bytes). If disk space cannot be read, only the allocation
                // test decides.
                if (memFreeUser > minimumStorageSpace)
                {
                    if (SystemUtility.AllocateMemory())
                    {
                        memoryAllocated = true;
                    }
                }
                else
                {
                    Debug.Log("Insufficient Storage Memory");
                }
            }
            else if (SystemUtility.AllocateMemory())
            {
                memoryAllocated = true;
            }

            return memoryAllocated;
        }

        /// <summary>
        /// Worker for one rebuild. Slots: 0 delta flag, 1 source file, 2 downloaded compressed
        /// file, 3 output file, 4 result. With the delta flag it decompresses to the target path
        /// plus DeltaExtension and applies that delta to the source file to write the target;
        /// without it, the compressed file is decompressed straight to the target.
        /// </summary>
        private void DifferentialThread(object arguments)
        {
            //ref T -> object[T]
            object[] data = (object[])arguments;

            bool isDiffWritten = false;

            //Input
            bool processDifferential = (bool)data[0];
            string sourcePath = (string)data[1];
            string compressedPath = (string)data[2];
            string targetPath = (string)data[3];

            try
            {
                if (processDifferential == true)
                {
                    string deltaPath = targetPath + DeltaExtension;
                    // The delta is applied only after decompression succeeds. The intermediate and
                    // compressed files are deleted only on success, so a retry from
                    // DifferentialQueue can reuse the compressed file.
                    if (GZIPTools.DecompressFile(compressedPath, deltaPath) && OctoDiffTools.ApplyDeltaFile(sourcePath, deltaPath, targetPath))
                    {
                        isDiffWritten = true;

                        PatchUtility.DeleteFile(deltaPath);
                        PatchUtility.DeleteFile(compressedPath);
                    }
                }
                else if (GZIPTools.DecompressFile(compressedPath, targetPath))
                {
                    isDiffWritten = true;

                    PatchUtility.DeleteFile(compressedPath);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }

            // The result slot is written after the try block, so an exception still leaves false
            // for the polling coroutine.
            data[4] = isDiffWritten; //output
        }

        /// <summary>
        /// Copies a single file on a worker thread.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        /// <returns></returns>
        [DebuggerHidden]
        private IEnumerator CopyFileInBackground(string sourcePath, string destinationPath)
        {
            // Copies one file on the thread pool and polls each frame until the task stops
            // executing. The last value yielded is true only when the worker finished the copy.
            object[] taskArgs = new object[3];
            taskArgs[0] = sourcePath;
            taskArgs[1] = destinationPath;
            taskArgs[2] = false;

            UThreadPools.UThreadTask task = new UThreadPools.UThreadTask(this.CopyFileThread, taskArgs);
            UThreadPools.UThreadPooling.AddTask(1, task);
            while (task.IsExecuting)
            {
                yield return null;
            }
            task.Clear();

            yield return object.Equals(taskArgs[2], true);
        }

        private void CopyFileThread(object arguments)
        {
            //ref T -> object[T]
            object[] data = (object[])arguments;

            //input
            string sourcePath = (string)data[0];
            string destinationPath = (string)data[1];

            try
            {
                // Overwrites an existing destination; the success slot is set only after the copy
                // returns.
                File.Copy(sourcePath, destinationPath, true);
                data[2] = true; //output
            }
            catch (Exception ex)
            {
                Debug.Log(string.Format(ResourceStrings.LookupString(-768011440), sourcePath, destinationPath));
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Clean up the FileDownLoad and HttpRequest object.
        /// </summary>
        private void PrepareDownloader()
        {
            //NUll = Create New
            //Running = Force Restart

            if (this.httpDownloader != null && !this.httpDownloader.IsDone)
            {
                // An unfinished request is abandoned instead of reused. Dropping both references
                // makes the code below build new objects.
                this.httpDownloader = null;
                this.downloadFile = null;
            }

            if (this.httpDownloader == null)
            {
                this.httpDownloader = new RoutineHttpRequest();
                // A 32768-byte buffer (2^15) and six request attempts.
                this.httpDownloader.BufferCapacity = (int)Math.Pow(2, 15);
                this.httpDownloader.Timeout = 15;
                this.httpDownloader.ReadWriteTimeout = 30;
                this.httpDownloader.RequestTryCount = 6;
            }
            else
            {
                // A finished request is reused after Reset, and the file handler below is reused
                // the same way.
                this.httpDownloader.Reset();
            }

            if (this.downloadFile != null)
            {
                this.downloadFile.Reset();
            }
            else
            {
                this.downloadFile = new RoutineFileDownLoad((int)Math.Pow(2, 15));
            }

            // The handler is attached again on every call, so the request writes into the current
            // download file.
            this.httpDownloader.DownloadHandler = this.downloadFile;
        }

        /// <summary>
        /// This only check if a single compressed file has different size or hash
        /// </summary>
        /// <param name="rootPath"></param>
        /// <param name="isDiffFile"></param>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        [DebuggerHidden]
        private IEnumerator RebuildCheckFilesInBackground(string rootPath, bool isDiffFile, PatchFileInfo fileInfo)
        {
            // Checks a compressed file left in the patch folder by an earlier run. Slots: 0 base
            // folder, 1 catalog entry, 2 delta flag, 3 error output, 4 mismatch output. The
            // yielded result is true only when both outputs stay false.
            object[] taskArgs = new object[5];
            taskArgs[0] = rootPath;
            taskArgs[1] = fileInfo;
            taskArgs[2] = isDiffFile;
            taskArgs[3] = false;
            taskArgs[4] = false;

            UThreadPools.UThreadTask task = new UThreadPools.UThreadTask(this.RebuildCheckThread, taskArgs);
            UThreadPools.UThreadPooling.AddTask(1, task);
            while (task.IsExecuting)
            {
                yield return null;
            }

            bool isMatch = object.Equals(taskArgs[3], false) && object.Equals(taskArgs[4], false);
            task.Clear();

            yield return isMatch;
        }

        private void RebuildCheckThread(object arguments)
        {
            //ref T -> object[T]
            object[] data = (object[])arguments;

            bool fileCheckError = false; //ref-output
            bool isFileDifferenceMismatch = false; //ref-output

            //input
            string filePath = (string)data[0];
            PatchFileInfo patchFileInfo = (PatchFileInfo)data[1];
            bool isDiffFile = (bool)data[2];

            try
            {
                // Any exception here is recorded as an error and logged, and the caller treats it
                // as a mismatch.
                if (!PatchUtility.CompareCompressedFile(filePath, isDiffFile, patchFileInfo))
                {
                    isFileDifferenceMismatch = true;
                }
            }
            catch (Exception ex)
            {
                fileCheckError = true;
                Debug.LogException(ex);
            }

            data[3] = fileCheckError; //output
            data[4] = isFileDifferenceMismatch; //output
        }

        /// <summary>
        /// This only check if a single file has different size or hash
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fullCompare"></param>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        [DebuggerHidden]
        private IEnumerator FileCheckInBackground(string filePath, bool fullCompare, PatchFileInfo fileInfo)
        {
            // Same slot layout as the compressed check, but for an uncompressed file. Callers pass
            // a base folder, which CompareFile combines with the catalog entry's path, and the
            // flag in slot 2 turns on hashing.
            object[] taskArgs = new object[5];
            taskArgs[0] = filePath;
            taskArgs[1] = fileInfo;
            taskArgs[2] = fullCompare;
            taskArgs[3] = false;
            taskArgs[4] = false;

            UThreadPools.UThreadTask task = new UThreadPools.UThreadTask(this.RebuildFileCheckThread, taskArgs);
            UThreadPools.UThreadPooling.AddTask(1, task);
            while (task.IsExecuting)
            {
                yield return null;
            }

            bool isMatch = object.Equals(taskArgs[3], false) && object.Equals(taskArgs[4], false);
            task.Clear();

            yield return isMatch;
        }

        private void RebuildFileCheckThread(object arguments)
        {
            //ref T -> object[T]
            object[] data = (object[])arguments;

            bool fileCheckError = false; //ref-output
            bool isFileDifferenceMismatch = false; //ref-output

            //input
            string filePath = (string)data[0];
            PatchFileInfo patchFileInfo = (PatchFileInfo)data[1];
            bool compareHash = (bool)data[2];

            try
            {
                if (!PatchUtility.CompareFile(filePath, patchFileInfo, compareHash))
                {
                    isFileDifferenceMismatch = true;
                }
            }
            catch (Exception ex)
            {
                fileCheckError = true;
                Debug.LogException(ex);
            }

            data[3] = fileCheckError; //output
            data[4] = isFileDifferenceMismatch; //output
        }

        /// <summary>
        /// Check if the files defined in a file info list, from a root path, match.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="compareHash"></param>
        /// <param name="files"></param>
        /// <param name="skipMissingFiles"></param>
        /// <returns></returns>
        [DebuggerHidden]
        private IEnumerator FileCheckCondition(string basePath, bool compareHash, PatchFileInfo[] files, bool skipMissingFiles)
        {
            // Slots: 0 base folder, 1 catalog entries, 2 hash flag, 3 skip-missing flag, 4 error
            // output, 5 mismatch output.
            object[] taskArgs = new object[6];
            taskArgs[0] = basePath;
            taskArgs[1] = files;
            taskArgs[2] = compareHash;
            taskArgs[3] = skipMissingFiles;
            taskArgs[4] = false;
            taskArgs[5] = false;

            UThreadPools.UThreadTask task = new UThreadPools.UThreadTask(this.FileCheckThread, taskArgs);
            UThreadPools.UThreadPooling.AddTask(1, task);
            while (task.IsExecuting)
            {
                yield return null;
            }

            // True only when the worker threw nothing and found no mismatch, so callers treat true
            // as "all files match".
            bool allMatch = object.Equals(taskArgs[4], false) && object.Equals(taskArgs[5], false);
            task.Clear();

            yield return allMatch;
        }

        /// <summary>
        /// Stops at the first mismatch. An empty list passes, and a cancel ends the loop with no
        /// mismatch recorded, so the result then reads as a match.
        /// </summary>
        private void FileCheckThread(object arguments)
        {
            //ref T -> object[T]
            object[] data = (object[])arguments;

            bool fileCheckError = false; //ref-output
            bool isFileDifferenceMismatch = false; //ref-output
            //Input
            string path = (string)data[0];
            PatchFileInfo[] patchFileInfo = (PatchFileInfo[])data[1];
            bool compareHash = (bool)data[2];
            bool skipMissingFiles = (bool)data[3];

            try
            {
                for (int i = 0; i < patchFileInfo.Length; i++)
                {
                    // The state field is read from the worker thread, so a Cancel on the main
                    // thread can stop a long check between files.
                    if (this.localState == State.Canceled)
                    {
                        break;
                    }

                    // With skipping on, a catalog file absent from the base folder is passed over,
                    // while files that exist are still compared.
                    if (skipMissingFiles)
                    {
                        string filePath = PatchUtility.ConvertPath(path + patchFileInfo[i].filePath);
                        if (!File.Exists(filePath))
                        {
                            continue;
                        }
                    }

                    if (!PatchUtility.CompareFile(path, patchFileInfo[i], compareHash))
                    {
                        isFileDifferenceMismatch = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                fileCheckError = true;
                UnityEngine.Debug.LogException(ex);
            }

            data[4] = fileCheckError; //output
            data[5] = isFileDifferenceMismatch; //output
        }

        /// <summary>
        /// Runs in four phases. It scans the catalog and queues the files the patch folder lacks,
        /// drains the queues with one download and one rebuild routine, hash-checks the patch
        /// folder, and then copies the catalog's include entries into it.
        /// </summary>
        [DebuggerHidden]
        private IEnumerator StartPatchingDownload(string baseUrl, string targetFolder, string sourceFolder)
        {
            // In plain form, a partial update happens only for the application, with a known local
            // version, no repair, and either a whole-file-update catalog or a version step.
            // Example: the application stepping from 1.0.0 to 1.0.1 gives false; a launcher or a
            // repair always gives true.
            this.isDownloadPatchingFiles = !(!this.forceRepair && this.isLocalVersionKnown && (this.patchAppInfo.updateFilesOnly || this.forceUpdateAvailableEvent) && !this.isLauncher);

            int fileCount = this.patchAppInfo.FileCount;

            this.totalFiles = new ProgressTracker();
            this.fileDownload = new ProgressTracker();
            this.overallProgress = new ProgressTracker();
            this.downloadQueue = new Queue<PatchFileEntry>();
            this.rebuildQueue = new Queue<PatchFileEntry>();

            int matchedCount = 0;
            int batchCounter = 0;
            int totalFiles = this.patchAppInfo.FileCount;
            for (int fileIndex = 0; fileIndex < totalFiles; fileIndex++)
            {
                PatchFileInfo patchFileInfo = this.patchAppInfo.patchFilesInfo[fileIndex];

                PatchFileEntry queuedFile = new PatchFileEntry(patchFileInfo);
                queuedFile.sourceBaseFolder = sourceFolder;
                queuedFile.targetBaseFolder = targetFolder;
                // Targets live in the patch folder and sources in runPath, each built as the
                // folder joined with the catalog path.
                queuedFile.targetPath = PatchUtility.ConvertPath(targetFolder + patchFileInfo.filePath);
                queuedFile.sourcePath = PatchUtility.ConvertPath(sourceFolder + patchFileInfo.filePath);

                // One entry that leaves its folder fails the whole run. The scan stops, and the
                // queue loop ends at once because the state is Failed.
                if (!IsPathInsideFolder(targetFolder, queuedFile.targetPath) || !IsPathInsideFolder(sourceFolder, queuedFile.sourcePath))
                {
                    Debug.Log("Path outside of folder : " + patchFileInfo.filePath);
                    this.localState = State.Failed;
                    break;
                }

                // A delta intermediate left over from an interrupted rebuild is removed.
                string tempPath = queuedFile.targetPath + DeltaExtension;
                if (File.Exists(tempPath))
                {
                    PatchUtility.DeleteFile(tempPath);
                }

                bool targetExists = File.Exists(queuedFile.targetPath);
                // A target already in the patch folder that matches counts as done; it is compared
                // by hash only under repair. Otherwise it is deleted and queued.
                bool isIdentical = targetExists && PatchUtility.CompareFile(targetFolder, patchFileInfo, this.forceRepair);
                if (isIdentical)
                {
                    matchedCount++;
                    Debug.Log(ResourceStrings.LookupString(-768008273) + Path.GetFileName(queuedFile.targetPath));
                }
                else
                {
                    // A delta is chosen only during a version step, only for files not flagged
                    // updateFileOnly, and only when the old file exists in runPath to apply it to.
                    // Every other file is fetched as a whole compressed file.
                    if (!this.forceUpdateAvailableEvent || patchFileInfo.updateFileOnly)
                    {
                        queuedFile.useDelta = false;
                    }
                    //File exist for differential
                    else if (File.Exists(queuedFile.sourcePath))
                    {
                        queuedFile.useDelta = true;
                    }
                    else
                    {
                        queuedFile.useDelta = false;
                    }

                    // A full file comes from the base URL plus its catalog path and
                    // CompressedExtension. A delta comes from a subfolder of the base URL named
                    // from ResourceStrings, with DeltaExtension before CompressedExtension. The
                    // temp path repeats the same suffix inside the patch folder.
                    queuedFile.downloadUrl = !queuedFile.useDelta
                        ? PatchUtility.ConvertPathURL(baseUrl + patchFileInfo.filePath + CompressedExtension)
                        : PatchUtility.ConvertPathURL(baseUrl + "/" + ResourceStrings.LookupString(-768008244) + patchFileInfo.filePath + DeltaExtension + CompressedExtension);
                    queuedFile.tempPath = !queuedFile.useDelta
                        ? PatchUtility.ConvertPath(targetFolder + patchFileInfo.filePath + CompressedExtension)
                        : PatchUtility.ConvertPath(targetFolder + patchFileInfo.filePath + DeltaExtension + CompressedExtension);

                    if (targetExists)
                    {
                        PatchUtility.DeleteFile(queuedFile.targetPath);
                    }

                    this.downloadQueue.Enqueue(queuedFile);
                }

                // The scan yields a frame after any file whose target existed, since that file was
                // compared or deleted. Otherwise it yields after every eleventh file, because the
                // counter must exceed 10.
                batchCounter++;
                if (targetExists || batchCounter > 10)
                {
                    //prevent freezing & smooth the progress bar
                    batchCounter = 0;
                    yield return null;
                }
            }

            // Only files needing work are counted: with 120 catalog files of which 100 already
            // match, both trackers expect 20 and start at 1.
            this.totalFiles.SetExpectedCount(fileCount - matchedCount);
            this.overallProgress.SetExpectedCount(fileCount - matchedCount);
            this.totalFiles.SetCurrentCount(1);
            this.overallProgress.SetCurrentCount(1);

            bool shouldContinue = true;
            // Each pass starts the next download when no DownloadProcess routine is active and the
            // next rebuild when no DifferentialProcess routine is active. Downloading one file
            // therefore overlaps with rebuilding another, while each side handles one file at a
            // time.
            while (shouldContinue)
            {
                int pendingDownloads = this.downloadQueue.Count;
                int pendingWrites = this.rebuildQueue.Count;
                bool downloadActive = Routines.Contains<PatchHandler>("DownloadProcess", this, Routines.UpdateType.UpdateLoopSlow);
                bool writeActive = Routines.Contains<PatchHandler>("DifferentialProcess", this, Routines.UpdateType.UpdateLoopSlow);

                // On cancel or failure the active download is cancelled, and the loop keeps
                // yielding until both routines have ended, so no routine runs past the end of the
                // run.
                if (this.localState == State.Canceled || this.localState == State.Failed)
                {
                    if (downloadActive)
                    {
                        this.downloadFile.Cancel();
                    }
                    if (!downloadActive && !writeActive)
                    {
                        shouldContinue = false;
                    }
                }
                else
                {
                    // The byte progress of the current download is copied into fileDownload on
                    // every pass.
                    this.fileDownload.SetExpectedCount(this.downloadFile.ContentLength);
                    this.fileDownload.SetCurrentCount(this.downloadFile.ContentReceived);
                    if (pendingDownloads > 0 && !downloadActive)
                    {
                        Routines.Start<PatchHandler>("DownloadProcess", this, this.DownloadQueue(this.downloadQueue.Dequeue()), Routines.UpdateType.UpdateLoopSlow);
                    }
                    if (pendingWrites > 0 && !writeActive)
                    {
                        Routines.Start<PatchHandler>("DifferentialProcess", this, this.DifferentialQueue(this.rebuildQueue.Dequeue()), Routines.UpdateType.UpdateLoopSlow);
                    }

                    // Contains is queried again because a routine may have just been started
                    // above. That routine must keep the loop alive even though its queue is now
                    // empty.
                    bool hasDownloadQueueProgress = pendingDownloads > 0 || Routines.Contains<PatchHandler>("DownloadProcess", this, Routines.UpdateType.UpdateLoopSlow);
                    bool hasDifferentialQueueProgress = pendingWrites > 0 || Routines.Contains<PatchHandler>("DifferentialProcess", this, Routines.UpdateType.UpdateLoopSlow);

                    if (!hasDownloadQueueProgress)
                    {
                        this.totalFiles.progressText = this.overallProgress.progressText;
                    }

                    // Entries the routines put back into the queues for a retry keep the loop
                    // going. It ends only when both queues are empty and neither routine runs.
                    if (!hasDownloadQueueProgress && !hasDifferentialQueueProgress)
                    {
                        shouldContinue = false;
                    }
                }

                yield return null;
            }

            // The overall bar is set to full before the final checks, whatever count the rebuilds
            // reached.
            this.overallProgress.SetCurrentCount(this.overallProgress.ExpectedCount);

            //Final Checking-------------------------------------------------------------------------------------------
            if (this.CheckResetOperation() || this.CheckRetryOperation())
            {
                // A cancel or failure during the queues ends this routine. StartPatching then
                // calls FinalCallBack, which neither finalizes nor counts the failure twice.
                yield break;
            }

            // Every catalogued file in the patch folder is verified by hash; for incremental updates
            // that keep unchanged files in place, files missing from the patch folder are skipped.
            IEnumerator compareRoutine = this.FileCheckCondition(targetFolder, true, this.patchAppInfo.patchFilesInfo, !this.isDownloadPatchingFiles);
            yield return compareRoutine;

            // Any missing or mismatched file fails the run here, including one whose download or
            // rebuild was given up.
            if (!object.Equals(compareRoutine.Current, true))
            {
                this.localState = State.Failed;
            }
            //Copy Part------------------------------------------------------------------------------------------------
            else if (this.patchAppInfo.HasIncludeFilesOrFolders)
            {
                // Include entries are copied from the live install into the patch folder. For the
                // application, the move in FinalizeApplicationPatch then puts these current copies
                // back over anything the patch placed at those paths.
                string finalRootFolder = !this.isLauncher ? PatchRootFolderName : LauncherPatchFolderName;
                string finalRootPath = PatchUtility.ConvertPath(this.rootPath + finalRootFolder);

                int includeFilesOrFolderCount = this.patchAppInfo.includeFilesOrFolder.Count;
                for (int i = 0; i < includeFilesOrFolderCount; i++)
                {
                    string includeFileOrFolder = this.patchAppInfo.includeFilesOrFolder[i];
                    string includeFileOrFolderSourcePath = PatchUtility.ConvertPath(this.runPath + includeFileOrFolder); //At root merge path.
                    string includeFileOrFolderTargetPath = PatchUtility.ConvertPath(finalRootPath + includeFileOrFolder); //At finalizing and cleanup path.

                    // Both ends must stay inside their folders; an entry that fails either test is
                    // skipped, and the run does not fail.
                    if (!IsPathInsideFolder(this.runPath, includeFileOrFolderSourcePath) || !IsPathInsideFolder(finalRootPath, includeFileOrFolderTargetPath))
                    {
                        UnityEngine.Debug.Log("Path outside of folder, can't copy : " + includeFileOrFolderSourcePath);
                        continue;
                    }

                    try
                    {
                        // Same extension rule as removal: an entry with an extension is copied as
                        // a file and one without as a folder. A missing source is only logged.
                        if (Path.HasExtension(includeFileOrFolderSourcePath))
                        {
                            if (File.Exists(includeFileOrFolderSourcePath))
                            {
                                PatchUtility.CopyFile(includeFileOrFolderSourcePath, includeFileOrFolderTargetPath, true);
                            }
                            else
                            {
                                UnityEngine.Debug.Log("File not exist, can't copy : " + includeFileOrFolderSourcePath);
                            }
                        }
                        else
                        {
                            if (Directory.Exists(includeFileOrFolderSourcePath))
                            {
                                PatchUtility.CopyDirectory(includeFileOrFolderSourcePath, includeFileOrFolderTargetPath, true);
                            }
                            else
                            {
                                UnityEngine.Debug.Log("Folder not exist, can't copy : " + includeFileOrFolderSourcePath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.Log("Unable to copy folder/file : " + includeFileOrFolderSourcePath);
                        UnityEngine.Debug.LogException(ex);
                    }
                }
            }
            //---------------------------------------------------------------------------------------------------------
        }

        /// <summary>
        /// Downloads a single file into a folder, verifies it and moves it to the root path.
        /// </summary>
        /// <param name="downloadUrl"></param>
        /// <param name="targetFolder"></param>
        /// <param name="fileInfo"></param>
        [DebuggerHidden]
        private IEnumerator DownloadMatchingPatchFile(string downloadUrl, string targetFolder, PatchFileInfo fileInfo)
        {
            // Downloads one catalog file into a temporary folder and requires it to match the
            // catalog size and hash. It then moves the file to the same relative path under
            // rootPath and deletes the temporary folder. Every failure sets Failed, which the
            // caller picks up through CheckRetryOperation.
            string tempPath = PatchUtility.ConvertPath(targetFolder + fileInfo.filePath);
            bool pathsInside = IsPathInsideFolder(targetFolder, tempPath) && IsPathInsideFolder(this.rootPath, PatchUtility.ConvertPath(this.rootPath + fileInfo.filePath));
            if (pathsInside && PatchUtility.PathIsValid(tempPath, true) && PatchUtility.PathIsValid(targetFolder, false) && PatchUtility.CreateDirectory(PatchUtility.ConvertPath(targetFolder)))
            {
                bool failed = false;
                try
                {
                    this.PrepareDownloader();
                    this.downloadFile.OpenFileStream(tempPath);
                    this.downloadFile.OverrideReceiveContentLengthHeader(fileInfo.fileSize);
                    this.httpDownloader.UriString = downloadUrl;
                }
                catch (Exception ex)
                {
                    failed = true;
                    Debug.Log(string.Format(ResourceStrings.LookupString(-768012097), tempPath, ex.ToString()));
                }

                if (!failed)
                {
                    // Fresh trackers make the progress properties show this single download while
                    // a check is running. Only the start and end are reported: 0 of 0, then 1 of
                    // 1.
                    this.totalFiles = new ProgressTracker();
                    this.fileDownload = new ProgressTracker();

                    this.fileDownload.SetExpectedCount(0);
                    this.fileDownload.SetCurrentCount(0);

                    this.totalFiles.progressText = ResourceStrings.LookupString(-768012059) + fileInfo.filePath;
                    yield return this.httpDownloader;

                    this.fileDownload.SetExpectedCount(1);
                    this.fileDownload.SetCurrentCount(1);

                    // The expected count was overridden with the catalogued file size, so a short
                    // or long body fails the download.
                    bool sizesMatch = this.downloadFile.ContentLength == this.downloadFile.ContentReceived;
                    if (!this.httpDownloader.IsDone || this.httpDownloader.HasError || !sizesMatch)
                    {
                        failed = true;
                    }

                    string finalPath = PatchUtility.ConvertPath(this.rootPath + fileInfo.filePath);
                    // Size, hash and move are tried in that order and stop at the first failure.
                    // The temporary folder is deleted only when all three succeed.
                    if (!failed && PatchUtility.CompareFile(targetFolder, fileInfo, true) && PatchUtility.MoveFile(tempPath, finalPath, true))
                    {
                        PatchUtility.DeleteDirectory(targetFolder);
                    }
                    else
                    {
                        this.localState = State.Failed;
                        Debug.Log(string.Format(ResourceStrings.LookupString(-768008997), downloadUrl, this.downloadFile.ContentLength, this.downloadFile.ContentReceived));
                    }
                }
            }
            else
            {
                this.localState = State.Failed;
                Debug.Log(string.Format(ResourceStrings.LookupString(-768012001), targetFolder, tempPath));
            }

            yield return null;
        }

        /// <summary>
        /// Reuses an already downloaded or existing file when it matches, else downloads it and queues it for rebuilding.
        /// </summary>
        /// <param name="queuedFile"></param>
        [DebuggerHidden]
        private IEnumerator DownloadQueue(PatchFileEntry queuedFile)
        {
            // Gets one queued file from the cheapest source available. It tries a compressed file
            // cached in the patch folder by an earlier run, then the existing file in runPath if
            // it already matches the new catalog, and only then a download. Files from the cache
            // or a download go on to rebuildQueue; a reused source file is finished here.
            this.fileDownload.SetExpectedCount(0);
            this.fileDownload.SetCurrentCount(0);

            // The target folder is created up front, and any invalid path fails the whole run.
            if (PatchUtility.PathIsValid(queuedFile.sourcePath, true) && PatchUtility.PathIsValid(queuedFile.targetPath, true) && PatchUtility.PathIsValid(queuedFile.tempPath, true) && PatchUtility.CreateDirectory(PatchUtility.ConvertPath(Path.GetDirectoryName(queuedFile.targetPath))))
            {
                bool failed = false;

                //Cached Download File--------------------------------------------------------------------
                if (!this.forceRepair && File.Exists(queuedFile.tempPath))
                {
                    this.totalFiles.progressText = string.Format(ResourceStrings.LookupString(-768009292), this.totalFiles.CurrentCount, this.totalFiles.ExpectedCount, Path.GetFileName(queuedFile.tempPath));
                    // Skipped under repair, which always downloads again. A cached file that fails
                    // its check falls through to a fresh download.
                    IEnumerator compareRoutine = this.RebuildCheckFilesInBackground(queuedFile.targetBaseFolder, queuedFile.useDelta, queuedFile.fileInfo);
                    yield return compareRoutine;

                    this.fileDownload.SetExpectedCount(1);
                    this.fileDownload.SetCurrentCount(1);
                    if (object.Equals(compareRoutine.Current, true))
                    {
                        queuedFile.needsRetry = false;
                        // totalFiles counts files obtained; overallProgress is raised only when
                        // DifferentialQueue rebuilds the file.
                        this.rebuildQueue.Enqueue(queuedFile);
                        this.totalFiles.IncreaseCount(1);
                    }
                    else
                    {
                        failed = true;
                    }
                    UnityEngine.Debug.Log(string.Format(ResourceStrings.LookupString(-768009260), queuedFile.tempPath, failed));
                }
                //Existing Source File--------------------------------------------------------------------
                else if (File.Exists(queuedFile.sourcePath))
                {
                    this.totalFiles.progressText = string.Format(ResourceStrings.LookupString(-768009292), this.totalFiles.CurrentCount, this.totalFiles.ExpectedCount, Path.GetFileName(queuedFile.sourcePath));
                    // The source file is hashed against the new catalog; a match means it already
                    // equals the new version's file.
                    IEnumerator checkRoutine = this.FileCheckInBackground(queuedFile.sourceBaseFolder, true, queuedFile.fileInfo);
                    yield return checkRoutine;

                    this.fileDownload.SetExpectedCount(1);
                    this.fileDownload.SetCurrentCount(1);
                    if (!object.Equals(checkRoutine.Current, true))
                    {
                        failed = true;
                    }
                    else if (this.isDownloadPatchingFiles)
                    {
                        // For a full copy, the unchanged file must also exist in the patch folder,
                        // so it is copied there. For a partial update it stays in runPath, and the
                        // final check skips its absence.
                        this.totalFiles.progressText = string.Format(ResourceStrings.LookupString(-768009242), this.totalFiles.CurrentCount, this.totalFiles.ExpectedCount, Path.GetFileName(queuedFile.sourcePath));
                        IEnumerator copyRoutine = this.CopyFileInBackground(queuedFile.sourcePath, queuedFile.targetPath);
                        yield return copyRoutine;

                        if (!object.Equals(copyRoutine.Current, true))
                        {
                            failed = true;
                            UnityEngine.Debug.Log(string.Format(ResourceStrings.LookupString(-768009189), queuedFile.sourcePath));
                        }
                        else
                        {
                            this.totalFiles.IncreaseCount(1);
                            this.overallProgress.IncreaseCount(1);
                        }
                    }
                    else
                    {
                        // In a partial update the untouched file in runPath already serves, so it
                        // counts as finished in both trackers.
                        this.totalFiles.IncreaseCount(1);
                        this.overallProgress.IncreaseCount(1);
                    }
                    UnityEngine.Debug.Log(string.Format(ResourceStrings.LookupString(-768009129), queuedFile.sourcePath, failed));
                }
                else
                {
                    // With neither a cache nor a source file, the only option left is a download.
                    failed = true;
                }
                //----------------------------------------------------------------------------------------

                if (failed)
                {
                    bool skipFile = false;
                    yield return null;

                    this.fileDownload.SetExpectedCount(0);
                    this.fileDownload.SetCurrentCount(0);
                    try
                    {
                        this.PrepareDownloader();
                        this.downloadFile.OpenFileStream(queuedFile.tempPath);
                        // The expected length is set to the catalog's compressed size, or its
                        // compressed delta size for a delta download, so a body of any other
                        // length fails the size test below.
                        this.downloadFile.OverrideReceiveContentLengthHeader(!queuedFile.useDelta ? queuedFile.fileInfo.fileSizeComp : queuedFile.fileInfo.fileSizeCompDiff);
                        this.httpDownloader.UriString = queuedFile.downloadUrl;
                    }
                    catch (Exception ex)
                    {
                        skipFile = true;
                        Debug.Log(string.Format(ResourceStrings.LookupString(-768009092), queuedFile.tempPath, ex.ToString()));
                    }

                    if (skipFile == false)
                    {
                        this.totalFiles.progressText = string.Format(ResourceStrings.LookupString(-768009030), this.totalFiles.CurrentCount, this.totalFiles.ExpectedCount, Path.GetFileName(queuedFile.tempPath));
                        yield return this.httpDownloader;

                        bool sizesMatch = this.downloadFile.ContentLength == this.downloadFile.ContentReceived;
                        if (!this.httpDownloader.IsDone || this.httpDownloader.HasError || !sizesMatch)
                        {
                            skipFile = true;
                        }

                        // A first body of the wrong length re-queues the entry, because needsRetry
                        // is still false, and then needsRetry is set; a second mismatch is not
                        // re-queued. An HTTP error is never re-queued, so that file is missing at
                        // the final hash check and the run fails.
                        if (!this.httpDownloader.HasError && !sizesMatch)
                        {
                            if (!queuedFile.needsRetry)
                            {
                                this.downloadQueue.Enqueue(queuedFile); //Retry the download once.
                            }
                            Debug.Log(string.Format(ResourceStrings.LookupString(-768008997), queuedFile.downloadUrl, this.downloadFile.ContentLength, this.downloadFile.ContentReceived));
                        }

                        if (skipFile == true)
                        {
                            queuedFile.needsRetry = true;
                        }
                        else
                        {
                            queuedFile.needsRetry = false;
                            // Only a complete download goes on to be rebuilt.
                            this.rebuildQueue.Enqueue(queuedFile);
                            this.totalFiles.IncreaseCount(1);
                        }
                    }

                    // A RoutineWait of 0.6 follows every download attempt before the routine ends.
                    yield return new RoutineWait(0.6f);
                }
            }
            else
            {
                this.localState = State.Failed;
                Debug.Log(string.Format(ResourceStrings.LookupString(-768008907), queuedFile.sourcePath, queuedFile.targetPath, queuedFile.tempPath));
            }

            yield return null;
        }

        /// <summary>
        /// Decompresses a downloaded file on a worker thread and applies the differential if needed.
        /// </summary>
        /// <param name="queuedFile"></param>
        /// <returns></returns>
        [DebuggerHidden]
        private IEnumerator DifferentialQueue(PatchFileEntry queuedFile)
        {
            // Rebuilds one downloaded file on the thread pool. A missing compressed file is only
            // logged, which leaves the target absent for the final hash check.
            if (File.Exists(queuedFile.tempPath))
            {
                object[] taskArgs = new object[5];
                taskArgs[0] = queuedFile.useDelta;
                taskArgs[1] = queuedFile.sourcePath;
                taskArgs[2] = queuedFile.tempPath;
                taskArgs[3] = queuedFile.targetPath;
                taskArgs[4] = false;
                this.overallProgress.progressText = string.Format(ResourceStrings.LookupString(-768008411), this.totalFiles.CurrentCount, this.totalFiles.ExpectedCount, Path.GetFileName(queuedFile.tempPath));
                UThreadPools.UThreadTask task = new UThreadPools.UThreadTask(this.DifferentialThread, taskArgs);
                UThreadPools.UThreadPooling.AddTask(100, task);
                while (task.IsExecuting)
                {
                    yield return null;
                }

                // The first failure re-queues the entry, because failedOnce is still false, and
                // then sets failedOnce; a second failure is not re-queued. Success clears the flag
                // and counts the file in overallProgress.
                if (!object.Equals(taskArgs[4], true))
                {
                    UnityEngine.Debug.Log(ResourceStrings.LookupString(-768008384) + queuedFile.tempPath);
                    if (!queuedFile.failedOnce)
                    {
                        this.rebuildQueue.Enqueue(queuedFile); //Retry once
                    }
                    queuedFile.failedOnce = true;
                }
                else
                {
                    queuedFile.failedOnce = false;
                    this.overallProgress.IncreaseCount(1);
                }

                task.Clear();
            }
            else
            {
                queuedFile.failedOnce = true;
                UnityEngine.Debug.Log(ResourceStrings.LookupString(-768008298) + queuedFile.tempPath);
            }

            yield return null;
        }
    }
}
