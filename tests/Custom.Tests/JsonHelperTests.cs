using System;
using System.Collections.Generic;
using System.IO;
using Custom.Patcher;
using Xunit;

public class JsonHelperTests : IDisposable
{
    /// <summary>
    /// Values 2 and 3 keep the numeric form apart from the declaration order.
    /// </summary>
    public enum Color { Red = 2, Blue = 3 }

    public class Tagged
    {
        [JsonSerialize] private string name;
        [JsonSerialize] private int count;
        /// <summary>
        /// Marked both ways, the field is left out, and reading keeps its initial "hidden".
        /// </summary>
        [JsonSerialize, JsonNonSerialize] public string hidden = "hidden";
        [JsonSerialize] public float ratio;
        [JsonSerialize] public DateTime stamp;
        [JsonSerialize] public HashSet<string> tags;
        [JsonSerialize] public JsonEnum kind;
        /// <summary>
        /// With the converter, an enum is written as 'Name:value' in single quotes. Without it, as
        /// with plainColor, it is written as the bare number.
        /// </summary>
        [JsonSerialize, JsonConverter] public JsonEnum convertedKind;
        [JsonSerialize, JsonConverter] public Color color;
        [JsonSerialize, JsonConverter] public List<Color> colors;
        [JsonSerialize] public Color plainColor;
        /// <summary>
        /// Unmarked, so it is written only when the marked-members flag is off.
        /// </summary>
        public string notMarked = "plain";

        public string Name { get { return name; } }
        public int Count { get { return count; } }

        public void Set(string name, int count)
        {
            this.name = name;
            this.count = count;
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "jsonhelper-test-" + Path.GetRandomFileName());

    public JsonHelperTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PatchApplicationInfoRoundTripsPlainAndPretty()
    {
        var info = new PatchApplicationInfo();
        info.versionNumber = "1.2.3";
        info.updateFilesOnly = true;
        // Quote, backslash, newline, tab, a non-ASCII letter and a control character must all be
        // escaped well enough for a strict parser.
        info.rootFolderName = "Root \"quoted\" \\ back\nline\t\u00e9\u0001";
        info.includeFilesOrFolder = new List<string> { "Data", "Bin/x.dll" };
        info.removeFilesOrFolder = null;
        info.isLauncher = false;
        info.selfPatchCleanerInfo = new PatchFileInfo { filePath = "jalrato.exe", fileSize = 7 };
        // 5000000000 is past the int range and -1 is negative, so both need the long path.
        info.patchFilesInfo = new[] {
            new PatchFileInfo { updateFileOnly = true, filePath = "Data/a.bin", fileHash = "abc", fileSize = 5000000000, fileSizeComp = 12, fileSizeCompDiff = -1 },
            new PatchFileInfo { filePath = "b.txt", fileHash = null, fileSize = 3 },
        };
        // Fills the private cache that the written text must leave out.
        info.FileInfoDictionary();

        foreach (bool pretty in new[] { false, true })
        {
            // The second flag matches the reader's flag. When true, both sides see only marked
            // members.
            Assert.True(JsonHelper.WriteToJson(dir, "info.json", false, false, pretty, info));
            string path = Path.Combine(dir, "info.json");
            string text = File.ReadAllText(path);
            // Strict JSON, the read-only counts written, the private cache left out.
            System.Text.Json.JsonDocument.Parse(text).Dispose();
            Assert.Contains("\"FilesTotalByteCount\"", text);
            Assert.DoesNotContain("mc_dictionaryFileInfo", text);
            Assert.Equal(pretty, text.Contains("\n"));

            var read = JsonHelper.ReadFromJsonFile(path, false, typeof(PatchApplicationInfo)) as PatchApplicationInfo;
            Assert.NotNull(read);
            Assert.Equal(info.versionNumber, read.versionNumber);
            Assert.True(read.updateFilesOnly);
            Assert.False(read.isLauncher);
            Assert.Equal(info.rootFolderName, read.rootFolderName);
            Assert.Equal(info.includeFilesOrFolder, read.includeFilesOrFolder);
            Assert.Null(read.removeFilesOrFolder);
            Assert.Equal(7, read.selfPatchCleanerInfo.fileSize);
            Assert.Equal(2, read.FileCount);
            PatchFileInfo first = read.patchFilesInfo[0];
            Assert.True(first.updateFileOnly);
            Assert.Equal("Data/a.bin", first.filePath);
            Assert.Equal("abc", first.fileHash);
            Assert.Equal(5000000000, first.fileSize);
            Assert.Equal(12, first.fileSizeComp);
            Assert.Equal(-1, first.fileSizeCompDiff);
            Assert.Null(read.patchFilesInfo[1].fileHash);
            // 5000000000 + 3: the total adds the sizes, the one past the int range included.
            Assert.Equal(5000000003, read.FilesTotalByteCount);
        }
    }

    [Fact]
    public void SerializeAttributesCustomTypesAndConvertersRoundTrip()
    {
        var obj = new Tagged();
        obj.Set("named", 4);
        obj.ratio = 1.5f;
        obj.stamp = new DateTime(2024, 5, 6, 7, 8, 9);
        obj.tags = new HashSet<string> { "a", "b", "c", "d" };
        obj.kind = new JsonEnum("Blue", 3);
        obj.convertedKind = new JsonEnum("Red", 2);
        obj.color = Color.Blue;
        obj.colors = new List<Color> { Color.Red, Color.Blue };
        obj.plainColor = Color.Blue;
        obj.hidden = "changed";
        obj.notMarked = "changed";

        foreach (bool pretty in new[] { false, true })
        {
            Assert.True(JsonHelper.WriteToJson(dir, "tagged.json", false, true, pretty, obj));
            string path = Path.Combine(dir, "tagged.json");
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("hidden", text);
            Assert.DoesNotContain("notMarked", text);
            if (!pretty)
            {
                // Floats go out in single quotes and dates without a zone. The reader accepts
                // single quotes, as the unknown-members test shows.
                Assert.Contains("\"ratio\":'1.5'", text);
                Assert.Contains("\"stamp\":\"2024-05-06T07:08:09\"", text);
                Assert.Contains("\"tags\":[\"a\",\"b\",\"c\",\"d\"]", text);
                Assert.Contains("\"convertedKind\":'Red:2'", text);
                Assert.Contains("\"colors\":['Red:2','Blue:3']", text);
                Assert.Contains("\"plainColor\":3", text);
            }

            var read = JsonHelper.ReadFromJsonFile(path, true, typeof(Tagged)) as Tagged;
            Assert.NotNull(read);
            Assert.Equal("named", read.Name);
            Assert.Equal(4, read.Count);
            Assert.Equal("hidden", read.hidden);
            Assert.Equal("plain", read.notMarked);
            Assert.Equal(1.5f, read.ratio);
            Assert.Equal(obj.stamp, read.stamp);
            Assert.Equal(obj.tags, read.tags);
            Assert.Equal("Blue", read.kind.Name);
            Assert.Equal(3, read.kind.IntValue);
            Assert.Equal("Red", read.convertedKind.Name);
            Assert.Equal(2, read.convertedKind.IntValue);
            Assert.Equal(Color.Blue, read.color);
            Assert.Equal(obj.colors, read.colors);
            Assert.Equal(Color.Blue, read.plainColor);
        }

        // Without serialize attributes only public members count: private fields are neither
        // written nor read, the non-serialized field never.
        JsonHelper.WriteToJson(dir, "public.json", false, false, obj);
        string publicText = File.ReadAllText(Path.Combine(dir, "public.json"));
        Assert.Contains("\"notMarked\":\"changed\"", publicText);
        Assert.DoesNotContain("\"name\"", publicText);
        Assert.DoesNotContain("hidden", publicText);
        var plain = JsonHelper.ReadFromJson(publicText, false, typeof(Tagged)) as Tagged;
        Assert.Equal("changed", plain.notMarked);
        Assert.Null(plain.Name);
        Assert.Equal(obj.tags, plain.tags);
    }

    [Fact]
    public void FloatsAndDatesWrittenUnderOneCultureReadUnderAnother()
    {
        var obj = new Tagged();
        obj.ratio = 1.5f;
        obj.stamp = new DateTime(2024, 5, 6, 7, 8, 9);
        // A comma decimal separator and a dot time separator would give '1,5' and 07.08.09 if
        // writing followed the current culture. The culture is restored in finally because it is
        // process-wide.
        var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.DateTimeFormat.TimeSeparator = ".";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = comma;
        try
        {
            Assert.True(JsonHelper.WriteToJson(dir, "culture.json", false, true, false, obj));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        var read = JsonHelper.ReadFromJsonFile(Path.Combine(dir, "culture.json"), true, typeof(Tagged)) as Tagged;
        Assert.NotNull(read);
        Assert.Equal(1.5f, read.ratio);
        Assert.Equal(obj.stamp, read.stamp);
    }

    [Fact]
    public void FailedWriteThroughTheVoidOverloadThrows()
    {
        Directory.CreateDirectory(Path.Combine(dir, "taken"));
        // A folder already has that name, so the write fails. This overload returns nothing, so
        // the failure has to throw.
        Assert.ThrowsAny<Exception>(() => JsonHelper.WriteToJson(dir, "taken", false, false, new List<string> { "/a" }));
    }

    [Fact]
    public void RemovalListWrittenAsListIsReadAsFinalizerReadsIt()
    {
        // A backslash and a single quote must come back unchanged as the finalizer's string[].
        var list = new List<string> { "/old.dll", "/Data\\Sub", "/with 'quote'" };
        JsonHelper.WriteToJson(dir, "spcinfo.json", false, false, list);

        var paths = JsonHelper.ReadFromJsonFile(Path.Combine(dir, "spcinfo.json"), false, typeof(string[])) as string[];

        Assert.Equal(list.ToArray(), paths);
    }

    [Fact]
    public void UnknownMembersAreSkippedAndNumbersConverted()
    {
        // Names use both quote styles. The unknown value nests objects and arrays and holds "]"
        // inside a string, so skipping has to track strings. 3000000000 needs a long, and 2.0 is
        // read into an integer member.
        string text = "{ 'filePath': 'a/b', \"extra\": {\"x\": [1, {\"y\": [null, true]}, \"]\"]}, \"more\": [[]],"
            + " \"fileSize\": 5, \"fileSizeComp\": 3000000000, \"fileSizeCompDiff\": 2.0, \"last\": false }";

        var info = JsonHelper.ReadFromJson(text, false, typeof(PatchFileInfo)) as PatchFileInfo;

        Assert.Equal("a/b", info.filePath);
        Assert.Equal(5, info.fileSize);
        Assert.Equal(3000000000, info.fileSizeComp);
        Assert.Equal(2, info.fileSizeCompDiff);

        // The flag is static: off, an unknown member fails the whole read. It is set back in
        // finally for the tests that follow.
        JsonHelper.SkipNonMembers = false;
        try
        {
            Assert.Null(JsonHelper.ReadFromJson(text, false, typeof(PatchFileInfo)));
        }
        finally
        {
            JsonHelper.SkipNonMembers = true;
        }
    }

    [Fact]
    public void TextThatIsNotJsonGivesNull()
    {
        // In order: no JSON, no closing brace, no colon, a trailing comma, no comma, an extra
        // brace, a string for a number, null for a number, and an unterminated string.
        string[] bad = {
            "not json", "{\"filePath\": \"a\"", "{\"filePath\" \"a\"}", "[\"a\",]", "[\"a\" \"b\"]",
            "{\"filePath\": \"a\"}}", "{\"fileSize\": \"5\"}", "{\"fileSize\": null}", "[\"unterminated]",
        };
        foreach (string text in bad)
        {
            // The first character picks an array or an object target.
            Assert.Null(JsonHelper.ReadFromJson(text, false, text[0] == '[' ? typeof(string[]) : typeof(PatchFileInfo)));
        }

        // The shared reader starts afresh after a failed read.
        var paths = JsonHelper.ReadFromJson("[\"a\", \"b\"]", false, typeof(string[])) as string[];
        Assert.Equal(new[] { "a", "b" }, paths);
    }
}
