using System.IO;
using UnityEngine;

/// <summary>
/// Disk and memory checks made before files are extracted. Failures are logged and give false.
/// </summary>
public static class SystemUtility
{
    /// <summary>
    /// Working memory asked for by AllocateMemory, in megabytes.
    /// </summary>
    private const int workingMemoryMegabytes = 256;

    public static bool GetDiskSpace(string root, out ulong totalBytes, out ulong freeBytes, out ulong freeBytesForUser)
    {
        try
        {
            DriveInfo drive = new DriveInfo(root);
            totalBytes = (ulong)drive.TotalSize;
            freeBytes = (ulong)drive.TotalFreeSpace;
            freeBytesForUser = (ulong)drive.AvailableFreeSpace;
            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        totalBytes = 0;
        freeBytes = 0;
        freeBytesForUser = 0;
        return false;
    }

    /// <summary>
    /// True when the working memory can be reserved now; it is released again at once.
    /// </summary>
    public static bool AllocateMemory()
    {
        try
        {
            using (new System.Runtime.MemoryFailPoint(workingMemoryMegabytes))
            {
                return true;
            }
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        return false;
    }
}
