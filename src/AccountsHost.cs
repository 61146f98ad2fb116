/*
 * Starts a WPF application showing a centered SyncedNotesWindow, unless another process in this
 * session already holds the named mutex, in which case it exits with 0.
 */
using System;
using System.Threading;
using System.Windows;

internal static class AccountsHost
{
    [STAThread]
    private static int Main()
    {
        bool createdNew;
        using (var mutex = new Mutex(true, "Local\\NotesInbox-Accounts-Windows", out createdNew))
        {
            if (!createdNew) return 0;
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Run blocks until the main window closes, so the mutex stays owned for the app's
            // whole lifetime.
            return app.Run(new SyncedNotesWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen });
        }
    }
}
