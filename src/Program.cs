using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace CalraTor
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The copied uninstall.exe gets --uninstall from its registry entry and Start menu
            // shortcut; without the flag it is the installer, whatever its file's name.
            foreach (var a in args)
                if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) { Uninstall(); return; }
            new Application().Run(new SetupWindow());
        }

        // Removes what SetupWindow.Finish made: shortcuts, the uninstall key and the install folder.
        static void Uninstall()
        {
            const string title = "Symemex Kurulum";
            string dir = AppConfig.PreviousDir();
            if (dir == null) { MessageBox.Show("Symemex bu bilgisayarda kurulu değil.", title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (MessageBox.Show("Symemex ve " + dir + " klasöründeki tüm dosyaları kaldırılsın mı?", title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try { File.Delete(AppConfig.DesktopLnk()); } catch { }
            try { Directory.Delete(AppConfig.MenuDir(), true); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(AppConfig.RegKey, false); } catch { }
            MessageBox.Show("Symemex kaldırıldı.", title, MessageBoxButton.OK, MessageBoxImage.Information);
            // This program runs from the folder and can't delete itself: a hidden cmd waits for it
            // to exit, then removes the folder.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c choice /C Y /N /D Y /T 3 & rd /s /q \"" + dir + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
        }
    }
}
