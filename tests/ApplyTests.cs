using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NexusRename;
using Xunit;

[Collection("App")]
public class ApplyTests
{
    /// <summary>Two episodes with a title, the first with no tags at all and the second with a global TITLE tag and two subtitles beside it, scanned with Harbor Lights chosen.</summary>
    static MainForm Scanned(string folder)
    {
        string tags = Path.Combine(folder, "..", Path.GetFileName(folder) + ".xml");
        File.WriteAllText(tags, "<Tags><Tag><Simple><Name>TITLE</Name><String>Global title</String></Simple></Tag></Tags>");
        App.Video(folder, "Harbor.Lights.S01E01.mkv", 1920, 1080, "--title", "Old title", "--disable-track-statistics-tags");
        App.Video(folder, "Harbor.Lights.S01E02.mkv", 1920, 1080, "--title", "Old title", "--global-tags", tags);
        File.WriteAllText(Path.Combine(folder, "Harbor.Lights.S01E02.srt"), "1");
        File.WriteAllText(Path.Combine(folder, "Harbor.Lights.S01E02.en.srt"), "2");
        var form = App.Form(); form.Show();
        App.Field<TextBox>(form, "folder").Text = folder;
        App.Field<TextBox>(form, "search").Text = "Harbor Lights";
        App.Call(form, "FindShows"); App.Call(form, "Scan");
        return form;
    }
    static string Pilot(string folder) { return Path.Combine(folder, "harbor.lights.s01e01.pilot.2004.1080p.pelvotra.mkv"); }
    static string Night(string folder) { return Path.Combine(folder, "harbor.lights.s01e02.the.long.night.2005.1080p.pelvotra.mkv"); }
    static string Title(string file)
    {
        var container = (Dictionary<string, object>)((Dictionary<string, object>)Core.Json().DeserializeObject(Core.Run("mkvmerge", "-J", file)))["container"];
        object title; ((Dictionary<string, object>)container["properties"]).TryGetValue("title", out title); return (string)title;
    }
    static List<Plan> Plans(MainForm form) { return App.Field<List<Plan>>(form, "plans"); }

    [Fact]
    public void ApplyClearsTitlesKeepsBackupsAndMovesSubtitles()
    {
        string folder = App.Folder("nexus-apply");
        using (var form = Scanned(folder))
        {
            byte[] original = File.ReadAllBytes(Path.Combine(folder, "Harbor.Lights.S01E02.mkv"));
            Assert.StartsWith("Rename 2 videos?", App.Press(form, "Apply").Single());
            Assert.Null(Title(Night(folder))); Assert.Null(Title(Pilot(folder)));
            string tags = Core.Run("mkvextract", Night(folder), "tags");
            Assert.DoesNotContain("TITLE", tags); Assert.Contains("TrackUID", tags);
            Assert.Equal(original, File.ReadAllBytes(Directory.GetFiles(Path.Combine(folder, ".nexusrename-backups"), "Harbor.Lights.S01E02.mkv.backup-*", SearchOption.AllDirectories).Single()));
            Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "harbor.lights.s01e02.the.long.night.2005.1080p.pelvotra.srt")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "harbor.lights.s01e02.the.long.night.2005.1080p.pelvotra.en.srt")));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, ".nexusrename-history"), "journal.json", SearchOption.AllDirectories));
            Assert.All(Plans(form), x => Assert.Equal("Renamed", x.Outcome));
            Assert.Equal("✓ Renamed | The Long Night", App.Field<BlueGrid>(form, "grid").Rows[1].Cells[3].Value);
            Assert.False(File.Exists(Path.Combine(folder, "Harbor.Lights.S01E02.mkv")));
        }
    }

    [Fact]
    public void ApplyWithoutTitleClearingOnlyMoves()
    {
        string folder = App.Folder("nexus-move");
        using (var form = Scanned(folder))
        {
            byte[] original = File.ReadAllBytes(Path.Combine(folder, "Harbor.Lights.S01E01.mkv"));
            App.Field<CheckBox>(form, "clear").Checked = false;
            App.Press(form, "Apply");
            Assert.Equal(original, File.ReadAllBytes(Pilot(folder)));
            Assert.Equal("Old title", Title(Pilot(folder)));
            Assert.False(Directory.Exists(Path.Combine(folder, ".nexusrename-backups")));
        }
    }

    [Fact]
    public void FileChangedAfterScanStopsTheBatchBeforeAnyMove()
    {
        string folder = App.Folder("nexus-changed");
        using (var form = Scanned(folder))
        {
            File.AppendAllText(Path.Combine(folder, "Harbor.Lights.S01E02.mkv"), "x");
            Assert.Contains(App.Press(form, "Apply"), x => x.StartsWith("File changed since scan: "));
            Assert.Equal("Failed", Plans(form).Single(x => x.Source.EndsWith("S01E02.mkv")).Outcome);
            Assert.True(File.Exists(Path.Combine(folder, "Harbor.Lights.S01E01.mkv")) && File.Exists(Path.Combine(folder, "Harbor.Lights.S01E02.srt")));
            Assert.False(File.Exists(Pilot(folder)) || Directory.Exists(Path.Combine(folder, ".nexusrename-history")));
        }
    }

    [Fact]
    public void UndoRestoresOriginalsAndLeavesEditedOutputs()
    {
        string folder = App.Folder("nexus-undo");
        using (var form = Scanned(folder))
        {
            var originals = Directory.GetFiles(folder).ToDictionary(x => x, File.ReadAllBytes);
            App.Press(form, "Apply");
            byte[] output = File.ReadAllBytes(Night(folder));
            File.AppendAllText(Night(folder), "edited");
            App.Press(form, "Undo");
            Assert.Equal(originals[Path.Combine(folder, "Harbor.Lights.S01E01.mkv")], File.ReadAllBytes(Path.Combine(folder, "Harbor.Lights.S01E01.mkv")));
            Assert.False(File.Exists(Pilot(folder)));
            Assert.Equal("Undo review", Plans(form).Single(x => x.Source.EndsWith("S01E02.mkv")).Outcome);
            Assert.True(File.Exists(Night(folder)));
            File.WriteAllBytes(Night(folder), output);
            App.Press(form, "Undo");
            foreach (var file in originals) Assert.Equal(file.Value, File.ReadAllBytes(file.Key));
            Assert.Equal(originals.Keys.OrderBy(x => x), Directory.GetFiles(folder).OrderBy(x => x));
            Assert.Equal(new[] { "Nothing left to undo." }, App.Press(form, "Undo"));
        }
    }

    [Fact]
    public void OpenFolderAsksExplorerToSelectTheRowsFile()
    {
        string folder = App.Folder("nexus-open"), opened = Path.Combine(folder, "..", Path.GetFileName(folder) + ".opened");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(App.Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("NEXUSRENAME_OPENED", opened);
        using (var form = Scanned(folder))
        {
            var grid = App.Field<BlueGrid>(form, "grid");
            grid.CurrentCell = grid.Rows[1].Cells[1];
            App.Call(form, "OpenSelectedFolder");
            for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
            Assert.Equal("explorer.exe /select," + Path.Combine(folder, "Harbor.Lights.S01E02.mkv"), File.ReadAllText(opened).Trim());
        }
    }
}
