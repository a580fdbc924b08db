/*
 * Sets the process's AppUserModelID from the single command-line argument, then shows a small WPF
 * window that asks Windows to pin the current app to the taskbar. The window's first activation
 * starts the pin request. If the app is already pinned or the request succeeds, the window closes;
 * otherwise its text changes to manual pinning instructions. WaitForResult wraps a WinRT async
 * operation in a Task so RequestPin can await it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Windows.Foundation;
using Windows.UI.Shell;

internal static class RugPatrolTaskbar {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    private static Task<bool> WaitForResult(IAsyncOperation<bool> operation) {
        var result = new TaskCompletionSource<bool>();
        // Any status other than Completed, or an exception from GetResults, yields false, so the
        // task finishes with false instead of faulting.
        operation.Completed = (completed, status) => {
            try { result.TrySetResult(status == AsyncStatus.Completed && completed.GetResults()); }
            catch { result.TrySetResult(false); }
        };
        return result.Task;
    }

    private static async Task<bool> RequestPin() {
        try {
            var manager = TaskbarManager.GetDefault();
            // Returns false without prompting when the shell can't pin, and the outer catch also
            // turns any failure into false.
            if (!manager.IsSupported || !manager.IsPinningAllowed) { return false; }
            if (await WaitForResult(manager.IsCurrentAppPinnedAsync())) { return true; }
            return await WaitForResult(manager.RequestPinCurrentAppAsync());
        } catch { return false; }
    }

    [STAThread]
    private static void Main(string[] args) {
        // Exits unless exactly one argument is given and the call returns 0 (S_OK). The ID is set
        // here, before any window exists.
        if (args.Length != 1 || SetCurrentProcessExplicitAppUserModelID(args[0]) != 0) { return; }
        var application = new Application();
        var ink = new SolidColorBrush(Color.FromRgb(25, 20, 43));
        var lavender = new SolidColorBrush(Color.FromRgb(245, 241, 255));
        var window = new Window {
            Title = "Rug Patrol taskbar setup", Background = ink, Foreground = lavender,
            Width = 430, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false,
            FontFamily = new FontFamily("Segoe UI")
        };
        var panel = new StackPanel { Margin = new Thickness(23) };
        panel.Children.Add(new TextBlock {
            Text = "Pin Rug Patrol", FontSize = 23, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 9)
        });
        TextBlock description = new TextBlock {
            Text = "Windows can ask you to confirm your taskbar pin.",
            TextWrapping = TextWrapping.Wrap, FontSize = 14
        };
        panel.Children.Add(description);
        var closeButton = new Button {
            Content = "Close", HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 16, 0, 0)
        };
        closeButton.Click += (sender, eventArgs) => window.Close();
        panel.Children.Add(closeButton);
        window.Content = panel;
        bool requested = false;
        // Activated fires again whenever the window regains focus, so the requested flag limits
        // the pin prompt to the first activation.
        window.Activated += async (sender, eventArgs) => {
            if (requested) { return; }
            requested = true;
            // The IsVisible check skips Close when the user already closed the window while the
            // request was pending.
            if (await RequestPin()) { if (window.IsVisible) { window.Close(); } return; }
            description.Text = "To pin Rug Patrol, right-click its icon on the Windows taskbar and choose Pin to taskbar.";
        };
        application.Run(window);
    }
}
