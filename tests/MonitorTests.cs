/*
 * Runs each job of the tray monitor through MonitorContext as Program.Main creates it, reaching its
 * private controls by reflection, and then the rules the jobs rest on. Every test starts with no
 * saved adapter, language or Run value, and puts back what it found in the registry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class MonitorTests : IDisposable
{
    /// <summary>
    /// Registry path under the current user where the monitor keeps its saved adapter and language;
    /// each test clears both values here and puts them back afterwards.
    /// </summary>
    const string Preferences = @"Software\Fenmefen\EthernetLinkMonitor";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string StartupName = "EthernetSpeedTray";
    static readonly string Command = "\"" + Application.ExecutablePath + "\"";
    /// <summary>
    /// Snapshots the three registry values before the constructor deletes them, so Dispose can
    /// restore them. xUnit builds a new instance for each test, so every test takes its own
    /// snapshot.
    /// </summary>
    readonly object savedAdapter = Read(Preferences, "Adapter"), savedLanguage = Read(Preferences, "Language"), savedRun = Read(RunKey, StartupName);
    /// <summary>
    /// Auto-reset signal passed to each context as its show-window event. It is unnamed, so only
    /// this test can set it, apart from the named handle that the second-launch test creates.
    /// </summary>
    readonly EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset);

    public MonitorTests()
    {
        // Writing null deletes the value (see Write), so every context starts in automatic adapter
        // mode, with the default language and no Run entry.
        Write(Preferences, "Adapter", null); Write(Preferences, "Language", null); Write(RunKey, StartupName, null);
    }

    public void Dispose()
    {
        Write(Preferences, "Adapter", savedAdapter); Write(Preferences, "Language", savedLanguage); Write(RunKey, StartupName, savedRun);
        wake.Dispose();
    }

    /// <summary>
    /// A false second argument means a manual launch: both the tray icon and the window appear.
    /// </summary>
    [Fact]
    public void ManualStartShowsTrayIconAndWindow()
    {
        using MonitorContext app = new MonitorContext(wake, false);
        Assert.True(Get<NotifyIcon>(app, "tray").Visible);
        Assert.True(Get<MonitorWindow>(app, "window").Visible);
    }

    /// <summary>
    /// A true second argument means a sign-in launch: only the tray icon appears.
    /// </summary>
    [Fact]
    public void StartAtSignInShowsOnlyTheTrayIcon()
    {
        using MonitorContext app = new MonitorContext(wake, true);
        Assert.True(Get<NotifyIcon>(app, "tray").Visible);
        Assert.False(Get<MonitorWindow>(app, "window").Visible);
    }

    // Named objects are per process under Mono, so the second launch runs in this process.
    [Fact]
    public void SecondLaunchSignalsTheFirstToShowItsWindowOnce()
    {
        using Mutex first = new Mutex(true, @"Local\EthernetSpeedTray_f04fe274");
        using EventWaitHandle shared = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\EthernetSpeedTray_Show_f04fe274");
        using MonitorContext app = new MonitorContext(shared, true);
        // The test holds the mutex, as a running first instance would, so each call to Main below
        // acts as a second launch.
        MonitorWindow window = Get<MonitorWindow>(app, "window");
        // Tick runs the timer handler, which is where the context acts on the signal. After a
        // --startup launch the window stays hidden.
        Main("--startup"); Tick(app);
        Assert.False(window.Visible);
        // A plain launch sets the shared event, and the next tick shows the window.
        Main(); Tick(app);
        Assert.True(window.Visible);
        // The event is auto-reset, so the earlier tick used up the signal and this tick leaves the
        // hidden window hidden.
        window.Hide(); Tick(app);
        Assert.False(window.Visible);
    }

    // Adapter ids are interface names here, so IsHardware is false and automatic mode finds none.
    [Fact]
    public void LinkStatusShowsInTrayMenuAndWindow()
    {
        using MonitorContext app = new MonitorContext(wake, true);
        // Before any adapter is pinned, the status is gray and disconnected, with the same text in
        // the tray, menu, window and dot.
        AssertStatus(app, "gray", "Ethernet disconnected", "Ethernet disconnected", Color.DimGray);
        NetworkInterface wired = Wired();
        // Picking the adapter by its display name pins it, so its link speed is shown even though
        // automatic mode skipped it.
        Choose(Get<ComboBox>(app, "adapterBox"), wired.Name);
        // Mono reads every link speed as 1000000, so a pinned adapter shows red at 1 Mbps.
        AssertStatus(app, "red", "Ethernet adapter: " + wired.Name + ", link speed: 1 Mbps", wired.Name + " · 1 Mbps", Color.Firebrick);
    }

    [Fact]
    public void AdapterChosenFromTrayMenuOrWindowIsSaved()
    {
        using MonitorContext app = new MonitorContext(wake, true);
        NetworkInterface wired = Wired();
        // A fresh start has the automatic entry checked in the tray submenu.
        Assert.Equal("Select automatically", OpenAdapterMenu(app).Single(item => item.Checked).Text);
        OpenAdapterMenu(app).Single(item => item.Text == wired.Name).PerformClick();
        // The registry keeps the adapter's Id, while the combo box and the menu show its Name.
        Assert.Equal(wired.Id, Read(Preferences, "Adapter"));
        Assert.Equal(wired.Name, Get<ComboBox>(app, "adapterBox").SelectedItem);
        Assert.Equal(wired.Name, OpenAdapterMenu(app).Single(item => item.Checked).Text);
        Choose(Get<ComboBox>(app, "adapterBox"), "Select automatically");
        // Returning to automatic deletes the saved value instead of storing the entry's text.
        Assert.Null(Read(Preferences, "Adapter"));
    }

    [Fact]
    public void LanguageChoiceAppliesToWindowMenuAndTrayAndIsSaved()
    {
        using MonitorContext app = new MonitorContext(wake, false);
        // Each language is listed under its own name and is saved under that name.
        Choose(Get<ComboBox>(app, "languageBox"), "Français");
        Assert.Equal("Moniteur Ethernet", Get<MonitorWindow>(app, "window").Text);
        Assert.Equal("Langue (Language)", Get<Label>(app, "languageLabel").Text);
        // French puts a non-breaking space (U+00A0) before the colon.
        Assert.Equal("État\u00A0:", Get<ToolStripMenuItem>(app, "statusHeading").Text);
        Assert.Equal("Quitter", Get<ToolStripMenuItem>(app, "exitItem").Text);
        Assert.Equal("Liaison Ethernet déconnectée", Get<NotifyIcon>(app, "tray").Text);
        Assert.Equal("Français", Read(Preferences, "Language"));
    }

    [Fact]
    public void StartWithWindowsWritesAndDeletesTheRunValue()
    {
        using MonitorContext app = new MonitorContext(wake, false);
        CheckBox box = Get<CheckBox>(app, "startupBox");
        // OnClick is raised by reflection, as a user click would be. The first click writes the
        // Run value and the second deletes it, with the box following each time.
        Call(box, "OnClick", EventArgs.Empty);
        // The value is the quoted executable path followed by the flag that this suite's
        // second-launch test passes to Main for a sign-in start.
        Assert.Equal(Command + " --startup", Read(RunKey, StartupName));
        Assert.True(box.Checked);
        Call(box, "OnClick", EventArgs.Empty);
        Assert.Null(Read(RunKey, StartupName));
        Assert.False(box.Checked);
    }

    // Mono reads a fixed link speed, so the drop rule is fed through RecordSpeed, as RefreshStatus feeds it.
    [Fact]
    public void SpeedDropFromGigabitIsReportedOnce()
    {
        using MonitorContext app = new MonitorContext(wake, true);
        // Trace: the first gigabit reading for "a" is stored without an alert, and the drop to 100
        // Mbps returns true.
        Assert.False(app.RecordSpeed("a", 1000000000));
        Assert.True(app.RecordSpeed("a", 100000000));
        // Repeating 100 Mbps, or dropping further to 10 Mbps, returns false, so a drop is reported
        // once.
        Assert.False(app.RecordSpeed("a", 100000000));
        Assert.False(app.RecordSpeed("a", 10000000));
        // "b" never ran at gigabit, and "c" fell from 2.5 Gbps to 1 Gbps; neither counts as a drop
        // from gigabit.
        Assert.False(app.RecordSpeed("b", 100000000));
        Assert.False(app.RecordSpeed("c", 2500000000));
        Assert.False(app.RecordSpeed("c", 1000000000));
    }

    [Fact]
    public void TrayMenuOpensWindowAndExitRemovesTheTrayIcon()
    {
        // No using here: the test disposes the context itself and then checks the state left
        // behind.
        MonitorContext app = new MonitorContext(wake, true);
        MonitorWindow window = Get<MonitorWindow>(app, "window");
        NotifyIcon tray = Get<NotifyIcon>(app, "tray");
        Get<ToolStripMenuItem>(app, "openWindow").PerformClick();
        Assert.True(window.Visible);
        window.Hide();
        // A right-button double-click on the tray icon is ignored. Only the left button opens the
        // window.
        Call(tray, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Right, 2, 0, 0, 0));
        Assert.False(window.Visible);
        Call(tray, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
        Assert.True(window.Visible);
        bool exited = false;
        // exited is checked only after Dispose, so the assertion accepts ThreadExit raised either
        // by the Exit click or by Dispose.
        app.ThreadExit += (s, e) => exited = true;
        Get<ToolStripMenuItem>(app, "exitItem").PerformClick();
        app.Dispose();
        Assert.True(exited);
        Assert.False(tray.Visible);
        Assert.True(window.IsDisposed);
    }

    [Fact]
    public void WindowHidesOnCloseShowsAboutAndFollowsDpi()
    {
        using MonitorContext app = new MonitorContext(wake, false);
        MonitorWindow window = Get<MonitorWindow>(app, "window");
        // Close only hides the window, so it can be shown again from the tray.
        window.Close();
        Assert.False(window.Visible);
        Assert.False(window.IsDisposed);
        Assert.Equal("EthernetLinkMonitor   ·   Version 1.0.0", Get<Label>(app, "version").Text);
        Assert.Equal(new Size(180, 48), Get<PictureBox>(app, "logo").Image.Size);
        Assert.Contains(window.Controls[0].Controls.Cast<Control>(), control => control is LinkLabel && control.Text == "www.fenmefen.com");
        // Font.Size is measured in pixels here: the message-box font's points × dpi / 72.
        float points = SystemFonts.MessageBoxFont.SizeInPoints, dpi;
        using (Graphics graphics = window.CreateGraphics()) dpi = graphics.DpiX;
        Assert.Equal(points * dpi / 72f, window.Font.Size, 3);
        // 0x02E0 is WM_DPICHANGED; the assertions below expect the window to rescale to 144 dpi.
        Call(window, "WndProc", Message.Create(window.Handle, 0x02E0, (IntPtr)0x00780090, IntPtr.Zero));
        Assert.Equal(points * 144 / 72f, window.Font.Size, 3);
        // The logo grows by 1.5 (180×48 becomes 270×72), which matches 144 / 96.
        Assert.Equal(new Size(270, 72), Get<PictureBox>(app, "logo").Size);
    }

    [Fact]
    public void EveryLanguageRowHoldsOneStringPerCaptionWithItsPlaceholders()
    {
        // Every row is indexed by a Caption's integer value, so it needs exactly one string per
        // enum member.
        Caption[] captions = (Caption[])Enum.GetValues(typeof(Caption));
        Assert.Equal(10, InterfaceText.Languages.Length);
        foreach (string[] row in InterfaceText.Languages)
        {
            Assert.Equal(captions.Length, row.Length);
            foreach (Caption caption in captions)
            {
                // Connected and AlertBody take {0} and {1}, Unknown takes {0} only, and every
                // other caption takes no placeholder.
                bool two = caption is Caption.Connected or Caption.AlertBody;
                Assert.Equal(two || caption == Caption.Unknown, row[(int)caption].Contains("{0}"));
                Assert.Equal(two, row[(int)caption].Contains("{1}"));
            }
        }
    }

    [Fact]
    public void SavedLanguageAndAdapterAreRestoredAtTheNextStart()
    {
        NetworkInterface wired = Wired();
        // Both values are written before the context exists, so the constructor is what restores
        // them.
        Write(Preferences, "Language", "日本語"); Write(Preferences, "Adapter", wired.Id);
        using (MonitorContext app = new MonitorContext(wake, true))
        {
            Assert.Equal("日本語", Get<ComboBox>(app, "languageBox").SelectedItem);
            // The Japanese title ends in a full-width colon.
            Assert.Equal("状態：", Get<Label>(app, "statusTitle").Text);
            Assert.Equal(wired.Name, Get<ComboBox>(app, "adapterBox").SelectedItem);
        }
        // A saved language name that is not in the list falls back to English.
        Write(Preferences, "Language", "Klingon");
        using (MonitorContext app = new MonitorContext(wake, true)) Assert.Equal("English", Get<ComboBox>(app, "languageBox").SelectedItem);
    }

    [Fact]
    public void SavedAdapterThatIsGoneStaysListedAsDisconnected()
    {
        // An adapter Id that matches no interface on this machine.
        Write(Preferences, "Adapter", "gone0");
        using MonitorContext app = new MonitorContext(wake, true);
        ComboBox box = Get<ComboBox>(app, "adapterBox");
        // The missing adapter is added as the last item and labeled as disconnected, rather than
        // dropping back to automatic.
        Assert.Equal(box.Items.Count - 1, box.SelectedIndex);
        Assert.Equal("Ethernet disconnected", box.SelectedItem);
    }

    [Fact]
    public void BarePathRunValueIsRewrittenWithTheStartupFlag()
    {
        // A Run value without the startup flag is rewritten at construction, and the box reads it
        // as checked.
        Write(RunKey, StartupName, Command);
        using MonitorContext app = new MonitorContext(wake, true);
        Assert.Equal(Command + " --startup", Read(RunKey, StartupName));
        Assert.True(Get<CheckBox>(app, "startupBox").Checked);
    }

    // Root passes every permission check, so a file where the Run key's folder belongs makes Mono's
    // registry fail; reading a missing key does not fail, so only the click's branch is fed here.
    [Fact]
    public void RunKeyFailureOnClickDisablesTheBoxAndWarns()
    {
        // Mono keeps the CurrentUser registry as folders under the home directory, so putting a
        // file at the Run key's folder makes writes to that key throw.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run");
        bool existed = Directory.Exists(folder);
        // Any real folder is moved aside and put back in the finally block, so the user's registry
        // data survives the test.
        if (existed) Directory.Move(folder, folder + ".aside");
        File.WriteAllText(folder, "");
        try
        {
            using MonitorContext app = new MonitorContext(wake, false);
            CheckBox box = Get<CheckBox>(app, "startupBox");
            // After the failure the box is set to indeterminate and disabled, so later clicks
            // cannot retry.
            Assert.StartsWith("Couldn’t change the startup setting.", CatchMessage(() => Call(box, "OnClick", EventArgs.Empty)));
            Assert.Equal(CheckState.Indeterminate, box.CheckState);
            Assert.False(box.Enabled);
        }
        finally
        {
            File.Delete(folder);
            if (existed) Directory.Move(folder + ".aside", folder);
        }
    }

    [Fact]
    public void TooltipLongerThan63CharactersIsCut()
    {
        using MonitorContext app = new MonitorContext(wake, true);
        NotifyIcon tray = Get<NotifyIcon>(app, "tray");
        // Display is the private method that sets the tray icon and its text. 63 characters is the
        // longest tooltip that is kept whole.
        Call(app, "Display", Get<Icon>(app, "gray"), new string('x', 63), null);
        Assert.Equal(new string('x', 63), tray.Text);
        Call(app, "Display", Get<Icon>(app, "gray"), new string('x', 64), null);
        // 64 characters are cut to 62 plus an ellipsis, which keeps the result at 63.
        Assert.Equal(new string('x', 62) + "…", tray.Text);
    }

    // With no PATH, Mono finds no program to open the link, so Process.Start throws Win32Exception.
    [Fact]
    public void SiteLinkFailureShowsAMessage()
    {
        using MonitorContext app = new MonitorContext(wake, false);
        // The site link is the only LinkLabel in the window's top container.
        LinkLabel site = Get<MonitorWindow>(app, "window").Controls[0].Controls.OfType<LinkLabel>().Single();
        string path = Environment.GetEnvironmentVariable("PATH");
        // Clearing PATH makes opening the link fail. The finally block restores PATH for the tests
        // that follow.
        Environment.SetEnvironmentVariable("PATH", "");
        try { Assert.NotNull(CatchMessage(() => Call(site, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(site.Links[0])))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>
    /// The first wired adapter that is up. First throws when there is none, so the adapter tests
    /// need one.
    /// </summary>
    static NetworkInterface Wired() => NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.OperationalStatus == OperationalStatus.Up);

    static void AssertStatus(MonitorContext app, string icon, string text, string tooltip, Color dot)
    {
        NotifyIcon tray = Get<NotifyIcon>(app, "tray");
        // Assert.Same checks that the tray uses the context's own icon object, not an equal copy.
        Assert.Same(Get<Icon>(app, icon), tray.Icon);
        Assert.Equal(tooltip, tray.Text);
        Assert.Equal(text, Get<ToolStripMenuItem>(app, "status").Text);
        Assert.Equal(text, Get<Label>(app, "windowStatus").Text);
        Assert.Equal(dot, Get<Label>(app, "light").ForeColor);
    }

    static ToolStripMenuItem[] OpenAdapterMenu(MonitorContext app)
    {
        // Opening is raised without showing the menu. The items are read afterwards, so the test
        // sees what the context's opening handler leaves in the selector.
        Call(Get<ContextMenuStrip>(app, "menu"), "OnOpening", new CancelEventArgs());
        return Get<ToolStripMenuItem>(app, "selector").DropDownItems.Cast<ToolStripMenuItem>().ToArray();
    }

    static void Choose(ComboBox box, string item)
    {
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the event is
        // raised next, as a user pick would raise it. A missing item gives index -1.
        box.SelectedIndex = box.Items.IndexOf(item);
        Call(box, "OnSelectionChangeCommitted", EventArgs.Empty);
    }

    /// <summary>
    /// The timer type is fully qualified because System.Threading also defines a Timer.
    /// </summary>
    static void Tick(MonitorContext app) => Call(Get<System.Windows.Forms.Timer>(app, "timer"), "OnTick", EventArgs.Empty);

    /// <summary>
    /// Main is static and non-public, and its arguments are passed as a single string[] element.
    /// </summary>
    static void Main(params string[] args) => typeof(MonitorContext).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

    /// <summary>
    /// Runs the action while a timer closes any message box it opens, and returns that box's text.
    /// </summary>
    static string CatchMessage(Action action)
    {
        // Stays null if no message box was open when the timer ticked.
        string text = null;
        using System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 };
        // The timer can only tick while the message box's modal loop pumps messages, which is why
        // it catches the box the action opened.
        closer.Tick += (s, e) =>
        {
            // ToArray copies the form list before closing, because closing a form changes
            // Application.OpenForms. msgbox_text is the message box's private text field.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => !(form is MonitorWindow)).ToArray()) { text = Get<string>(form, "msgbox_text"); form.Close(); }
        };
        closer.Start();
        action();
        return text;
    }

    /// <summary>
    /// Finds only fields declared on the runtime type itself; private fields of base types are not
    /// found.
    /// </summary>
    static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    /// <summary>
    /// Also finds protected methods inherited from base types, such as OnClick on CheckBox.
    /// </summary>
    static void Call(object owner, string method, params object[] args) => owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

    static object Read(string key, string name)
    {
        using RegistryKey opened = Registry.CurrentUser.OpenSubKey(key);
        // Returns null when either the key or the value is absent.
        return opened?.GetValue(name);
    }

    static void Write(string key, string name, object value)
    {
        using RegistryKey opened = Registry.CurrentUser.CreateSubKey(key);
        // With false, deleting a value that is already absent does not throw. CreateSubKey makes
        // the key if it is missing.
        if (value == null) opened.DeleteValue(name, false);
        else opened.SetValue(name, value);
    }
}
