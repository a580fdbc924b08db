// Stand-in for Rug Patrol's own installer, which RugPatrolSetup embeds as InstallPayload, and for the
// installed app: it copies itself into the folder as "Rug Patrol.exe". A release embeds the real installer.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class RugPatrolPayload
{
    static int Main(string[] args)
    {
        if (!args.Any(arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase))) return 0;
        string app;
        try
        {
            string directory = Regex.Match(Environment.CommandLine, "(?:^|\\s)/D=(.+)$", RegexOptions.IgnoreCase).Groups[1].Value.Trim('"');
            app = Path.Combine(directory, "Rug Patrol.exe");
            Directory.CreateDirectory(directory);
            File.Copy(Assembly.GetExecutingAssembly().Location, app, true);
            using (var uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RugPatrol")) uninstall.SetValue("InstallLocation", directory);
        }
        catch { return 1; }
        if (!args.Any(arg => arg.Equals("/DESKTOP", StringComparison.OrdinalIgnoreCase))) return 0;
        try { File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Rug Patrol.url"), "[InternetShortcut]\r\nURL=" + new Uri(app).AbsoluteUri + "\r\n"); return 0; }
        catch { return 3; }
    }
}
