/*
 * Drives a full update from the main form against a device process on DeviceStandIn.Port, then
 * checks the log box, the message boxes and the device's flash. ClickUpdate answers message boxes
 * from a timer, because the click handler runs synchronously and each box blocks inside it.
 * Resource reads the embedded resources so that flash contents can be compared byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FCOM_FW_Updater;
using SerialComm;
using Xunit;

public class UpdateJobTests
{
    const string errorBox = "An error occurred while updating the firmware. Please see the log box for details.";

    /// <summary>
    /// Selects the stand-in's port and clicks Update; each message box is answered in turn
    /// (OK once the answers run out), and the texts of the boxes are returned.
    /// </summary>
    static List<string> ClickUpdate(MainForm form, params DialogResult[] answers)
    {
        var combo = StartTests.Find<ComboBox>(form, "cbxSerialPort");
        combo.SelectedItem = DeviceStandIn.Port;
        Assert.Equal(DeviceStandIn.Port, combo.SelectedItem);

        var boxes = new List<string>();
        // The timer ticks inside each modal box's message loop, so it can close boxes while
        // PerformClick is still blocked; disposing it afterwards stops further ticks.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms)
                {
                    // Skips the main form and hidden forms; returning after one box handles at
                    // most one box per tick.
                    if (box == form || !box.Visible)
                        continue;
                    // The box text comes from a private msgbox_text field via reflection; GetValue
                    // throws if the open form lacks that field.
                    boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // The n-th box gets answers[n-1]; with a single answer No, the first box gets
                    // No and every later box gets OK.
                    box.DialogResult = boxes.Count <= answers.Length ? answers[boxes.Count - 1] : DialogResult.OK;
                    box.Close();
                    return;
                }
            };
            timer.Start();
            StartTests.Find<Button>(form, "btnUpdate").PerformClick();
        }
        return boxes;
    }

    static string Log(MainForm form)
    {
        return StartTests.Find<TextBox>(form, "txtStatus").Text;
    }

    static string Lines(params string[] lines)
    {
        return string.Concat(lines.Select(line => line + Environment.NewLine));
    }

    static byte[] Resource(string name)
    {
        using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream(name))
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    [Fact]
    public void UpdateWritesEveryPartThenRestartsTheDevice()
    {
        using (var device = new DeviceStandIn("--version 1.0.0.0"))
        using (var form = StartTests.ShowMainForm())
        {
            var boxes = ClickUpdate(form);

            Assert.Equal(Lines("F-COM device detected on " + DeviceStandIn.Port + ".",
                               "Current firmware version is 1.0.0.0.",
                               "Bootloader version is 1.0.0.0.",
                               "Writing the firmware binary image...", "Done.",
                               "Writing the default voice messages...", "Done.",
                               "Writing the language package...", "Done.",
                               "F-COM device will be restarted to apply the changes."), Log(form));
            Assert.StartsWith("The writing operations are completed.", Assert.Single(boxes));

            byte[] image = Resource("FW_app_crypt.bin");
            // The first 64 bytes of FW_app_crypt.bin are not stored, and the rest starts at
            // 0x80F90000, so the resource's last 512 bytes sit at that address plus length - 64 -
            // 512.
            Assert.Equal(image.Skip(64).Take(512), device.Read(0x80F90000, 512));
            Assert.Equal(image.Skip(image.Length - 512), device.Read(0x80F90000 + (uint)image.Length - 64 - 512, 512));
            byte[] header = Resource("voice_msg_header.bin"), data = Resource("voice_msg_data.bin"), language = Resource("MPIN4AFCOM_001.bin");
            Assert.Equal(header, device.Read(0x80050000, header.Length));
            Assert.Equal(data, device.Read(0x800510CC, data.Length));
            Assert.Equal(language, device.Read(0x80301000, language.Length));

            // After the update, the device still answers and grants GET_DBG_ACCESS with the
            // installer PIN.
            Assert.Equal((byte)SerialCommunication.OperationResults.SUCCESS,
                         SerialCommunication.PerformOperation(ref device.serialPort, (byte)SerialCommunication.OperationCodes.GET_DBG_ACCESS, SerialCommunication.debugInstallerPIN));
        }
    }

    [Fact]
    public void SameVersionPromptAnsweredNoWritesNothing()
    {
        using (var device = new DeviceStandIn("--version 1.0.0.1"))
        using (var form = StartTests.ShowMainForm())
        {
            var boxes = ClickUpdate(form, DialogResult.No);

            Assert.EndsWith(Lines("The firmware running on the F-COM device is already updated.",
                                  "User aborted the firmware update."), Log(form));
            Assert.StartsWith("The firmware running on the F-COM device is already updated.", Assert.Single(boxes));
            // Flash at the firmware address must hold only 0xFF bytes, showing that no image was
            // written there.
            Assert.All(device.Read(0x80F90000, 16), b => Assert.Equal(0xFF, b));
        }
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("--pin 123456", false)]
    public void NoDeviceOrAnotherPinIsNotDetected(string options, bool freeze)
    {
        using (var device = new DeviceStandIn(options))
        using (var form = StartTests.ShowMainForm())
        {
            // Freeze stops the device process, so the port gets no answer; the other case keeps
            // the device running but with a different PIN, and both must end in the same
            // not-detected log.
            if (freeze)
                device.Freeze();
            var boxes = ClickUpdate(form);

            Assert.Equal(Lines("F-COM device is not detected on " + DeviceStandIn.Port + "."), Log(form));
            Assert.Equal(errorBox, Assert.Single(boxes));
            if (!freeze)
                Assert.All(device.Read(0x80F90000, 16), b => Assert.Equal(0xFF, b));
        }
    }
}
