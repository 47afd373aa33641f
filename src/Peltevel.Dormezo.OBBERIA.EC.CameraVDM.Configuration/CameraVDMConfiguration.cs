/*
 * Runs a tray-resident configuration form that edits the camera, IP address and socket port
 * settings of a device manager service and its console. The settings are read from and written to
 * both programs' .config files beside this assembly. On load, the settings fill the controls and a
 * thread-pool loop starts polling the attached cameras, raising tray balloon warnings when the
 * configured camera is missing or ambiguous. Save validates the form, writes every key to both
 * files, then stops and starts the Windows service. Close buttons only hide the form to the tray;
 * a real close happens only from the tray Exit item or a session end, through a shared flag read
 * in FormClosing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;

namespace Peltevel.Dormezo.OBBERIA.EC.CameraVDM.Configuration
{
    /// <summary>
    /// Form whose controls mirror the appSettings keys below; the static flags tie the
    /// change-tracking, save, close and reload paths together.
    /// </summary>
    public class CameraVDMConfiguration : Form
    {        
        /// <summary>
        /// Both executables' config files receive the same key values on save, while reads always
        /// come from the service file.
        /// </summary>
        private const string VDMServiceConfigFileName = "Client.VendorDeviceManagerService.exe";
        private const string VDMConsoleConfigFileName = "Client.VendorDeviceManagerConsole.exe";
        private const string CameraConfigKey = "CameraName";
        private const string DMSocketPortConfigKey = "DMSocketPort";
        private const string CameraVDMIPAddressConfigKey = "VDMIPAddress";
        private const string DMIPAddressConfigKey = "DMIPAddress";
        private const string FaceXmlSocketPortConfigKey = "FaceXmlSocketPort";
        private const string FaceVideoSocketPortConfigKey = "FaceVideoSocketPort";
        private const string FaceSampleSocketPortConfigKey = "FaceSampleSocketPort";
        /// <summary>
        /// Placeholder shown first in the camera list when no valid camera is configured; save
        /// treats it as "keep the current value".
        /// </summary>
        private const string DefaultCameraListOption = @"--- Select a default camera ---";
        /// <summary>
        /// Placeholder for the VDM IP list; IsFormValid rejects it when a specific IP address is
        /// required.
        /// </summary>
        private const string DefaultVDMIPaddress = @"--- Select an IP Address ---";

        #region Private Members

        // Name of Windows service
        private static string _VDMName = string.Empty;
        /// <summary>
        /// Set by every edit handler and cleared after a load or a successful save; it decides
        /// whether Save writes anything and whether Close asks before hiding.
        /// </summary>
        private static bool _HasConfigurationChanged = false;
        /// <summary>
        /// Lets FormClosing pass a close through instead of cancelling it; set by the tray Exit
        /// item and by the end-of-session query in WndProc.
        /// </summary>
        private static bool _FormCloseCalledFromMenuExit = false;

        private IContainer _Components;
        private GroupBox CameraDMSettings;
        private TextBox DMSocketPortNumber;
        private Label DMSocketPort;
        private Label SelectCamera;
        private Button SaveRestartVDM;
        private Button Close;
        private ComboBox CameraNames;
        private TextBox MessageForCameraSelection;
        private GroupBox DMSocketPortConfiguration;
        private CheckBox IsDefaultDMSocketPort;
        private Button Refresh;
        private Label DMIPAddress;
        private TextBox DMIPAddressNumber;
        private GroupBox CameraVDMConfigurationSettings;
        private Label VDMSampleSocket;
        private Label VDMVideoSocket;
        private Label VDMXMLSocket;
        private Label VDMIPAddress;
        private CheckBox IsDefaultVDMIPAddress;
        private TextBox VDMSampleSocketPortNumber;
        private TextBox VDMVideoSocketPortNumber;
        private TextBox VDMXMLSocketPortNumber;
        private ComboBox CameraVDMIPAddress;
        private NotifyIcon _NotifyIconOfCameraConfiguration;
        private ContextMenu _ContextMenuCameraConfiguration;
        private MenuItem _MenuItemExit;
        private MenuItem _MenuItemOpen;

        #endregion
        
        #region Constructor

        /// <summary>
        /// InitializeComponent must run first, because the tray icon copies this.Icon and
        /// this.Text, which it sets.
        /// </summary>
        public CameraVDMConfiguration()
        {
            // Required for Designer support 
            InitializeComponent();
            
            ToolTip groupTooltip = new ToolTip();
            groupTooltip.SetToolTip(Refresh,"Refresh");
            
            _Components = new System.ComponentModel.Container();
            _ContextMenuCameraConfiguration = new ContextMenu();
            _MenuItemExit = new MenuItem();
            _MenuItemOpen = new MenuItem();

            _ContextMenuCameraConfiguration.MenuItems.AddRange(
                        new MenuItem[] { _MenuItemExit, _MenuItemOpen });
            // Setting Index reorders the items, so the menu lists Open before Exit even though
            // Exit was added first.
            _MenuItemOpen.Index = 0;
            _MenuItemOpen.Text = "O&pen";
            _MenuItemOpen.Click += new EventHandler(Form_Activated);
            _MenuItemExit.Index = 1;
            _MenuItemExit.Text = "E&xit";
            _MenuItemExit.Click += new EventHandler(MenuItemExit_Click);
            
            // Registering the NotifyIcon with _Components lets Dispose remove it together with the
            // container.
            _NotifyIconOfCameraConfiguration = new NotifyIcon(_Components);
            _NotifyIconOfCameraConfiguration.Icon = this.Icon;
            _NotifyIconOfCameraConfiguration.ContextMenu = _ContextMenuCameraConfiguration;
            _NotifyIconOfCameraConfiguration.Text = this.Text;
            _NotifyIconOfCameraConfiguration.Visible = true;
            // Double-clicking the tray icon or clicking a warning balloon both reopen the form
            // through Form_Activated.
            _NotifyIconOfCameraConfiguration.DoubleClick += new EventHandler(Form_Activated);
            _NotifyIconOfCameraConfiguration.BalloonTipClicked+=new EventHandler(Form_Activated);
        }

        #endregion

        #region Designer Generated Code

        /// <summary>
        /// Three VDM port boxes share the DM port box's TextChanged and KeyPress handlers, so they
        /// get the same digit filter and change tracking; their designer text remains whenever the
        /// config file has no value for them.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CameraVDMConfiguration));
            this.CameraDMSettings = new System.Windows.Forms.GroupBox();
            this.MessageForCameraSelection = new System.Windows.Forms.TextBox();
            this.SelectCamera = new System.Windows.Forms.Label();
            this.CameraNames = new System.Windows.Forms.ComboBox();
            this.DMSocketPortNumber = new System.Windows.Forms.TextBox();
            this.DMSocketPort = new System.Windows.Forms.Label();
            this.SaveRestartVDM = new System.Windows.Forms.Button();
            this.Close = new System.Windows.Forms.Button();
            this.DMSocketPortConfiguration = new System.Windows.Forms.GroupBox();
            this.DMIPAddressNumber = new System.Windows.Forms.TextBox();
            this.DMIPAddress = new System.Windows.Forms.Label();
            this.IsDefaultDMSocketPort = new System.Windows.Forms.CheckBox();
            this.Refresh = new System.Windows.Forms.Button();
            this.CameraVDMConfigurationSettings = new System.Windows.Forms.GroupBox();
            this.VDMSampleSocketPortNumber = new System.Windows.Forms.TextBox();
            this.VDMVideoSocketPortNumber = new System.Windows.Forms.TextBox();
            this.VDMXMLSocketPortNumber = new System.Windows.Forms.TextBox();
            this.CameraVDMIPAddress = new System.Windows.Forms.ComboBox();
            this.VDMSampleSocket = new System.Windows.Forms.Label();
            this.VDMVideoSocket = new System.Windows.Forms.Label();
            this.VDMXMLSocket = new System.Windows.Forms.Label();
            this.VDMIPAddress = new System.Windows.Forms.Label();
            this.IsDefaultVDMIPAddress = new System.Windows.Forms.CheckBox();
            this.CameraDMSettings.SuspendLayout();
            this.DMSocketPortConfiguration.SuspendLayout();
            this.CameraVDMConfigurationSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // CameraDMSettings
            // 
            this.CameraDMSettings.Controls.Add(this.MessageForCameraSelection);
            this.CameraDMSettings.Controls.Add(this.SelectCamera);
            this.CameraDMSettings.Controls.Add(this.CameraNames);
            this.CameraDMSettings.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CameraDMSettings.Location = new System.Drawing.Point(11, 16);
            this.CameraDMSettings.Name = "CameraDMSettings";
            this.CameraDMSettings.Size = new System.Drawing.Size(467, 139);
            this.CameraDMSettings.TabIndex = 8;
            this.CameraDMSettings.TabStop = false;
            this.CameraDMSettings.Text = "Default Camera Configuration";
            // 
            // MessageForCameraSelection
            // 
            this.MessageForCameraSelection.BackColor = System.Drawing.SystemColors.Control;
            this.MessageForCameraSelection.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.MessageForCameraSelection.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MessageForCameraSelection.ForeColor = System.Drawing.SystemColors.WindowText;
            this.MessageForCameraSelection.Location = new System.Drawing.Point(9, 27);
            this.MessageForCameraSelection.Multiline = true;
            this.MessageForCameraSelection.Name = "MessageForCameraSelection";
            this.MessageForCameraSelection.ReadOnly = true;
            this.MessageForCameraSelection.Size = new System.Drawing.Size(437, 62);
            this.MessageForCameraSelection.TabIndex = 14;
            this.MessageForCameraSelection.TabStop = false;
            this.MessageForCameraSelection.Text = resources.GetString("MessageForCameraSelection.Text");
            // 
            // SelectCamera
            // 
            this.SelectCamera.AutoSize = true;
            this.SelectCamera.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SelectCamera.Location = new System.Drawing.Point(72, 97);
            this.SelectCamera.Name = "SelectCamera";
            this.SelectCamera.Size = new System.Drawing.Size(79, 13);
            this.SelectCamera.TabIndex = 12;
            this.SelectCamera.Text = "Select Camera:";
            // 
            // CameraNames
            // 
            this.CameraNames.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CameraNames.FormattingEnabled = true;
            this.CameraNames.Location = new System.Drawing.Point(157, 93);
            this.CameraNames.Name = "CameraNames";
            this.CameraNames.Size = new System.Drawing.Size(269, 21);
            this.CameraNames.TabIndex = 0;
            this.CameraNames.SelectionChangeCommitted += new System.EventHandler(this.CameraNames_SelectionChangeCommitted);
            // 
            // DMSocketPortNumber
            // 
            this.DMSocketPortNumber.Location = new System.Drawing.Point(157, 77);
            this.DMSocketPortNumber.MaxLength = 5;
            this.DMSocketPortNumber.Name = "DMSocketPortNumber";
            this.DMSocketPortNumber.Size = new System.Drawing.Size(100, 20);
            this.DMSocketPortNumber.TabIndex = 3;
            this.DMSocketPortNumber.WordWrap = false;
            this.DMSocketPortNumber.TextChanged += new System.EventHandler(this.DMSocketPortNumber_TextChanged);
            this.DMSocketPortNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DMSocketPortNumber_KeyPress);
            // 
            // DMSocketPort
            // 
            this.DMSocketPort.AutoSize = true;
            this.DMSocketPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DMSocketPort.Location = new System.Drawing.Point(85, 81);
            this.DMSocketPort.Name = "DMSocketPort";
            this.DMSocketPort.Size = new System.Drawing.Size(66, 13);
            this.DMSocketPort.TabIndex = 13;
            this.DMSocketPort.Text = "Socket Port:";
            // 
            // SaveRestartVDM
            // 
            this.SaveRestartVDM.Location = new System.Drawing.Point(133, 476);
            this.SaveRestartVDM.Name = "SaveRestartVDM";
            this.SaveRestartVDM.Size = new System.Drawing.Size(131, 23);
            this.SaveRestartVDM.TabIndex = 4;
            this.SaveRestartVDM.Text = "Save and Restart VDM";
            this.SaveRestartVDM.UseVisualStyleBackColor = true;
            this.SaveRestartVDM.Click += new System.EventHandler(this.SaveRestartVDM_Click);
            // 
            // Close
            // 
            this.Close.Location = new System.Drawing.Point(270, 476);
            this.Close.Name = "Close";
            this.Close.Size = new System.Drawing.Size(75, 23);
            this.Close.TabIndex = 5;
            this.Close.Text = "Close";
            this.Close.UseVisualStyleBackColor = true;
            this.Close.Click += new System.EventHandler(this.Close_Click);
            // 
            // DMSocketPortConfiguration
            // 
            this.DMSocketPortConfiguration.Controls.Add(this.DMIPAddressNumber);
            this.DMSocketPortConfiguration.Controls.Add(this.DMIPAddress);
            this.DMSocketPortConfiguration.Controls.Add(this.IsDefaultDMSocketPort);
            this.DMSocketPortConfiguration.Controls.Add(this.DMSocketPort);
            this.DMSocketPortConfiguration.Controls.Add(this.DMSocketPortNumber);
            this.DMSocketPortConfiguration.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DMSocketPortConfiguration.Location = new System.Drawing.Point(11, 360);
            this.DMSocketPortConfiguration.Name = "DMSocketPortConfiguration";
            this.DMSocketPortConfiguration.Size = new System.Drawing.Size(467, 108);
            this.DMSocketPortConfiguration.TabIndex = 14;
            this.DMSocketPortConfiguration.TabStop = false;
            this.DMSocketPortConfiguration.Text = "DM IP Address and Port Configuration";
            // 
            // DMIPAddressNumber
            // 
            this.DMIPAddressNumber.Location = new System.Drawing.Point(157, 19);
            this.DMIPAddressNumber.Name = "DMIPAddressNumber";
            this.DMIPAddressNumber.Size = new System.Drawing.Size(269, 20);
            this.DMIPAddressNumber.TabIndex = 15;
            this.DMIPAddressNumber.TextChanged += new System.EventHandler(this.DMIPAddressNumber_TextChanged);
            // 
            // DMIPAddress
            // 
            this.DMIPAddress.AutoSize = true;
            this.DMIPAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DMIPAddress.Location = new System.Drawing.Point(90, 23);
            this.DMIPAddress.Name = "DMIPAddress";
            this.DMIPAddress.Size = new System.Drawing.Size(61, 13);
            this.DMIPAddress.TabIndex = 14;
            this.DMIPAddress.Text = "IP Address:";
            // 
            // IsDefaultDMSocketPort
            // 
            this.IsDefaultDMSocketPort.AutoSize = true;
            this.IsDefaultDMSocketPort.Checked = true;
            this.IsDefaultDMSocketPort.CheckState = System.Windows.Forms.CheckState.Checked;
            this.IsDefaultDMSocketPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IsDefaultDMSocketPort.Location = new System.Drawing.Point(157, 51);
            this.IsDefaultDMSocketPort.Name = "IsDefaultDMSocketPort";
            this.IsDefaultDMSocketPort.Size = new System.Drawing.Size(261, 17);
            this.IsDefaultDMSocketPort.TabIndex = 2;
            this.IsDefaultDMSocketPort.Text = "Use default port range configuration (4401 - 4410)";
            this.IsDefaultDMSocketPort.UseVisualStyleBackColor = true;
            this.IsDefaultDMSocketPort.CheckedChanged += new System.EventHandler(this.IsDefaultDMSocketPort_CheckedChanged);
            // 
            // Refresh
            // 
            this.Refresh.Image = ((System.Drawing.Image)(resources.GetObject("Refresh.Image")));
            this.Refresh.Location = new System.Drawing.Point(443, 107);
            this.Refresh.Name = "Refresh";
            this.Refresh.Size = new System.Drawing.Size(29, 23);
            this.Refresh.TabIndex = 1;
            this.Refresh.Tag = "";
            this.Refresh.UseVisualStyleBackColor = true;
            this.Refresh.Click += new System.EventHandler(this.Refresh_Click);
            // 
            // CameraVDMConfigurationSettings
            // 
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMSampleSocketPortNumber);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMVideoSocketPortNumber);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMXMLSocketPortNumber);
            this.CameraVDMConfigurationSettings.Controls.Add(this.CameraVDMIPAddress);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMSampleSocket);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMVideoSocket);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMXMLSocket);
            this.CameraVDMConfigurationSettings.Controls.Add(this.VDMIPAddress);
            this.CameraVDMConfigurationSettings.Controls.Add(this.IsDefaultVDMIPAddress);
            this.CameraVDMConfigurationSettings.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CameraVDMConfigurationSettings.Location = new System.Drawing.Point(11, 162);
            this.CameraVDMConfigurationSettings.Name = "CameraVDMConfigurationSettings";
            this.CameraVDMConfigurationSettings.Size = new System.Drawing.Size(467, 192);
            this.CameraVDMConfigurationSettings.TabIndex = 15;
            this.CameraVDMConfigurationSettings.TabStop = false;
            this.CameraVDMConfigurationSettings.Text = "VDM IP Address and Port Configuration";
            // 
            // VDMSampleSocketPortNumber
            // 
            this.VDMSampleSocketPortNumber.Location = new System.Drawing.Point(157, 150);
            this.VDMSampleSocketPortNumber.MaxLength = 5;
            this.VDMSampleSocketPortNumber.Name = "VDMSampleSocketPortNumber";
            this.VDMSampleSocketPortNumber.Size = new System.Drawing.Size(100, 20);
            this.VDMSampleSocketPortNumber.TabIndex = 8;
            this.VDMSampleSocketPortNumber.Text = "8886";
            this.VDMSampleSocketPortNumber.WordWrap = false;
            this.VDMSampleSocketPortNumber.TextChanged += new System.EventHandler(this.DMSocketPortNumber_TextChanged);
            this.VDMSampleSocketPortNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DMSocketPortNumber_KeyPress);
            // 
            // VDMVideoSocketPortNumber
            // 
            this.VDMVideoSocketPortNumber.Location = new System.Drawing.Point(157, 114);
            this.VDMVideoSocketPortNumber.MaxLength = 5;
            this.VDMVideoSocketPortNumber.Name = "VDMVideoSocketPortNumber";
            this.VDMVideoSocketPortNumber.Size = new System.Drawing.Size(100, 20);
            this.VDMVideoSocketPortNumber.TabIndex = 7;
            this.VDMVideoSocketPortNumber.Text = "7775";
            this.VDMVideoSocketPortNumber.WordWrap = false;
            this.VDMVideoSocketPortNumber.TextChanged += new System.EventHandler(this.DMSocketPortNumber_TextChanged);
            this.VDMVideoSocketPortNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DMSocketPortNumber_KeyPress);
            // 
            // VDMXMLSocketPortNumber
            // 
            this.VDMXMLSocketPortNumber.Location = new System.Drawing.Point(157, 78);
            this.VDMXMLSocketPortNumber.MaxLength = 5;
            this.VDMXMLSocketPortNumber.Name = "VDMXMLSocketPortNumber";
            this.VDMXMLSocketPortNumber.Size = new System.Drawing.Size(100, 20);
            this.VDMXMLSocketPortNumber.TabIndex = 6;
            this.VDMXMLSocketPortNumber.Text = "6664";
            this.VDMXMLSocketPortNumber.WordWrap = false;
            this.VDMXMLSocketPortNumber.TextChanged += new System.EventHandler(this.DMSocketPortNumber_TextChanged);
            this.VDMXMLSocketPortNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DMSocketPortNumber_KeyPress);
            // 
            // CameraVDMIPAddress
            // 
            this.CameraVDMIPAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CameraVDMIPAddress.FormattingEnabled = true;
            this.CameraVDMIPAddress.Location = new System.Drawing.Point(157, 41);
            this.CameraVDMIPAddress.Name = "CameraVDMIPAddress";
            this.CameraVDMIPAddress.Size = new System.Drawing.Size(269, 21);
            this.CameraVDMIPAddress.TabIndex = 5;
            this.CameraVDMIPAddress.SelectionChangeCommitted += new System.EventHandler(this.CameraVDMIPAddress_SelectionChangeCommitted);
            // 
            // VDMSampleSocket
            // 
            this.VDMSampleSocket.AutoSize = true;
            this.VDMSampleSocket.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VDMSampleSocket.Location = new System.Drawing.Point(47, 157);
            this.VDMSampleSocket.Name = "VDMSampleSocket";
            this.VDMSampleSocket.Size = new System.Drawing.Size(104, 13);
            this.VDMSampleSocket.TabIndex = 4;
            this.VDMSampleSocket.Text = "Sample Socket Port:";
            // 
            // VDMVideoSocket
            // 
            this.VDMVideoSocket.AutoSize = true;
            this.VDMVideoSocket.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VDMVideoSocket.Location = new System.Drawing.Point(55, 121);
            this.VDMVideoSocket.Name = "VDMVideoSocket";
            this.VDMVideoSocket.Size = new System.Drawing.Size(96, 13);
            this.VDMVideoSocket.TabIndex = 3;
            this.VDMVideoSocket.Text = "Video Socket Port:";
            // 
            // VDMXMLSocket
            // 
            this.VDMXMLSocket.AutoSize = true;
            this.VDMXMLSocket.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VDMXMLSocket.Location = new System.Drawing.Point(60, 85);
            this.VDMXMLSocket.Name = "VDMXMLSocket";
            this.VDMXMLSocket.Size = new System.Drawing.Size(91, 13);
            this.VDMXMLSocket.TabIndex = 2;
            this.VDMXMLSocket.Text = "XML Socket Port:";
            // 
            // VDMIPAddress
            // 
            this.VDMIPAddress.AutoSize = true;
            this.VDMIPAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VDMIPAddress.Location = new System.Drawing.Point(90, 49);
            this.VDMIPAddress.Name = "VDMIPAddress";
            this.VDMIPAddress.Size = new System.Drawing.Size(61, 13);
            this.VDMIPAddress.TabIndex = 1;
            this.VDMIPAddress.Text = "IP Address:";
            // 
            // IsDefaultVDMIPAddress
            // 
            this.IsDefaultVDMIPAddress.AutoSize = true;
            this.IsDefaultVDMIPAddress.Checked = true;
            this.IsDefaultVDMIPAddress.CheckState = System.Windows.Forms.CheckState.Checked;
            this.IsDefaultVDMIPAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IsDefaultVDMIPAddress.Location = new System.Drawing.Point(157, 20);
            this.IsDefaultVDMIPAddress.Name = "IsDefaultVDMIPAddress";
            this.IsDefaultVDMIPAddress.Size = new System.Drawing.Size(193, 17);
            this.IsDefaultVDMIPAddress.TabIndex = 0;
            this.IsDefaultVDMIPAddress.Text = "Use localhost/loopback IP Address";
            this.IsDefaultVDMIPAddress.UseVisualStyleBackColor = true;
            this.IsDefaultVDMIPAddress.CheckedChanged += new System.EventHandler(this.IsDefaultVDMIPAddress_CheckedChanged);
            // 
            // CameraVDMConfiguration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(490, 507);
            this.Controls.Add(this.CameraVDMConfigurationSettings);
            this.Controls.Add(this.Refresh);
            this.Controls.Add(this.DMSocketPortConfiguration);
            this.Controls.Add(this.CameraDMSettings);
            this.Controls.Add(this.SaveRestartVDM);
            this.Controls.Add(this.Close);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CameraVDMConfiguration";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SOLLATRO Camera VDM Configuration Utility";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.CameraVDMConfiguration_Load);
            this.Shown += new System.EventHandler(this.CameraVDMConfiguration_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CameraVDMConfiguration_FormClosing);
            this.Resize += new System.EventHandler(this.CameraVDMConfiguration_Resize);
            this.CameraDMSettings.ResumeLayout(false);
            this.CameraDMSettings.PerformLayout();
            this.DMSocketPortConfiguration.ResumeLayout(false);
            this.DMSocketPortConfiguration.PerformLayout();
            this.CameraVDMConfigurationSettings.ResumeLayout(false);
            this.CameraVDMConfigurationSettings.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        #region Event & Methods

        #region Private Events & Methods

        /// <summary>
        /// The balloon is shown only while the tray icon is visible. It is called from the polling
        /// thread as well as the UI thread, and shown on the UI thread, which paints it.
        /// </summary>
        private void ShowConfigurationNotification(string msg)
        {
            if (_NotifyIconOfCameraConfiguration.Visible)
            {
                if (InvokeRequired)
                {
                    // BeginInvoke queues the call without blocking, so the polling thread
                    // continues to its sleep right away.
                    BeginInvoke(new Action<string>(ShowConfigurationNotification), msg);
                    return;
                }
                // The 5000 ms value is the requested display time of the balloon.
                _NotifyIconOfCameraConfiguration.ShowBalloonTip(5000, "Incorrect default camera configuration", msg, ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Minutes between camera checks, because it feeds the minutes field of a TimeSpan; it
        /// stays 2 when the app setting is missing or not an integer.
        /// </summary>
        private int _ConfigurationCheckInterval = 2;

        /// <summary>
        /// Checks for the validity of the camera device monikers
        /// </summary>
        /// <param name="state"></param>
        private void CheckDeviceMoniker(Object state)
        {
            List<string> devices = new List<string>();

            // This loop has no exit of its own and runs on a thread-pool thread for as long as the
            // process lives.
            while (true)
            {
                // The camera name is re-read from the service config on every pass, so a saved
                // change is picked up at the next poll.
                string cameraName = GetConfigParamValue(VDMServiceConfigFileName, CameraConfigKey);

                //Get the list of camera names connected to machine
                devices.Clear();
                devices = DeviceInfo.DeviceMonikers;

                try
                {

                    // With no cameras attached, neither warning can fire: the missing-camera test
                    // needs at least one device, and the ambiguity test needs two.
                    if (devices.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(cameraName))
                        {
                            //Check whether configured camera is available
                            if (!devices.Contains(cameraName))
                            {
                                string msg = @"The configured camera """ + cameraName + @""" is not connected to the machine." + Environment.NewLine + Environment.NewLine +
                                                      "Click here if the default camera configuration has to be changed.";
                                ShowConfigurationNotification(msg);
                                // The continue skips the multiple-camera test, but the finally
                                // block still sleeps, so a missing camera is reported once per
                                // interval rather than in a tight loop.
                                continue;
                            }
                        }
                    }

                    // Example: cameras A and B attached and no configured name gives the ambiguity
                    // warning; one camera and no name gives no warning.
                    if (devices.Count > 1)
                    {
                        //Check if default camera is not configured and multiple cameras are connected
                        if (string.IsNullOrEmpty(cameraName))
                        {
                            string msg = "There are multiple cameras connected to the machine, and the camera to be used by the Camera VDM is not configured." + Environment.NewLine + Environment.NewLine +
                            "Click here to configure the default camera.";
                            ShowConfigurationNotification(msg);
                        }
                    }
                }
                finally
                {
                    //Polling interval
                    Thread.Sleep(new TimeSpan(0, _ConfigurationCheckInterval, 0));
                }
            }
        }

        /// <summary>
        /// Example: devices [A, B] with config "B" selects index 1; config "C" or empty gives
        /// [placeholder, A, B] with the placeholder selected; no devices gives IndexOf of -1, so no
        /// selection is set.
        /// </summary>
        private void LoadCameraList()
        {
            //Gets all the device moniker
            List<string> deviceList = DeviceInfo.DeviceMonikers;
            // Stays 0 only when the placeholder is inserted; otherwise it is overwritten by
            // IndexOf.
            int selectedIndex = 0;
            string cameraName = GetConfigParamValue(VDMServiceConfigFileName, CameraConfigKey);

            //If default camera is not set, insert the warning positioned.
            if (deviceList.Count > 0 && (string.IsNullOrEmpty(cameraName) || !deviceList.Contains(cameraName)))
            {
                // The placeholder goes at index 0 and selectedIndex stays 0, so the placeholder is
                // what appears selected. On save, the placeholder keeps the configured camera.
                deviceList.Insert(0, DefaultCameraListOption);
            }
            else
            {
                selectedIndex = deviceList.IndexOf(cameraName);
            }
            
            //Populate the combo box of cameras
            CameraNames.DataSource = deviceList;            
            
            // IndexOf returns -1 when the list is empty, and assigning -1 would clear rather than
            // pick an item, so the assignment is skipped.
            if (selectedIndex>=0) //setting the selected camera
            {
                CameraNames.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Collects every unicast address of every interface, IPv4 and IPv6, including loopback, in
        /// interface order and with any duplicates kept.
        /// </summary>
        private List<string> GetAllIPAddresses()
        {
            List<string> localHostIPAddresses = new List<string>();
            
            //Scans all the network interfaces            
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                
                //Get all the unicast addresses of each interface.
                foreach (IPAddressInformation addressInfo in properties.UnicastAddresses)
                {
                    localHostIPAddresses.Add(addressInfo.Address.ToString());
                }
            }            
            return localHostIPAddresses;
            
        }
        /// <summary>
        /// Fills the VDM IP list the same way as the camera list, then sets the loopback check box
        /// and the three VDM port boxes from the service config.
        /// </summary>
        private void LoadCameraVDMConfiguration()
        {
            //Gets the list of IP addresses for the machine
            List<string> localHostIPAddresses = GetAllIPAddresses();
            //Remove the address reported for the Teredo Tunneling Pseudo-Interface, which has no IP Address allotted
            localHostIPAddresses.Remove("0.1.0.4");
            localHostIPAddresses.Sort();
            
            string vdmIPaddress = GetConfigParamValue(VDMServiceConfigFileName, CameraVDMIPAddressConfigKey);
            int selectedIndex = 0;

            /*If CameraVDM IP address is not in config file, insert the warning position*/
            if (localHostIPAddresses.Count > 0 && (string.IsNullOrEmpty(vdmIPaddress) || !localHostIPAddresses.Contains(vdmIPaddress)))
            {
                    localHostIPAddresses.Insert(0, DefaultVDMIPaddress);
            }
            else
            {
                // Reached also when the address list is empty; IndexOf then gives -1 and the
                // selection below is skipped.
                selectedIndex = localHostIPAddresses.IndexOf(vdmIPaddress);
            }
            
            //Populate the combo box of IP addresses
            CameraVDMIPAddress.DataSource = localHostIPAddresses;

            if (selectedIndex >= 0) //setting the selected CameraVDM IP address
            {
                CameraVDMIPAddress.SelectedIndex = selectedIndex;                
            }            
            
            /*Set the checked value for using ip address*/
            IPAddress address;
            // The check box is cleared only when the stored value parses as an IP address; an
            // empty or malformed value means loopback, and the list is disabled.
            if (!string.IsNullOrEmpty(vdmIPaddress))
            {
                 if (IPAddress.TryParse(vdmIPaddress, out address))
                 {
                     // Changing Checked here raises CheckedChanged, which sets the change flag;
                     // LoadAllControls clears it afterwards.
                     IsDefaultVDMIPAddress.Checked = false;
                     CameraVDMIPAddress.Enabled = true;

                 }
                 else
                 {
                     IsDefaultVDMIPAddress.Checked = true;
                     CameraVDMIPAddress.Enabled = false;
                 }
            }
            else
            {
                IsDefaultVDMIPAddress.Checked = true;
                CameraVDMIPAddress.Enabled = false;
            }    
            
            //Check if VDM sample socket port is in Config file and is a validinteger
            string vdmSampleSocketPort = GetConfigParamValue(VDMServiceConfigFileName, FaceSampleSocketPortConfigKey);
            int samplePort;
            // An empty value leaves the box's current text as it is, which on first load is the
            // designer default and later is whatever the box last held.
            if (!string.IsNullOrEmpty(vdmSampleSocketPort))
            {
                if (int.TryParse(vdmSampleSocketPort, out samplePort))
                {
                    // Only negative values are blanked here; a value above 65535 is still shown
                    // and then rejected by IsPortNumber when saving.
                    if (samplePort >= 0)
                    {
                        VDMSampleSocketPortNumber.Text = vdmSampleSocketPort;
                    }
                    else
                    {
                        VDMSampleSocketPortNumber.Text = string.Empty;
                    }
                }
                else
                {
                    VDMSampleSocketPortNumber.Text = string.Empty;
                }
            }
            
            //Check if VDM video socket port is in Config file and is a validinteger
            string vdmVideoSocketPort = GetConfigParamValue(VDMServiceConfigFileName, FaceVideoSocketPortConfigKey);
            int videoPort;
            if (!string.IsNullOrEmpty(vdmVideoSocketPort))
            {
                if (int.TryParse(vdmVideoSocketPort, out videoPort))
                {
                    if (videoPort >= 0)
                    {
                        VDMVideoSocketPortNumber.Text = vdmVideoSocketPort;
                    }
                    else
                    {
                        VDMVideoSocketPortNumber.Text = string.Empty;
                    }
                }
                else
                {
                    VDMVideoSocketPortNumber.Text = string.Empty;
                }
            }
            
            //Check if VDM XML socket port is in Config file and is a validinteger
            string vdmXMLSocketPort = GetConfigParamValue(VDMServiceConfigFileName, FaceXmlSocketPortConfigKey);
            int xmlPort;
            if (!string.IsNullOrEmpty(vdmXMLSocketPort))
            {
                if (int.TryParse(vdmXMLSocketPort, out xmlPort))
                {
                    if (xmlPort >= 0)
                    {
                        VDMXMLSocketPortNumber.Text = vdmXMLSocketPort;
                    }
                    else
                    {
                        VDMXMLSocketPortNumber.Text = string.Empty;
                    }
                }
                else
                {
                    VDMXMLSocketPortNumber.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// An empty stored DM IP address leaves the box empty, which validation accepts as "not
        /// set".
        /// </summary>
        private void LoadDMPortConfiguration()
        {
            DMIPAddressNumber.Text = GetConfigParamValue(VDMServiceConfigFileName, DMIPAddressConfigKey);
            string socketPort = GetConfigParamValue(VDMServiceConfigFileName, DMSocketPortConfigKey);
            if (!string.IsNullOrEmpty(socketPort))
            {
                int port;
                // A parsable port unchecks the default check box even when it is negative, leaving
                // an empty, enabled box that Save will reject until a port is typed.
                if (int.TryParse(socketPort, out port))
                {
                    if (port >= 0)
                    {
                        DMSocketPortNumber.Text = socketPort;
                    }
                    else
                    {
                        DMSocketPortNumber.Text = string.Empty;
                    }
                    IsDefaultDMSocketPort.Checked = false;
                    DMSocketPortNumber.Enabled = true;
                }
                else
                {
                    // Setting Checked to true raises CheckedChanged, which also empties and
                    // disables the text box.
                    IsDefaultDMSocketPort.Checked = true;
                    DMSocketPortNumber.Enabled = false;
                }
            }
            else
            {
                IsDefaultDMSocketPort.Checked = true;
                DMSocketPortNumber.Enabled = false;
            }
        }

        /// <summary>
        /// The flag is cleared last because the loads set Text and Checked, and their change
        /// handlers mark the form as edited.
        /// </summary>
        private void LoadAllControls()
        {
            LoadCameraList();
            LoadDMPortConfiguration();            
            LoadCameraVDMConfiguration();
            _HasConfigurationChanged = false;
        }

        /// <summary>
        /// Returns true only when the service reached Stopped and was started again; an unknown
        /// service name or a denied start ends in the catch and returns false.
        /// </summary>
        private bool RestartService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);

            try
            {
                sc.Stop();
                // WaitForStatus is given no timeout, so this blocks the UI thread until the
                // service reports Stopped.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch
            {
                //Even if the service is not in started state, the control comes here.
                //so swallowing any exception
            }

            try
            {
                // If the service did not reach Stopped, it was not restarted: no start is tried
                // and false is returned.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    // Again no timeout: the click handler waits here until the service reports
                    // Running.
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                sc.Dispose();
            }
        }

        /// <summary>
        /// Example: an assembly at C:\App\Tool.exe and fileName
        /// "Client.VendorDeviceManagerService.exe" open
        /// C:\App\Client.VendorDeviceManagerService.exe.config, because OpenExeConfiguration
        /// appends ".config" to the path it is given.
        /// </summary>
        private System.Configuration.Configuration GetConfigForFileName(string fileName)
        {
            string codeBase = new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
            // LastIndexOf finds the final separator, so Substring keeps the directory with its
            // trailing separator and Combine appends the file name to it.
            int length = codeBase.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            codeBase = System.IO.Path.Combine(codeBase.Substring(0, length + 1), fileName);

            return ConfigurationManager.OpenExeConfiguration(codeBase);
        }

        /// <summary>
        /// Updates an existing appSettings key or adds it, then saves only the modified sections.
        /// Each call reopens and saves the file, so a failure part way through a save sequence
        /// leaves the keys written before it in place.
        /// </summary>
        private void SaveConfigParamValue(string fileName, string key, string value)
        {
            System.Configuration.Configuration config = null;
            try
            {
                config = GetConfigForFileName(fileName);

                if (config.AppSettings.Settings[key] != null)
                {
                    config.AppSettings.Settings[key].Value = value;
                }
                else
                {
                    KeyValueConfigurationElement element = new KeyValueConfigurationElement(key, value);
                    config.AppSettings.Settings.Add(element);
                }
                // Any exception, such as no write access to the directory, goes to the caller,
                // which reports that the changes were not saved.
                config.Save(ConfigurationSaveMode.Modified);
            }
            finally
            {
                config = null;
            }
        }

        /// <summary>
        /// Any failure, such as an unreadable file, is returned as an empty string, just like a
        /// missing key, so callers cannot tell "not set" from "not readable".
        /// </summary>
        private string GetConfigParamValue(string fileName, string key)
        {
            System.Configuration.Configuration config = null;
            try
            {
                config = GetConfigForFileName(fileName);

                if (config != null && config.AppSettings.Settings[key] != null)
                    return config.AppSettings.Settings[key].Value;
                else
                    return string.Empty;

            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                config = null;
            }
        }
        
        /// <summary>
        /// A port is a whole number from 0 to 65535, in digits only.
        /// </summary>
        private static bool IsPortNumber(string text)
        {
            ushort port;
            // NumberStyles.None rejects signs, spaces and separators, and ushort bounds the range:
            // "8080" passes, while " 80", "-1", "65536" and "" fail.
            return ushort.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port);
        }

        /// <summary>
        /// Checks run in a fixed order; the first failure shows its message box and stops, so only
        /// one problem is reported per click.
        /// </summary>
        private bool IsFormValid()
        {
            // A port that is empty, above 65535 or pasted with other characters is rejected.
            if (!IsDefaultDMSocketPort.Checked && !IsPortNumber(DMSocketPortNumber.Text))
            {
                MessageBox.Show("Device Manager port number has to be entered.", "Incorrect Device Manager Port", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            IPAddress address;
            // The DM IP address is optional: an empty box passes, and only non-empty text must
            // parse.
            if ((DMIPAddressNumber.Text != string.Empty) && (!IPAddress.TryParse(DMIPAddressNumber.Text, out address)))
            {
                MessageBox.Show("DM IP Address has to be entered in the correct format.", "Incorrect DM IP Address", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            if (!IsPortNumber(VDMSampleSocketPortNumber.Text))
            {
                MessageBox.Show("VDM Sample socket port number has to be entered.", "Incorrect VDM Port", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            if (!IsPortNumber(VDMVideoSocketPortNumber.Text))
            {
                MessageBox.Show("VDM Video socket port number has to be entered.", "Incorrect VDM Port", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            if (!IsPortNumber(VDMXMLSocketPortNumber.Text))
            {
                MessageBox.Show("VDM XML socket port number has to be entered.", "Incorrect VDM Port", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            // Fails only when a specific address is required, the placeholder is in the list and
            // it is still the selected item at index 0.
            if ((!IsDefaultVDMIPAddress.Checked) && (CameraVDMIPAddress.Items.Count > 0) && (CameraVDMIPAddress.Items.Contains(DefaultVDMIPaddress) && (CameraVDMIPAddress.SelectedIndex == 0)))
            {
                MessageBox.Show("VDM IP Address has to be selected.", "Incorrect VDM IP Address", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        #endregion

        #region Event Handlers
        private void CameraVDMConfiguration_Load(object sender, EventArgs e)
        {
            //Get polling interval from app config
            try
            {
                // int.Parse throws on a missing setting (null) or on non-numeric text, and the
                // catch then keeps the 2-minute default.
                _ConfigurationCheckInterval = int.Parse(System.Configuration.ConfigurationManager.AppSettings["ConfigurationCheckInterval"]);
            }
            catch
            {
                //Suppress Exception
            }

            // Get Windows Service name from App.Config file also            
            try
            {
                _VDMName = @"SOLLATRO Camera Vendor Device Manager";

                // A non-empty VDMName app setting replaces the built-in service name used by
                // RestartService.
                string vdmName = System.Configuration.ConfigurationManager.AppSettings["VDMName"];
                if (!string.IsNullOrEmpty(vdmName))
                {
                    _VDMName = vdmName;
                }
            }
            catch
            {
                //Suppress Exception
            }

            //Load all controls with saved values
            LoadAllControls();

            //Background thread to check for camera device monikers
            ThreadPool.QueueUserWorkItem(new WaitCallback(CheckDeviceMoniker));
        }

        /// <summary>
        /// Provision for the CameraVDMConfigurationUtility to be closed from the tray icon only.
        /// All close buttons will reduce it to the tray icon.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CameraVDMConfiguration_FormClosing(object sender, FormClosingEventArgs e)
        {
            //If close request has been initiated from exit menu item of tray icon, then
            //allow the form to close, else, try to minimize the application.
            if(!_FormCloseCalledFromMenuExit)
            {
                // Cancelling and routing to Close_Click turns the title-bar close into a hide,
                // with the same unsaved-changes prompt.
                e.Cancel = true;
                this.Close_Click(null, null);
            }
        }

        /// <summary>
        /// Also called directly by Close_Click to hide the form; minimizing first raises Resize,
        /// which hides it as well.
        /// </summary>
        private void CameraVDMConfiguration_Shown(object sender, EventArgs e)
        {                       
            this.WindowState = FormWindowState.Minimized;
            this.Hide();
        }

        private void DMSocketPortNumber_TextChanged(object sender, EventArgs e)
        {
            _HasConfigurationChanged = true;
        }

        private void DMSocketPortNumber_KeyPress(object sender, KeyPressEventArgs e)
        {
            string allowedChars = "\b" +  "0123456789";
            // Only backspace and the digits 0 to 9 reach the box; MaxLength caps it at five
            // characters, and pasted text is not filtered here.
            e.Handled = !allowedChars.Contains(e.KeyChar.ToString());
        }

        private void CameraNames_SelectionChangeCommitted(object sender, EventArgs e)
        {
            _HasConfigurationChanged = true;
        }

        private void CameraVDMIPAddress_SelectionChangeCommitted(object sender, EventArgs e)
        {
            _HasConfigurationChanged = true;
        }

        /// <summary>
        /// Nothing is written or restarted unless an edit set the change flag; an unchanged form
        /// gives no message at all.
        /// </summary>
        private void SaveRestartVDM_Click(object sender, EventArgs e)
        {
            if (!IsFormValid())
                return;
            Cursor.Current = Cursors.WaitCursor;

            try
            {                
                
                // Every key is written to the console config first and then to the service config,
                // in the order camera, DM port, DM IP, VDM IP, XML, video and sample ports.
                if (_HasConfigurationChanged)
                {
                    //Save any changed config values to file
                    //Save camera name selected by user
                    string cameraName = null;
                    if (CameraNames.SelectedItem != null)
                    {
                        cameraName = CameraNames.SelectedItem.ToString();
                    }
                    // With no camera picked (the placeholder, or no camera attached), the
                    // configured camera stays.
                    if (string.IsNullOrEmpty(cameraName) || cameraName == DefaultCameraListOption)
                    {
                        cameraName = GetConfigParamValue(VDMServiceConfigFileName, CameraConfigKey);
                    }

                    SaveConfigParamValue(VDMConsoleConfigFileName, CameraConfigKey, cameraName);
                    SaveConfigParamValue(VDMServiceConfigFileName, CameraConfigKey, cameraName);

                    /*Save DM Socket Port number*/
                    string socketPort = string.Empty;
                    // The default-port check box saves an empty DM port value rather than a
                    // number.
                    if (!IsDefaultDMSocketPort.Checked)
                    {
                        if (!String.IsNullOrEmpty(DMSocketPortNumber.Text))
                        {
                            socketPort = DMSocketPortNumber.Text;
                        }
                    }


                    SaveConfigParamValue(VDMConsoleConfigFileName, DMSocketPortConfigKey, socketPort);
                    SaveConfigParamValue(VDMServiceConfigFileName, DMSocketPortConfigKey, socketPort);

                    /*Save DM IP Address*/
                    string dmIPAddress = string.Empty;
                    if (!String.IsNullOrEmpty(DMIPAddressNumber.Text))
                    {
                        dmIPAddress = DMIPAddressNumber.Text;
                    }
                    
                    SaveConfigParamValue(VDMConsoleConfigFileName, DMIPAddressConfigKey, dmIPAddress);
                    SaveConfigParamValue(VDMServiceConfigFileName, DMIPAddressConfigKey, dmIPAddress);

                    /*Save VDM IP Address*/
                    string vdmIPAddress = string.Empty;
                    if (CameraVDMIPAddress.SelectedItem != null)                                                 
                    {
                        // With the loopback check box ticked, an empty VDM IP value is saved
                        // whatever the list shows.
                        if (!IsDefaultVDMIPAddress.Checked)
                        {
                            vdmIPAddress = CameraVDMIPAddress.SelectedItem.ToString();
                        }
                    }
                    
                    SaveConfigParamValue(VDMConsoleConfigFileName, CameraVDMIPAddressConfigKey, vdmIPAddress);
                    SaveConfigParamValue(VDMServiceConfigFileName, CameraVDMIPAddressConfigKey, vdmIPAddress);                    

                    /*Save VDM XML Socket Port number*/
                    string xmlSocketPort = string.Empty;
                    if (!String.IsNullOrEmpty(VDMXMLSocketPortNumber.Text))
                    {
                        xmlSocketPort = VDMXMLSocketPortNumber.Text;
                    }
                    

                    SaveConfigParamValue(VDMConsoleConfigFileName, FaceXmlSocketPortConfigKey, xmlSocketPort);
                    SaveConfigParamValue(VDMServiceConfigFileName, FaceXmlSocketPortConfigKey, xmlSocketPort);

                    /*Save VDM Video Socket Port number*/
                    string videoSocketPort = string.Empty;
                    if (!String.IsNullOrEmpty(VDMVideoSocketPortNumber.Text))
                    {
                        videoSocketPort = VDMVideoSocketPortNumber.Text;
                    }


                    SaveConfigParamValue(VDMConsoleConfigFileName, FaceVideoSocketPortConfigKey, videoSocketPort);
                    SaveConfigParamValue(VDMServiceConfigFileName, FaceVideoSocketPortConfigKey, videoSocketPort);

                    /*Save VDM Sample Socket Port number*/
                    string sampleSocketPort = string.Empty;
                    if (!String.IsNullOrEmpty(VDMSampleSocketPortNumber.Text))
                    {
                        sampleSocketPort = VDMSampleSocketPortNumber.Text;
                    }


                    SaveConfigParamValue(VDMConsoleConfigFileName, FaceSampleSocketPortConfigKey, sampleSocketPort);
                    SaveConfigParamValue(VDMServiceConfigFileName, FaceSampleSocketPortConfigKey, sampleSocketPort);

                    bool success = false;
                    // An empty service name skips the restart, so success stays false and the
                    // warning message is shown.
                    if (!string.IsNullOrEmpty(_VDMName))
                    {
                        success = RestartService(_VDMName);
                    }

                    Cursor.Current = Cursors.Default;
                    if (success)
                    {
                        MessageBox.Show("Changes have been saved successfully and the VDM service has been restarted.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("Changes have been saved successfully. However there was an error in restarting the VDM service. Please restart it manually.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Cleared only after all saves; if any save throws, the catch keeps the flag
                    // set so the edits can be saved again.
                    _HasConfigurationChanged = false;
                }
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                _HasConfigurationChanged = true;
                MessageBox.Show("The changes could not be saved: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void IsDefaultDMSocketPort_CheckedChanged(object sender, EventArgs e)
        {
            if (IsDefaultDMSocketPort.Checked)
            {
                DMSocketPortNumber.Enabled = false;
                // Emptying the text raises TextChanged, which also sets the change flag.
                DMSocketPortNumber.Text = string.Empty;
            }
            else
            {
                DMSocketPortNumber.Enabled = true;
            }
            _HasConfigurationChanged = true;
        }

        private void IsDefaultVDMIPAddress_CheckedChanged(object sender, EventArgs e)
        {
            if (IsDefaultVDMIPAddress.Checked)
            {
                // The list keeps its selection while disabled; only the saved value ignores it.
                CameraVDMIPAddress.Enabled = false;
            }
            else
            {
                CameraVDMIPAddress.Enabled = true;
            }
            _HasConfigurationChanged = true;
        }

        private void Close_Click(object sender, EventArgs e)         
        {            
            if (_HasConfigurationChanged)
            {
                // Answering No leaves the form visible with its edits intact.
                DialogResult result = MessageBox.Show("There are unsaved configuration changes. Are you sure you want to ignore these changes?", "Save Changes?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // Yes discards the edits only by hiding the form. The controls are reloaded
                    // from file when the form is opened again, in Form_Activated.
                    CameraVDMConfiguration_Shown(null, null);
                }              
            }
            else
            {
                CameraVDMConfiguration_Shown(null, null);
            }         
        }       

        /// <summary>
        /// Form.Close is reached through base because the Button field named Close hides it in this
        /// class.
        /// </summary>
        private void MenuItemExit_Click(object sender, EventArgs e)
        {
            //Trigger Form close from tray icon exit menu item
            _FormCloseCalledFromMenuExit = true;
            base.Close();
            // Reset once Close returns, so a later close from the title bar is again turned into a
            // hide.
            _FormCloseCalledFromMenuExit = false;
        }

        private void Form_Activated(object sender, EventArgs e)
        {
            // A hidden form is reloaded from the config files: through Resize when restoring it
            // changes WindowState, directly when it is already Normal (Mono), which raises none.
            if (!this.Visible && FormWindowState.Normal == this.WindowState)
            {
                // The Visible test keeps an already open form from being reloaded and losing its
                // edits when Open is chosen again.
                LoadAllControls();
            }
            this.Show();            
            // Leaving Minimized raises Resize, which reloads the controls from the config files.
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        private void CameraVDMConfiguration_Resize(object sender, EventArgs e)
        {
            //Minimize form to icon in Tray Menu
            if (FormWindowState.Minimized == this.WindowState)
            {
                this.Hide();                
            }
            else
            {
                // Runs whenever Resize fires while not minimized, and each time replaces the
                // controls' contents and any unsaved edits with the file values.
                LoadAllControls(); 
            }
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            // Only the camera list is rebuilt; the change flag is left as it is.
            LoadCameraList();            
        }

        private void DMIPAddressNumber_TextChanged(object sender, EventArgs e)
        {
            _HasConfigurationChanged = true;
        }
        
        #endregion

        /// <summary>
        /// Override this method to catch the end-of-session query from the Windows Messaging System.
        /// This way, the CameraVDMConfigurationUtility does not block a logoff or shutdown,
        /// while all the close buttons only reduce it to the tray icon.
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            const int WM_QUERYENDSESSION = 17;
            // 22 is WM_ENDSESSION; a zero wParam says the session end was cancelled.
            const int WM_ENDSESSION = 22;

            //If the end-of-session query is obtained from Windows Messaging System,            
            //set this flag to true so that the application is allowed to close.
            if(m.Msg==WM_QUERYENDSESSION)
            {
                // The flag is reset if the session end is later cancelled, so a normal close hides
                // the utility again.
                _FormCloseCalledFromMenuExit = true;

            }
            if (m.Msg == WM_ENDSESSION && m.WParam == IntPtr.Zero)
            {
                _FormCloseCalledFromMenuExit = false;
            }
            // Every message, including the session ones, still gets the default handling, which
            // raises FormClosing while the flag lets it through.
            base.WndProc(ref m);
        }


        /// <summary>
        /// Release managed resources
        /// </summary>
        /// <param name="disposing">Managed resources is to be released if true</param>
        protected override void Dispose(bool disposing)
        {
            // _Components holds the tray NotifyIcon, so disposing it removes the tray icon along
            // with the form.
            if (disposing && _Components != null)
            {
                _Components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
