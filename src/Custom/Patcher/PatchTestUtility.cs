/*
 * Editor test helpers that time GZip compression of a sample file and check that a built patch
 * version can be restored from its stored files. The timing tests work on test.asset in the
 * application test folder, and the decompress test needs the .gz written by the compress test. The
 * two build tests read the current version's info file, rebuild each listed file in a fresh folder
 * under the test root, and compare each result with PatchUtility.CompareFile. The rebuild either
 * unpacks full compressed copies or applies unpacked deltas to the previous full build. Both tests
 * advance a ProgressTracker once per entry and close it when the loop ends.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace Custom.Patcher
{
	public static class PatchTestUtility
	{
		/// <summary>
		/// Times compressing test.asset into test.asset.gz beside it. Errors, such as a missing
		/// test.asset, are logged rather than thrown.
		/// </summary>
		public static void TestCompressGZipSpeed(PatchProject patchProject)
		{
			string fpInput, fpCompressed;
			try
			{
				fpInput = PatchUtility.ConvertPath(patchProject.GetTestPatchesRootPath(false) + "/test.asset");
				fpCompressed = fpInput + ".gz";
				UnityEngine.Debug.Log("Compress GZip");
				Stopwatch loadingTime = new Stopwatch();
				loadingTime.Start();
				GZIPTools.CompressFile(fpInput , fpCompressed);
				loadingTime.Stop();
				UnityEngine.Debug.Log("Loading Time:" + loadingTime.Elapsed.TotalSeconds);
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError(ex.ToString());
			}
		}
		public static void TestDecompressGZipSpeed(PatchProject patchProject)
		{
			string fpInput, fpCompressed;
			try
			{
				fpInput = PatchUtility.ConvertPath(patchProject.GetTestPatchesRootPath(false) + "/test.asset");
				fpCompressed = fpInput + ".gz";
				// Removing the old output first means the timed step writes a new file, and
				// nothing left by an earlier run can pass for its result.
				if (File.Exists(fpInput))
					File.Delete(fpInput);
				UnityEngine.Debug.Log("Decompress GZip");
				Stopwatch loadingTime = new Stopwatch();
				loadingTime.Start();
				GZIPTools.DecompressFile(fpCompressed, fpInput);
				loadingTime.Stop();
				UnityEngine.Debug.Log("Loading Time:" + loadingTime.Elapsed.TotalSeconds);
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Unpacks every compressed full file of the current version into a clean CompressedBuild
		/// folder and compares each one. The first missing file or a cancel stops the run, and
		/// EndProgress still closes the progress bar.
		/// </summary>
		public static void TestCompressedBuild(bool isLauncher, PatchProject patchProject)
		{
			var newPatchVersionInfoFilePath = patchProject.GetNewPatchVersionInfoFilePath(isLauncher);
			if(File.Exists(newPatchVersionInfoFilePath)==false)
			{
				UnityEngine.Debug.Log("the file not exist :" + newPatchVersionInfoFilePath);
				return;
			}
			PatchApplicationInfo patchApplicationInfo;
			if (PatchApplicationInfo.TryOpen(newPatchVersionInfoFilePath, out patchApplicationInfo, true))
			{
				// The folder is deleted and recreated so that files from an earlier run cannot
				// affect the comparisons.
				var decompressedFolderPath = PatchUtility.ConvertPath(patchProject.GetTestPatchesRootPath(isLauncher) + "/CompressedBuild");
				PatchUtility.DeleteDirectory(decompressedFolderPath);
				if (Directory.CreateDirectory(decompressedFolderPath).Exists)
				{
					// Sized to the number of entries, since each processed entry adds exactly one.
					ProgressTracker progressTracker = new ProgressTracker(patchApplicationInfo.patchFilesInfo.Length);
					try
					{
						var newVersionPath = isLauncher ? patchProject.GetLauncherNewVersionPath() : patchProject.GetApplicationNewVersionPath();
						progressTracker.useEditor = true;
						progressTracker.updateInterval = 0;
						for (int i = 0; i < patchApplicationInfo.patchFilesInfo.Length; ++i)
						{
							progressTracker.updateInterval = 0;
							if (progressTracker.isCanceled)
								break;
							var fileInfo = patchApplicationInfo.patchFilesInfo[i];
							// No slash is inserted, so each entry's filePath must begin with a
							// separator. For example, filePath "/Data/a.bin" gives newVersionPath
							// + "/Data/a.bin" + compressionExtension.
							var compressedFilePath = PatchUtility.ConvertPath(newVersionPath + fileInfo.filePath + PatchInfo.compressionExtension);
							if (File.Exists(compressedFilePath) == false)
							{
								UnityEngine.Debug.Log("the file not exist :" + compressedFilePath);
								break;
							}
							var decompressedFilePath = PatchUtility.ConvertPath(decompressedFolderPath + fileInfo.filePath);
							// Subfolders are created per file, because entries can sit in nested
							// directories.
							var decompressedFilePathDirectory = PatchUtility.ConvertPath(Path.GetDirectoryName(decompressedFilePath));
							var decompressedFileName = Path.GetFileName(decompressedFilePath);
							if (Directory.CreateDirectory(decompressedFilePathDirectory).Exists)
							{
								progressTracker.progressText = "Decompress file: " + decompressedFileName;
								progressTracker.IncreaseCount(1);
								GZIPTools.DecompressFile(compressedFilePath, decompressedFilePath);
								// CompareFile receives the folder root and the entry rather than
								// the decompressed path. A mismatch is only logged, and the loop
								// goes on with the next entry.
								if (PatchUtility.CompareFile(decompressedFolderPath, fileInfo, true) == false)
								{
									UnityEngine.Debug.Log("File not correctly compressed:" + decompressedFilePath);
								}
							}
							else
							{
								UnityEngine.Debug.Log("Directory not exist :" + decompressedFolderPath);
							}
						}
						UnityEngine.Debug.Log("Done decompress files into folder: " + decompressedFolderPath);
					}
					catch (Exception e)
					{
						UnityEngine.Debug.LogException(e);
					}
					progressTracker.EndProgress();
				}
				else
				{
					UnityEngine.Debug.Log("Directory not exist :" + decompressedFolderPath);
				}
			}
		}
		/// <summary>
		/// Only meaningful after the first patch. Entries flagged updateFileOnly are unpacked from
		/// full compressed copies in the version folder. Every other entry is unpacked from a
		/// compressed delta in the delta folder and applied to the same file in the previous full
		/// build.
		/// </summary>
		public static void TestCompressedAndDiffBuild(bool isLauncher, PatchProject patchProject)
		{
			// A first patch has no previous build, and the previous-path getters would return an
			// empty string.
			if ((isLauncher && patchProject.infoContainer.IsFirstLauncherPatch) || (!isLauncher && patchProject.infoContainer.IsFirstApplicationPatch))
			{
				UnityEngine.Debug.Log("Unavailable for the first patch");
				return;
			}
			var newPatchVersionInfoFilePath = patchProject.GetNewPatchVersionInfoFilePath(isLauncher);
			if (File.Exists(newPatchVersionInfoFilePath) == false)
			{
				UnityEngine.Debug.Log("the file not exist :" + newPatchVersionInfoFilePath);
				return;
			}
			PatchApplicationInfo patchApplicationInfo;
			if (PatchApplicationInfo.TryOpen(newPatchVersionInfoFilePath, out patchApplicationInfo, true))
			{
				var decompressedFolderPath = PatchUtility.ConvertPath(patchProject.GetTestPatchesRootPath(isLauncher) + "/CompressedAndDiffBuild");
				PatchUtility.DeleteDirectory(decompressedFolderPath);
				if (Directory.CreateDirectory(decompressedFolderPath).Exists)
				{
					ProgressTracker progressTracker = new ProgressTracker(patchApplicationInfo.patchFilesInfo.Length);
					try
					{
						var newVersionPath = isLauncher ? patchProject.GetLauncherNewVersionPath() : patchProject.GetApplicationNewVersionPath();
						// Uses the previous full build folder, the one prefixed by
						// buildFolderName, rather than the previous version folder, because deltas
						// are applied to complete files.
						var previousVersionPath = isLauncher ? patchProject.GetLauncherPreviousVersionBuildPath() : patchProject.GetApplicationPreviousVersionBuildPath();
						progressTracker.useEditor = true;
						progressTracker.updateInterval = 0;
						// As in TestCompressedBuild, cancel and missing files use break, so the
						// done log and EndProgress still run.
						for (int i = 0; i < patchApplicationInfo.patchFilesInfo.Length; ++i)
						{
							progressTracker.updateInterval = 0;
							if (progressTracker.isCanceled)
								break;
							var fileInfo = patchApplicationInfo.patchFilesInfo[i];
							// Delta case example: filePath "/Data/a.bin" gives newVersionPath +
							// "/" + deltaFolderName + "/" + "/Data/a.bin" + deltaFolderPostfix +
							// compressionExtension.
							var compressedFilePath = fileInfo.updateFileOnly ? PatchUtility.ConvertPath(newVersionPath + fileInfo.filePath + PatchInfo.compressionExtension) : PatchUtility.ConvertPath(newVersionPath + "/" + PatchInfo.deltaFolderName + "/" + fileInfo.filePath + PatchInfo.deltaFolderPostfix + PatchInfo.compressionExtension);
							var previousFilePath = PatchUtility.ConvertPath(previousVersionPath + fileInfo.filePath);
							if (File.Exists(compressedFilePath) == false)
							{
								UnityEngine.Debug.Log("the file not exist :" + compressedFilePath);
								break;
							}
							// Only delta entries are rebuilt from the previous file, so a full-file
							// entry for a file new in this version needs none.
							if (!fileInfo.updateFileOnly && File.Exists(previousFilePath) == false)
							{
								UnityEngine.Debug.Log("the previous file not exist :" + previousFilePath);
								break;
							}
							var decompressedFilePath = PatchUtility.ConvertPath(decompressedFolderPath + fileInfo.filePath);
							// The delta is unpacked under its own postfixed name next to the
							// target, so the target path stays free for the file that
							// ApplyDeltaFile writes.
							var decompressedDeltaFilePath = PatchUtility.ConvertPath(decompressedFolderPath + fileInfo.filePath + PatchInfo.deltaFolderPostfix);
							var decompressedFilePathDirectory = PatchUtility.ConvertPath(Path.GetDirectoryName(decompressedFilePath));
							if (Directory.CreateDirectory(decompressedFilePathDirectory).Exists)
							{
								if (fileInfo.updateFileOnly)
								{
									var decompressedFileName = Path.GetFileName(decompressedFilePath);
									progressTracker.progressText = "Decompress file: " + decompressedFileName;
									progressTracker.IncreaseCount(1);
									GZIPTools.DecompressFile(compressedFilePath, decompressedFilePath);
								}
								else
								{
									var decompressedDeltaFileName = Path.GetFileName(decompressedDeltaFilePath);
									progressTracker.progressText = "Decompress delta file: " + decompressedDeltaFileName;
									progressTracker.IncreaseCount(1);
									GZIPTools.DecompressFile(compressedFilePath, decompressedDeltaFilePath);
									// decomprime il file di binary del delta e lo applica al file originale per poi cancellarlo
									OctoDiffTools.ApplyDeltaFile(previousFilePath, decompressedDeltaFilePath, decompressedFilePath);
									// Removing the delta leaves only rebuilt files in the folder.
									File.Delete(decompressedDeltaFilePath);

								}
								// The same check runs for both branches, so full copies and
								// delta-rebuilt files are judged against the same entry data.
								if (PatchUtility.CompareFile(decompressedFolderPath, fileInfo, true) == false)
								{
									UnityEngine.Debug.Log("File not correctly compressed:" + decompressedFilePath);
								}
							}
							else
							{
								UnityEngine.Debug.Log("Directory not exist :" + decompressedFolderPath);
							}
						}
						UnityEngine.Debug.Log("Done decompress files into folder: " + decompressedFolderPath);
					}
					catch (Exception e)
					{
						UnityEngine.Debug.LogException(e);
					}
					progressTracker.EndProgress();
				}
				else
				{
					UnityEngine.Debug.Log("Directory not exist :" + decompressedFolderPath);
				}
			}
		}

	}
}
