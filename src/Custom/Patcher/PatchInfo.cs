/*
 * Downloads a JSON version manifest over HTTP in a coroutine, parses it into an InfoContainer and
 * checks it with Validate. Callers start GetInfo, poll IsRetrievingInfo and RetrievedInfo, then
 * read VersionInfo. InfoContainer keeps the launcher and application version lists with the
 * current version last. It picks the next version to patch to, either one step ahead or straight
 * to the newest, and builds download folder URLs from the base URLs.
 */
using System.Collections;
using Custom.Coroutines;
using UnityEngine;


namespace Custom.Patcher
{
	public class PatchInfo
	{
		public PatchInfo() {}
		public const string projectFileName = PatchConst.filePatchProjectName;
		public const string versionFileName = PatchConst.fileVersionName;
		public const string infoContainerFileName = PatchConst.filePatchInfoName;
		public const string deltaFolderName = PatchConst.versionDiffFolderName;
		// The builder writes compressed files with ".zip" and deltas with ".diff" before it.
		public const string compressionExtension = ".zip";
		public const string deltaFolderPostfix = ".diff";
		public const string testFolderName = "Test";
		public const string releaseVersionFolderPrefix = "Release";
		private InfoContainer infoContainer;
		private bool lastRetrievedInfo = false;
		/// <summary>
		/// Starts true, so IsRetrievingInfo reports true even before GetInfo has run;
		/// lastRetrievedInfo stays false until a manifest both parses and validates.
		/// </summary>
		private bool isRetrievingInfo = true;

		public bool RetrievedInfo { get { return lastRetrievedInfo; } }
		public bool IsRetrievingInfo { get { return isRetrievingInfo; } }
		public InfoContainer VersionInfo { get { return infoContainer; } }

		public IEnumerator GetInfo()
		{
			isRetrievingInfo = true;
			lastRetrievedInfo = false;

			bool useTestUrl = true;
			int requestUrlCount = 0;
			string downLoadUrl = ResourceStrings.LookupString(-768011423);

			RoutineHttpRequest httpRequestVersionList = new RoutineHttpRequest(downLoadUrl);
			httpRequestVersionList.Timeout = 4; // 4 Second Timeout

			// At most two attempts are made. A finished request without error leaves the loop; any
			// other outcome waits one second, prepares the request again and counts one attempt.
			while(requestUrlCount < 2)
			{
				yield return httpRequestVersionList;

				// This branch always breaks out, even when reading, parsing or validation fails,
				// so a malformed manifest is not retried; only a request error or an unfinished
				// request leads to another attempt.
				if(httpRequestVersionList.IsDone && httpRequestVersionList.HasError == false)
				{
					string resultStr;
					if (httpRequestVersionList.TryReadString(ResourceStrings.LookupString(-768010098), out resultStr) == true)
					{
						infoContainer = JsonHelper.ReadFromJson(ref resultStr, false, typeof(InfoContainer)) as InfoContainer;
						if(infoContainer != null)
						{
							if(infoContainer.Validate() == true) {
								lastRetrievedInfo = true;
							} else {
								Debug.Log("Empty value: " + downLoadUrl);
							}
						}
						else
						{
							Debug.Log("Could not find patch info in request! " + downLoadUrl);
						}
					}
					break;
				}
				else
				{
					yield return new RoutineWait(1.0f);

					// A finished request object is reset and reused, while one still pending is
					// replaced by a new request.
					if(httpRequestVersionList.IsDone)
					{
						httpRequestVersionList.Reset();
					}
					else
					{
						httpRequestVersionList = new RoutineHttpRequest(ResourceStrings.LookupString(-768011423));
					}

					useTestUrl = !useTestUrl;
					downLoadUrl = useTestUrl ? ResourceStrings.LookupString(-768011423) : ResourceStrings.LookupString(-768011423);

					httpRequestVersionList.UriString = downLoadUrl;

					++requestUrlCount;
					yield return null;
				}
			}

			isRetrievingInfo = false;
			// The last value yielded is the success flag, and IsRetrievingInfo is already false
			// when it is yielded.
			yield return lastRetrievedInfo;
		}

		public class InfoContainer
		{
			public string[] launcherVersionList;
			public string[] applicationVersionList;
			public string launcherDownloadBaseURL = ResourceStrings.LookupString(-768011261);
			public string applicationDownloadBaseURL = ResourceStrings.LookupString(-768011199);
			/// <summary>
			/// Only versions within this many steps of the newest are patched one step at a time;
			/// older installs jump straight to the newest version.
			/// </summary>
			public int maxIncrementalPatches 		= 5; // Set max number of files to retrieve

			/// <summary>
			/// These and the First* properties index the arrays directly, so they throw if a list
			/// is null or empty; check Validate first.
			/// </summary>
			public bool IsFirstLauncherPatch { get { return launcherVersionList.Length == 1; } }
			public bool IsFirstApplicationPatch { get { return applicationVersionList.Length == 1; } }
			public string FirstLauncherVersion { 
				get { return launcherVersionList[0]; }
				set { launcherVersionList[0] = value; }
			}

			public string FirstApplicationVersion { 
				get { return applicationVersionList[0]; }
				set { applicationVersionList[0] = value; }
			}

			public bool Validate()
			{
				bool overallResult = false;

				if(launcherVersionList != null && launcherVersionList.Length > 0 &&
					applicationVersionList != null && applicationVersionList.Length > 0) {
					overallResult = true;
				}

				return overallResult;
			}

			public string GetLastLauncherVersionNumber() { return GetVersionNumber(launcherVersionList, 1); }
			public string GetCurrentLauncherVersionNumber() { return GetVersionNumber(launcherVersionList, 0); }
			public void AddLauncherVersionNumber(string versionNumber) { AddVersionNumber(versionNumber, ref launcherVersionList); }

			public string GetLastApplicationVersionNumber() { return GetVersionNumber(applicationVersionList, 1); }
			public string GetCurrentApplicationVersionNumber() { return GetVersionNumber(applicationVersionList, 0); }
			public void AddApplicationVersionNumber(string versionNumber) { AddVersionNumber(versionNumber, ref applicationVersionList); }

			/// <summary>
			/// Counts back from the end of the list: number 0 gives the last entry and 1 the one
			/// before. For {a,b,c} with number 1, lastPos 3 gives list[3-2] = b. A one-entry list
			/// falls back to list[0], and a null or empty list returns the looked-up default.
			/// </summary>
			private string GetVersionNumber(string[] list, int number)
			{
				string text = ResourceStrings.LookupString(-768011964);
				if(list != null && list.Length > 0)
				{
					int lastPos = list.Length;

					if(lastPos > number)
					{
						text = list[lastPos - (number + 1)]; 
					}
					else
					{
						text = list[0]; 
					}
				}

				return text;
			}

			private bool Contains(string versionNumber, string[] versions)
			{
				if(versions == null) { return false; }
				return System.Array.IndexOf(versions, versionNumber) >= 0;
			}

			/// <summary>
			/// The list is passed by ref because Array.Resize replaces the array. A duplicate is
			/// not added, and a null list is left null.
			/// </summary>
			private void AddVersionNumber(string versionNumber, ref string[] versions)
			{
				if(versions == null) { return; }
				if(!Contains(versionNumber, versions))
				{
					System.Array.Resize<string>(ref versions, versions.Length + 1);
					versions[versions.Length - 1] = versionNumber;
				}
			}

			/// <summary>
			/// With maxIncrementalPatches 5 and ten versions (indices 0 to 9), the threshold is
			/// 10-6 = 4. At index 4 the result is index 5 and the step is incremental. At index 3,
			/// at the newest index 9, or when the version is not found, the result is index 9 and
			/// the step is not incremental.
			/// </summary>
			public string GetNextVersion(bool isLauncher, string currentVersion, ref bool isIncrementalVersion)
			{
				string nextVersion = currentVersion;
				string[] versionList = !isLauncher ? applicationVersionList : launcherVersionList;
				int maxLength = versionList.Length;

				int versionIndex = System.Array.IndexOf(versionList, currentVersion);
				if(versionIndex >= 0 && (versionIndex + 1) < maxLength)
				{
					if(versionIndex >= (maxLength - (maxIncrementalPatches + 1)))
					{
						nextVersion = versionList[(versionIndex + 1)];
						isIncrementalVersion = true;
					}
					else
					{
						nextVersion = versionList[(maxLength - 1)];
						isIncrementalVersion = false;
					}
				}
				else
				{
					nextVersion = versionList[(maxLength - 1)];
					isIncrementalVersion = false;
				}

				return nextVersion;
			}

			/// <summary>
			/// Returns up to maxIncrementalPatches entries, newest first. Ten versions give indices
			/// 9 down to 5, and three versions give all three. An empty list, or a limit of zero or
			/// less, returns null.
			/// </summary>
			public string[] GetIncrementalVersions(bool isLauncher)
			{
				string[] incrementalVersions = null;
				int maxPatches = maxIncrementalPatches;
				string[] versionList = !isLauncher ? applicationVersionList : launcherVersionList;
				int maxLength = versionList.Length;

				if(maxPatches > maxLength) { maxPatches = maxLength; }

				if(maxPatches > 0)
				{
					incrementalVersions = new string[maxPatches];
					int count = 0;
					for(int i = maxLength - 1; i >= 0; --i)
					{
						if(i < (maxLength - maxPatches)) { break; }

						incrementalVersions[count] = versionList[i];
						count++;
					}
				}
				// Else we can not get incremental patch list...

				return incrementalVersions;
			}

			public string GetDownloadLinkVersionFolder(bool isLauncher, string version)
			{
				return !isLauncher ? applicationDownloadBaseURL + "/" + PatchUtility.GetDirectoryVersionName(version) :
									 launcherDownloadBaseURL + "/" + PatchUtility.GetDirectoryVersionName(version);
			}

			/// <summary>
			/// Same folder as GetDownloadLinkVersionFolder with "/Diff" appended.
			/// </summary>
			public string GetDownloadLinkVersionDiffFolder(bool isLauncher, string version)
			{
				return !isLauncher ? applicationDownloadBaseURL + "/" + PatchUtility.GetDirectoryVersionName(version) + "/" + "Diff" :
					launcherDownloadBaseURL + "/" + PatchUtility.GetDirectoryVersionName(version) + "/" + "Diff";
			}
		}
	}
}
