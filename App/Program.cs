/*
 * Starts the desktop client: loads configuration, opens the LiteDB file next to the executable,
 * asks for a sign-in and runs the main window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AcceleriderLite.Forms;
using AcceleriderLite.Models;
using AcceleriderLite.Models.Config;
using LiteDB;

namespace AcceleriderLite
{
    public static class Program
    {
        public static LiteDatabase Database { get; set; }

        [STAThread]
        public static void Main()
        {
            DefaultConfig.Load();
            Database = new LiteDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.db"));
            Application.EnableVisualStyles();
            var account = LoginForm.SignIn();
            // A null account means the user did not sign in, so the main window is never shown.
            if (account == null) return;
            Application.Run(new MainForm(account));
            // Runs after the main window closes, so both managers save while Database is still
            // open.
            DownloadTaskManager.Manager.StopAndSave();
            UploadTaskManager.Manager.StopAndSave();
            Database.Dispose();
        }
    }
}
