/*
 * Builds and packages patches for a launcher and an application. A patch run first builds a
 * PatchApplicationInfo by walking the new build folder. For each file it records a root-relative
 * path, size and MD5 hash, and it chooses between whole-file replacement and a binary diff.
 * CreatePatchFiles then fills the removal list by comparing against the previous version's info
 * file, gzips every file, and writes gzipped diffs against the previous build for files that
 * changed. PrepareReleasePackage copies the files named in version info files into a fresh release
 * folder, and the comparison helpers check files on disk against recorded sizes and hashes. Each
 * file and directory wrapper at the end logs exceptions and returns false instead of throwing.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Debug = UnityEngine.Debug;


namespace Custom.Patcher
{
	/// <summary>
	/// All members are static and keep no state. Paths passed between them use '/' separators.
	/// Patch file paths are relative to a build root, such as "/Data/level0" when the root is given
	/// without a trailing slash.
	/// </summary>
	public static class PatchUtility
	{
		// Converts '\' to '/'.
		public static string ConvertPath( string path )
		{
			// Uses the char overload of Replace, so "a\b\c.txt" becomes "a/b/c.txt".
			return path.Replace('\\', '/');
		}

		// Converts '\' to '/' for URLs.
		public static string ConvertPathURL( string path )
		{
			// Gives the same result as ConvertPath, through the string overload of Replace.
			return path.Replace("\\", "/");
		}

		// Chooses if a path is too long or is invalid.( not trailed by '/' ).
		public static bool PathIsValid( string inputPath, bool containsFile )
		{
			// Stays false for null input, for input over 240 characters, and whenever
			// Path.GetDirectoryName or Path.GetFileName throws; a thrown exception is logged.
			bool validPath = false;

			try
			{
				if( inputPath != null && inputPath.Length <=240 ) // max path.
				{
					// The results are discarded; these calls are made only so that a malformed
					// path raises an exception and reaches the catch block. The file name part is
					// only checked when containsFile is true.
					Path.GetDirectoryName(inputPath);
					if ( containsFile )
					{
						Path.GetFileName(inputPath);
					}
					validPath = true;
				}
			}
			catch( Exception e )
			{
				Debug.LogException(e);
			}

			return validPath;
		}


		// Removes unnecessary numbers inside the version text.
		// This function is used to retrieve an actual version number only.
		public static string FilterVersionNumber( string version )
		{
			// Keeps only digits and dots, so "Version 1.4.2-beta" yields "1.4.2".
			return Regex.Replace(version, "[^0-9.]", string.Empty);
		}


		/// <summary>
		/// Adds "v" without filtering, so "1.4.2" becomes "v1.4.2".
		/// </summary>
		public static string GetDirectoryVersionName( string version )
		{
			return "v" + version;
		}

		/// <summary>
		/// Each entry is inputPath concatenated with one of paths and converted to '/' separators,
		/// with no separator inserted between the two parts. Duplicates collapse into one entry
		/// because a HashSet is used.
		/// </summary>
		static HashSet<string> CreatePathHashSet( string inputPath, params string[] paths )
		{
			HashSet<string> hashSet = new HashSet<string>();

			for (int i = 0; i < paths.Length; i++) 
			{
				hashSet.Add( ConvertPath( inputPath + paths[i] ));
			}

			return hashSet;
		}
		
		// Create the info struct used by patch types.
		public static PatchApplicationInfo CreateApplicationPatchInfo( bool isLauncher, PatchProject patchProject, IPatchProcessFiles processFiles, string selfPatchCleanerPath )
		{
			// ----------------------------------------------------------------------------------------------
			// Grab the required values by selecting relevant variables to either a launcher or application.
			// ----------------------------------------------------------------------------------------------

			string versionNumber = !isLauncher ? patchProject.infoContainer.GetCurrentApplicationVersionNumber() : patchProject.infoContainer.GetCurrentLauncherVersionNumber();			
			// Every value here comes from either the launcher side or the application side of
			// patchProject, depending on isLauncher.
			string directoryInputPath = !isLauncher ? patchProject.GetApplicationNewVersionBuildPath() : patchProject.GetLauncherNewVersionBuildPath();
			bool updateFilesOnly = !isLauncher ? patchProject.updateFullFilesOnlyApplication : patchProject.updateFullFilesOnlyLauncher;
			bool isFirstPatch = !isLauncher ? patchProject.infoContainer.IsFirstApplicationPatch : patchProject.infoContainer.IsFirstLauncherPatch;
			// The self patch cleaner path is passed on only for the launcher, so application info
			// never gets cleaner data.
			string cleanerPath = !isLauncher ? null : selfPatchCleanerPath;

			// Delegates to the overload below, which returns null when the chosen build folder
			// does not exist.
			return CreateApplicationPatchInfo( isFirstPatch, isLauncher, versionNumber, patchProject.executableNameLauncher, patchProject.dataFolderNameLauncher, patchProject.executableNameApplication, patchProject.dataFolderNameApplication, patchProject.rootFolderName, patchProject.applicationFolderName, cleanerPath, directoryInputPath, updateFilesOnly, processFiles );
		}



		// Create the info struct used by patch types.
		// Either creates a launcher or application info struct.
		public static PatchApplicationInfo CreateApplicationPatchInfo( bool isFirstPatch, bool isLauncher, string versionNumber, string executableNameLauncher, string dataFolderNameLauncher, string executableNameApplication, string dataFolderNameApplication, string rootFolderName, string applicationFolderName, string selfPatchCleanerPath, string directoryInputPath, bool updateFilesOnly, IPatchProcessFiles processFiles )
		{
			// ---------------------------------------------------------------
			// Check that input path exists.
			// Files and folders created are valid.
			// "ConverPath" make operations base on '/' not '\'.
			// ---------------------------------------------------------------
			
			if (  !Directory.Exists( directoryInputPath ) )
			{
				// Null is the only signal to callers that no info could be built; a missing folder
				// is logged, not thrown.
				Debug.Log ( "Path does not exists, can not create new patch info: " + directoryInputPath ); 
				return null;
			}

			PatchApplicationInfo applicationPatchInfo = new PatchApplicationInfo();
			applicationPatchInfo.versionNumber = versionNumber;
			applicationPatchInfo.rootFolderName = rootFolderName;
			applicationPatchInfo.applicationFolderName = applicationFolderName;
			applicationPatchInfo.executableNameLauncher = executableNameLauncher;
			applicationPatchInfo.dataFolderNameLauncher = dataFolderNameLauncher;
			applicationPatchInfo.executableNameApplication = executableNameApplication;
			applicationPatchInfo.dataFolderNameApplication = dataFolderNameApplication;
			applicationPatchInfo.updateFilesOnly = updateFilesOnly;
			applicationPatchInfo.isLauncher = isLauncher;
			// Starts null and is set later only for a launcher whose cleaner file can be hashed.
			applicationPatchInfo.selfPatchCleanerInfo = null;

			try 
			{
				// List of ignored paths from patching system.

				HashSet<string> ignorePaths = new HashSet<string>();

				// Without processFiles no pre-processing happens and no paths are ignored.
				if ( processFiles != null )
				{
					// Pre process all files in input directory so last minute changes happen at this state.
					// Disclaimer: DO NOT delete the provided paths inside this function, the target directories/files must be valid on all user devices.
					processFiles.CreatePatchInfoPreProcessFiles( isLauncher, directoryInputPath, !isLauncher ? applicationPatchInfo.dataFolderNameApplication : applicationPatchInfo.dataFolderNameLauncher );

					// A list of paths that will ignored by patch system.
					string[] pathsIgnore = processFiles.CreatePatchInfoIgnorePaths( isLauncher, !isLauncher ? dataFolderNameApplication : dataFolderNameLauncher );

					// Entries are matched exactly against the keys CreatePatchInfo builds, the
					// full path with the input root removed, so they must use that same form. A
					// matching folder entry skips that folder's whole subtree.
					if ( pathsIgnore != null && pathsIgnore.Length > 0  )
					{
						ignorePaths.UnionWith( pathsIgnore );


						foreach ( string path in ignorePaths )
						{
							Debug.Log ( path ); 
						}
					}
				}

				// Dictionary to store all the patch files.
				Dictionary<string,PatchFileInfo> tempDictionary = new Dictionary<string,PatchFileInfo>();

				// Recursively create all patch info.
				CreatePatchInfo( directoryInputPath, directoryInputPath, tempDictionary, ignorePaths );

				{ // Get all values from the dictionary into an array.
					// The array order follows the dictionary's enumeration, not the folder walk,
					// so no particular order should be assumed.
					PatchFileInfo[] patchFilesInfo = new PatchFileInfo[ tempDictionary.Count ];
					tempDictionary.Values.CopyTo( patchFilesInfo, 0 );
					applicationPatchInfo.patchFilesInfo = patchFilesInfo;

					for (int i = 0; i < patchFilesInfo.Length; i++) 
					{
						// With updateFilesOnly or on a first patch, every file is marked for whole
						// replacement.
						if ( updateFilesOnly || isFirstPatch )
						{
							patchFilesInfo[i].updateFileOnly = true;
						}
						else 
						{ // Files up to 20KB are always replaced whole.
							// Otherwise the 20480-byte limit decides: a 20480-byte file is
							// replaced whole, while a 20481-byte file becomes a diff candidate.
							// CreatePatchFiles may still switch a candidate to whole replacement
							// when it finds the file unchanged.
							if ( patchFilesInfo[i].fileSize <= 20480 )
							{
								patchFilesInfo[i].updateFileOnly = true;
							}
							else
							{
								patchFilesInfo[i].updateFileOnly =  false;
							}
						}						
					}


					// Get patch information from self patch cleaner
					{
						// The cleaner is recorded apart from patchFilesInfo and only for the
						// launcher. A missing or unreadable file leaves selfPatchCleanerInfo null
						// and is logged.
						if ( isLauncher && !string.IsNullOrEmpty( selfPatchCleanerPath ) )
						{
							if ( File.Exists( selfPatchCleanerPath ) )
							{
								long retFileSize;
								string retFileHash;

								if ( CalculateFileSizeAndHash( selfPatchCleanerPath, out retFileSize, out retFileHash) )
								{
									PatchFileInfo selfPatchInfo = new PatchFileInfo();
									// Only the file name is kept, placed at the root:
									// "D:/Tools/Cleaner.exe" becomes "/Cleaner.exe".
									// CreatePatchFiles later copies the cleaner to that name.
									selfPatchInfo.filePath = ConvertPath(  "/" + Path.GetFileName( selfPatchCleanerPath ) );
									selfPatchInfo.updateFileOnly = true;
									selfPatchInfo.fileSize = retFileSize;
									selfPatchInfo.fileHash = retFileHash;

									applicationPatchInfo.selfPatchCleanerInfo = selfPatchInfo;
								}
								else
								{
									Debug.Log ("ERROR: Can not retrieve self patch cleaner size or hash."); 
								}
							}
							else
							{
								Debug.Log ( "ERROR: Self patch cleaner does not exist!" ); 
							}
						}
					}
				}
			}
			catch( Exception e )
			{
				// Any exception from pre-processing or the folder walk is logged, and the partly
				// filled info is still returned rather than null.
				Debug.LogError(e);
			}

			
			return applicationPatchInfo;
		}

		
		/// <summary>
		/// Walks path depth first, files before subfolders, adding an entry for each file that is
		/// not excluded. rootPath stays the same through the recursion, so every key is relative to
		/// the top folder.
		/// </summary>
		static void CreatePatchInfo( string rootPath, string path, Dictionary<string,PatchFileInfo> returnDict, HashSet<string> pathExceptionsHash )
		{
			
			string[] files = Directory.GetFiles( path );
			
			foreach (string file in files) 
			{
				// Ensure all '\' are converted to '/'.
				string filePathConverted = ConvertPath( file );
				// Removing rootPath gives the relative key: with root "D:/Build", the file
				// "D:/Build/Data/a.bin" becomes "/Data/a.bin". This key is used by the ignore set,
				// the dictionary and the output paths in CreatePatchFiles.
				string filePath = filePathConverted.Replace( rootPath, string.Empty );
				
				// Files here and folders below are checked by their root-relative path.
				if ( pathExceptionsHash.Contains(filePath) )
				{
					continue;
				}

				// A file whose size and hash cannot be read is logged and left out, so it is not
				// part of the patch at all.
				if ( !returnDict.ContainsKey ( filePath ) )
				{
					long fileSize;
					string fileHash;

					if ( CalculateFileSizeAndHash( filePathConverted, out fileSize, out fileHash ) )
					{
						PatchFileInfo fileInfo = new PatchFileInfo();
						fileInfo.filePath = filePath;
						fileInfo.fileSize = fileSize;
						fileInfo.fileHash = fileHash;
						
						returnDict.Add ( filePath, fileInfo );
					}
					else
					{
						Debug.LogError ( "ERROR: Can not retrieve file size and hash: " + filePath );
					}
				}
				else
				{
					// On a duplicate key the first entry is kept.
					Debug.LogError ( "ERROR: File already exists, this should not happend:" + filePath );
				}
			}
			
			string[] directories = Directory.GetDirectories( path );
			
			for (int i = 0; i < directories.Length; i++) 
			{
				// Folders are matched the same way as files; a hit skips the folder and everything
				// below it.
				string directoryPath = ConvertPath( directories[i] ).Replace( rootPath, string.Empty );
				
				if ( pathExceptionsHash.Contains(directoryPath) )
				{
					continue;
				}
				
				// Recurses with the unconverted directory path; keys are still converted inside
				// the call.
				CreatePatchInfo( rootPath, directories[i], returnDict, pathExceptionsHash );
			}
		}

		/// <summary>
		/// Fills removeFilesOrFolder only when a previous version exists for this side; on a first
		/// patch nothing is set.
		/// </summary>
		static void ModifyRemoveFileFolderPatchInfo( PatchProject patchProject, PatchApplicationInfo patchApplicationInfo )
		{
			if ( patchApplicationInfo.isLauncher )
			{
				if ( !patchProject.infoContainer.IsFirstLauncherPatch )
				{
					// The previous info file is found by a name from ResourceStrings, the same name
					// the release step uses when it copies the version file.
					string filePath = ConvertPath( patchProject.GetLauncherPreviousVersionPath() + "/" + ResourceStrings.LookupString( -768009428 ) );
					ModifyRemoveFileFolderPatchInfo( filePath, patchProject.removeFilesFoldersLauncher, patchApplicationInfo );
				}
				else
				{
					Debug.Log ( "Is first launcher patch, no remove files or folders needs creating." ); 
				}
			}
			else
			{
				if ( !patchProject.infoContainer.IsFirstApplicationPatch )
				{
					// Same lookup as the launcher branch, but in the application's previous
					// version folder and with the application's configured removals.
					string filePath = ConvertPath( patchProject.GetApplicationPreviousVersionPath() + "/" + ResourceStrings.LookupString( -768009428 ) );
					ModifyRemoveFileFolderPatchInfo( filePath, patchProject.removeFilesFoldersApplication, patchApplicationInfo );
				}
				else
				{
					Debug.Log ( "Is first launcher patch, no remove files or folders needs creating." ); 
				}
			}
		}

		/// <summary>
		/// The removal list is the configured removals plus every path in the previous info that
		/// has no entry in the new info. Example: the previous info lists "/a.dll" and "/b.dll"
		/// while the new one lists only "/a.dll", so "/b.dll" is appended. When TryOpen fails,
		/// removeFilesOrFolder is left as it was.
		/// </summary>
		static void ModifyRemoveFileFolderPatchInfo(  string previousVersionApplicationPath, List<string> removeFilesFolders, PatchApplicationInfo applicationPatchInfo  )
		{
			PatchApplicationInfo playerPrevAppInfo;

			if ( PatchApplicationInfo.TryOpen( previousVersionApplicationPath, out playerPrevAppInfo, true ) )
			{
				{
					Dictionary<string,PatchFileInfo> newPatchInfo = applicationPatchInfo.FileInfoDictionary();

					// Copying into a new list keeps the project's configured list free of the
					// appended paths.
					List<string> removeFilesList = new List<string>();
					removeFilesList.AddRange( removeFilesFolders );

					// Compare each file with new patch file
					// any files that from old patch missing in new patch,
					// mark them as outdated.
					for ( int i = 0; i < playerPrevAppInfo.patchFilesInfo.Length; i++ )
					{
						string prevPatchPath = playerPrevAppInfo.patchFilesInfo[i].filePath;
						
						if ( !newPatchInfo.ContainsKey( prevPatchPath ) )
						{
							removeFilesList.Add( prevPatchPath );							
							Debug.Log ( "Marked old file for removal: " + prevPatchPath ); 
						}
					}

					// Mark as delete old information.
					applicationPatchInfo.removeFilesOrFolder = removeFilesList;

					if ( removeFilesList.Count == 0 )
					{
						Debug.Log ( "Is first launcher patch, no remove files or folders needs creating." ); 
					}
				}
			}


		}

		// Call each time we want to create a patch (either diff or full).
		public static bool CreatePatchFiles( PatchProject patchProject, PatchApplicationInfo applicationPatchInfo, IPatchProcessFiles processFiles, string selfPatchCleanerPath )
		{
			// These paths come from patchProject for the side the info belongs to. An empty
			// previousInputPath turns off diff creation in the loop below.
			string previousInputPath = !applicationPatchInfo.isLauncher ? patchProject.GetApplicationPreviousVersionBuildPath() : patchProject.GetLauncherPreviousVersionBuildPath();
			string inputPath = !applicationPatchInfo.isLauncher ? patchProject.GetApplicationNewVersionBuildPath() : patchProject.GetLauncherNewVersionBuildPath();
			string outputPathFullFiles = !applicationPatchInfo.isLauncher ? patchProject.GetApplicationNewVersionPath() : patchProject.GetLauncherNewVersionPath();
			string outputPathDiffFiles = !applicationPatchInfo.isLauncher ? patchProject.GetApplicationNewVersionDiffPath() : patchProject.GetLauncherNewVersionDiffPath();


			// Wierd outside dependency I require in order to keep the "Non full" and "Diff" library free of unrelated information.
			{
				// Needs patchFilesInfo already filled by CreateApplicationPatchInfo, because every
				// previous file missing from it is marked for removal.
				ModifyRemoveFileFolderPatchInfo( patchProject, applicationPatchInfo );
			}

			// Finally create the actual zip files and diff files.
			return CreatePatchFiles( previousInputPath, inputPath, outputPathFullFiles, outputPathDiffFiles, applicationPatchInfo, processFiles, selfPatchCleanerPath );
		}
		
		
		// First call we would like to check if we can create files.
		public static bool CreatePatchFiles( string previousInputPath, string inputPath, string outputPathFullFiles, string outputPathDiffFiles, PatchApplicationInfo applicationPatchInfo, IPatchProcessFiles processFiles, string selfPatchCleanerPath )
		{
			// Each check returns false before anything is written: no files, no build folder, no
			// full output folder, or no diff output folder when diffs can be made. The output
			// folders must already exist; only subfolders are created below.
			if ( applicationPatchInfo.patchFilesInfo == null || applicationPatchInfo.patchFilesInfo.Length == 0 )
			{
				Debug.Log ( "ERROR: no new files found." ); 
				return false;
			}
			
			if (  !Directory.Exists( inputPath ) )
			{
				Debug.Log ( "ERROR: no valid input path for: " + inputPath ); 
				return false;
			}
			
			if (  !Directory.Exists( outputPathFullFiles ) )
			{
				Debug.Log ( "ERROR: no valid output path for: " + outputPathFullFiles ); 
				return false;
			}
			
			if ( !applicationPatchInfo.updateFilesOnly && !Directory.Exists( outputPathDiffFiles ) )
			{
				Debug.Log ( "ERROR: no valid output path for: " + outputPathDiffFiles ); 
				return false;
			}
			

			// ------------------------------------
			// Create the GZIP & Diff files now!.
			// ------------------------------------

			ProgressTracker pt = new ProgressTracker( applicationPatchInfo.patchFilesInfo.Length );

			try
			{
				pt.useEditor = true;
				pt.updateInterval = 0;

				int created = 0;

				// Each file gets a gzipped whole copy under outputPathFullFiles at its relative
				// path plus ".zip". A diff candidate may also get a gzipped diff ending in
				// ".diff.zip" under outputPathDiffFiles. pFInfo refers to the array element, so
				// sizes and flags set here are stored in applicationPatchInfo.
				for (int i = 0; i < applicationPatchInfo.patchFilesInfo.Length; i++) 
				{				
					pt.updateInterval = 0;
					
					// A cancel stops the loop early; created then falls short of the file count,
					// so the method returns false.
					if ( pt.isCanceled ) 
					{
						pt.EndProgress();
						break;
					}
					
					// ---------------
					// Setup Patches
					// ---------------
					
					PatchFileInfo pFInfo = applicationPatchInfo.patchFilesInfo[i];
					
					// Get input for those files.
					string inputPathFile = ConvertPath( inputPath + pFInfo.filePath );


                    if ( !File.Exists( inputPathFile ) )
					{
						Debug.Log ( "Can not file requested for compression: " + inputPathFile ); 
						break; // breaks for-loop and forces an return false.
					}
					
					// Whether if we shall so a Diff file creation
					// "false" indicates a file shall only be swapped.
					bool createDiffPatch = !applicationPatchInfo.updateFilesOnly && !pFInfo.updateFileOnly;


					// Get output for those files.
					string outputPathFile = ConvertPath( outputPathFullFiles + pFInfo.filePath + ".zip" );					
					
					string filePathName = Path.GetFileName( pFInfo.filePath );
					
					
					// -------------------
					// Create GZIP files
					// -------------------
					
					pt.progressText = "GZIP file: " + filePathName;
					// Only the gzip step advances the count by one, so the tracker reaches its
					// expected count once every file is zipped. The diff steps pass 0 and only
					// change the progress text.
					pt.IncreaseCount(1);


					// Create output directory for GZIP files.	
					// ConvertPath so '\' turn into '/'.
					Directory.CreateDirectory( ConvertPath( Path.GetDirectoryName(outputPathFile)) );
					
					// Create GZIP files.
                    GZIPTools.CompressFile( inputPathFile, outputPathFile );
					
					// Obtain new GZIP file size for patch mapping reference.
					long cachedFileSize = 0;

					// The compressed size is stored as fileSizeComp, which CompareCompressedFile
					// later checks ".zip" files against.
					if ( CalculateFileSize( outputPathFile, out cachedFileSize ) )
					{
						pFInfo.fileSizeComp = cachedFileSize;
					}
					else
					{
						Debug.Log ( "Can not determine file information for new gzip file: " + inputPathFile ); 
						break;
					}
					
					
					// ---------------------
					// Create new Diff File
					// ---------------------

					if ( !string.IsNullOrEmpty( previousInputPath ) )
					{
						// Will there be a Diff file created ?.
						if ( createDiffPatch )
						{
							pt.progressText = "Diff file: " + filePathName;
							pt.IncreaseCount(0);

							// Get input for those files.
							string inputPathFilePrev = ConvertPath( previousInputPath + pFInfo.filePath );
							
							// Get output for those files.
							string outputPathFileDiff = ConvertPath( outputPathDiffFiles + pFInfo.filePath + ".diff" );

							// A diff is only made when the old and new files differ in size or MD5
							// hash. If the previous file cannot be read, CompareFiles returns
							// false, so a diff is attempted anyway.
							if ( !CompareFiles( inputPathFilePrev, inputPathFile ) )
							{
								// Create a new output directory if it is a new asset.	
								Directory.CreateDirectory( ConvertPath( Path.GetDirectoryName(outputPathFileDiff)) );


								// Will we successfully create the Diff file ?
								if ( OctoDiffTools.CreateDeltaFile( inputPathFilePrev, inputPathFile, outputPathFileDiff ) )
								{
									// The raw diff is gzipped to a ".diff.zip" file beside it and
									// then deleted, so only the compressed diff remains; its size
									// goes into fileSizeCompDiff.
									pt.progressText = "GZIP Diff file: " + filePathName;
									pt.IncreaseCount(0);

									// Create a new path at a new file extension for the gzip version.
									string outputPathFileZipDiff = ConvertPath( outputPathFileDiff + ".zip" );
									
									// GZIP Diff files.
                                    GZIPTools.CompressFile(outputPathFileDiff, outputPathFileZipDiff);
									
									//Delete uncompressed Diff file after use,
									File.Delete( outputPathFileDiff );
									
									// Obtain new GZIP diff file size for patch mapping reference.
									long cachedFileSizeDiff = 0;

									if ( CalculateFileSize( outputPathFileZipDiff, out cachedFileSizeDiff ) )
									{
										pFInfo.fileSizeCompDiff = cachedFileSizeDiff;
									}
									else
									{
										Debug.Log ( "Can not determine file information for new gzip diff file: " + outputPathFileZipDiff ); 
										break;
									}
								}
							}
							else
							{
								pFInfo.updateFileOnly = true; // Files did not change, use zip version only.
								pFInfo.fileSizeCompDiff = 0; // Set to zero to avoid passing no valid diff file during any other test, zero is expected to fail.
							}
						}
					}

					// Counted only when a file reaches the end of the loop body; each break above
					// skips this.
					created++;
				}

				pt.EndProgress();

				// ------------------------
				// Create Self Patcher 
				// ------------------------

				{
					// Runs after the loop even when it stopped early, and only for launcher info
					// whose cleaner was hashed by CreateApplicationPatchInfo.
					if ( applicationPatchInfo.isLauncher && applicationPatchInfo.selfPatchCleanerInfo != null )
					{
						if ( File.Exists(selfPatchCleanerPath) )
						{
							// Will copy the path to root and add it to patch files array.
							string path = ConvertPath( Path.GetDirectoryName(outputPathFullFiles) + applicationPatchInfo.selfPatchCleanerInfo.filePath );
							
							// The destination is the parent of outputPathFullFiles plus the
							// cleaner's "/name" path. A failed copy is logged but does not change
							// the return value.
							if ( !CopyFile( selfPatchCleanerPath, path, true ) )
							{
								Debug.Log ( "ERROR: Could not copy self patch cleaner to valid destination." ); 
							}
						}
						else
						{
							Debug.Log ( "ERROR: Self patch cleaner does not exist!" ); 
						}
					}
				}



				// ------------------------
				// Return success or not.
				// ------------------------

				// When patch count is identical to it inital creation then success.
				return created == applicationPatchInfo.patchFilesInfo.Length;
			}
			catch( Exception e )
			{
				// Any exception ends progress and reports failure; files already written stay on
				// disk.
				pt.EndProgress();

				Debug.LogException( e );
				return false;
			}
		}




		
		/// <summary>
		/// The launcher release goes to the release path itself, and the application goes to a
		/// subfolder named applicationFolderName inside it.
		/// </summary>
		public static void PrepareReleasePackage( PatchProject patchProject, string selfPatchCleanerPath )
		{
			string inputPathLauncher = patchProject.GetLauncherNewVersionBuildPath();
			string inputPathApplication = patchProject.GetApplicationNewVersionBuildPath();
			
			string inputPathVersionFileLauncher = patchProject.GetNewPatchVersionInfoFilePath( true );
			string inputPathVersionFileApplication = patchProject.GetNewPatchVersionInfoFilePath( false );
			
			string outputPathRelease = patchProject.GetReleasePath();
			string outputPathReleaseApplication = ConvertPath( outputPathRelease + "/" + patchProject.applicationFolderName );
			
			PrepareReleasePackage( inputPathLauncher, inputPathVersionFileLauncher, inputPathApplication, inputPathVersionFileApplication, outputPathRelease, outputPathReleaseApplication, selfPatchCleanerPath, patchProject.useFullRelease );
		}
		
		
		/// <summary>
		/// Builds the release folder from scratch. The launcher's version file and the files it
		/// lists come first; with useFullRelease, the application's version file and files follow;
		/// the self patch cleaner comes last. Failures are logged and either stop the method or
		/// skip a step, and nothing is returned.
		/// </summary>
		public static void PrepareReleasePackage( string inputPathLauncher, 
		                                         string inputPathVersionFileLauncher, 
		                                         string inputPathApplication, 
		                                         string inputPathVersionFileApplication, 
		                                         string outputPathReleaseLauncher,
		                                         string outputPathReleaseApplication, 
		                                         string selfPatchCleanerPath,
		                                         bool useFullRelease )
		{
			try
			{
				// Delete and Re-create path.
				DeleteDirectory( outputPathReleaseLauncher );
				
				// The launcher release folder was deleted just before this, so nothing from an
				// earlier release survives. With the wrapper's paths the application folder sits
				// inside it and is cleared too.
				if (  CreateDirectory( outputPathReleaseLauncher ) )
				{
					if ( Directory.Exists(inputPathLauncher) )
					{
						if (  !File.Exists( inputPathVersionFileLauncher ) )
						{
							Debug.Log ( "Application file can not be found: " + inputPathApplication ); 
							return;
						}
						
						// Copy version file.
						CopyFile( inputPathVersionFileLauncher, ConvertPath( outputPathReleaseLauncher + "/" + ResourceStrings.LookupString( -768009428 ) ), true );
						
						// Open from Version File patch information on what files to copy over.
						PatchApplicationInfo patchInfoLauncher = null;
						
						// The version file decides which build files are copied; a file that is in
						// the build folder but not listed there is left out of the release.
						if ( PatchApplicationInfo.TryOpen(inputPathVersionFileLauncher, out patchInfoLauncher, false ) )
						{
							// Copy CORE Files:
							if ( CopyFilesFromPatchInfo( inputPathLauncher, outputPathReleaseLauncher, patchInfoLauncher ) )
							{
								// The application part is optional; whether or not it copies
								// anything, the cleaner step below still runs.
								if ( useFullRelease )
								{
									if ( Directory.Exists(inputPathApplication) )
									{
										if (  File.Exists( inputPathVersionFileApplication ) )
										{
											// Create full version application path
											if (  CreateDirectory( outputPathReleaseApplication ) )
											{
												// Copy version file.
												CopyFile( inputPathVersionFileApplication, ConvertPath( outputPathReleaseApplication + "/" + ResourceStrings.LookupString( -768009428 ) ), true );
												
												// Open from Version File patch information on what files to copy over.
												PatchApplicationInfo patchInfoApplication = null;
												
												if ( PatchApplicationInfo.TryOpen(inputPathVersionFileApplication, out patchInfoApplication, false ) )
												{
													// Copy Full files to application folder.
													if ( CopyFilesFromPatchInfo( inputPathApplication, outputPathReleaseApplication, patchInfoApplication ) )
													{
													}
												}
											}
										}
										else
										{
											Debug.Log ( "Your application does not have a version file, please be sure to move it inside the application folder in order to use it:" + inputPathApplication ); 
										}
									}
									else
									{
										Debug.Log ( "Application file can not be found: " + inputPathApplication ); 
									}
								}
								
								{
									// Copy the selfpatchercleaner, this will be done last.
									if ( !string.IsNullOrEmpty( selfPatchCleanerPath ) )
									{
										if ( File.Exists(selfPatchCleanerPath) )
										{
											// The cleaner is copied to the launcher release root
											// under its own file name.
											string filename = Path.GetFileName( selfPatchCleanerPath );
											CopyFile( selfPatchCleanerPath, ConvertPath( outputPathReleaseLauncher + "/" + filename ), true );
										}
										else
										{
											Debug.Log ( "ERROR: Self patch cleaner does not exist!" ); 
										}
									}
								}
								
								Debug.Log ( "Your release package can be found here: " + outputPathReleaseLauncher ); 
							}
						}
					}
					else
					{
						Debug.Log ( "Launcher file can not be found: " + inputPathLauncher ); 
					}
				}
			}
			catch( Exception e )
			{
				Debug.LogError( e );
			}
		}
		
		
		/// <summary>
		/// Copies each listed file from inputPath to outputPath at the same relative path, creating
		/// folders as needed. A missing source file is logged and skipped without failing. Only an
		/// exception stops the copy and makes the result false; a failed CopyFile is logged there
		/// and otherwise ignored.
		/// </summary>
		static bool CopyFilesFromPatchInfo( string inputPath, string outputPath, PatchApplicationInfo patchInfo )
		{
			bool error = false;
			
			try 
			{
				for (int k = 0; k < patchInfo.FileCount; k++) 
				{
					string inputFile = ConvertPath(  inputPath + "/" + patchInfo.patchFilesInfo[k].filePath );
					string outputFile = ConvertPath( outputPath + "/" + patchInfo.patchFilesInfo[k].filePath );
					
					if ( File.Exists(inputFile) )
					{
						Directory.CreateDirectory( Path.GetDirectoryName( outputFile ) );

						CopyFile( inputFile, outputFile, true );
					}
					else
					{
						Debug.Log ( "ERROR: Can not find file part from patch to copy : " + inputFile );
					}
				}
			}
			catch( Exception exc )
			{
				Debug.LogException( exc );
				error = true;
			}

			return !error;
		}

		
		/// <summary>
		/// Checks only the size of the compressed file, not its contents. A full file
		/// "&lt;root&gt;&lt;filePath&gt;.zip" is compared with fileSizeComp, and a diff
		/// "&lt;root&gt;&lt;filePath&gt;.diff.zip" with fileSizeCompDiff. A missing or unreadable
		/// file, or a path over 240 characters, gives false.
		/// </summary>
		public static bool CompareCompressedFile( string rootPath, bool isDiffFile, PatchFileInfo patchFileInfo )
		{
			string gZipFilePath = !isDiffFile ? ConvertPath(  rootPath + patchFileInfo.filePath + ".zip" ) : ConvertPath(  rootPath + patchFileInfo.filePath + ".diff" +".zip" ); 
			
			bool success = false;
			
			long outPutFileSize;

			if ( PathIsValid( gZipFilePath, true ) && CalculateFileSize( gZipFilePath, out outPutFileSize ) )
			{
				if ( !isDiffFile )
				{ 
					if (  outPutFileSize == patchFileInfo.fileSizeComp )
					{
						success = true;
					}
				}
				else 
				{
					if (  outPutFileSize == patchFileInfo.fileSizeCompDiff )
					{
						success = true;
					}
				}
			}
			
			return success;
		}


		/// <summary>
		/// The files are equal only when both can be read and both size and MD5 hex match; if
		/// either read fails, they count as different.
		/// </summary>
		static bool CompareFiles( string leftFilePath, string rightFilePath )
		{
			bool filesAreEqual = false;

			string hashLeftFile;
			long sizeLeftFile;

			string hashRightFile;
			long sizeRightFile;

			if ( CalculateFileSizeAndHash( leftFilePath, out sizeLeftFile, out hashLeftFile ) &&
			    CalculateFileSizeAndHash( rightFilePath, out sizeRightFile, out hashRightFile ) )
			{
				if ( sizeLeftFile == sizeRightFile && string.Equals(hashLeftFile, hashRightFile ) )
				{
					filesAreEqual = true;
				}
			}

			return filesAreEqual;
		}
		
		// Compares file info 
		public static bool CompareFiles( string rootPath, PatchFileInfo[] patchFileInfo, bool compareHash )
		{
			// Stops at the first file that fails; an empty array returns true.
			for (int i = 0; i < patchFileInfo.Length; i++) 
			{
				if ( !CompareFile( rootPath, patchFileInfo[i], compareHash ) )
				{
					return false;
				}
			}

			return true;
		}




		// Compares the file size, and the hash when requested.
		public static bool CompareFile( string rootPath, PatchFileInfo patchFileInfo, bool compareHash )
		{
			// rootPath is joined to the stored relative path without adding a separator, so the
			// two must fit together as they are.
			string filePath = ConvertPath( rootPath + patchFileInfo.filePath );
            bool success = false;

            if ( PathIsValid( filePath, true ) )
            {
                // The hash check reads the whole file; without compareHash only the length is
                // checked, which is cheaper but does not notice same-size changes.
                if (compareHash)
                {
					long diskFileSize;
					string hashInfo;

					if (CalculateFileSizeAndHash(filePath, out diskFileSize, out hashInfo))
					{
						if ( diskFileSize == patchFileInfo.fileSize && String.Equals(hashInfo, patchFileInfo.fileHash))
						{
							success = true;
						}
					}
                }
                else
                {
					long diskFileSize;

                    if (CalculateFileSize(filePath, out diskFileSize))
                    {
						if ( diskFileSize == patchFileInfo.fileSize )
                        {
                            success = true;
                        }
                    }
                }
            }
            
            return success;
		}
		
		// Retrieves size as long bytes.
		static bool CalculateFileSize( string filePath, out long fileSize )
		{
			// On any exception, such as a missing file, the error is logged, fileSize is 0 and the
			// result is false.
			try
			{
				FileInfo fileInfo = new FileInfo( filePath );
				fileSize = fileInfo.Length;
				
				return true;
			}
			catch( Exception e )
			{
				Debug.LogException( e );
			}
			
			fileSize = 0;
			return false;
		}
		
		// Hash and size from a single buffer pass.
		static bool CalculateFileSizeAndHash( string filePath, out long fileSize, out string hash )
		{
			try
			{
				using( MD5 md5 = MD5.Create() )
				{
					using( FileStream stream = File.OpenRead( filePath ))
					{
						// The size is read from the stream, and the hash comes from a single read
						// through a 20480-byte buffer.
						using( BufferedStream bufferedStream = new BufferedStream( stream, 20480 ) )
						{
							fileSize = stream.Length;
							// MD5 gives 16 bytes, so the hash is always 32 lowercase hex
							// characters. On failure the hash is empty and the size is 0.
							hash = new string( ToHEX( md5.ComputeHash( bufferedStream ) ) );
						}
					}
				}
				
				return true;
			}
			catch( Exception e )
			{
				Debug.LogException( e );
			}
			
			fileSize = 0;
			hash = string.Empty;

			return false;
		}
		

		/// <summary>
		/// Turns each byte into two lowercase hex characters, high half first. Example: 0x3F gives
		/// 3 + 0x30 = '3' and 15 + 0x57 = 'f', so "3f"; a half of 10 gives 10 + 0x57 = 'a'.
		/// </summary>
		static char[] ToHEX( byte[] bytes ) 
		{
			int bytesLength = bytes.Length;
			char[] chars = new char[ bytesLength * 2 ];
			
			byte b;
			
			int bx = 0, cx = 0;
			while( bx < bytesLength ) 
			{
				b = (byte) ( ( bytes[bx] >> 4 ) ); 
				chars[cx] = (char) ( (b > 9) ? b + 0x57 : b + 0x30);

				b = (byte) ( ( bytes[bx] & 0xF));
				chars[++cx] = (char) ( (b > 9) ? b + 0x57 : b + 0x30);
				
				bx++; 
				cx++;
			}
			
			return chars;
		}
		
		// --------------
		// File managing
		// --------------

		
		public static bool CopyFile( string inputPath, string outputPath, bool overWrite )
		{
			// Returns false instead of throwing; with overWrite false, an existing target makes
			// the copy fail.
			bool error = false;
			
			try 
			{	
				File.Copy( inputPath, outputPath, overWrite );
			}
			catch( Exception e )
			{
				Debug.LogException( e );
				error = true;
			}
			
			return !error;			
		}

		public static bool MoveFile( string inputPath, string outputPath, bool overWrite )
		{
			bool error = false;

			try 
			{	
				// With overWrite the target is deleted first, because File.Move does not replace
				// an existing file; File.Delete does nothing when the target is missing.
				if ( overWrite )
				{
					File.Delete( outputPath );
				}

				File.Move( inputPath, outputPath );
			}
			catch( Exception e )
			{
				Debug.LogException( e );
				error = true;
			}

			return !error;			
		}
		
		public static bool DeleteFile( string path )
		{
			bool error = false;
			try 
			{
				File.Delete( path );
			}
			catch( Exception e )
			{
				Debug.LogException( e );
				error = true;
			}
			
			return !error;
		}



		/// <summary>
		/// Also true when the folder already existed, since Directory.CreateDirectory returns it
		/// without error.
		/// </summary>
		public static bool CreateDirectory( string path )
		{
			bool error = true;
			
			try 
			{
				DirectoryInfo dInfo = Directory.CreateDirectory( path );
				
				if ( dInfo.Exists )
				{
					// Successfully created.
					error = false;
				}
			}
			catch( Exception e )
			{
				Debug.LogException( e );
				error = true;
			}

			return !error;			
		}

		/// <summary>
		/// Moves files one by one and recurses into subfolders, merging them into outputPath.
		/// deleteContentsOutputPath only governs this level; subfolders are always moved with
		/// replacement. Source folders remain afterwards, emptied of files, and a missing inputPath
		/// counts as success.
		/// </summary>
		public static bool MoveDirectoryContents( string inputPath, string outputPath, bool deleteContentsOutputPath )
		{
			bool error = false;
			
			try 
			{
				DirectoryInfo directoryInfo = new DirectoryInfo( inputPath );
				
				if ( directoryInfo.Exists )
				{
					System.IO.Directory.CreateDirectory( outputPath );

					// dir files
					FileInfo[] files = directoryInfo.GetFiles();
					
					for (int i = 0; i < files.Length; i++) 
					{
						string path = ConvertPath( outputPath + "/" + files[i].Name );

						if ( deleteContentsOutputPath )
						{
							if ( File.Exists( path ) )
							{
								File.Delete( path );
							}
						}

						files[i].MoveTo( path );
					}
					
					// dir dirs
					DirectoryInfo[] dirs = directoryInfo.GetDirectories();
					
					for (int i = 0; i < dirs.Length; i++) 
					{
						string path = ConvertPath( outputPath + "/" + dirs[i].Name );
						
						if ( !MoveDirectoryContents( dirs[i].FullName, path, true ) )
						{
							error = true;
							break;
						}
					}
				}
			}
			catch( Exception e )
			{
				error = true;
				Debug.LogException( e );
			}

			// Invert.
			return !error;			
		}


		/// <summary>
		/// A missing inputPath does nothing and returns true. When outputPath already exists,
		/// Directory.Move throws and false is returned.
		/// </summary>
		public static bool MoveDirectory( string inputPath, string outputPath )
		{
			bool error = false;
			
			try 
			{	
				if ( Directory.Exists( inputPath ) )
				{
					Directory.Move( inputPath, outputPath );
				}
			}
			catch( Exception e )
			{
				error = true;
				Debug.LogException( e );
			}

			// Invert.
			return !error;			
		}

		//Deletes the root as well - simple function to remove a directory.
		public static bool DeleteDirectory( string inputPath )
		{
			// Deletes depth first: files, then each subfolder, then the folder itself, which is
			// only removed once all its subfolders were. A missing folder counts as success.
			bool error = false;
			
			try 
			{	

				if ( Directory.Exists( inputPath ) )
				{
					// dir files
					string[] files = Directory.GetFiles( inputPath );
					
					foreach ( string file in files )
					{
						File.Delete( file );
					}
					
					// dir dirs
					string[] dirs = Directory.GetDirectories( inputPath );
					
					for ( int i = 0; i < dirs.Length; i++ )
					{
						if ( !DeleteDirectory( dirs[i] ) )
						{
							error = true;
							break;
						}
					}

					if ( !error )
					{
						// Delete root final.
						Directory.Delete( inputPath );
					}
				}
			}
			catch( Exception e )
			{
				error = true;
				Debug.LogException( e );
			}
			
			// Invert.
			return !error;			
		}


		/// <summary>
		/// Copies files with overwrite. With copySubDirs every level below is copied too, and the
		/// first failing subfolder stops the rest. A missing inputPath returns true without
		/// copying.
		/// </summary>
		public static bool CopyDirectory( string inputPath, string outputPath, bool copySubDirs )
		{
			bool error = false;
			
			try 
			{
				DirectoryInfo directoryInfo = new DirectoryInfo( inputPath );

				if ( directoryInfo.Exists )
				{
					System.IO.Directory.CreateDirectory( outputPath );
					
					// dir files
					FileInfo[] files = directoryInfo.GetFiles();
					
					for (int i = 0; i < files.Length; i++) 
					{
						string path = ConvertPath( outputPath + "/" + files[i].Name );
						
						files[i].CopyTo( path, true );
					}
					
					// dir dirs
					if ( copySubDirs )
					{
						DirectoryInfo[] dirs = directoryInfo.GetDirectories();

						for (int i = 0; i < dirs.Length; i++) 
						{
							string path = ConvertPath( outputPath + "/" + dirs[i].Name );
							
							if ( !CopyDirectory( dirs[i].FullName, path, true ) )
							{
								error = true;
								break;
							}
						}
					}
				}
			}
			catch( Exception e )
			{
				error = true;
				Debug.LogException( e );
			}

			// Invert.
			return !error;			
		}

		/// <summary>
		/// Counts running processes over all names, each matched by file name without its
		/// extension, so "Launcher.exe" looks up "Launcher". The Process objects are disposed right
		/// away because only their count is used. Exceptions are not caught here; both public
		/// callers catch them.
		/// </summary>
		static bool IsProgramProcessRunning( out int processCount, params string[] names )
		{
			bool validRunning = false;
			
			int numberCountProcess = 0;

			for (int i = 0; i < names.Length; i++) 
			{
				string name = Path.GetFileNameWithoutExtension( names[i] );


				Process[] processes = Process.GetProcessesByName( name );
				
				if ( processes != null && processes.Length > 0 )
				{
					numberCountProcess += processes.Length;
					validRunning = true;
					foreach ( Process process in processes )
					{
						process.Dispose();
					}
				}
			}

			processCount = numberCountProcess;
			return validRunning;
		}
		
		/// <summary>
		/// processCountExpected is 0, so any matching process makes this true. Errors are logged
		/// and give false.
		/// </summary>
		public static bool IsProgramRunning( params string[] names )
		{
			bool validRunning = false;

			try 
			{
				int processCountReceived = 0;
				int processCountExpected = 0;

				if ( IsProgramProcessRunning( out processCountReceived, names ) )
				{
					if ( processCountReceived > processCountExpected )
					{
						validRunning = true;
					}
				}
			}
			catch( Exception e )
			{
				Debug.Log ( "ERROR: " + e.ToString() );
			}
			
			return validRunning;
		}
		
		/// <summary>
		/// The count includes the current process when its name is listed, so a limit of 1 detects
		/// another instance: one launcher already open plus this one gives 2, which is more than 1.
		/// </summary>
		public static void ForceSingleInstance( params string[] names )
		{
			try 
			{
				int processCountReceived = 0;
				int processCountExpected = 1;
				
				if ( IsProgramProcessRunning( out processCountReceived, names ) )
				{
					if ( processCountReceived > processCountExpected )
					{
						// Asks the current process's main window to close, then releases the
						// Process object.
						Process current = Process.GetCurrentProcess();
						current.CloseMainWindow();
						current.Close();
					}
				}
			}
			catch( Exception e )
			{
				Debug.Log ( "ERROR: " + e.ToString() );
			}
		}
	}

}
