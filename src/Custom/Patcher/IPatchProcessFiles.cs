namespace Custom.Patcher
{
	/// <summary>
	/// Handed to PatchUtility.CreateApplicationPatchInfo by the builder's caller; may be null.
	/// </summary>
	public interface IPatchProcessFiles
	{
		// Last-minute changes to the files in directoryInputPath, made before their info is read.
		void CreatePatchInfoPreProcessFiles( bool isLauncher, string directoryInputPath, string dataFolderName );

		// Paths left out of the patch info, in the form CreatePatchInfo compares them.
		string[] CreatePatchInfoIgnorePaths( bool isLauncher, string dataFolderName );
	}
}
