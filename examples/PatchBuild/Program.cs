using System;
using System.IO;
using Custom.Patcher;

namespace PatchBuild
{
	/// <summary>
	/// Builds a patch between two build folders made here, writes its info, rebuilds the new build
	/// from the old one plus the patch files and checks each file against the info.
	/// </summary>
	public static class Program
	{
		public static int Main()
		{
			string root = PatchUtility.ConvertPath( Path.Combine( Path.GetTempPath(), "PatchBuild_" + Guid.NewGuid().ToString("N") ) );
			string oldBuild = root + "/Buildv1.0.0.0";
			string newBuild = root + "/Buildv1.0.0.1";
			string outputFull = root + "/v1.0.0.1";
			string outputDiff = outputFull + "/" + PatchInfo.deltaFolderName;
			string rebuilt = root + "/Rebuilt";

			try
			{
				// Old build, then the new build: level.dat changed, shared.dat unchanged, config.txt small.
				Random random = new Random( 1 );
				byte[] level = new byte[ 64 * 1024 ];
				byte[] shared = new byte[ 40 * 1024 ];
				random.NextBytes( level );
				random.NextBytes( shared );
				WriteFile( oldBuild + "/Game_Data/level.dat", level );
				WriteFile( oldBuild + "/Game_Data/shared.dat", shared );
				WriteFile( oldBuild + "/config.txt", System.Text.Encoding.ASCII.GetBytes( "quality=low\n" ) );

				byte[] newLevel = new byte[ level.Length + 3000 ];
				Array.Copy( level, newLevel, level.Length );
				random.NextBytes( new Span<byte>( newLevel, 30000, 500 ) );
				random.NextBytes( new Span<byte>( newLevel, level.Length, 3000 ) );
				WriteFile( newBuild + "/Game_Data/level.dat", newLevel );
				WriteFile( newBuild + "/Game_Data/shared.dat", shared );
				WriteFile( newBuild + "/config.txt", System.Text.Encoding.ASCII.GetBytes( "quality=high\n" ) );

				Directory.CreateDirectory( outputDiff );

				PatchApplicationInfo info = PatchUtility.CreateApplicationPatchInfo( false, false, "1.0.0.1", "Launcher", "Launcher_Data", "Game", "Game_Data", "RootFolder", "application", null, newBuild, false, null );
				if ( !PatchUtility.CreatePatchFiles( oldBuild, newBuild, outputFull, outputDiff, info, null, null ) )
				{
					Console.WriteLine( "CreatePatchFiles failed" );
					return 1;
				}

				string infoPath = outputFull + "/" + PatchInfo.versionFileName;
				Console.WriteLine( "Patch info written: " + JsonHelper.WriteToJson( infoPath, false, false, true, info ) + " (" + infoPath + ")" );

				// Rebuild the new build: whole files from .zip, the others from the old file plus the .diff.zip delta.
				int matches = 0;
				foreach ( PatchFileInfo fileInfo in info.patchFilesInfo )
				{
					string outputFile = rebuilt + fileInfo.filePath;
					Directory.CreateDirectory( Path.GetDirectoryName( outputFile ) );

					bool unpacked;
					if ( fileInfo.updateFileOnly )
					{
						unpacked = GZIPTools.DecompressFile( outputFull + fileInfo.filePath + PatchInfo.compressionExtension, outputFile );
					}
					else
					{
						string deltaFile = outputFile + PatchInfo.deltaFolderPostfix;
						unpacked = GZIPTools.DecompressFile( outputDiff + fileInfo.filePath + PatchInfo.deltaFolderPostfix + PatchInfo.compressionExtension, deltaFile )
							&& OctoDiffTools.ApplyDeltaFile( oldBuild + fileInfo.filePath, deltaFile, outputFile );
						File.Delete( deltaFile );
					}

					bool match = unpacked && PatchUtility.CompareFile( rebuilt, fileInfo, true );
					if ( match )
					{
						matches++;
					}

					Console.WriteLine( "{0,-22} {1,-6} size {2,6}  .zip {3,6}  .diff.zip {4,5}  {5}",
						fileInfo.filePath, fileInfo.updateFileOnly ? "whole" : "delta", fileInfo.fileSize, fileInfo.fileSizeComp, fileInfo.fileSizeCompDiff,
						match ? "matches the info" : "DOES NOT match the info" );
				}

				Console.WriteLine( matches + " of " + info.patchFilesInfo.Length + " files match the info." );
				return matches == info.patchFilesInfo.Length ? 0 : 1;
			}
			finally
			{
				PatchUtility.DeleteDirectory( root );
			}
		}

		static void WriteFile( string path, byte[] data )
		{
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			File.WriteAllBytes( path, data );
		}
	}
}
