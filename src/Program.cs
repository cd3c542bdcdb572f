/*
 * Runs a single-instance tray monitor that polls the wired adapters every two seconds and shows
 * the chosen adapter's link speed in three places: the tray icon colour and tooltip, the context
 * menu status line, and a settings window. Control goes from Main into MonitorContext, which
 * builds the window and menu, loads saved preferences and then drives RefreshStatus from a timer.
 * RefreshStatus picks an adapter, formats its speed, sends it through Display and uses RecordSpeed
 * to spot a fall from gigabit. The adapter choice, language and start-with-Windows state are kept
 * under the current user's registry key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32;
static class Program
{
    [STAThread] static void Main(string[] args)
    {
        // The named event and mutex make the program single-instance: a later launch finds the
        // mutex already created, sets the auto-reset event and exits, and the running instance
        // picks that signal up on its next timer tick.
        using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\EthernetSpeedTray_Show_f04fe274"))
        using (Mutex instance = new Mutex(true, @"Local\EthernetSpeedTray_f04fe274", out bool created))
        {
            // The Run entry always adds --startup, so a launch at sign-in stays hidden in the
            // tray, while a manual launch opens the window.
            bool background = args.Contains("--startup");
            // A second instance started at sign-in exits quietly instead of popping up the window
            // of the one already running.
            if (!created) { if (!background) wake.Set(); return; }
            Application.EnableVisualStyles();
            using (MonitorContext app = new MonitorContext(wake,background)) Application.Run(app);
        }
    }
}
/// <summary>
/// Owns every tray, menu and window object and disposes them with the context, so all UI state
/// lives on the single UI thread the Forms timer ticks on.
/// </summary>
sealed class MonitorContext : ApplicationContext
{    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string StartupName = "EthernetSpeedTray";
    const string Preferences = @"Software\Fenmefen\EthernetLinkMonitor";
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);
    [DllImport("iphlpapi.dll")] static extern uint GetIfEntry2(IntPtr row);
    [DllImport("iphlpapi.dll")] static extern uint ConvertInterfaceGuidToLuid(ref Guid guid, out long luid);
    readonly Icon green = MakeIcon(Color.ForestGreen), red = MakeIcon(Color.Firebrick), gray = MakeIcon(Color.DimGray);
    readonly NotifyIcon tray = new NotifyIcon();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    readonly ContextMenuStrip menu = new ContextMenuStrip();
    readonly ToolStripMenuItem status = new ToolStripMenuItem();
    readonly ToolStripMenuItem selector = new ToolStripMenuItem("选择有线网卡");
    readonly string startupCommand = "\"" + Application.ExecutablePath + "\"";
    /// <summary>
    /// Last speed seen for each adapter id, used only to detect a drop from gigabit; it is never
    /// cleared, so an adapter that goes away and comes back is still compared with its old value.
    /// </summary>
    readonly Dictionary<string, long> lastSpeed = new Dictionary<string, long>();
    NetworkInterface[] adapters = new NetworkInterface[0];
    /// <summary>
    /// selected is the user's saved adapter id, or null for automatic; active is the adapter last
    /// shown, which automatic mode prefers so it does not jump between equally ranked adapters.
    /// </summary>
    string selected, active;
    readonly MonitorWindow window = new MonitorWindow();
    readonly Label statusTitle = new Label { AutoSize = true };
    readonly Dictionary<int, Font> bodyFonts = new Dictionary<int, Font>(), headingFonts = new Dictionary<int, Font>();
    readonly ToolStripMenuItem statusHeading = new ToolStripMenuItem { Enabled = false }, optionsHeading = new ToolStripMenuItem { Enabled = false }, openWindow = new ToolStripMenuItem(), exitItem = new ToolStripMenuItem();
    readonly Label windowStatus = new Label { AutoSize = true, MaximumSize = new Size(426, 0) }, light = new Label { Text = "●", AutoSize = true }, settingsTitle = new Label { AutoSize = true }, aboutTitle = new Label { AutoSize = true }, version = new Label { AutoSize = true, Anchor = AnchorStyles.None }, adapterLabel = new Label { AutoSize = true }, languageLabel = new Label { AutoSize = true };
    readonly ComboBox adapterBox = MakeCombo(), languageBox = MakeCombo();
    /// <summary>
    /// AutoCheck is off, so clicking never flips the box directly; UpdateStartup writes the
    /// registry and then sets Checked from what it reads back.
    /// </summary>
    readonly CheckBox startupBox = new CheckBox { AutoSize = true, AutoCheck = false };
    readonly PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(180, 48), Anchor = AnchorStyles.None };
    /// <summary>
    /// Parallel to adapterBox.Items: entry i is the adapter id for item i, and index 0 is null for
    /// automatic.
    /// </summary>
    string[] adapterIds = new string[0];
    int language;
    Font menuHeadingFont;
    internal MonitorContext(EventWaitHandle wake,bool background)
    {
        InitializeWindow();
        menu.Items.Add(statusHeading);
        status.Enabled = false; menu.Items.Add(status); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(optionsHeading); menu.Items.Add(openWindow); openWindow.Click += (s,e)=>ShowWindow(); menu.Items.Add(selector); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(exitItem); exitItem.Click += (s,e)=>ExitThread();
        menu.Opening += (s, e) => BuildChoices();
        tray.ContextMenuStrip = menu; tray.Icon = gray; tray.Visible = true;
        tray.MouseDoubleClick += (s,e) => { if(e.Button==MouseButtons.Left)ShowWindow(); };
        ApplyLanguage();
        UpdateStartup(false);
        RefreshStatus();
        if(!background)ShowWindow();
        // WaitOne(0) polls without blocking, and the auto-reset event clears itself, so one signal
        // from a second launch opens the window only once.
        timer.Tick += (s,e)=>{if(wake.WaitOne(0))ShowWindow();RefreshStatus();}; timer.Start();
    }
    /// <summary>
    /// With toggle true it flips the Run entry based on the box's current state; either way it then
    /// reads the entry back so the box matches the registry.
    /// </summary>
    void UpdateStartup(bool toggle)
    {
        try
        {
            if (toggle)
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (startupBox.Checked) key.DeleteValue(StartupName,false);
                else key.SetValue(StartupName, startupCommand + " --startup", RegistryValueKind.String);
            }
            string value;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))value=key==null?null:key.GetValue(StartupName) as string;
            // An entry holding the bare quoted path is rewritten to carry --startup, so only the
            // form with the flag counts as enabled.
            if (string.Equals(value, startupCommand, StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) key.SetValue(StartupName, startupCommand + " --startup");
                value = startupCommand + " --startup";
            }
            startupBox.Checked = string.Equals(value, startupCommand + " --startup", StringComparison.OrdinalIgnoreCase);
            startupBox.Enabled = true;
        }
        catch (Exception exception)
        {
            // Only access and I/O failures are handled; they leave the box indeterminate and
            // disabled, and a message is shown only when the user clicked, not on the silent
            // checks at startup and window open.
            if (!SettingsError(exception)) throw;
            startupBox.CheckState = CheckState.Indeterminate;
            startupBox.Enabled = false;
            if (toggle) Warn(Caption.StartupError, exception);
        }
    }

    /// <summary>
    /// Draws a filled circle with a white ring on a 32 by 32 bitmap and turns it into an icon.
    /// </summary>
    static Icon MakeIcon(Color color)
    {
        using (Bitmap bitmap = new Bitmap(32, 32)) using (Graphics graphics = Graphics.FromImage(bitmap))
        using (SolidBrush brush = new SolidBrush(color)) using (Pen outline = new Pen(Color.White, 2))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(brush, 2, 2, 27, 27); graphics.DrawEllipse(outline, 2, 2, 27, 27);
            // An icon made with FromHandle does not own the handle, so the clone keeps a copy that
            // belongs to this icon and the raw handle from GetHicon is destroyed in the finally
            // block.
            IntPtr handle = bitmap.GetHicon(); try { using (Icon icon = Icon.FromHandle(handle)) return (Icon)icon.Clone(); }finally { DestroyIcon(handle); }
        }
    }
    static bool IsEthernet(NetworkInterface n) => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet;
    /// <summary>
    /// Returns false when the interface id is not a GUID or cannot be mapped to a LUID; otherwise
    /// it fills a zeroed, oversized buffer whose first eight bytes are the LUID, asks GetIfEntry2
    /// for the row and tests the low bit of one byte in the result.
    /// </summary>
    static bool IsHardware(NetworkInterface network)
    {
        if (!Guid.TryParse(network.Id, out Guid guid) || ConvertInterfaceGuidToLuid(ref guid, out long luid) != 0) return false;
        byte[] row = new byte[2048]; IntPtr pointer = Marshal.AllocHGlobal(row.Length);
        try
        {
            Marshal.Copy(row, 0, pointer, row.Length); Marshal.WriteInt64(pointer, luid);
            return GetIfEntry2(pointer) == 0 && (Marshal.ReadByte(pointer, 1152) & 1) != 0;
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }
    void BuildChoices()
    {
        while (selector.DropDownItems.Count > 0) selector.DropDownItems[0].Dispose();
        AddChoice(T(Caption.Automatic), null);
        foreach (NetworkInterface adapter in adapters) AddChoice(adapter.Name, adapter.Id);
    }
    void AddChoice(string label, string id)
    {
        // The automatic entry has a null id, so it is checked exactly when no adapter is pinned.
        ToolStripMenuItem item = new ToolStripMenuItem(label) { Checked = selected == id };
        item.Click += (s, e) => SelectAdapter(id);
        selector.DropDownItems.Add(item);
    }
    void RefreshStatus()
    {
        try
        {
            // Only Ethernet-type interfaces are kept; both the menu and the combo box list them
            // from this array.
            adapters = NetworkInterface.GetAllNetworkInterfaces().Where(IsEthernet).ToArray();
            SyncAdapters();
            // A pinned adapter is used even when it is down. In automatic mode, adapters that are
            // up and pass IsHardware are ranked by having a gateway, then by being the one shown
            // last time, then by ordinal id.
            NetworkInterface current = selected != null ? adapters.FirstOrDefault(a => a.Id == selected)
                : adapters.Where(a => a.OperationalStatus == OperationalStatus.Up).Where(IsHardware).OrderByDescending(a => a.GetIPProperties().GatewayAddresses.Count > 0).ThenByDescending(a => a.Id == active).ThenBy(a => a.Id, StringComparer.Ordinal).FirstOrDefault();
            if (current == null || current.OperationalStatus != OperationalStatus.Up) { Display(gray, T(Caption.Disconnected)); return; }
            active = current.Id; long speed = current.Speed;
            // A zero or negative speed means no usable rate, so the icon stays grey but the
            // adapter name is still shown.
            if (speed <= 0) { Display(gray, string.Format(T(Caption.Unknown), current.Name)); return; }
            // For example 2500000000 gives "2.5 Gbps" and 100000000 gives "100 Mbps"; 1000000000
            // is the line between green and red.
            string text = speed >= 1000000000 ? (speed / 1e9).ToString("0.###") + " Gbps" : (speed / 1e6).ToString("0.###") + " Mbps";
            Display(speed >= 1000000000 ? green : red, string.Format(T(Caption.Connected), current.Name, text), current.Name + " · " + text);
            // Sound and balloon fire once, on the tick that sees the drop, because RecordSpeed
            // then stores the lower speed.
            if (RecordSpeed(current.Id, speed)) { System.Media.SystemSounds.Exclamation.Play(); tray.ShowBalloonTip(8000, T(Caption.Alert), string.Format(T(Caption.AlertBody), current.Name, text), ToolTipIcon.Warning); }
        }
        catch (NetworkInformationException) { Display(gray, T(Caption.ReadError)); }
    }
    internal bool RecordSpeed(string id, long speed)
    {
        // The first reading for an id has no previous value and never counts as a drop; for
        // example 1000000000 followed by 100000000 returns true, while 100000000 followed by
        // 10000000 returns false.
        bool dropped = lastSpeed.TryGetValue(id, out long previous) && previous >= 1000000000 && speed < 1000000000;
        lastSpeed[id] = speed;
        return dropped;
    }
    void Display(Icon icon, string text, string tooltip = null)
    {
        tray.Icon = icon; tooltip ??= text;
        // NotifyIcon text longer than 63 characters throws, so longer text is cut to 62 characters
        // plus an ellipsis, 63 in all.
        tray.Text = tooltip.Length <= 63 ? tooltip : tooltip.Substring(0, 62) + "…";
        status.Text = text;
        windowStatus.Text = text;
        // The window's dot takes its colour by comparing with the three shared icon instances, so
        // Display must be passed one of those fields.
        light.ForeColor = icon == green ? Color.ForestGreen : icon == red ? Color.Firebrick : Color.DimGray;
    }
    protected override void Dispose(bool disposing)
    {
        // The tray icon is hidden before it is disposed so it leaves the notification area at
        // once; fonts made per DPI and the drawn icons are owned here and freed here.
        if (disposing) { timer.Dispose(); tray.Visible = false; tray.Dispose(); menu.Dispose(); logo.Image.Dispose(); window.Dispose(); foreach (Font font in bodyFonts.Values) font.Dispose(); foreach (Font font in headingFonts.Values) font.Dispose(); menuHeadingFont.Dispose(); green.Dispose(); red.Dispose(); gray.Dispose(); }
        base.Dispose(disposing);
    }
    static ComboBox MakeCombo() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    string T(Caption key) => InterfaceText.Languages[language][(int)key];
    void Warn(Caption key, Exception ex) => MessageBox.Show(T(key) + Environment.NewLine + ex.Message, T(Caption.Product), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    static bool SettingsError(Exception exception) => exception is UnauthorizedAccessException || exception is System.Security.SecurityException || exception is IOException;
    void SavePreference(string name, string value)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Preferences))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }
        catch (Exception exception) { if (!SettingsError(exception)) throw; Warn(Caption.SaveError, exception); }
    }
    void InitializeWindow()
    {
        // The saved language is found by its name in column 0 of each language row; a missing key,
        // an unknown name or no saved value gives index 0.
        try { using RegistryKey key = Registry.CurrentUser.OpenSubKey(Preferences); if (key != null) { selected = key.GetValue("Adapter") as string; string saved = key.GetValue("Language") as string; language = Math.Max(0, Array.FindIndex(InterfaceText.Languages, row => row[(int)Caption.NativeName] == saved)); } }
        catch (Exception exception) { if (!SettingsError(exception)) throw; }
        window.Font = SystemFonts.MessageBoxFont;
        // Scaling is done by hand in ApplyDpi, so automatic scaling is turned off to stop sizes
        // being scaled twice.
        window.AutoScaleMode = AutoScaleMode.None;
        window.FormBorderStyle = FormBorderStyle.FixedSingle; window.MaximizeBox = false; window.StartPosition = FormStartPosition.CenterScreen; window.Icon = green; window.BackColor = Color.White;
        window.AutoSize = true;
        window.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470));
        window.Controls.Add(layout);
        FlowLayoutPanel statusPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, BackColor = Color.FromArgb(239, 245, 239), Padding = new Padding(8), WrapContents = false };
        statusPanel.Controls.Add(light); statusPanel.Controls.Add(windowStatus);
        layout.Controls.Add(statusTitle, 0, 0); layout.Controls.Add(statusPanel, 0, 1);
        menuHeadingFont = new Font(menu.Font, FontStyle.Bold);
        statusHeading.Font = optionsHeading.Font = menuHeadingFont;
        layout.Controls.Add(settingsTitle, 0, 2);
        layout.Controls.Add(adapterLabel, 0, 3); layout.Controls.Add(adapterBox, 0, 4);
        languageLabel.Margin = new Padding(3, 8, 3, 0);
        layout.Controls.Add(languageLabel, 0, 5); layout.Controls.Add(languageBox, 0, 6);
        startupBox.Margin = new Padding(3, 10, 3, 8);
        layout.Controls.Add(startupBox, 0, 7);
        layout.Controls.Add(new Label { Height = 1, Dock = DockStyle.Top, BackColor = Color.Gainsboro }, 0, 8);
        layout.Controls.Add(aboutTitle, 0, 9); layout.Controls.Add(version, 0, 10);
        using Stream logoStream = typeof(Program).Assembly.GetManifestResourceStream("Fenmefen.Logo");
        using Image logoImage = Image.FromStream(logoStream);
        logo.Image = new Bitmap(logoImage); layout.Controls.Add(logo, 0, 11);
        LinkLabel site = new LinkLabel { Text = "www.fenmefen.com", Anchor = AnchorStyles.None, AutoSize = true };
        site.LinkClicked += (s, e) => { try { Process.Start("https://www.fenmefen.com"); } catch (Win32Exception ex) { MessageBox.Show(ex.Message, window.Text); } };
        layout.Controls.Add(site, 0, 12);
        // Rebuilds fonts and rescales every fixed pixel size for the given DPI; fonts are cached
        // per DPI and reused, for example a 9 point message font at 96 DPI becomes a 12 pixel
        // font.
        window.ApplyDpi = dpi => {
            if (!bodyFonts.ContainsKey(dpi)) {
                Font baseFont = SystemFonts.MessageBoxFont;
                bodyFonts[dpi] = new Font(baseFont.FontFamily, baseFont.SizeInPoints * dpi / 72f, FontStyle.Regular, GraphicsUnit.Pixel);
                headingFonts[dpi] = new Font(bodyFonts[dpi], FontStyle.Bold);
            }
            // Converts a size designed at 96 DPI, so at 144 DPI the 470 pixel column becomes 705.
            Func<int,int> scale = value => (int)Math.Round(value * dpi / 96.0);
            window.SuspendLayout(); layout.SuspendLayout(); window.Font = bodyFonts[dpi];
            layout.ColumnStyles[0].Width = scale(470);
            layout.Padding = new Padding(scale(20), scale(16), scale(20), scale(16));
            // Every control gets the same margin first; the headings, startup box and language
            // label then override theirs below.
            foreach (Control control in layout.Controls) control.Margin = new Padding(scale(3));
            statusPanel.Padding = new Padding(scale(8));
            windowStatus.MaximumSize = new Size(scale(426), 0);
            logo.Size = new Size(scale(180), scale(48));
            foreach (Label heading in new[] { statusTitle, settingsTitle, aboutTitle }) {
                heading.Font = headingFonts[dpi]; heading.Margin = new Padding(scale(3), heading == statusTitle ? 0 : scale(16), scale(3), scale(7));
            }
            startupBox.Margin = new Padding(scale(3), scale(10), scale(3), scale(8));
            languageLabel.Margin = new Padding(scale(3), scale(8), scale(3), 0);
            layout.ResumeLayout(true); window.ResumeLayout(true);
        };
        foreach (string[] row in InterfaceText.Languages) languageBox.Items.Add(row[(int)Caption.NativeName]);
        languageBox.SelectedIndex = language;
        // The language is saved by its native name rather than its index, which is the same text
        // InitializeWindow matches on the next start.
        languageBox.SelectionChangeCommitted += (s, e) => { language = languageBox.SelectedIndex; ApplyLanguage(); RefreshStatus(); SavePreference("Language", T(Caption.NativeName)); };
        // The selected index maps through adapterIds, so that array must stay in step with the
        // items, which SyncAdapters ensures.
        adapterBox.SelectionChangeCommitted += (s, e) => SelectAdapter(adapterIds[adapterBox.SelectedIndex]);
        startupBox.Click += (s, e) => UpdateStartup(true);
        // Closing by the user only hides the window so the tray keeps running; other close
        // reasons, such as ExitThread or shutdown, are let through.
        window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); } };
    }
    void ApplyLanguage()
    {
        window.Text = T(Caption.Product);
        settingsTitle.Text = T(Caption.Settings);
        aboutTitle.Text = T(Caption.About);
        version.Text = window.Text + "   ·   " + T(Caption.Version) + " " + typeof(Program).Assembly.GetName().Version.ToString(3);
        // In the first language the label reads just "Language"; other languages add it in
        // parentheses so the box can still be found after switching to an unfamiliar language.
        languageLabel.Text = language==0 ? "Language" : T(Caption.Language)+" (Language)";
        adapterLabel.Text = selector.Text = T(Caption.Adapter); startupBox.Text = T(Caption.Startup);
        // The Chinese and Japanese entries get a full-width colon, French a non-breaking space
        // before the colon, and all others a plain colon.
        string native = T(Caption.NativeName); string colon = native=="简体中文"||native=="繁體中文"||native=="日本語" ? "：" : native=="Français" ? "\u00A0:" : ":"; statusTitle.Text = statusHeading.Text = T(Caption.Status)+colon; optionsHeading.Text = T(Caption.Options)+colon; openWindow.Text = T(Caption.Open); exitItem.Text = T(Caption.Exit);
        SyncAdapters();
    }
    void SelectAdapter(string id) { selected = id; SavePreference("Adapter", id); RefreshStatus(); }
    /// <summary>
    /// Builds the combo box list as automatic followed by each Ethernet adapter; a saved adapter
    /// that is no longer present is appended with the disconnected caption so the choice stays
    /// visible and selectable.
    /// </summary>
    void SyncAdapters()
    {
        List<string> ids = new List<string> { null }; List<string> labels = new List<string> { T(Caption.Automatic) };
        foreach (NetworkInterface adapter in adapters) { ids.Add(adapter.Id); labels.Add(adapter.Name); }
        if (selected != null && !ids.Contains(selected)) { ids.Add(selected); labels.Add(T(Caption.Disconnected)); }
        // The items are replaced only when ids or labels changed, so the two-second refresh does
        // not reset an open or in-use drop-down.
        if (!ids.SequenceEqual(adapterIds) || !labels.SequenceEqual(adapterBox.Items.Cast<string>())) { adapterBox.BeginUpdate(); adapterIds = ids.ToArray(); adapterBox.Items.Clear(); adapterBox.Items.AddRange(labels.ToArray()); adapterBox.EndUpdate(); }
        // IndexOf also finds a null selected id, which matches the automatic entry at index 0.
        adapterBox.SelectedIndex = ids.IndexOf(selected);
    }
    /// <summary>
    /// The Run entry is read again on every open, so changes made outside the program show up in
    /// the box.
    /// </summary>
    void ShowWindow() { UpdateStartup(false); window.Show(); window.WindowState = FormWindowState.Normal; window.Activate(); }
}
