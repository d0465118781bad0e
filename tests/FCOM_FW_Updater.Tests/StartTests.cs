/*
 * Checks the main form's state right after startup; ShowMainForm and Find are reused by the update
 * tests. The assembly runs tests one at a time, as the device tests all share DeviceStandIn.Port.
 */
using System;
using System.Windows.Forms;
using FCOM_FW_Updater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    /// <summary>
    /// Shows a MainForm as Program.Main does, and lets its Load run.
    /// </summary>
    public static MainForm ShowMainForm()
    {
        Application.EnableVisualStyles();
        var form = new MainForm();
        form.Show();
        // DoEvents pumps the queued messages so the form's Load handler finishes before the
        // checks.
        Application.DoEvents();
        return form;
    }

    public static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    [Fact]
    public void StartChecksTheEmbeddedImageAndShowsItsVersion()
    {
        using (var form = ShowMainForm())
        {
            Assert.EndsWith(" - Firmware v. 1.0.0.1", form.Text);
            Assert.Equal("", Find<TextBox>(form, "txtStatus").Text);
            Assert.True(Find<Button>(form, "btnUpdate").Enabled);
        }
    }
}
