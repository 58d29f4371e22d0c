/*
 * Drives the main form through its show search and folder scan, checking the rename plans each
 * scan produces. The tests set the folder and search text boxes, then call FindShows before Scan,
 * because the scan uses the show picked from the search results. A final test checks
 * Core.Resolution on its own against sample frame sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NexusRename;
using Xunit;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these tests never overlap with
/// others in the "App" collection.
/// </summary>
[Collection("App")]
public class ScanTests
{
    /// <summary>
    /// Looks up the plan for a source file by its file name alone; Single throws if the scan made
    /// no plan, or more than one, for that name.
    /// </summary>
    static Plan Row(MainForm form, string name) { return App.Field<List<Plan>>(form, "plans").Single(x => Path.GetFileName(x.Source) == name); }
    /// <summary>
    /// Gives only the file name of the planned destination, so the assertions do not depend on the
    /// temporary folder path.
    /// </summary>
    static string Target(MainForm form, string name) { return Path.GetFileName(Row(form, name).Destination); }

    [Fact]
    public void FindShowFillsTheShowList()
    {
        using (var form = App.Form())
        {
            App.Field<TextBox>(form, "search").Text = "harbor";
            App.Call(form, "FindShows");
            var shows = App.Field<ThemedCombo>(form, "shows");
            Assert.Equal(new object[] { "Harbor Lights (2004-09-22) [1]" }, shows.Items.Cast<object>());
            Assert.Equal(0, shows.SelectedIndex);
            // A search made only of whitespace is rejected with a message rather than clearing or
            // keeping the old list.
            App.Field<TextBox>(form, "search").Text = " ";
            Assert.Equal("Enter a TV show name, then select its match.", Assert.Throws<Exception>(() => App.Call(form, "FindShows")).Message);
        }
    }

    [Fact]
    public void ScanWithChosenShowBuildsTargetsAndReviewRows()
    {
        string folder = App.Folder("nexus-scan");
        // Each name covers one case: S01E02 at 1920x800, a double episode written 1x03x04, a name
        // with no episode number, an episode the show lacks, one lacking a title, and two names
        // that both mean episode one.
        App.Video(folder, "Harbor.Lights.S01E02.mkv", 1920, 800);
        App.Video(folder, "harbor lights 1x03x04.mkv", 1280, 720);
        App.Video(folder, "Harbor.Lights.Extras.mkv", 1280, 720);
        App.Video(folder, "Harbor.Lights.S01E09.mkv", 1280, 720);
        App.Video(folder, "Harbor.Lights.S01E05.mkv", 1280, 720);
        App.Video(folder, "Harbor.Lights.S01E01.mkv", 1280, 720);
        App.Video(folder, "HL.1x01.mkv", 1280, 720);
        using (var form = App.Form())
        {
            App.Field<TextBox>(form, "folder").Text = folder;
            App.Field<TextBox>(form, "search").Text = "Harbor Lights";
            App.Call(form, "FindShows");
            App.Call(form, "Scan");
            // The 1920x800 file is named 1080p, and the default year mode puts 2005 in the name.
            Assert.Equal("harbor.lights.s01e02.the.long.night.2005.1080p.pelvotra.mkv", Target(form, "Harbor.Lights.S01E02.mkv"));
            // The 1x03x04 form becomes s01e03e04, and the two episode titles are joined with
            // "and".
            Assert.Equal("harbor.lights.s01e03e04.low.tide.and.undertow.2005.720p.pelvotra.mkv", Target(form, "harbor lights 1x03x04.mkv"));
            Assert.True(Row(form, "Harbor.Lights.S01E02.mkv").Selected && Row(form, "harbor lights 1x03x04.mkv").Selected);
            Assert.Equal("REVIEW: No supported episode number. Expected S01E02 or 1x02.", Row(form, "Harbor.Lights.Extras.mkv").Status);
            Assert.Equal("REVIEW: Episode not found or special needs review.", Row(form, "Harbor.Lights.S01E09.mkv").Status);
            Assert.Equal("REVIEW: Missing episode title: review this file.", Row(form, "Harbor.Lights.S01E05.mkv").Status);
            // HL.1x01 and S01E01 both resolve to episode one, so one is flagged as a duplicate and
            // the other is left unselected.
            Assert.Equal("REVIEW: Duplicate destination.", Row(form, "HL.1x01.mkv").Status);
            Assert.False(Row(form, "Harbor.Lights.S01E01.mkv").Selected);
            // Files sent to review still get grid rows, so all seven files are listed.
            Assert.Equal(7, App.Field<BlueGrid>(form, "grid").Rows.Count);
            // Year mode 1 switches the year from 2005 to 2004, the year in the search result's
            // date.
            App.Field<ThemedCombo>(form, "yearMode").SelectedIndex = 1;
            App.Call(form, "Scan");
            Assert.Equal("harbor.lights.s01e02.the.long.night.2004.1080p.pelvotra.mkv", Target(form, "Harbor.Lights.S01E02.mkv"));
        }
    }

    [Fact]
    public void AutoMatchesEachFilesOwnShow()
    {
        string folder = App.Folder("nexus-auto");
        App.Video(folder, "Harbor.Lights.S01E01.mkv", 1280, 720);
        App.Video(folder, "Cafe.Noir.Paris.S01E02.mkv", 1280, 720);
        App.Video(folder, "The.Watch.S01E01.mkv", 1280, 720);
        using (var form = App.Form())
        {
            // The form is shown because Button.PerformClick only raises Click when the button can
            // be selected, which needs it visible.
            form.Show();
            App.Field<TextBox>(form, "folder").Text = folder;
            App.Field<TextBox>(form, "search").Text = "The Watch";
            App.Call(form, "FindShows");
            App.Field<Button>(form, "autoShow").PerformClick();
            App.Call(form, "Scan");
            // After autoShow, each file is matched by the show in its own name, not by the "The
            // Watch" search.
            Assert.Equal("harbor.lights.s01e01.pilot.2004.720p.pelvotra.mkv", Target(form, "Harbor.Lights.S01E01.mkv"));
            Assert.Equal("cafe.noir.paris.s01e02.rue.du.bac.2015.720p.pelvotra.mkv", Target(form, "Cafe.Noir.Paris.S01E02.mkv"));
            Assert.Equal("REVIEW: Ambiguous show: search and choose a series above.", Row(form, "The.Watch.S01E01.mkv").Status);
            form.Close();
        }
    }

    [Fact]
    public void ResolutionClassesByWidthOrHeight()
    {
        string folder = App.Folder("nexus-resolution");
        // Each triple is width, height and the expected class; 1920x800 still counts as 1080p by
        // its width, and 1440x1080 by its height.
        foreach (var size in new[] { new[] { 1920, 800, 1080 }, new[] { 1440, 1080, 1080 }, new[] { 1280, 720, 720 }, new[] { 720, 480, 480 }, new[] { 3840, 2160, 2160 } })
            Assert.Equal(size[2] + "p", Core.Resolution(App.Video(folder, size[0] + "x" + size[1] + ".mkv", size[0], size[1])));
    }
}
