/*
 * Runs a WPF setup wizard that copies an embedded installer payload to a temporary file and runs
 * it silently into a chosen folder, or does the same with no window when started with /S. Main
 * reads the embedded config lines, holds a named mutex so a second setup exits at once, and takes
 * the target folder from a /D= argument or the existing uninstall entry. The wizard moves through
 * four pages in order (welcome, options, installing, finished), and the page field decides which
 * buttons show, whether the window may close and what Advance does. Install runs on a worker task,
 * and its exit code chooses between the finished page and an error on the options page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

sealed class RugPatrolSetup
{
    static readonly Assembly Assembly = typeof(RugPatrolSetup).Assembly;
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string AppExe = "Rug Patrol.exe";

    readonly Window window;
    readonly FrameworkElement[] pages;
    readonly TextBlock[] steps;
    readonly Button next, back, cancel;
    readonly string title, uninstallKey, version;
    readonly TextBox folder;
    string installedDirectory;
    int page;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

    RugPatrolSetup(string[] config, string directory)
    {
        // Config order is title, uninstall key, version; with fewer than three lines this throws,
        // and Main's catch reports the failure and returns 2.
        title = config[0]; uninstallKey = config[1]; version = config[2];
        using (var xaml = Assembly.GetManifestResourceStream("SetupLayout")) window = (Window)XamlReader.Load(xaml);
        window.Title = title + " Setup";
        using (var icon = Assembly.GetManifestResourceStream("SetupIcon")) window.Icon = LoadImage(icon);
        using (var art = Assembly.GetManifestResourceStream("SetupArtwork")) Find<Image>("Artwork").Source = LoadImage(art);
        window.SourceInitialized += delegate { ApplyDarkTitleBar(new WindowInteropHelper(window).Handle); };
        // While the installing page is shown the window refuses to close, and ShowPage also hides
        // Cancel there, so the payload is never left running without its window.
        window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) { if (page == 2) args.Cancel = true; };
        pages = new[] { Find<FrameworkElement>("Welcome"), Find<FrameworkElement>("Options"), Find<FrameworkElement>("Installing"), Find<FrameworkElement>("Finished") };
        steps = new[] { Find<TextBlock>("StepWelcome"), Find<TextBlock>("StepOptions"), Find<TextBlock>("StepInstall"), Find<TextBlock>("StepFinish") };
        next = Find<Button>("Next"); back = Find<Button>("Back"); cancel = Find<Button>("Cancel"); folder = Find<TextBox>("Folder");
        folder.Text = directory; Find<Label>("FolderLabel").Target = folder;
        Find<TextBlock>("Version").Text = "Windows setup · " + version;
        next.Click += delegate { Advance(); }; back.Click += delegate { ShowPage(0); }; cancel.Click += delegate { window.Close(); };
        Find<Button>("Browse").Click += delegate { Browse(); };
        var pin = Find<CheckBox>("Pin");
        // Pinning forces Run on and locks it, because the pin argument is only passed when the app
        // is launched from the finished page.
        pin.Checked += delegate { Find<CheckBox>("Run").IsChecked = true; Find<CheckBox>("Run").IsEnabled = false; Find<FrameworkElement>("PinHelp").Visibility = Visibility.Visible; };
        pin.Unchecked += delegate { Find<CheckBox>("Run").IsEnabled = true; Find<FrameworkElement>("PinHelp").Visibility = Visibility.Collapsed; };
        window.Loaded += delegate { next.Focus(); };
        ShowPage(0);
    }

    T Find<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
    /// <summary>
    /// OnLoad caching reads the whole stream inside EndInit, so the caller may dispose the resource
    /// stream right after; Freeze makes the image usable from other threads.
    /// </summary>
    static BitmapImage LoadImage(Stream stream) { var image = new BitmapImage(); image.BeginInit(); image.StreamSource = stream; image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); image.Freeze(); return image; }
    /// <summary>
    /// Sets attribute 20 and, only if that call returns a nonzero result, retries with 19; the
    /// second result is ignored.
    /// </summary>
    static void ApplyDarkTitleBar(IntPtr handle) { int enabled = 1; if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0) DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int)); }

    /// <summary>
    /// Page indices 0 to 3 index both pages and steps, so the two arrays must stay the same length
    /// and order.
    /// </summary>
    void ShowPage(int selected)
    {
        page = selected;
        for (int item = 0; item < pages.Length; item++)
        {
            pages[item].Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
            steps[item].Foreground = (Brush)window.FindResource(item == page ? "Accent" : "Muted");
            steps[item].FontWeight = item == page ? FontWeights.SemiBold : FontWeights.Normal;
        }
        cancel.Visibility = page < 2 ? Visibility.Visible : Visibility.Collapsed;
        back.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        next.Visibility = page == 2 ? Visibility.Collapsed : Visibility.Visible;
        // For example, page 1 labels the button "Install".
        next.Content = new[] { "Continue", "Install", "Installing", "Finish" }[page];
        // Any earlier message is cleared on every page change; focus goes to Next only when it is
        // visible, since page 2 hides it.
        SetMessage(null); if (next.IsVisible) next.Focus();
    }

    void SetMessage(string text) { var message = Find<TextBlock>("Message"); message.Text = text ?? ""; message.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible; }

    void Browse()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose the Rug Patrol installation folder", ShowNewFolderButton = true })
        {
            // The dialog is seeded only with a folder that already exists.
            if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
            if (dialog.ShowDialog(new FolderDialogOwner(new WindowInteropHelper(window).Handle)) == System.Windows.Forms.DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Wraps the WPF window handle as a WinForms owner so the folder dialog stays modal to the
    /// wizard.
    /// </summary>
    sealed class FolderDialogOwner : System.Windows.Forms.IWin32Window
    {
        public FolderDialogOwner(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; private set; }
    }

    /// <summary>
    /// On page 0 it moves on; on page 3 it may launch the installed app and closes; on page 1 it
    /// validates the folder and installs; page 2 does nothing.
    /// </summary>
    async void Advance()
    {
        if (page == 0) { ShowPage(1); return; }
        if (page == 3)
        {
            // A failed launch keeps the window open with a message instead of closing.
            if (Find<CheckBox>("Run").IsChecked == true)
                try
                {
                    var pin = Find<CheckBox>("Pin").IsChecked == true ? "--rug-patrol-pin-taskbar" : "";
                    Process.Start(new ProcessStartInfo(Path.Combine(installedDirectory, AppExe), pin) { WorkingDirectory = installedDirectory });
                }
                catch { SetMessage("Windows could not open Rug Patrol. Try opening it from the Start menu."); return; }
            window.Close(); return; }
        if (page != 1) return;
        string directory;
        try { directory = ValidDirectory(folder.Text); } catch { SetMessage("Choose a full installation path in a folder you can write to."); folder.Focus(); return; }
        // The checkbox is read on the UI thread before the worker task starts, because controls
        // cannot be read from Task.Run.
        bool desktop = Find<CheckBox>("Desktop").IsChecked == true; ShowPage(2);
        // Success needs exit code 0 or 3 and the app exe in the folder; exit 0 with no exe still
        // throws and returns to options, while exit 3 reaches finished with a shortcut warning.
        try { int exit = await Task.Run(() => Install(directory, desktop)); if (exit != 0 && exit != 3 || !File.Exists(Path.Combine(directory, AppExe))) throw new IOException(); installedDirectory = directory; ShowPage(3); if (exit == 3) SetMessage("Rug Patrol is ready. Windows could not create the desktop shortcut, so open it from Start."); }
        catch { ShowPage(1); SetMessage("Setup could not finish. Close any running copy of Rug Patrol and check that the folder is writable and has free space, then try again."); }
    }

    /// <summary>
    /// Rejects blank text, quotes, unrooted paths and roots shorter than three characters, such as
    /// "\Apps" whose root is "\". After normalising, a bare drive is refused: "C:\" trims to "C:",
    /// length 2, not longer than its root "C:"; "C:\Apps\" becomes "C:\Apps" and passes.
    /// </summary>
    static string ValidDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || directory.IndexOf('"') >= 0 || !Path.IsPathRooted(directory.Trim()) || Path.GetPathRoot(directory.Trim()).Length < 3) throw new ArgumentException();
        string path = Path.GetFullPath(directory.Trim()).TrimEnd(Path.DirectorySeparatorChar);
        if (path.Length <= Path.GetPathRoot(path + Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar).Length || !Path.IsPathRooted(path)) throw new ArgumentException();
        return path;
    }

    static int Install(string directory, bool desktop)
    {
        // A fresh GUID name plus CreateNew means an existing file is never overwritten; the
        // finally block deletes the copy and ignores IO or access errors.
        string payload = Path.Combine(Path.GetTempPath(), "RugPatrolSetup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using (var stream = Assembly.GetManifestResourceStream("InstallPayload"))
            using (var output = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.CopyTo(output);
            // The folder goes last and unquoted, for example "/S /DESKTOP /D=C:\Apps\Rug Patrol";
            // ValidDirectory has already rejected quotes.
            string arguments = "/S" + (desktop ? " /DESKTOP" : "") + " /D=" + directory;
            // Blocks until the payload exits and returns its exit code, which is why the wizard
            // calls this on a worker thread.
            using (var process = Process.Start(new ProcessStartInfo(payload, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }))
            { process.WaitForExit(); return process.ExitCode; }
        }
        finally { try { File.Delete(payload); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Prefers InstallLocation from the per-user uninstall key so an update lands in the same
    /// folder, else uses LocalApplicationData\Programs\title.
    /// </summary>
    static string DefaultDirectory(string title, string key)
    {
        using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallRoot + key))
        {
            string installed = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
            return string.IsNullOrWhiteSpace(installed) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", title) : installed;
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        string[] config;
        // Splitting on '\n' and trimming each value also drops the '\r' of CRLF line endings.
        using (var input = new StreamReader(Assembly.GetManifestResourceStream("SetupConfig"))) config = input.ReadToEnd().TrimEnd().Split('\n').Select(value => value.Trim()).ToArray();
        bool silent = args.Any(arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
        try
        {
            // The mutex name is built from the uninstall key, so any second setup for the same key
            // returns 1 while the first runs.
            bool created; using (var singleInstance = new Mutex(true, "Local\\" + config[1] + "Setup", out created))
            {
            if (!created) return 1;
            // Matches the raw command line so everything after /D= to the end is kept, spaces
            // included, e.g. "setup.exe /S /D=C:\Apps\Rug Patrol" gives "C:\Apps\Rug Patrol"; /D=
            // must therefore be the last argument.
            var requested = Regex.Match(Environment.CommandLine, "(?:^|\\s)/D=(.+)$", RegexOptions.IgnoreCase);
            // A requested folder is validated right away, so a bad /D= value throws into the catch
            // and ends with exit code 2.
            string directory = requested.Success ? ValidDirectory(requested.Groups[1].Value.Trim('"')) : DefaultDirectory(config[0], config[1]);
            // Silent mode returns the payload's own exit code.
            if (silent) return Install(ValidDirectory(directory), args.Any(arg => arg.Equals("/DESKTOP", StringComparison.OrdinalIgnoreCase)));
            var application = new Application();
            // Run blocks until the wizard window closes and then returns the application's exit
            // code.
            return application.Run(new RugPatrolSetup(config, directory).window);
            }
        }
        catch { if (!silent) MessageBox.Show("Rug Patrol Setup could not start. Check the installation folder or download a new copy of Setup.", "Rug Patrol Setup", MessageBoxButton.OK, MessageBoxImage.Error); return 2; }
    }
}
