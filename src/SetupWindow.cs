/*
 * Drives an installer window that steps through a welcome page, a folder page and a progress page,
 * then ends on a done or a failed page. Each page is built by swapping the card's content and the
 * bottom button row. While the window opens, a background thread fetches the package manifest, and
 * its result lands in _m or _mErr on the UI thread. The folder page uses that result, together
 * with FolderError and the free space, to decide whether the install button is enabled.
 * StartInstall runs planning, applying and Finish on a worker thread, sends progress back through
 * Progress, and marks the run with _busy so that closing asks for confirmation.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace CalraTor {
  // basit, modern kurulum penceresi. ağır iş iş parçacığında; ilerleme dolgu barı ve yüzdeyle gösterilir.
  internal class SetupWindow : Window {
    /// <summary>
    /// Card area whose Content is replaced by every Show* method; there is one page visible at a
    /// time.
    /// </summary>
    readonly ContentControl _body = new ContentControl();
    readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Step label at the right of the header strip, set to "Adım n / 3" by each page method.
    /// </summary>
    readonly TextBlock _step = UiFactory.Txt("", 12.5, AppConfig.Sub, FontWeights.SemiBold);

    /// <summary>
    /// Chosen install path. It starts as the previous install folder and is kept trimmed by the
    /// text box handler.
    /// </summary>
    string _dir;
    /// <summary>
    /// Manifest from the background fetch; it stays null until the fetch returns, and also when the
    /// fetch fails or nothing has been published.
    /// </summary>
    UManifest _m;
    /// <summary>
    /// Error text from the fetch. A non-null _mErr with a null _m means the fetch is finished and
    /// install is blocked.
    /// </summary>
    string _mErr;
    /// <summary>
    /// True only while the install worker runs; the Closing handler reads it to decide whether to
    /// ask first.
    /// </summary>
    bool _busy;

    // ---- geçici denetimler ----
    CheckBox _cDesk, _cMenu, _cRun;
    /// <summary>
    /// Folder page controls; they are recreated each time ShowFolder runs, and RefreshFolder does
    /// nothing until they exist.
    /// </summary>
    TextBox _dirBox;
    TextBlock _folderInfo;
    Button _install;
    /// <summary>
    /// Progress page controls built by StartInstall and updated only through Progress on the UI
    /// thread.
    /// </summary>
    TextBlock _pText, _pSub, _pPct;
    Border _pFill;
    Grid _pTrack;

    public SetupWindow() {
      Title = "Symemex Kurulum";
      Width = 640; Height = 460; ResizeMode = ResizeMode.CanMinimize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Background = AppConfig.CreateBrush(AppConfig.BackgroundColor);
      FontFamily = new FontFamily("Segoe UI");
      // A missing or unreadable icon resource is ignored, and the window keeps its default icon.
      try { BitmapImage ico = UiFactory.Res("Symemex.icon.ico"); if (ico != null) Icon = ico; } catch { }

      var root = new Grid();
      root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
      root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });

      // üst şerit + logo
      var top = new Grid { Background = AppConfig.CreateBrush(AppConfig.Panel) };
      top.Effect = new DropShadowEffect { Color = AppConfig.ParseColor("#0F1E46"), BlurRadius = 12, ShadowDepth = 1, Opacity = 0.10, Direction = 270 };
      BitmapImage logo = UiFactory.Res("Symemex.logo.png");
      var lp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28, 0, 28, 0) };
      if (logo != null) lp.Children.Add(new Image { Source = logo, Height = 34, Margin = new Thickness(0, 0, 14, 0) });
      lp.Children.Add(new TextBlock { Text = "Kurulum", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = AppConfig.CreateBrush(AppConfig.InkColor), VerticalAlignment = VerticalAlignment.Center });
      top.Children.Add(lp);
      _step.HorizontalAlignment = HorizontalAlignment.Right; _step.VerticalAlignment = VerticalAlignment.Center; _step.Margin = new Thickness(0, 0, 28, 0);
      top.Children.Add(_step);
      Grid.SetRow(top, 0); root.Children.Add(top);

      // kart
      var card = new Border {
        Background = AppConfig.CreateBrush(AppConfig.Panel), CornerRadius = new CornerRadius(12), Margin = new Thickness(24, 20, 24, 0),
        Padding = new Thickness(26, 22, 26, 22), Child = _body
      };
      card.Effect = new DropShadowEffect { Color = AppConfig.ParseColor("#0F1E46"), BlurRadius = 18, ShadowDepth = 2, Opacity = 0.10, Direction = 270 };
      Grid.SetRow(card, 1); root.Children.Add(card);

      _buttons.Margin = new Thickness(24, 0, 24, 0); _buttons.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetRow(_buttons, 2); root.Children.Add(_buttons);

      Content = root;
      // Falls back to C:\Symemex when there is no previous install folder.
      _dir = AppConfig.PreviousDir() ?? @"C:\Symemex";

      Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
        // The close is cancelled unless the user answers Yes. Because the worker is a background
        // thread, it does not keep the process alive after the window closes.
        if (_busy && MessageBox.Show(this, "İndirme yarıda kalacak. Sonra kurulumu tekrar açarsan kaldığı yerden devam eder.\n\nÇıkılsın mı?", "Symemex Kurulum", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true;
      };

      // paketin boyutu klasör denetimi için gerekli: pencere hemen açılır, bilgi arkadan okunur
      new Thread(delegate() {
        // Runs off the UI thread so the window appears at once; no UI object is touched here.
        string err; UManifest m = Updater.Fetch(AppConfig.Site() + "/launcher/manifest.json", out err);
        // A manifest with no build number or no files counts as unpublished and becomes an error
        // message, so the install button stays disabled.
        if (m != null && (m.Build <= 0 || m.Files.Count == 0)) { m = null; err = "Oyun dosyaları henüz yayınlanmadı. Biraz sonra kurulumu tekrar aç."; }
        // Results are stored on the UI thread. RefreshFolder runs only if the folder page has
        // already been shown; otherwise ShowFolder will read them later.
        Dispatcher.BeginInvoke((Action)delegate { _m = m; _mErr = err; if (_folderInfo != null) RefreshFolder(); });
      }) { IsBackground = true }.Start();

      ShowWelcome();
    }

    // ------------------------- düzen -------------------------
    void SetButtons(params Button[] bs) {
      _buttons.Children.Clear();
      // Only buttons after the first get a 10 px left gap, so the right-aligned row ends flush
      // with the margin.
      for (int i = 0; i < bs.Length; i++) { if (i > 0) bs[i].Margin = new Thickness(10, 0, 0, 0); _buttons.Children.Add(bs[i]); }
    }

    void ShowWelcome() {
      _step.Text = "Adım 1 / 3";
      var p = new StackPanel();
      p.Children.Add(UiFactory.Txt("Symemex'a hoş geldin", 22, AppConfig.InkColor, FontWeights.SemiBold));
      var a = UiFactory.Txt("Bu program oyunun güncel sürümünü bilgisayarına indirir ve kurar. Kurulumdan sonra oyunu Calrator'ı ile açarsın; yeni güncellemeler launcher üzerinden otomatik gelir.", 14, AppConfig.Sub, FontWeights.Normal);
      a.Margin = new Thickness(0, 12, 0, 0); a.LineHeight = 21; p.Children.Add(a);
      var b = UiFactory.Txt("Symemex kâr amacı gütmeyen bir hayran projesidir. Kurulum için internet bağlantısı ve yaklaşık 1,5 GB boş alan gerekir.", 14, AppConfig.Sub, FontWeights.Normal);
      b.Margin = new Thickness(0, 12, 0, 0); b.LineHeight = 21; p.Children.Add(b);
      _body.Content = p;
      SetButtons(UiFactory.Btn("Vazgeç", false, delegate { Close(); }), UiFactory.Btn("Devam", true, delegate { ShowFolder(); }));
    }

    void ShowFolder() {
      _step.Text = "Adım 2 / 3";
      var p = new StackPanel();
      p.Children.Add(UiFactory.Txt("Kurulum klasörü", 20, AppConfig.InkColor, FontWeights.SemiBold));

      var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      _dirBox = new TextBox { Text = _dir, Height = 40, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0), Background = AppConfig.CreateBrush(AppConfig.ParseColor("#F5F8FE")), BorderThickness = new Thickness(0), Foreground = AppConfig.CreateBrush(AppConfig.InkColor) };
      // Every edit, including the one Browse makes by setting Text, updates _dir and re-runs
      // validation.
      _dirBox.TextChanged += delegate { _dir = _dirBox.Text.Trim(); RefreshFolder(); };
      grid.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = AppConfig.CreateBrush(AppConfig.ParseColor("#F5F8FE")), Child = _dirBox, ClipToBounds = true });
      var browse = UiFactory.Btn("Gözat…", false, delegate { Browse(); });
      browse.Margin = new Thickness(10, 0, 0, 0); browse.MinWidth = 100;
      Grid.SetColumn(browse, 1); grid.Children.Add(browse);
      p.Children.Add(grid);

      _folderInfo = UiFactory.Txt("", 13, AppConfig.Sub, FontWeights.Normal); _folderInfo.Margin = new Thickness(0, 10, 0, 0); p.Children.Add(_folderInfo);

      _cDesk = UiFactory.Check("Masaüstüne kısayol oluştur", true); _cDesk.Margin = new Thickness(0, 18, 0, 0);
      _cMenu = UiFactory.Check("Başlat menüsüne ekle", true);
      p.Children.Add(_cDesk); p.Children.Add(_cMenu);

      _body.Content = p;
      _install = UiFactory.Btn("Kur", true, delegate { StartInstall(); });
      SetButtons(UiFactory.Btn("Geri", false, delegate { ShowWelcome(); }), _install);
      RefreshFolder();
    }

    void Browse() {
      var fb = new WinForms.FolderBrowserDialog { Description = "Symemex nereye kurulsun?", ShowNewFolderButton = true };
      // The dialog starts at the current folder only when that folder exists; a bad path falls
      // through to the dialog's default.
      try { if (Directory.Exists(_dir)) fb.SelectedPath = _dir; } catch { }
      if (fb.ShowDialog() == WinForms.DialogResult.OK) {
        string sel = fb.SelectedPath;
        try {
          // Either marker file counts as an existing install, so a folder with an install is used
          // as it is.
          bool kurulu = File.Exists(Path.Combine(sel, "symemex.version")) || File.Exists(Path.Combine(sel, "Symemex.exe"));
          // If the user picks a non-empty folder that has no existing install, a "Symemex"
          // subfolder is used so the game files don't mix with unrelated content.
          if (!kurulu && Directory.Exists(sel) && Directory.GetFileSystemEntries(sel).Length > 0) sel = Path.Combine(sel, "Symemex");
        } catch { }
        // Setting the text fires TextChanged, which updates _dir and the validation line.
        _dirBox.Text = sel;
      }
    }

    // null: geçerli; değilse neden
    string FolderError() {
      // Returns null when the path is usable, or otherwise a message shown under the box. Empty or
      // all-space input stops here because _dir is already trimmed.
      if (string.IsNullOrEmpty(_dir)) return "Bir klasör seç.";
      string full;
      try {
        if (!Path.IsPathRooted(_dir)) return "Tam bir klasör yolu yaz (ör. C:\\Symemex).";
        full = Path.GetFullPath(_dir);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string[] bad = { pf, pf86, win };
        foreach (string b in bad) {
          // The check is a plain prefix match, case-insensitive. For example, C:\Program
          // Files\Symemex matches the Program Files folder and is refused.
          if (!string.IsNullOrEmpty(b) && full.StartsWith(b, StringComparison.OrdinalIgnoreCase))
            return "Bu klasör yönetici izni ister. C:\\Symemex gibi bir klasör seç.";
        }
        // Rejects drive roots. "C:\" trims to "C:" (length 2) and is refused, while "C:\A" (length
        // 4) passes.
        if (full.TrimEnd('\\').Length <= 3) return "Sürücünün köküne kurulamaz; bir klasör seç (ör. C:\\Symemex).";
      } catch { return "Klasör yolu geçersiz."; }
      return null;
    }

    void RefreshFolder() {
      if (_folderInfo == null || _install == null) return;
      string err = FolderError();
      // Free space is read only for a valid path; a negative value means unknown and is left out
      // of the space check.
      long free = err == null ? AppConfig.FreeSpace(_dir) : -1;
      // The needed size shows as "?" after a failed fetch and as "hesaplanıyor…" while the fetch
      // is still running.
      string need = _m != null ? Updater.FmtSize(_m.Size) : (_mErr != null ? "?" : "hesaplanıyor…");
      // Keeps a 200 MiB margin. For a 1 GiB package, any free space under 1 GiB + 200 MiB blocks
      // install.
      if (err == null && _m != null && free >= 0 && free < _m.Size + 200L * 1024 * 1024) err = "Yeterli boş alan yok.";
      if (err == null && _m == null && _mErr != null) err = _mErr;
      if (err != null) {
        // The free and needed sizes are added only when both are known, for example on a space
        // shortage.
        _folderInfo.Text = err + (free >= 0 && _m != null ? "   Boş alan: " + Updater.FmtSize(free) + ", gereken: " + need : "");
        _folderInfo.Foreground = AppConfig.CreateBrush(AppConfig.BadColor);
      } else {
        _folderInfo.Text = "Gereken alan: " + need + "   ·   Boş alan: " + (free >= 0 ? Updater.FmtSize(free) : "?") + (_m != null ? "   ·   Sürüm: v" + _m.Version : "");
        _folderInfo.Foreground = AppConfig.CreateBrush(AppConfig.Sub);
      }
      // Install needs both a valid folder and a manifest, so the button stays off until the fetch
      // succeeds.
      _install.IsEnabled = err == null && _m != null;
    }

    // ------------------------- kurulum -------------------------
    void StartInstall() {
      // Also guards the retry button on the failed page, which calls this method again with the
      // same state.
      if (_m == null || FolderError() != null) return;
      string dir;
      // Creating the folder up front turns permission or path errors into a message before any
      // page change.
      try { dir = Path.GetFullPath(_dir); Directory.CreateDirectory(dir); }
      // On retry the folder page is gone, so the error goes to the failure page instead.
      catch (Exception ex) { if (_body.Content != _folderInfo.Parent) { ShowFailed("Klasör oluşturulamadı: " + ex.Message); return; } _folderInfo.Text = "Klasör oluşturulamadı: " + ex.Message; _folderInfo.Foreground = AppConfig.CreateBrush(AppConfig.BadColor); return; }
      // Stores the normalized full path, which ShowDone later displays and launches from.
      _dir = dir;
      // The checkbox states are read here on the UI thread, because the worker cannot touch the
      // controls. On a retry they still hold the choices from the folder page.
      bool desk = (_cDesk.IsChecked == true), menu = (_cMenu.IsChecked == true);

      _step.Text = "Adım 3 / 3";
      var p = new StackPanel();
      p.Children.Add(UiFactory.Txt("Kuruluyor", 20, AppConfig.InkColor, FontWeights.SemiBold));
      _pText = UiFactory.Txt("Hazırlanıyor…", 14, AppConfig.InkColor, FontWeights.Normal); _pText.Margin = new Thickness(0, 18, 0, 0); p.Children.Add(_pText);

      _pTrack = new Grid { Height = 10, Margin = new Thickness(0, 12, 0, 0) };
      _pTrack.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = AppConfig.CreateBrush(AppConfig.Track) });
      _pFill = new Border { CornerRadius = new CornerRadius(5), Background = AppConfig.CreateBrush(AppConfig.AccentColor), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
      _pTrack.Children.Add(_pFill);
      p.Children.Add(_pTrack);

      var pq = new Grid { Margin = new Thickness(0, 8, 0, 0) };
      _pSub = UiFactory.Txt("", 12.5, AppConfig.Sub, FontWeights.Normal); _pSub.TextTrimming = TextTrimming.CharacterEllipsis; _pSub.TextWrapping = TextWrapping.NoWrap;
      _pSub.Margin = new Thickness(0, 0, 60, 0);
      _pPct = UiFactory.Txt("0%", 12.5, AppConfig.Sub, FontWeights.SemiBold); _pPct.HorizontalAlignment = HorizontalAlignment.Right;
      pq.Children.Add(_pSub); pq.Children.Add(_pPct);
      p.Children.Add(pq);

      var note = UiFactory.Txt("İndirme yarıda kalırsa kurulumu tekrar aç; kaldığı yerden devam eder.", 12.5, AppConfig.Sub, FontWeights.Normal);
      note.Margin = new Thickness(0, 22, 0, 0); p.Children.Add(note);
      _body.Content = p;

      SetButtons(UiFactory.Btn("Vazgeç", false, delegate { Close(); }));

      // A local copy gives the worker a fixed manifest reference.
      UManifest cur = _m;
      _busy = true;
      new Thread(delegate() {
        string err = null; bool ok = false;
        try {
          // Planning and applying share the same progress callback. Finish runs only after Apply
          // reports success, and any exception becomes the error text.
          UPlan plan = Updater.Plan(dir, cur, false, Progress);
          ok = Updater.Apply(dir, plan, Progress, null, out err);
          if (ok) Finish(dir, cur, desk, menu);
        } catch (Exception ex) { err = ex.Message; ok = false; }
        // _busy is cleared on the UI thread before the result page replaces the progress page.
        Dispatcher.BeginInvoke((Action)delegate {
          _busy = false;
          if (ok) ShowDone(); else ShowFailed(err);
        });
      }) { IsBackground = true }.Start();
    }

    void Progress(string text, double pct, string sub) {
      Dispatcher.BeginInvoke((Action)delegate {
        // Clamps the fraction to 0..1 and truncates the percent. For example, 0.457 shows "45%",
        // and on a 400 px track the fill is 182.8 px wide.
        double p = Math.Max(0, Math.Min(1, pct));
        _pText.Text = text; _pSub.Text = sub ?? "";
        _pPct.Text = ((int)(p * 100)) + "%";
        _pFill.Width = Math.Max(0, _pTrack.ActualWidth * p);
      });
    }

    // iş parçacığında: kaldırıcı, kısayollar, Kayıt Defteri
    static void Finish(string dir, UManifest m, bool desk, bool menu) {
      string exe = Path.Combine(dir, "Symemex.exe");
      string unExe = Path.Combine(dir, "uninstall.exe");
      // Copies the running executable as uninstall.exe unless it already runs from that path,
      // since copying a file onto itself would fail. Copy errors are ignored.
      try { string src = Assembly.GetExecutingAssembly().Location; if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(unExe), StringComparison.OrdinalIgnoreCase)) File.Copy(src, unExe, true); } catch { }
      if (desk) AppConfig.Shortcut(AppConfig.DesktopLnk(), exe, dir, "Symemex");
      if (menu) {
        try {
          Directory.CreateDirectory(AppConfig.MenuDir());
          AppConfig.Shortcut(Path.Combine(AppConfig.MenuDir(), "Symemex.lnk"), exe, dir, "Symemex");
          // The uninstall shortcut passes --uninstall to the copied executable.
          AppConfig.Shortcut(Path.Combine(AppConfig.MenuDir(), "Symemex'u kaldır.lnk"), unExe, dir, "Symemex'u kaldır", "--uninstall");
        } catch { }
      }
      try {
        // Writes under HKEY_CURRENT_USER, so no administrator rights are needed. Registry failures
        // are ignored and do not fail the install.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AppConfig.RegKey)) {
          k.SetValue("DisplayName", "Symemex");
          k.SetValue("DisplayVersion", m.Version ?? "");
          k.SetValue("Publisher", "Symemex");
          k.SetValue("InstallLocation", dir);
          // The ",0" suffix picks the first icon resource in the executable.
          k.SetValue("DisplayIcon", exe + ",0");
          k.SetValue("UninstallString", "\"" + unExe + "\" --uninstall");
          k.SetValue("URLInfoAbout", AppConfig.Site());
          // The value is in kilobytes and clamped to int range. For example, a 1,610,612,736-byte
          // package stores 1,572,864.
          k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, m.Size / 1024), RegistryValueKind.DWord);
          k.SetValue("NoModify", 1, RegistryValueKind.DWord);
          k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
      } catch { }
    }

    void ShowDone() {
      var p = new StackPanel();
      p.Children.Add(UiFactory.Txt("Kurulum tamamlandı", 22, AppConfig.InkColor, FontWeights.SemiBold));
      // Reads _m.Version; this page is reached only after an install that began with a non-null
      // manifest.
      var t = UiFactory.Txt("Symemex " + _dir + " klasörüne kuruldu (v" + _m.Version + "). Oyunu launcher'dan hesabınla giriş yaparak başlatabilirsin.", 14, AppConfig.Sub, FontWeights.Normal);
      t.Margin = new Thickness(0, 12, 0, 0); t.LineHeight = 21; p.Children.Add(t);
      _cRun = UiFactory.Check("Symemex'u şimdi aç", true); _cRun.Margin = new Thickness(0, 18, 0, 0); p.Children.Add(_cRun);
      _body.Content = p;
      Button fin = UiFactory.Btn("Bitir", true, delegate {
        if (_cRun.IsChecked == true) {
          // Starts the game through the shell with the install folder as working directory; a
          // failed start is ignored and the window still closes.
          try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(_dir, "Symemex.exe")) { WorkingDirectory = _dir, UseShellExecute = true }); }
          catch { }
        }
        Close();
      });
      SetButtons(fin);
    }

    void ShowFailed(string err) {
      var p = new StackPanel();
      p.Children.Add(UiFactory.Txt("Kurulum tamamlanamadı", 22, AppConfig.BadColor, FontWeights.SemiBold));
      // A null error falls back to a generic message. Files already downloaded stay on disk, so a
      // retry continues from them.
      var t = UiFactory.Txt((err ?? "Bilinmeyen hata.") + "\n\nİnen dosyalar saklandı; Tekrar dene dediğinde kaldığı yerden devam eder.", 14, AppConfig.Sub, FontWeights.Normal);
      t.Margin = new Thickness(0, 12, 0, 0); t.LineHeight = 21; p.Children.Add(t);
      _body.Content = p;
      SetButtons(UiFactory.Btn("Kapat", false, delegate { Close(); }), UiFactory.Btn("Tekrar dene", true, delegate { StartInstall(); }));
    }
  }
}
