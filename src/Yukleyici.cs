/*
 * Holds the settings and helpers behind an installer window: fixed names, a colour palette, the
 * server address it talks to, the previous install folder read from the per-user uninstall
 * registry key, free disk space and shortcut creation. It also has factory methods that build
 * styled WPF text, buttons, check boxes and embedded images. Site resolves the server address once
 * and caches it, so later calls reuse that first answer. UiFactory takes every colour from
 * AppConfig. Most helpers catch their exceptions and return null or -1, or do nothing, so callers
 * must treat those values as unknown.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace CalraTor
{
    static class AppConfig
    {
        public const string Name = "Symemex", SiteProd = "https://game-portal.example",
                            SiteDev = "http://localhost:8100",
                            RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Symemex";
        /// <summary>
        /// These fields are parsed when AppConfig is first used, so a malformed colour string would
        /// make that first use throw a TypeInitializationException.
        /// </summary>
        public static readonly Color
            BackgroundColor = ParseColor("#EEF2FA"), Panel = Colors.White, InkColor = ParseColor("#14213D"), Sub = ParseColor("#4A5878"),
            AccentColor = ParseColor("#2257E6"), AccentDarkColor = ParseColor("#1A45BD"), Track = ParseColor("#DCE4F5"),
            BadColor = ParseColor("#C62828"), Good = ParseColor("#1E8E4E");
        public static Color ParseColor(string h) { return (Color)ColorConverter.ConvertFromString(h); }
        /// <summary>
        /// Each call returns a new brush, frozen so it is immutable and can be shared across
        /// threads.
        /// </summary>
        public static SolidColorBrush CreateBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// Null until the first Site call resolves the address; after that every call returns the
        /// stored value.
        /// </summary>
        static string _site;
        public static string Site()
        {
            if (_site != null) return _site;
            // SYMEMEX_SITE may override the site; only http(s) addresses are accepted.
            var env = Environment.GetEnvironmentVariable("SYMEMEX_SITE");
            if (!string.IsNullOrEmpty(env) && (env.StartsWith("http://") || env.StartsWith("https://")))
                return _site = env.TrimEnd('/');
            // Launcher --dev mode is forced; otherwise the prod site is preferred,
            // if production is unreachable → try local.
            foreach (var a in Environment.GetCommandLineArgs())
                if (a.Equals("--dev", StringComparison.OrdinalIgnoreCase))
                    return _site = SiteDev;
            // Each probe can wait up to 3 seconds, so a first call with both servers down can
            // block for about 6 seconds.
            if (Reachable(SiteProd))
                return _site = SiteProd;
            if (Reachable(SiteDev))
                return _site = SiteDev;
            return _site = SiteProd; // both seem off — the installer will see the error
        }

        static bool Reachable(string site)
        {
            try
            {
                // Only a 200 for the status file counts as reachable. Redirects are not followed,
                // so a 3xx reply gives a non-OK status and returns false. Error statuses, timeouts
                // and name-lookup failures throw and are caught.
                var req = (HttpWebRequest)WebRequest.Create(site + "/durum.json");
                req.Timeout = 3000; req.ReadWriteTimeout = 3000;
                req.AllowAutoRedirect = false; req.UserAgent = Updater.UserAgent;
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }

        public static string PreviousDir()
        {
            try
            {
                // A missing key gives null, and so does an InstallLocation value that is empty or
                // not a string.
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k != null)
                    {
                        var d = k.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(d)) return d;
                    }
                }
            }
            catch { }
            return null;
        }

        public static long FreeSpace(string dir)
        {
            try
            {
                // GetFullPath resolves a relative path against the current directory before the
                // root is taken, so "C:\Games\X" gives "C:\". A -1 result means the free space
                // could not be determined.
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        public static void Shortcut(string lnk, string target, string workDir, string desc, string args = null)
        {
            try
            {
                // The shortcut is built through late-bound COM calls on WScript.Shell. Its icon is
                // the first icon in the target, which is what the ",0" suffix selects. If any step
                // fails, no .lnk is saved.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { desc });
                if (args != null) st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { /* shortcut is not an obstacle to installation */ }
        }

        public static string DesktopLnk()
        {
            // Uses the current user's desktop folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Symemex.lnk");
        }
        public static string MenuDir()
        {
            // Only builds the path under the user's Start menu Programs folder and does not create
            // the folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name);
        }
    }

    static class UiFactory
    {
        public static TextBlock Txt(string s, double size, Color c, FontWeight w)
        {
            return new TextBlock { Text = s, FontSize = size, Foreground = AppConfig.CreateBrush(c), FontWeight = w, TextWrapping = TextWrapping.Wrap };
        }

        public static Button Btn(string text, bool primary, RoutedEventHandler click)
        {
            // The whole template is replaced, so the default button chrome is gone.
            var b = new Button { Content = text, Height = 40, MinWidth = 120, Padding = new Thickness(18, 0, 18, 0),
                                 Cursor = Cursors.Hand, FontSize = 14, FontWeight = FontWeights.SemiBold };
            var f = new FrameworkElementFactory(typeof(Border));
            // The border is named "bd" so the hover setter can target it by name.
            f.Name = "bd";
            f.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            f.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.AppendChild(cp);
            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = f };
            var hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // On hover, the setter places a darker brush on the border, overriding its
            // template-bound background. Disabling the button fades it to 45% opacity.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, AppConfig.CreateBrush(primary ? AppConfig.AccentDarkColor : AppConfig.ParseColor("#D3DDF2")), "bd"));
            tpl.Triggers.Add(hover);
            var dis = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(Button.OpacityProperty, 0.45));
            tpl.Triggers.Add(dis);
            b.Template = tpl;
            b.Background = AppConfig.CreateBrush(primary ? AppConfig.AccentColor : AppConfig.Track);
            b.Foreground = AppConfig.CreateBrush(primary ? Colors.White : AppConfig.InkColor);
            // A null handler leaves the button without a click action.
            if (click != null) b.Click += click;
            return b;
        }

        public static CheckBox Check(string text, bool on)
        {
            return new CheckBox { Content = text, IsChecked = on, FontSize = 13.5, Foreground = AppConfig.CreateBrush(AppConfig.InkColor),
                                  Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand };
        }

        public static System.Windows.Media.Imaging.BitmapImage Res(string name)
        {
            Stream s = null;
            try
            {
                // The name must be the full manifest resource name. A missing resource, or one
                // that cannot be decoded, returns null.
                s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                if (s == null) return null;
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit(); b.StreamSource = s;
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed in
                // finally. Freezing lets the image be used from any thread.
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.EndInit(); b.Freeze();
                return b;
            }
            catch { return null; }
            finally { if (s != null) s.Dispose(); }
        }
    }
}
