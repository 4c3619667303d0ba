/*
 * Keeps the settings of a patch project and derives from them the folder paths used to build,
 * diff, test and release launcher and application versions. Most path getters join rootOutputPath,
 * a data folder name and a version directory name taken from infoContainer, then pass the result
 * through PatchUtility.ConvertPath. The Previous getters return an empty string when infoContainer
 * reports a first patch, so callers must check for it. Create makes a fresh project in memory.
 * SaveNewProject lays out the folder tree and writes the project and info container files.
 * TryOpenProject reads a project back and accepts it only when its info container validates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Custom.Patcher
{
	// launcher è l'exe per lanciare l'application
	// application contiene i file effettivi del gioco
	// project contiene solamente la configurazione del progetto
		public class PatchProject
		{
		public const string selfPatcherExePath = "CustomPatcher/Editor/SelfPatchCleaner/jalrato.exe";
		public bool autoSave = true;
		/// <summary>
		/// When true, GetReleasePath puts the release under a folder named after the current
		/// application version instead of one fixed release folder.
		/// </summary>
		public bool useFullRelease = false;
		public bool useAutoReplaceURL = false;
		/// <summary>
		/// When true, CreateNewBuildDirectory skips the delta folder for the application. Note the
		/// launcher counterpart below defaults to true, while this one defaults to false.
		/// </summary>
		public bool updateFullFilesOnlyApplication = false;
		/// <summary>
		/// Version-based getters dereference this, so it must be set (by Create or by
		/// TryOpenProject) before they are called. TryOpenProject requires it to come back non-null
		/// and valid from the project file, and SaveInfoContainer also writes it to a file of its
		/// own.
		/// </summary>
		public PatchInfo.InfoContainer infoContainer = null;
		/// <summary>
		/// Root of every path below: the project file and info container file sit directly in it,
		/// with the launcher, application and release folders beneath.
		/// </summary>
		public string rootOutputPath = "C:/Temp/TestCustomPatcher";
		public string launcherDataFolderName = "Launcher";
		public string applicationDataFolderName = "Application";
		public string buildFolderName = "Build";
		public string releaseFolderName = "Release";
		public string mainURL1 = "http://localhost:50000/";
		public string mainURL2 = "http://localhost:50000/";
		public string rootFolderName = "RootFolder";
		public string applicationFolderName = "application";
		public string dataFolderNameLauncher = "ZennotiaLauncher_Data";
		public string executableNameLauncher = "ZennotiaLauncher";
		public string dataFolderNameApplication = "ZennotiaGame_Data";
		public string executableNameApplication = "ZennotiaGame";
		public bool updateFullFilesOnlyLauncher = true;
		public List<string> includeFilesFoldersLauncher = new List<string>();
		public List<string> removeFilesFoldersLauncher = new List<string>();
		public List<string> includeFilesFoldersApplication = new List<string>();
		public List<string> removeFilesFoldersApplication = new List<string>();
		/// <summary>
		/// buildFolderName and the version directory name are joined with no slash between them. So
		/// the full build of a version is a sibling of that version's folder under the launcher
		/// folder, and its name is the version name prefixed by buildFolderName.
		/// </summary>
		public string GetLauncherPreviousVersionBuildPath()
		{
			return infoContainer.IsFirstLauncherPatch ? string.Empty : PatchUtility.ConvertPath(rootOutputPath + "/" + launcherDataFolderName + "/" + buildFolderName + PatchUtility.GetDirectoryVersionName(infoContainer.GetLastLauncherVersionNumber()));
		}
		public string GetLauncherNewVersionBuildPath()
		{
			return PatchUtility.ConvertPath(rootOutputPath + "/" + launcherDataFolderName + "/" + buildFolderName + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentLauncherVersionNumber()));
		}
		/// <summary>
		/// Folder holding the files of the current launcher version: it contains the delta
		/// subfolder and the version info file.
		/// </summary>
		public string GetLauncherNewVersionPath()
		{
			return PatchUtility.ConvertPath(rootOutputPath + "/" + launcherDataFolderName + "/" + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentLauncherVersionNumber()));
		}
		public string GetLauncherPreviousVersionPath()
		{
			return infoContainer.IsFirstLauncherPatch ? string.Empty : PatchUtility.ConvertPath(rootOutputPath + "/" + launcherDataFolderName + "/" + PatchUtility.GetDirectoryVersionName(infoContainer.GetLastLauncherVersionNumber()));
		}
		public string GetLauncherNewVersionDiffPath()
		{
			return PatchUtility.ConvertPath(GetLauncherNewVersionPath() + "/" + PatchInfo.deltaFolderName);
		}

		/// <summary>
		/// Mirrors the launcher getters, with applicationDataFolderName and the application version
		/// numbers in their place.
		/// </summary>
		public string GetApplicationPreviousVersionBuildPath()
		{
			return infoContainer.IsFirstApplicationPatch ? string.Empty : PatchUtility.ConvertPath(rootOutputPath + "/" + applicationDataFolderName + "/" + buildFolderName + PatchUtility.GetDirectoryVersionName(infoContainer.GetLastApplicationVersionNumber()));
		}
		public string GetApplicationNewVersionBuildPath()
		{
			return PatchUtility.ConvertPath(rootOutputPath + "/" + applicationDataFolderName + "/" + buildFolderName + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentApplicationVersionNumber()));
		}
		public string GetApplicationNewVersionPath()
		{
			return PatchUtility.ConvertPath(rootOutputPath + "/" + applicationDataFolderName + "/" + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentApplicationVersionNumber()));
		}
		public string GetApplicationPreviousVersionPath()
		{
			return infoContainer.IsFirstApplicationPatch ? string.Empty : PatchUtility.ConvertPath(rootOutputPath + "/" + applicationDataFolderName + "/" + PatchUtility.GetDirectoryVersionName(infoContainer.GetLastApplicationVersionNumber()));
		}
		public string GetApplicationNewVersionDiffPath()
		{
			return PatchUtility.ConvertPath(GetApplicationNewVersionPath() + "/" + PatchInfo.deltaFolderName);
		}
		public string GetProjectFilePath()
		{
			return PatchUtility.ConvertPath(rootOutputPath + "/" + PatchInfo.projectFileName);
		}
		public string GetNewPatchVersionInfoFilePath(bool isLauncher)
		{
			// Selects the version info file inside the current launcher or application version
			// folder.
			return isLauncher ? PatchUtility.ConvertPath(GetLauncherNewVersionPath() + "/" + PatchInfo.versionFileName) : PatchUtility.ConvertPath(GetApplicationNewVersionPath() + "/" + PatchInfo.versionFileName);
		}
		public string GetTestPatchesRootPath(bool isLauncher)
		{
			// Test output goes under a fixed test folder in the launcher or application data
			// folder, independent of any version, so no infoContainer is needed here.
			return isLauncher ? PatchUtility.ConvertPath(rootOutputPath + "/" + launcherDataFolderName + "/" + PatchInfo.testFolderName) : PatchUtility.ConvertPath(rootOutputPath + "/" + applicationDataFolderName + "/" + PatchInfo.testFolderName);
		}
		public string GetReleasePath()
		{
			// The versioned variant always uses the current application version number, together
			// with the release prefix. Either variant ends in rootFolderName.
			return useFullRelease ? PatchUtility.ConvertPath(rootOutputPath + "/" + releaseFolderName + "/" + PatchInfo.releaseVersionFolderPrefix + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentApplicationVersionNumber()) + "/" + rootFolderName) : PatchUtility.ConvertPath(rootOutputPath + "/" + releaseFolderName + "/" + rootFolderName);
		}
		public bool AlreadyContainsNewProject()
		{
			// Checks the same file that GetProjectFilePath names, and only for existence; its
			// contents are not read.
			return File.Exists(PatchUtility.ConvertPath(rootOutputPath + "/" + PatchInfo.projectFileName));
		}

		/// <summary>
		/// Creates the build folder and the version folder for the current launcher or application
		/// version, plus the delta folder unless that side updates full files only.
		/// Directory.CreateDirectory does nothing for folders that already exist, so repeat calls
		/// are harmless. It returns false when the root fails PatchUtility.PathIsValid or when any
		/// step throws.
		/// </summary>
		public bool CreateNewBuildDirectory(bool isLauncher)
		{
			try
			{
				var rootPath = PatchUtility.ConvertPath(rootOutputPath);
				if (PatchUtility.PathIsValid(rootPath, false))
				{
					if (isLauncher)
					{
						System.IO.Directory.CreateDirectory(GetLauncherNewVersionBuildPath());
						System.IO.Directory.CreateDirectory(GetLauncherNewVersionPath());
						if (!updateFullFilesOnlyLauncher)
						{
							System.IO.Directory.CreateDirectory(GetLauncherNewVersionDiffPath());
						}
						Debug.Log("InfoContainer saved:" + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentLauncherVersionNumber()));
					}
					else
					{
						System.IO.Directory.CreateDirectory(GetApplicationNewVersionBuildPath());
						System.IO.Directory.CreateDirectory(GetApplicationNewVersionPath());
						if (!updateFullFilesOnlyApplication)
						{
							System.IO.Directory.CreateDirectory(GetApplicationNewVersionDiffPath());
						}
						Debug.Log("InfoContainer saved:" + PatchUtility.GetDirectoryVersionName(infoContainer.GetCurrentApplicationVersionNumber()));
					}
					return true;
				}
				Debug.Log("Project not saved the @rootOutputPath is not valid:" + rootOutputPath);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return false;
		}

		/// <summary>
		/// Order matters: the root and its launcher, application and release folders come first,
		/// then the current version folders for both sides, then the project file, then the info
		/// container file.
		/// </summary>
		public bool SaveNewProject()
		{
			try
			{
				var rootPath = PatchUtility.ConvertPath(rootOutputPath);
				if (PatchUtility.PathIsValid(rootPath, false))
				{
					System.IO.Directory.CreateDirectory(rootPath);
					System.IO.Directory.CreateDirectory(PatchUtility.ConvertPath(rootPath + "/" + launcherDataFolderName));
					System.IO.Directory.CreateDirectory(PatchUtility.ConvertPath(rootPath + "/" + applicationDataFolderName));
					System.IO.Directory.CreateDirectory(PatchUtility.ConvertPath(rootPath + "/" + releaseFolderName));
					CreateNewBuildDirectory(true);
					CreateNewBuildDirectory(false);
					SaveProject();
					SaveInfoContainer();
					return true;
				}
				Debug.Log("Project not saved the @rootOutputPath is not valid:" + rootOutputPath);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return false;
		}
		public bool SaveProject()
		{
			try
			{
				var filePath = GetProjectFilePath();
				if (PatchUtility.PathIsValid(filePath, true))
				{
					// Serializes the whole project object, settings and infoContainer field alike,
					// into the project file.
					JsonHelper.WriteToJson(filePath, false, false, true, this);
					Debug.Log("Project saved in path:" + filePath);
					return true;
				}
				Debug.Log("Project not saved the @rootOutputPath is not valid:" + rootOutputPath);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return false;
		}

		/// <summary>
		/// Writes only infoContainer, to its own file at the root. A null container logs an error
		/// and returns false.
		/// </summary>
		public bool SaveInfoContainer()
		{
			try
			{
				var rootPath = PatchUtility.ConvertPath(rootOutputPath);
				if (PatchUtility.PathIsValid(rootPath, false))
				{
					if (infoContainer != null)
					{
						var filePath = PatchUtility.ConvertPath(rootPath + "/" + PatchInfo.infoContainerFileName);
						JsonHelper.WriteToJson(filePath, false, false, true, infoContainer);
						Debug.Log("InfoContainer saved in path:" + filePath);
						return true;
					}
					Debug.LogError("InfoContainer is null use function Create to generate it");
				}
				else
				{
					Debug.Log("Project not saved the @rootOutputPath is not valid:" + rootOutputPath);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return false;
		}

		public static PatchProject Create()
		{
			PatchProject patchProject = new PatchProject();
			patchProject.infoContainer = new PatchInfo.InfoContainer();
			patchProject.infoContainer.launcherVersionList = new string[] { "1.0.0.0" };
			patchProject.infoContainer.applicationVersionList = new string[] { "1.0.0.0" };
			return patchProject;
		}
		/// <summary>
		/// On every failure path (missing file, a read that yields no PatchProject, a null or
		/// invalid info container, or an exception) the out value is set to null before false is
		/// returned.
		/// </summary>
		public static bool TryOpenProject(string filePath, out PatchProject patchProject)
		{
			try
			{
				if (File.Exists(filePath))
				{
					patchProject = JsonHelper.ReadFromJsonFile(filePath, false, typeof(PatchProject)) as PatchProject;
					if (patchProject != null)
					{
						if (patchProject.infoContainer != null && patchProject.infoContainer.Validate())
						{
							Debug.Log("PatchApplicationInfo opened from path:" + filePath);
							return true;
						}
						Debug.LogError("infoContainer is invalid");
					}
				}
				else
				{
					Debug.Log("Project not exist in path:" + filePath);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			patchProject = null;
			return false;
		}
	}
}
