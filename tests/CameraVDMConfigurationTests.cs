/*
 * Drives the tray camera-configuration form through FormDriver, which starts it with a list of
 * attached cameras and optionally a configured one, and checks what the form shows and writes.
 * Expected values come from the service and console config files, read with Setting, so the tests
 * follow whatever those files hold. Dialogs are answered with Answer, which returns the caption of
 * the box the action raised, or null when none appeared.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other, so the forms don't
/// overlap.
/// </summary>
[Collection("Form")]
public class CameraVDMConfigurationTests
{
    /// <summary>
    /// Reads one appSettings value straight from a config file on disk; a missing key makes
    /// Settings[key] null, and .Value then throws.
    /// </summary>
    private static string Setting(string configFile, string key)
    {
        var map = new ExeConfigurationFileMap { ExeConfigFilename = configFile };
        return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
    }

    [Fact]
    public void StartsToTheTrayOpensFilledFromTheServiceConfigAndExitEndsIt()
    {
        // The attached cameras are given in the ';'-separated form that
        // CaptureDevice.AttachedNames reads.
        using (FormDriver form = new FormDriver("Front Camera;Side Camera"))
        {
            // The form starts hidden, reachable only through its tray icon.
            Assert.False(form.Form.Visible);
            Assert.True(form.Field<NotifyIcon>("_NotifyIconOfCameraConfiguration").Visible);

            form.Menu("_MenuItemOpen");

            Assert.True(form.Form.Visible);
            // A placeholder heads the list and stays selected, so index 0 means no camera picked.
            Assert.Equal(new[] { "--- Select a default camera ---", "Front Camera", "Side Camera" }, form.Control<ComboBox>("CameraNames").Items.Cast<string>());
            Assert.Equal(0, form.Control<ComboBox>("CameraNames").SelectedIndex);
            Assert.Equal(Setting(FormDriver.ServiceConfig, "DMIPAddress"), form.Control<TextBox>("DMIPAddressNumber").Text);
            Assert.True(form.Control<CheckBox>("IsDefaultDMSocketPort").Checked);
            Assert.Equal(Setting(FormDriver.ServiceConfig, "VDMIPAddress"), form.Control<ComboBox>("CameraVDMIPAddress").SelectedItem);
            // The configured VDM address is expected in the list with the default box left
            // unchecked.
            Assert.False(form.Control<CheckBox>("IsDefaultVDMIPAddress").Checked);
            Assert.Equal(Setting(FormDriver.ServiceConfig, "FaceXmlSocketPort"), form.Control<TextBox>("VDMXMLSocketPortNumber").Text);
            Assert.Equal(Setting(FormDriver.ServiceConfig, "FaceVideoSocketPort"), form.Control<TextBox>("VDMVideoSocketPortNumber").Text);
            Assert.Equal(Setting(FormDriver.ServiceConfig, "FaceSampleSocketPort"), form.Control<TextBox>("VDMSampleSocketPortNumber").Text);

            form.Menu("_MenuItemExit");
            // Exit closes the form for good rather than just hiding it.
            Assert.True(form.Form.IsDisposed);
        }
    }

    [Fact]
    public void SaveWritesTheChangesToBothVdmConfigsAndAsksForAManualRestart()
    {
        using (FormDriver form = new FormDriver("Front Camera;Side Camera"))
        {
            form.Menu("_MenuItemOpen");
            form.OnUi(() =>
            {
                // Index 2 is "Side Camera", one past the placeholder.
                form.Control<ComboBox>("CameraNames").SelectedIndex = 2;
                form.Control<CheckBox>("IsDefaultDMSocketPort").Checked = false;
                form.Control<TextBox>("DMSocketPortNumber").Text = "4499";
                form.Control<TextBox>("DMIPAddressNumber").Text = "127.0.0.2";
                form.Control<TextBox>("VDMXMLSocketPortNumber").Text = "6000";
            });

            string caption = form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick());

            Assert.Equal("Warning", caption);
            // Both configs get every change, and the untouched video port still reads 7775 in
            // each.
            foreach (string config in new[] { FormDriver.ServiceConfig, FormDriver.ConsoleConfig })
            {
                Assert.Equal("Side Camera", Setting(config, "CameraName"));
                Assert.Equal("4499", Setting(config, "DMSocketPort"));
                Assert.Equal("127.0.0.2", Setting(config, "DMIPAddress"));
                Assert.Equal("6000", Setting(config, "FaceXmlSocketPort"));
                Assert.Equal("7775", Setting(config, "FaceVideoSocketPort"));
            }
        }
    }

    [Fact]
    public void SaveWithoutPickingACameraKeepsTheConfiguredOne()
    {
        // "Side Camera" is the configured camera; leaving the placeholder selected keeps it on
        // save.
        using (FormDriver form = new FormDriver("Front Camera", "Side Camera"))
        {
            form.Menu("_MenuItemOpen");
            form.OnUi(() => form.Control<TextBox>("VDMXMLSocketPortNumber").Text = "6000");

            form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick());

            Assert.Equal("Side Camera", Setting(FormDriver.ServiceConfig, "CameraName"));
            Assert.Equal("Side Camera", Setting(FormDriver.ConsoleConfig, "CameraName"));
        }
    }

    [Fact]
    public void SaveThatCannotWriteAConfigSaysSoAndKeepsTheChangesUnsaved()
    {
        using (FormDriver form = new FormDriver("Front Camera"))
        {
            // An unclosed document makes the console config unreadable, so saving to it fails.
            File.WriteAllText(FormDriver.ConsoleConfig, "<configuration><appSettings>");
            form.Menu("_MenuItemOpen");
            form.OnUi(() => form.Control<TextBox>("VDMXMLSocketPortNumber").Text = "6000");

            Assert.Equal("Error", form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick()));
            // After the failed save the changes still count as unsaved; answering No keeps the
            // form open.
            Assert.Equal("Save Changes?", form.Answer(DialogResult.No, () => form.Control<Button>("Close").PerformClick()));
        }
    }

    [Fact]
    public void ValidationRefusesAnEmptyPortOrAMalformedDmAddressAndSavesNothing()
    {
        using (FormDriver form = new FormDriver("Front Camera"))
        {
            form.Menu("_MenuItemOpen");
            // With the default port unchecked and an empty port field, the save is refused first
            // for the DM port, then for the DM address, then for the VDM port, each once the
            // previous one is fixed.
            form.OnUi(() => form.Control<CheckBox>("IsDefaultDMSocketPort").Checked = false);
            Assert.Equal("Incorrect Device Manager Port", form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick()));

            form.OnUi(() =>
            {
                form.Control<CheckBox>("IsDefaultDMSocketPort").Checked = true;
                form.Control<TextBox>("DMIPAddressNumber").Text = "DM address";
            });
            Assert.Equal("Incorrect DM IP Address", form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick()));

            form.OnUi(() =>
            {
                form.Control<TextBox>("DMIPAddressNumber").Text = "127.0.0.1";
                form.Control<TextBox>("VDMSampleSocketPortNumber").Text = "";
            });
            Assert.Equal("Incorrect VDM Port", form.Answer(DialogResult.OK, () => form.Control<Button>("SaveRestartVDM").PerformClick()));

            // Nothing was saved: the sample port keeps 8886 and DMSocketPort stays empty.
            Assert.Equal("8886", Setting(FormDriver.ServiceConfig, "FaceSampleSocketPort"));
            Assert.Equal("", Setting(FormDriver.ServiceConfig, "DMSocketPort"));
        }
    }

    [Fact]
    public void RefreshReloadsTheCameraList()
    {
        using (FormDriver form = new FormDriver("Front Camera"))
        {
            form.Menu("_MenuItemOpen");
            // The list follows CAPTURE_DEVICES, which AttachedNames reads on each call, so Refresh
            // sees the new cameras.
            System.Environment.SetEnvironmentVariable("CAPTURE_DEVICES", "Back Camera;Side Camera");

            form.Click("Refresh");

            Assert.Equal(new[] { "--- Select a default camera ---", "Back Camera", "Side Camera" }, form.Control<ComboBox>("CameraNames").Items.Cast<string>());
        }
    }

    [Fact]
    public void CloseWithUnsavedChangesAsksFirstAndIgnoredChangesAreGoneOnReopen()
    {
        using (FormDriver form = new FormDriver("Front Camera"))
        {
            form.Menu("_MenuItemOpen");
            // Without changes, Close hides the form and shows no box.
            Assert.Null(form.Answer(DialogResult.Yes, () => form.Control<Button>("Close").PerformClick()));
            Assert.False(form.Form.Visible);

            form.Menu("_MenuItemOpen");
            form.OnUi(() => form.Control<TextBox>("VDMVideoSocketPortNumber").Text = "7000");

            // No keeps the form open with the edit; Yes closes it without saving, as the unchanged
            // 7775 shows.
            Assert.Equal("Save Changes?", form.Answer(DialogResult.No, () => form.Control<Button>("Close").PerformClick()));
            Assert.True(form.Form.Visible);
            Assert.Equal("Save Changes?", form.Answer(DialogResult.Yes, () => form.Control<Button>("Close").PerformClick()));
            Assert.False(form.Form.Visible);
            Assert.Equal("7775", Setting(FormDriver.ServiceConfig, "FaceVideoSocketPort"));

            form.Menu("_MenuItemOpen");
            // Reopening reloads from the config, dropping the discarded edit.
            Assert.Equal("7775", form.Control<TextBox>("VDMVideoSocketPortNumber").Text);
            Assert.Null(form.Answer(DialogResult.Yes, () => form.Control<Button>("Close").PerformClick()));
        }
    }

    /// <summary>
    /// Cases: two attached and none configured gives one balloon; a configured camera that is not
    /// attached gives one; one attached and none configured gives none; ";" yields no attached
    /// camera, since AttachedNames drops empty names, and then no balloon appears even with one
    /// configured.
    /// </summary>
    [Theory]
    [InlineData("Front Camera;Side Camera", "", 1)]
    [InlineData("Front Camera", "Side Camera", 1)]
    [InlineData("Front Camera", "", 0)]
    [InlineData(";", "Side Camera", 0)]
    public void CameraCheckShowsABalloonWhenTheConfiguredCameraIsAbsentOrSeveralAreAttachedWithNoneConfigured(string attached, string configured, int balloons)
    {
        using (FormDriver form = new FormDriver(attached, configured))
        {
            // Gives the camera check time to run before the balloons are counted.
            Thread.Sleep(1500);
            Assert.Equal(balloons, form.Balloons);
        }
    }
}
