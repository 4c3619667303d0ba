/*
 * Compresses or decompresses whole files with gzip by streaming 20480-byte chunks between a file
 * and a GZipStream. Each method returns true when the copy and all closes succeed; otherwise it
 * logs the exception and returns false. The output file is created or truncated before reading
 * starts, so a failed call can leave a partial file behind.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class GZIPTools
{
    public static bool CompressFile(string inputPath, string outputPath)
    {
        try
        {
            // Using blocks dispose in reverse order, so the gzip stream closes first and writes
            // its trailer before the output file closes. The return comes after that, so an error
            // while closing still gives false.
            using (var inputFile = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            using (var outputFile = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite))
            using (var gzip = new GZipStream(outputFile, CompressionMode.Compress))
            {
                byte[] buf = new byte[20480];
                int readSize;
                // Read returns 0 only at end of input; a shorter read still copies exactly
                // readSize bytes.
                while ((readSize = inputFile.Read(buf, 0, buf.Length)) != 0)
                {
                    gzip.Write(buf, 0, readSize);
                }
            }

            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        return false;
    }

    public static bool DecompressFile(string inputPath, string outputPath)
    {
        try
        {
            using (var inputFile = File.OpenRead(inputPath))
            using (var outputFile = File.Create(outputPath))
            using (var gzipper = new GZipStream(inputFile, CompressionMode.Decompress))
            {
                byte[] buf = new byte[20480];
                int readSize;
                // The decompressed size is not known in advance, so reading continues until the
                // gzip stream reports end of data. Input that is not gzip makes Read throw, and
                // the catch turns that into false.
                while ((readSize = gzipper.Read(buf, 0, buf.Length)) != 0)
                {
                    outputFile.Write(buf, 0, readSize);
                }
            }

            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }

        return false;
    }
}
