using System;
using System.IO;
using System.Linq;
using NexusRename;
using Xunit;

public class CoreTests
{
    [Fact]
    public void ParseReadsBothFormsAndRejectsUnclearNumbering()
    {
        var single = Core.Parse("Show.Name.S01E02.720p.mkv");
        Assert.Equal("Show Name", single.Query); Assert.Equal(1, single.Season); Assert.Equal(new[] { 2 }, single.Episodes);
        var cross = Core.Parse("show_name 3x04x05.mkv");
        Assert.Equal("show name", cross.Query); Assert.Equal(3, cross.Season); Assert.Equal(new[] { 4, 5 }, cross.Episodes);
        Assert.Equal(new[] { 2, 3 }, Core.Parse("Show.S01E02E03.mkv").Episodes);
        Assert.Null(Core.Parse("Show.S01E01E01.mkv"));
        Assert.Null(Core.Parse("Show.S01E01-E02.mkv")); Assert.Null(Core.Parse("Show.S01E01-02.mkv"));
        Assert.Equal(new[] { 2 }, Core.Parse("Show.S01E02 - Epilogue.mkv").Episodes);
        Assert.Equal(new[] { 2 }, Core.Parse("Show.S01E02 - 1984.mkv").Episodes);
        Assert.Null(Core.Parse("Show.Name.Pilot.mkv"));
    }

    [Fact]
    public void SlugStripsAccentsAndFoldsPunctuation()
    {
        Assert.Equal("cafe.noir", Core.Slug("Café  Noir!"));
        Assert.Equal("mr.mrs.smith", Core.Slug("Mr. & Mrs. Smith"));
        Assert.Throws<Exception>(() => Core.Slug("?!"));
    }

    [Fact]
    public void TargetNeedsYearAndTitle()
    {
        var episode = Core.Parse("Show.S02E03E04.mkv");
        Assert.Equal("show.name.s02e03e04.pilot.2005.1080p.pelvotra.mkv", Core.Target("Show Name", episode, "Pilot", "2005", "1080p"));
        Assert.Contains("Missing year", Assert.Throws<Exception>(() => Core.Target("Show", episode, "Pilot", "", "1080p")).Message);
        Assert.Contains("Missing episode title", Assert.Throws<Exception>(() => Core.Target("Show", episode, " ", "2005", "1080p")).Message);
    }

    [Fact]
    public void QuoteDoublesBackslashesOnlyBeforeQuotes()
    {
        Assert.Equal("\"C:\\dir\\\\\"", Core.Quote("C:\\dir\\"));
        Assert.Equal("\"say \\\"hi\\\"\"", Core.Quote("say \"hi\""));
        Assert.Equal("\"a\\b\"", Core.Quote("a\\b"));
    }

    [Fact]
    public void FilesSkipsHelperFilesAndOwnFolders()
    {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-files-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var name in new[] { "a.mkv", ".nexus-stage.mkv", "b.txt", "sub/c.MKV", ".nexusrename-backups/d.mkv" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name)));
            File.WriteAllText(Path.Combine(root, name), "x");
        }
        Assert.Equal(new[] { "a.mkv", "sub/c.MKV" }, Core.Files(root, true, w => { }).Select(x => x.Substring(root.Length + 1)).OrderBy(x => x));
        Assert.Equal(new[] { "a.mkv" }, Core.Files(root, false, w => { }).Select(Path.GetFileName));
        Directory.Delete(root, true);
    }
}
