/*
 * Checks the window behaviour around the renamer: that the folder is saved in a settings file
 * between runs, keyboard choice in the themed combo's popup list, scroll limits in that list, and
 * the buttons and results of the app's dialogs. Private members are reached by name through
 * App.Field and App.Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NexusRename;
using Xunit;

[Collection("App")]
public class WindowTests
{
    [Fact]
    public void StartShowsSavedFolderAndClosingSavesIt()
    {
        // The settings file is written before the form is created, because the saved folder is
        // read at startup.
        Directory.CreateDirectory(Path.GetDirectoryName(App.Settings));
        File.WriteAllText(App.Settings, Core.Json().Serialize(new { folder = "/media/series" }));
        using (var form = App.Form())
        {
            var folder = App.Field<TextBox>(form, "folder");
            Assert.Equal("/media/series", folder.Text);
            // The form must be shown and then closed for the changed folder to be written back;
            // the file is read again after disposal.
            form.Show(); folder.Text = "/media/other"; form.Close();
        }
        Assert.Equal("/media/other", Core.Json().Deserialize<Dictionary<string, string>>(File.ReadAllText(App.Settings))["folder"]);
    }

    [Fact]
    public void ComboListChoosesWithKeyboard()
    {
        using (var form = App.Form())
        {
            form.Show();
            var combo = App.Field<ThemedCombo>(form, "yearMode"); int raised = 0;
            combo.SelectedIndexChanged += delegate { raised++; };
            // Opening the list builds a popup whose first item hosts the ChoiceList that handles
            // the keys.
            App.Call(combo, "OpenList");
            var popup = App.Field<ToolStripDropDown>(combo, "popup");
            var list = (ChoiceList)((ToolStripControlHost)popup.Items[0]).Control;
            App.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Down));
            App.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            // Down then Enter selects index 1 and raises SelectedIndexChanged exactly once, and
            // choosing closes the popup.
            Assert.Equal(1, combo.SelectedIndex); Assert.Equal(1, raised);
            Assert.False(popup.Visible);
        }
    }

    [Fact]
    public void ChoiceListScrollsWithinRange()
    {
        // Twenty items in a 100-pixel-high list, so not all rows fit and the list can scroll.
        using (var list = new ChoiceList(Enumerable.Range(0, 20).Cast<object>().ToList(), 0) { Size = new System.Drawing.Size(200, 100) })
        {
            // Scrolling up at the top keeps the position at 0.
            App.Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.Equal(0, list.Vertical.Value);
            App.Call(list, "OnKeyDown", new KeyEventArgs(Keys.End));
            // End goes to the last scroll position, 17; scrolling down from there does not pass
            // it.
            Assert.Equal(17, list.Vertical.Value);
            App.Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            Assert.Equal(17, list.Vertical.Value);
        }
    }

    [Fact]
    public void DialogsAnswerByKind()
    {
        // A question titled "Apply preview" labels its primary button "Rename files"; other
        // questions say "Yes, continue".
        using (var question = new AppDialog("Rename?", "Apply preview", true))
        {
            Assert.Equal("Rename files", question.Primary.Text);
            question.Show(); App.Call(question, "ProcessDialogKey", Keys.Escape);
            // Escape on a question answers No, while on a message dialog it answers OK.
            Assert.Equal(DialogResult.No, question.DialogResult);
        }
        using (var question = new AppDialog("Undo?", "Undo", true))
        {
            Assert.Equal("Yes, continue", question.Primary.Text);
            // The close button has no field, so it is found by its accessible name.
            question.Show(); Find(question, "Close dialog").PerformClick();
            Assert.Equal(DialogResult.No, question.DialogResult);
        }
        // Closing a question by any route counts as No.
        using (var question = new AppDialog("Undo?", "Undo", true)) { question.Show(); question.Close(); Assert.Equal(DialogResult.No, question.DialogResult); }
        using (var message = new AppDialog("Done.", "Nexus Rename", false))
        {
            Assert.Equal("OK", message.Primary.Text);
            message.Show(); App.Call(message, "ProcessDialogKey", Keys.Escape);
            Assert.Equal(DialogResult.OK, message.DialogResult);
        }
    }

    /// <summary>
    /// Searches depth first through nested controls and returns the first Button with that
    /// accessible name, or null if none matches.
    /// </summary>
    static Button Find(Control parent, string name)
    {
        foreach (Control child in parent.Controls) { if (child is Button && child.AccessibleName == name) return (Button)child; var found = Find(child, name); if (found != null) return found; }
        return null;
    }
}
