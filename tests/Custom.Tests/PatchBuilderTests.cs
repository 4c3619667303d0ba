using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Custom.Patcher;
using Xunit;

namespace Custom.Tests
{
    /// <summary>
    /// Each test gets its own instance, so every test works in a fresh folder under the temp path,
    /// and that folder is removed afterwards.
    /// </summary>
    public class PatchBuilderTests : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder name unique, so tests running in parallel never share files.
        /// </summary>
        readonly string root = PatchUtility.ConvertPath(Path.Combine(Path.GetTempPath(), "PatchBuilderTests_" + Guid.NewGuid().ToString("N")));

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                // The delete is recursive because the tests build nested build and patch folders.
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Records each hook call in order. The pre-process hook also writes a file, to show that
        /// files added there are still listed.
        /// </summary>
        class ProcessFiles : IPatchProcessFiles
        {
            public readonly List<string> calls = new List<string>();

            public void CreatePatchInfoPreProcessFiles(bool isLauncher, string directoryInputPath, string dataFolderName)
            {
                calls.Add("pre " + isLauncher + " " + dataFolderName);
                File.WriteAllText(directoryInputPath + "/late.txt", "added before the info is made");
            }

            public string[] CreatePatchInfoIgnorePaths(bool isLauncher, string dataFolderName)
            {
                calls.Add("ignore " + isLauncher + " " + dataFolderName);
                // The ignore path uses the same "/"-rooted form as the dictionary keys, so it
                // matches and drops Game_Data/ignored.log.
                return new[] { "/" + dataFolderName + "/ignored.log" };
            }
        }

        /// <summary>
        /// A fixed seed gives the same bytes on every run, and different seeds give different
        /// content.
        /// </summary>
        static byte[] RandomBytes(int length, int seed)
        {
            byte[] bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        static void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        static PatchApplicationInfo CreateInfo(bool isFirstPatch, string build, IPatchProcessFiles processFiles)
        {
            // Only the first-patch flag, the build folder and the hooks change between calls. The
            // hooks receive "Game_Data" as the data folder name.
            return PatchUtility.CreateApplicationPatchInfo(isFirstPatch, false, "1.0.1", "Launcher", "Launcher_Data", "Game", "Game_Data", "Root", "app", null, build, false, processFiles);
        }

        [Fact]
        public void CreateApplicationPatchInfo_ListsFilesWithSizesHashesAndUpdateRules()
        {
            string build = root + "/Build";
            byte[] big = RandomBytes(30000, 1);
            Write(build + "/Game_Data/big.bin", big);
            // 20480 bytes is exactly 20 KB, the boundary where a file is still replaced whole.
            Write(build + "/Game_Data/edge.bin", RandomBytes(20480, 2));
            Write(build + "/Game_Data/ignored.log", RandomBytes(10, 3));
            Write(build + "/small.txt", RandomBytes(100, 4));
            ProcessFiles processFiles = new ProcessFiles();

            PatchApplicationInfo info = CreateInfo(false, build, processFiles);

            // The pre-process hook runs before the ignore hook, each only once, with isLauncher
            // false.
            Assert.Equal(new[] { "pre False Game_Data", "ignore False Game_Data" }, processFiles.calls);
            Dictionary<string, PatchFileInfo> files = info.FileInfoDictionary();
            // The keys are sorted ordinally so the check does not depend on enumeration order.
            // late.txt, written by the hook, is present and ignored.log is absent.
            Assert.Equal(new[] { "/Game_Data/big.bin", "/Game_Data/edge.bin", "/late.txt", "/small.txt" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(30000, files["/Game_Data/big.bin"].fileSize);
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(big)), files["/Game_Data/big.bin"].fileHash);
            Assert.Equal("1.0.1", info.versionNumber);
            Assert.Null(info.selfPatchCleanerInfo);

            // Over 20 KB gets a delta; 20480 bytes and less are replaced whole.
            Assert.False(files["/Game_Data/big.bin"].updateFileOnly);
            Assert.True(files["/Game_Data/edge.bin"].updateFileOnly);
            Assert.True(files["/small.txt"].updateFileOnly);

            // The first patch has nothing to diff against.
            Assert.All(CreateInfo(true, build, null).patchFilesInfo, f => Assert.True(f.updateFileOnly));

            // A build folder that does not exist yields null rather than an exception.
            Assert.Null(CreateInfo(false, root + "/Missing", null));
        }

        [Fact]
        public void CreatePatchFiles_WritesZipsAndADeltaThatRebuildsTheChangedFile()
        {
            string oldBuild = root + "/Old", newBuild = root + "/New", full = root + "/v1.0.1", diff = full + "/" + PatchInfo.deltaFolderName;
            byte[] changedOld = RandomBytes(64 * 1024, 1);
            // 700 new bytes are inserted at offset 30000 of a 64 KB file, so the delta should hold
            // little more than those bytes.
            byte[] changedNew = changedOld.Take(30000).Concat(RandomBytes(700, 2)).Concat(changedOld.Skip(30000)).ToArray();
            byte[] same = RandomBytes(40 * 1024, 3);
            Write(oldBuild + "/Data/changed.bin", changedOld);
            Write(newBuild + "/Data/changed.bin", changedNew);
            Write(oldBuild + "/same.bin", same);
            Write(newBuild + "/same.bin", same);
            Write(oldBuild + "/small.txt", RandomBytes(50, 4));
            Write(newBuild + "/small.txt", RandomBytes(60, 5));
            // The delta folder has to exist beforehand. The failure test shows that a call without
            // it returns false.
            Directory.CreateDirectory(diff);
            PatchApplicationInfo info = CreateInfo(false, newBuild, null);

            Assert.True(PatchUtility.CreatePatchFiles(oldBuild, newBuild, full, diff, info, null, null));

            Dictionary<string, PatchFileInfo> files = info.FileInfoDictionary();
            PatchFileInfo changed = files["/Data/changed.bin"];
            Assert.False(changed.updateFileOnly);
            Assert.True(PatchUtility.CompareCompressedFile(diff, true, changed));
            // The compressed delta must be under a tenth of the compressed whole file.
            Assert.True(changed.fileSizeCompDiff < changed.fileSizeComp / 10);
            // Only the compressed delta is kept. The raw delta file is gone.
            Assert.False(File.Exists(diff + "/Data/changed.bin" + PatchInfo.deltaFolderPostfix));
            string rebuilt = root + "/Rebuilt";
            Directory.CreateDirectory(rebuilt + "/Data");
            // Rebuilding from the old file plus the delta proves the delta is correct, not just
            // small.
            Assert.True(GZIPTools.DecompressFile(diff + changed.filePath + PatchInfo.deltaFolderPostfix + PatchInfo.compressionExtension, rebuilt + "/delta"));
            Assert.True(OctoDiffTools.ApplyDeltaFile(oldBuild + changed.filePath, rebuilt + "/delta", rebuilt + changed.filePath));
            Assert.True(PatchUtility.CompareFile(rebuilt, changed, true));

            // An unchanged file over 20 KB gets no delta and is switched to whole-file.
            PatchFileInfo unchanged = files["/same.bin"];
            Assert.True(unchanged.updateFileOnly);
            Assert.Equal(0L, unchanged.fileSizeCompDiff);
            Assert.False(File.Exists(diff + "/same.bin" + PatchInfo.deltaFolderPostfix + PatchInfo.compressionExtension));
            Assert.False(File.Exists(diff + "/small.txt" + PatchInfo.deltaFolderPostfix + PatchInfo.compressionExtension));

            foreach (PatchFileInfo file in info.patchFilesInfo)
            {
                // Every file, including the one with a delta, also gets a compressed whole copy
                // that decompresses to the new build's bytes.
                Assert.True(PatchUtility.CompareCompressedFile(full, false, file));
                Assert.True(GZIPTools.DecompressFile(full + file.filePath + PatchInfo.compressionExtension, rebuilt + "/whole"));
                Assert.Equal(File.ReadAllBytes(newBuild + file.filePath), File.ReadAllBytes(rebuilt + "/whole"));
            }
        }

        [Fact]
        public void CreatePatchFiles_FailsWhenASourceFileOrTheDeltaFolderIsMissing()
        {
            string oldBuild = root + "/Old", newBuild = root + "/New", full = root + "/v1.0.1", diff = full + "/" + PatchInfo.deltaFolderName;
            Write(oldBuild + "/a.bin", RandomBytes(30000, 1));
            Write(newBuild + "/a.bin", RandomBytes(30000, 2));
            Write(newBuild + "/b.bin", RandomBytes(30000, 3));
            Directory.CreateDirectory(full);
            PatchApplicationInfo info = CreateInfo(false, newBuild, null);

            // This fails because the delta folder is missing.
            Assert.False(PatchUtility.CreatePatchFiles(oldBuild, newBuild, full, diff, info, null, null));

            Directory.CreateDirectory(diff);
            File.Delete(newBuild + "/b.bin");
            // With the folder present, this still fails: info lists b.bin, but it is gone from the
            // new build.
            Assert.False(PatchUtility.CreatePatchFiles(oldBuild, newBuild, full, diff, info, null, null));
        }

        [Fact]
        public void OctoDiffTools_RebuildsGrownShrunkAndFromEmptyOldFiles()
        {
            Directory.CreateDirectory(root);
            byte[] old = RandomBytes(100000, 1);
            // grown keeps all 100000 old bytes around 6300 new ones. shrunk keeps 20000 + 40000 =
            // 60000. fresh shares nothing with an empty basis.
            byte[] grown = RandomBytes(300, 2).Concat(old.Take(50000)).Concat(RandomBytes(1000, 3)).Concat(old.Skip(50000)).Concat(RandomBytes(5000, 4)).ToArray();
            byte[] shrunk = old.Take(20000).Concat(old.Skip(45000).Take(40000)).ToArray();
            byte[] fresh = RandomBytes(5000, 5);

            foreach ((byte[] basis, byte[] target, int shared) in new[] { (old, grown, 100000), (old, shrunk, 60000), (new byte[0], fresh, 0) })
            {
                File.WriteAllBytes(root + "/old", basis);
                File.WriteAllBytes(root + "/new", target);
                Assert.True(OctoDiffTools.CreateDeltaFile(root + "/old", root + "/new", root + "/delta"));
                Assert.True(OctoDiffTools.ApplyDeltaFile(root + "/old", root + "/delta", root + "/out"));
                Assert.Equal(target, File.ReadAllBytes(root + "/out"));
                // Shared content is copied, so only the new bytes and a few commands are stored.
                Assert.True(new FileInfo(root + "/delta").Length < target.Length - shared + 200);
            }

            // A delta applied to another file than the one it was made from fails.
            Assert.False(OctoDiffTools.ApplyDeltaFile(root + "/new", root + "/delta", root + "/out"));
            // A missing basis makes CreateDeltaFile return false instead of throwing.
            Assert.False(OctoDiffTools.CreateDeltaFile(root + "/missing", root + "/new", root + "/delta"));
        }
    }
}
