using System.Collections;
using System.IO;
using System.Collections.Generic;
using Custom.Coroutines;
using Custom.Diagnostics;
using UnityEngine;
using System.Diagnostics;


namespace Custom.Patcher
{
	public class PatchManager
	{
		private PatchInfo patchInfo;
		private PatchHandler launcherUpdate;
		private PatchHandler backupApplicationUpdate;
		private PatchHandler applicationUpdate;
		private PatchHandler loadedApplicationHandler;
		private PatchHandler updateOperation;

		private System.Action OnLauncherRestart;
		private bool didServerErrorRetry = false;
		private bool isCheckingForUpdates = false;
		private string launcherVersionText = string.Empty;
		private string gamePatchNotes = string.Empty;
		private Dictionary<string, string> patchNoteCache = new Dictionary<string, string>();
		private bool canGetPatchNotes = true;

		public string LauncherVersionText { get { return launcherVersionText; } }
		public string GamePatchNotes { get { return gamePatchNotes; } }
		public bool IsRetrievingInfo { get { return patchInfo.IsRetrievingInfo; } }
		public bool RetrievedInfo { get { return patchInfo.RetrievedInfo; } }
		public PatchInfo.InfoContainer VersionInfo { get { return patchInfo.VersionInfo; } }
		
		private static string[] forceApplicationFilesHashCheck = new string[]
		{
			ResourceStrings.LookupString(-768010958),
		};

		public PatchHandler.State PatchOperation { get { return updateOperation == null ? PatchHandler.State.CheckingForUpdates : updateOperation.PatchState; } }
		public int PatchFailCount { get { return updateOperation == null ? 0 : updateOperation.PatchOperationFailCount; } }
		public string CopyDownloadProgressText { get { return updateOperation == null ? string.Empty : updateOperation.CopyDownloadProgressText; } }
		public float DownloadProgress { get { return updateOperation == null ? 0.0f : updateOperation.DownloadProgress; } }
		public float OverallProgress { get { return updateOperation == null ? 0.0f : updateOperation.OverallProgress; } }

		public PatchManager()
		{
			patchInfo = new PatchInfo();
			#if !UNITY_EDITOR
			Bootstrap.CheckSignature();
			#endif
		}

		public PatchManager(System.Action OnLauncherRestart) : this()
		{
			this.OnLauncherRestart = OnLauncherRestart;
		}

		private void FinalInit(bool repair, bool useCoroutine)
		{
			if(useCoroutine == true)
			{
				Custom.Coroutines.Coroutines.Start(FinalInit(), Custom.Coroutines.Coroutines.UpdateType.UpdateLoopSlow);
			}
			else if(repair == false)
			{
				if(backupApplicationUpdate != null)
				{
					GetNotes(backupApplicationUpdate);
				}
			}
		}

		private IEnumerator FinalInit()
		{
			yield return new RoutineWait(1.0f);

			StartCheckForUpdates(false);
		}

		public bool StartGame()
		{
			return StartGame(string.Empty);
		}

		public bool StartGame(string arguments)
		{
			bool result = false;
			if(isCheckingForUpdates == false && updateOperation != null && updateOperation.IsRunning == false)
			{
				if(updateOperation.PatchState == PatchHandler.State.Ready)
				{
					if(patchInfo.RetrievedInfo == true)
					{
						if(backupApplicationUpdate != null && backupApplicationUpdate.HasApplicationPatchInfo == true)
						{
							result = RunGameApplication(backupApplicationUpdate.GetExePath(), arguments);
						}
					}
					else if(applicationUpdate != null && applicationUpdate.HasApplicationPatchInfo == true)
					{
						result = RunGameApplication(applicationUpdate.GetExePath(), arguments);
					}
				}
			}

			return result;
		}

		private bool RunGameApplication(string exePath, string arguments)
		{
			if(File.Exists(exePath) == true && PatchUtility.IsProgramRunning(new string[] { exePath }) == false)
			{
				if(string.IsNullOrEmpty(arguments) == false)
				{
					Process.Start(exePath, arguments);
				}
				else
				{
					Process.Start(exePath);
				}
				return true;
			}

			return false;
		}

		public void StartCheckForUpdates(bool repair = false)
		{
			if(isCheckingForUpdates == true) { return; }
			if(updateOperation != null && updateOperation.IsRunning == true) { return; }
			isCheckingForUpdates = true;

			Custom.Coroutines.Coroutines.Start(CheckForUpdatesRoutine(repair), Custom.Coroutines.Coroutines.UpdateType.UpdateLoopSlow);
		}

		public void StartPatching()
		{
			if(updateOperation == null || updateOperation.IsRunning == true || updateOperation.PatchState != PatchHandler.State.UpdateAvailable) { return; }
			Custom.Coroutines.Coroutines.Start(updateOperation.StartPatching(), Custom.Coroutines.Coroutines.UpdateType.UpdateLoopSlow);
		}

		public void RestartLauncher()
		{
			if(launcherUpdate == null || launcherUpdate.IsRunning == true || launcherUpdate.HasApplicationPatchInfo == false) { return; }

			if(launcherUpdate.PatchState == PatchHandler.State.NeedRestartLauncher)
			{
				launcherUpdate.FinalizePatch();
			}
		}

		public bool FinalizeApplication()
		{
			bool result = false;
			if(backupApplicationUpdate == null || backupApplicationUpdate.IsRunning == true || backupApplicationUpdate.HasApplicationPatchInfo == false) { return result; }

			if(backupApplicationUpdate.PatchState == PatchHandler.State.NeedCloseApplication)
			{
				result = backupApplicationUpdate.FinalizePatch();
			}

			return result;
		}

		public void Cancel()
		{
			if(updateOperation == null || updateOperation.IsRunning == false) { return; }
			updateOperation.Cancel();
		}

		private IEnumerator CheckForUpdatesRoutine(bool repair)
		{
			yield return null; // Second frame.

			if(patchInfo.RetrievedInfo == false || didServerErrorRetry == true)
			{
				yield return patchInfo.GetInfo();
				didServerErrorRetry = false;
			}

			if(patchInfo.RetrievedInfo == true)
			{
				if(launcherUpdate == null)
				{
					launcherUpdate = new PatchHandler(true, string.Empty, patchInfo.VersionInfo);
					launcherUpdate.SetOnRestartLauncher(OnLauncherRestart);
					updateOperation = launcherUpdate;
				}
				else
				{
					updateOperation = launcherUpdate;
				}
				
				yield return updateOperation.StartCheckForUpdates(repair);

				launcherVersionText = PatchUtility.GetDirectoryVersionName(updateOperation.CurrentVersionNumber);

				// Start Application Patcher
				if(launcherUpdate.PatchState == PatchHandler.State.Ready)
				{
					if(backupApplicationUpdate == null)
					{
						backupApplicationUpdate = new PatchHandler(false, launcherUpdate.ApplicationInfo.applicationFolderName, patchInfo.VersionInfo);
						backupApplicationUpdate.SetOnPatchFinalized(FinalInit);
						backupApplicationUpdate.SetForceHashCheckFilesApplication(forceApplicationFilesHashCheck);
						updateOperation = backupApplicationUpdate;
					}
					else
					{
						updateOperation = backupApplicationUpdate;
					}

					yield return updateOperation.StartCheckForUpdates(repair);
					// end of Application Patcher

					if(updateOperation.HasLocalVersionNumber == true)
					{
						GetNotes(updateOperation);
					}
					else
					{
						GetNotes(patchInfo.VersionInfo.GetCurrentApplicationVersionNumber());
					}
				}
				else
				{
					gamePatchNotes = "Patch Failed";
				}
			}
			else
			{
				loadedApplicationHandler = new PatchHandler(true, string.Empty);
				updateOperation = loadedApplicationHandler;
				gamePatchNotes = "A network connection was not detected.";

				if(loadedApplicationHandler.HasApplicationPatchInfo == true)
				{
					launcherVersionText = PatchUtility.GetDirectoryVersionName(updateOperation.CurrentVersionNumber);
					applicationUpdate = new PatchHandler(false, loadedApplicationHandler.ApplicationInfo.applicationFolderName);
					updateOperation = applicationUpdate;
				}
			}

			isCheckingForUpdates = false;
			yield break;
		}


		#region Game Patch Notes
		public string[] GetNotesVersionList()
		{
			string[] notesVersionList = null;
			if(canGetPatchNotes == true && patchInfo.RetrievedInfo == true)
			{
				notesVersionList = patchInfo.VersionInfo.GetIncrementalVersions(false);
			}

			return notesVersionList;
		}

		public void GetNotes(string version)
		{
			if(canGetPatchNotes == true && patchInfo.RetrievedInfo == true)
			{
				GetNotesText(version);
			}
			else {
				gamePatchNotes = "A network connection was not detected.";
			}
		}

		private void GetNotes(PatchHandler handler)
		{
			if(canGetPatchNotes == true && handler.HasApplicationPatchInfo == true)
			{
				GetNotesText(handler.CurrentVersionNumber);
			}
			else {
				gamePatchNotes = "A network connection was not detected.";
			}
		}

		private void GetNotesText(string version)
		{
			if(canGetPatchNotes == false || string.IsNullOrEmpty(version) == true) { gamePatchNotes = "A network connection was not detected."; return; }
			
			if(patchNoteCache.ContainsKey(version) == false)
			{
				if(Custom.Coroutines.Coroutines.Contains<PatchManager>(ResourceStrings.LookupString(-768010968), this, Custom.Coroutines.Coroutines.UpdateType.UpdateLoopSlow) == false)
				{
					string patchNotesUrl = patchInfo.VersionInfo.GetDownloadLinkVersionFolder(false, version) + "/" + "patchNotes.txt";
					Custom.Coroutines.Coroutines.Start<PatchManager>(ResourceStrings.LookupString(-768010968), this, StartGetInfo(version, patchNotesUrl), Custom.Coroutines.Coroutines.UpdateType.UpdateLoopSlow);
				}
			}
			else
			{
				gamePatchNotes = patchNoteCache[version];
			}
		}

		private IEnumerator StartGetInfo(string version, string downLoadUrl)
		{
			RoutineHttpRequest request = new RoutineHttpRequest(downLoadUrl);
			request.Timeout = 4; // 4 Second Timeout
			request.ReadWriteTimeout = 4; // 4 Second Timeout
			request.RequestTryCount = 2; // Two Tries
			yield return request;

			string resultStr;
			if(request.IsDone == true && request.HasError == false &&
				request.TryReadString(ResourceStrings.LookupString(-768010098), out resultStr) == true && resultStr != null && resultStr.Length > 10)
			{
				if(patchNoteCache.ContainsKey(version) == false) {
					patchNoteCache.Add(version, resultStr);
				}
				else {
					patchNoteCache[version] = resultStr;
				}

				gamePatchNotes = resultStr;
			}
			else {
				gamePatchNotes = "A network connection was not detected.";
			}
		}
		#endregion
		
		#region Path Info
		public IEnumerator StartGetInfo(string downLoadUrl, System.Action<string> callback)
		{
			RoutineHttpRequest request = new RoutineHttpRequest(downLoadUrl);
			request.Timeout = 4; // 4 Second Timeout
			request.ReadWriteTimeout = 4; // 4 Second Timeout
			request.RequestTryCount = 2; // Two Tries
			yield return request;
			
			if(request.IsDone == true && request.HasError == false)
			{
				string resultStr;
				if(request.TryReadString(ResourceStrings.LookupString(-768010098), out resultStr) == true && resultStr != null && resultStr.Length > 0)
				{
					callback(resultStr);
				}
			}
			
			yield return new RoutineWait(1.0f);
		}
		#endregion
	}
}
