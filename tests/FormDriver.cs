using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Peltevel.Dormezo.OBBERIA.EC.CameraVDM.Configuration;
using Xunit;

/// <summary>
/// The configuration utility run as its Main runs it, on a UI thread of its own, with the given
/// cameras attached. The VDM configs beside it are restored when it is disposed.
/// </summary>
public sealed class FormDriver : IDisposable
{
    private static readonly string Folder = Path.GetDirectoryName(typeof(CameraVDMConfiguration).Assembly.Location);
    public static readonly string ServiceConfig = Path.Combine(Folder, "Client.VendorDeviceManagerService.exe.config");
    public static readonly string ConsoleConfig = Path.Combine(Folder, "Client.VendorDeviceManagerConsole.exe.config");
    private readonly string _ServiceConfigText = File.ReadAllText(ServiceConfig);
    private readonly string _ConsoleConfigText = File.ReadAllText(ConsoleConfig);
    private readonly Thread _UiThread;
    public CameraVDMConfiguration Form;
    public int Balloons;

    public FormDriver(string attachedCameras, string configuredCamera = "")
    {
        Environment.SetEnvironmentVariable("CAPTURE_DEVICES", attachedCameras);
        File.WriteAllText(ServiceConfig, _ServiceConfigText.Replace("key=\"CameraName\" value=\"\"", "key=\"CameraName\" value=\"" + configuredCamera + "\""));
        ManualResetEvent shown = new ManualResetEvent(false);
        _UiThread = new Thread(() =>
        {
            Form = new CameraVDMConfiguration();
            Field<NotifyIcon>("_NotifyIconOfCameraConfiguration").BalloonTipShown += (sender, e) => Balloons++;
            Form.Shown += (sender, e) => shown.Set();
            Application.Run(Form);
        });
        _UiThread.IsBackground = true;
        _UiThread.SetApartmentState(ApartmentState.STA);
        _UiThread.Start();
        Assert.True(shown.WaitOne(20000), "the form did not start");
    }

    public T Field<T>(string name)
    {
        return (T)typeof(CameraVDMConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public T Control<T>(string name) where T : Control
    {
        return (T)Form.Controls.Find(name, true).Single();
    }

    public void OnUi(Action action)
    {
        Form.Invoke(action);
    }

    /// <summary>
    /// Clicks a menu item of the tray icon.
    /// </summary>
    public void Menu(string field)
    {
        OnUi(() => Field<MenuItem>(field).PerformClick());
    }

    public void Click(string button)
    {
        OnUi(() => Control<Button>(button).PerformClick());
    }

    /// <summary>
    /// Runs the action on the UI thread, answers the message box it opens, and gives the box's
    /// caption; null when it opened none.
    /// </summary>
    public string Answer(DialogResult answer, Action action)
    {
        string caption = null;
        OnUi(() =>
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (box != null)
                {
                    caption = box.Text;
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            action();
            timer.Dispose();
        });
        return caption;
    }

    public void Dispose()
    {
        if (!Form.IsDisposed)
        {
            Menu("_MenuItemExit");
            _UiThread.Join(10000);
        }
        File.WriteAllText(ServiceConfig, _ServiceConfigText);
        File.WriteAllText(ConsoleConfig, _ConsoleConfigText);
    }
}
