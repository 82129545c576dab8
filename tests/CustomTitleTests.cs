/*
 * Drives the custom-title plugin through a PluginHost on a temporary data directory, covering four
 * areas: starting the host writes or migrates the rules file, tab-separated rules turn a process
 * name and window title into a document, edits to the file are picked up while the host runs, and
 * documents and jump-list retries are cached. Each test writes the rules it needs before it
 * creates the host.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
    private string RulesPath => Path.Combine(PluginHost.ContentDir(_dataDir, "Plugins.CustomTitle"), "CustomTitle.rules");
    private string OldRulesPath => Path.Combine(_dataDir, "Plugins.CustomTitle");

    private static string DefaultRules()
    {
        // A separate directory has nothing to migrate, so the file the host writes there holds the
        // default text.
        var dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
        using (CreateHost(dataDir))
            return File.ReadAllText(Path.Combine(PluginHost.ContentDir(dataDir, "Plugins.CustomTitle"), "CustomTitle.rules"));
    }

    private static PluginHost CreateHost(string dataDir) => new(dataDir, new Dictionary<string, object>());

    private static int _window;

    /// <summary>
    /// Each call gets a new window handle unless one is given, so a document cached for an earlier
    /// window is not reused; Interlocked keeps the handles distinct across parallel tests.
    /// </summary>
    private static DocumentInfo Document(PluginHost host, string process, string title, int window = 0) =>
        host.DocumentRetreivers.Single().GetDocument(new ApplicationInfo
        {
            ProcessName = process, WindowTitle = title, ProcessId = 1, WindowHandle = window == 0 ? Interlocked.Increment(ref _window) : window
        });

    private void WriteRules(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RulesPath)!);
        File.WriteAllText(RulesPath, string.Join(Environment.NewLine, lines));
    }

    public void Dispose() => Directory.Delete(_dataDir, true);

    [Fact]
    public void StartWritesTheDefaultRulesFile()
    {
        using var host = CreateHost(_dataDir);
        Assert.StartsWith("#", File.ReadAllText(RulesPath));
        Assert.Single(host.DocumentRetreivers);
    }

    [Fact]
    public void StartMigratesTheOldRulesFile()
    {
        // The old file holds a rule rather than the default text, so it has to be moved, not
        // deleted.
        File.WriteAllText(OldRulesPath, "notepad\t(.*) - Notepad");
        using (CreateHost(_dataDir))
            Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(RulesPath));
        Assert.False(File.Exists(OldRulesPath));
    }

    [Fact]
    public void MigrateDeletesAnOldFileWithTheDefaultText()
    {
        File.WriteAllText(OldRulesPath, DefaultRules());
        using (CreateHost(_dataDir))
            Assert.False(File.Exists(OldRulesPath));
    }

    [Fact]
    public void MigrateKeepsEditedRulesAtTheNewPlace()
    {
        WriteRules("edited");
        File.WriteAllText(OldRulesPath, "old");
        using (CreateHost(_dataDir))
        {
            Assert.Equal("edited", File.ReadAllText(RulesPath));
            Assert.True(File.Exists(OldRulesPath));
        }
    }

    [Fact]
    public void DocumentFromWindowTitle()
    {
        WriteRules("notepad\t(.*) - Notepad");
        using var host = CreateHost(_dataDir);
        var document = Document(host, "Notepad", "notes.txt - Notepad");
        // The rule's "notepad" matches the process "Notepad", and with only two columns both the
        // name and the group are group 1 of the title pattern.
        Assert.Equal(("notes.txt", "notes.txt", "File"), (document.DocumentName, document.DocumentGroupName, document.DocumentType));
        Assert.Null(Document(host, "notepad", "Untitled"));
    }

    [Fact]
    public void RuleColumnsAreParsed()
    {
        // The columns are process, title pattern, name pattern, name replacement and group
        // replacement, and comment lines and lines without a tab are not rules. For code, "main -
        // Demo" matches the title pattern, and the name pattern matches "- Demo" inside it and
        // becomes "[Demo]", giving "main [Demo]". The group replacement "project $2" takes "Demo"
        // from the title match.
        WriteRules(
            "# a comment\tline",
            "no tab in this line",
            "code\t(\\w+) - (.*)\t- (.*)\t[$1]\tproject $2",
            "word\t(.*) - Word\t(.*)\\.docx",
            "excel\t(x)|(.*) - Excel");
        using var host = CreateHost(_dataDir);
        var code = Document(host, "code", "main - Demo");
        Assert.Equal(("main [Demo]", "project Demo"), (code.DocumentName, code.DocumentGroupName));
        // With no replacement column, the name is group 1 of the name pattern ("report") and the
        // group is group 1 of the title pattern ("report.docx").
        var word = Document(host, "word", "report.docx - Word");
        Assert.Equal(("report", "report.docx"), (word.DocumentName, word.DocumentGroupName));
        // Group 1, (x), takes no part in the match, so the expected "book" comes from group 2.
        Assert.Equal("book", Document(host, "excel", "book - Excel").DocumentGroupName);
        Assert.Null(Document(host, "no tab in this line", "x"));
    }

    [Fact]
    public void ARuleWhoseReplacementDoesNotMatchIsSkipped()
    {
        // For "no number", the first rule's name pattern finds no digits, so that rule is passed
        // over and the second rule gives the plain title.
        WriteRules("app\t(.*)\t(\\d+)\t#$1", "app\t(.*)");
        using var host = CreateHost(_dataDir);
        Assert.Equal("issue #42", Document(host, "app", "issue 42").DocumentName);
        Assert.Equal("no number", Document(host, "app", "no number").DocumentName);
    }

    [Fact]
    public void LocalRulesComeBeforeCommonOnes()
    {
        // The common rules file sits beside the plugin assembly, and the finally block deletes it
        // so no other test reads it.
        var commonPath = Path.Combine(Path.GetDirectoryName(typeof(CustomTitlePlugin).Assembly.Location)!, "CustomTitle.rules");
        File.WriteAllText(commonPath, "notepad\t(.*) - Notepad\t(.*)\\.txt" + Environment.NewLine + "paint\t(.*) - Paint");
        try
        {
            WriteRules("notepad\t(.*) - Notepad");
            using var host = CreateHost(_dataDir);
            // The local notepad rule wins over the common one, which would give "notes", while the
            // common paint rule still applies.
            Assert.Equal("notes.txt", Document(host, "notepad", "notes.txt - Notepad").DocumentName);
            Assert.Equal("cat.png", Document(host, "paint", "cat.png - Paint").DocumentName);
        }
        finally
        {
            File.Delete(commonPath);
        }
    }

    [Fact]
    public void EditedRulesFileGivesTheNextResult()
    {
        WriteRules("notepad\t(.*) - Notepad");
        using var host = CreateHost(_dataDir);
        Assert.Equal("notes.txt", Document(host, "notepad", "notes.txt - Notepad").DocumentName);
        WriteRules("notepad\t(.*) - Notepad\t(.*)\\.txt");
        AssertNextDocument(host, "notes");
        // Saved the way editors often do: a new file renamed onto the rules file.
        File.WriteAllText(RulesPath + ".tmp", "notepad\t(.*) - Notepad\t(.*)\\.txt - Notepad\t[$1]");
        File.Move(RulesPath + ".tmp", RulesPath, true);
        AssertNextDocument(host, "[notes]");
    }

    private static void AssertNextDocument(PluginHost host, string expected)
    {
        // The change need not show on the very next lookup, so this polls every 100 ms for up to
        // 10 seconds and then asserts once more.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Document(host, "notepad", "notes.txt - Notepad").DocumentName != expected && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal(expected, Document(host, "notepad", "notes.txt - Notepad").DocumentName);
    }

    [Fact]
    public void TheDocumentIsCachedPerWindow()
    {
        WriteRules("notepad\t(.*) - Notepad");
        using var host = CreateHost(_dataDir);
        var first = Document(host, "notepad", "a.txt - Notepad", window: 7);
        // The same window and title give the very same object; a new title in that window gives a
        // new document, and another window does not share the first one.
        Assert.Same(first, Document(host, "notepad", "a.txt - Notepad", window: 7));
        Assert.Equal("b.txt", Document(host, "notepad", "b.txt - Notepad", window: 7).DocumentName);
        Assert.NotSame(first, Document(host, "notepad", "a.txt - Notepad", window: 8));
    }

    [Fact]
    public void JumpListRetriesAreCountedUntilTheLimit()
    {
        var cache = new RecentFileCache();
        // Six checks pass and the seventh reports the limit, as does a later check that passes
        // false. A lookup on another window handle then misses and, as the last check shows,
        // resets the count.
        for (var i = 0; i < 6; i++) Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded(false));
        cache.Cache(new ApplicationInfo { ProcessName = "a", WindowTitle = "t", WindowHandle = 1 }, new DocumentInfo());
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "a", WindowTitle = "t", WindowHandle = 2 }));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }

    [Fact]
    public void WithTheJumpListSettingTheTitleNameStandsWhereNoJumpListIsRead()
    {
        WriteRules("notepad\t(.*) - Notepad");
        // The setting is given as text; with it on, a title rule still names the document.
        using var host = new PluginHost(_dataDir, new Dictionary<string, object> { ["IsSupressMissingTitlePluginMesage"] = "true" });
        Assert.Equal("notes.txt", Document(host, "notepad", "notes.txt - Notepad").DocumentName);
    }
}
