/*
 * Runs a borderless, fixed-size WPF installer whose whole visual tree is loaded from an embedded
 * XAML resource and reached by name through Find. The constructor loads resources and wires
 * handlers, then localizes and shows the welcome page. Go switches between four page grids, and
 * ShowOverlay and HideOverlay put a license or message panel over them. Message content is stored
 * as localization keys in the _msg fields so that Localize can rebuild it after a language switch.
 * BeginInstall validates the target, runs PackageOperations.Install on a thread-pool thread and
 * posts progress back into _stage and _percent, which UpdateProgressUi draws. In preview mode the
 * machine is never probed, and SetPreviewState or a timer drives the same UI instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Syvonex.Setup
{
    // The shell window. All interaction lives here: page navigation, the
    // language badge, the license/error/cannot-proceed overlays, and the
    // background install. The install runs on a thread-pool thread.
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// The names SetPreviewState accepts. Each of these eleven strings has a case in its second
        /// switch, and any other string makes it throw. IsValidState checks membership here first.
        /// </summary>
        public static readonly string[] States =
        {
            "welcome", "options", "options-agreed", "options-update",
            "license", "installing", "complete", "complete-nowebview2",
            "error", "running", "install-error"
        };

        private readonly SetupOptions _opt;
        private readonly FrameworkElement _root;
        /// <summary>
        /// Maps the four page keys to their grids; Go shows the grid whose key matches and
        /// collapses the rest. Preview state names such as "options-update" are not page keys.
        /// </summary>
        private readonly Dictionary<string, UIElement> _pages = new Dictionary<string, UIElement>();
        /// <summary>
        /// The current page key. Go sets it, and Localize and UpdateProgressUi read it to decide on
        /// the WebView2 note and whether the sweep animates.
        /// </summary>
        private string _page = "welcome";
        /// <summary>
        /// Null when nothing is overlaid, otherwise "license" or "message". Escape handling and
        /// Go's deferred focus check it.
        /// </summary>
        private string _overlay;

        /// <summary>
        /// The message is kept as keys and arguments rather than finished text so RenderMessage can
        /// rebuild it in a new language. A null _msgKind means no message; "folder", "running" and
        /// "install" pick the buttons and glyph.
        /// </summary>
        private string _msgKind;
        private string _msgTitleKey;
        private string _msgDescKey;
        private string _msgDetailText;
        private object[] _msgDescArgs;

        /// <summary>
        /// Progress state shared by the worker callback, the preview timer and the renderers; a
        /// _percent of -1 means indeterminate, which shows the sweep and no percent text.
        /// </summary>
        private string _stage = "verify";
        private int _percent = -1;

        /// <summary>
        /// Non-null only when an installed copy was found; that makes IsUpdate true, which locks
        /// the path box, hides Browse and switches labels to the update wording.
        /// </summary>
        private PackageOperations.Existing _existing;
        /// <summary>
        /// Set only after a successful (or previewed) install; Finish launches the app from this
        /// folder.
        /// </summary>
        private string _installedDir;
        private bool _hasWebView2 = true;
        /// <summary>
        /// True while a real or preview install runs. It disables the Install button, blocks Escape
        /// from closing overlays, swaps the close tooltip and, outside preview, cancels window
        /// closing.
        /// </summary>
        private bool _installRunning;
        /// <summary>
        /// Remembered so that Localize keeps the launch-failure text after a language switch
        /// instead of restoring the normal description.
        /// </summary>
        private bool _launchFailed;

        /// <summary>
        /// Animations run only when snapshot mode is off and the system client-area animation
        /// setting is on; every animation in the window checks this first.
        /// </summary>
        private bool Motion { get { return !_opt.Snapshot && SystemParameters.ClientAreaAnimation; } }
        private bool IsUpdate { get { return _existing != null; } }
        /// <summary>
        /// Created by StartPreviewProgress and stopped when the window closes, so no ticks run
        /// against a closed window.
        /// </summary>
        private DispatcherTimer _previewTimer;
        private string _defaultDir;

        public SetupWindow(SetupOptions opt)
        {
            _opt = opt;

            Title = Localizer.T("win_title");
            // Equal minimum and maximum sizes pin the window at 880 by 600, together with
            // NoResize.
            Width = 880; Height = 600;
            MinWidth = 880; MinHeight = 600;
            MaxWidth = 880; MaxHeight = 600;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(230, 239, 248));
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            Assembly asm = Assembly.GetExecutingAssembly();
            // The XAML is the only required resource; without it the constructor throws, because
            // every later Find searches _root.
            using (Stream s = asm.GetManifestResourceStream("Syvonex.Setup.SetupWindow.xaml"))
            {
                if (s == null) throw new InvalidOperationException("embedded UI resource missing");
                _root = (FrameworkElement)XamlReader.Load(s);
            }
            Content = _root;

            // The icon is optional; a missing resource leaves the default icon.
            using (Stream s = asm.GetManifestResourceStream("Syvonex.Setup.syvonex.ico"))
            {
                if (s != null)
                    Icon = BitmapFrame.Create(s, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
            }

            // OnLoad caching decodes the bitmap during EndInit, so it survives the stream being
            // disposed at the end of the using block; Freeze makes it read-only.
            using (Stream s = asm.GetManifestResourceStream("Syvonex.Setup.splash.png"))
            {
                if (s != null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = s;
                    bmp.EndInit();
                    bmp.Freeze();
                    Find<Image>("SplashImage").Source = bmp;
                }
            }

            LoadWordmark(asm);

            // The brand panel's bottom corners round exactly like the window's;
            // the window edge is only visible there, so the window has none.
            Border panel = Find<Border>("SplashPanel");
            // The clip is rebuilt on every size change. It is skipped until both sides exceed the
            // 19-unit corner radius, since the arcs would not fit.
            panel.SizeChanged += delegate
            {
                double w = panel.ActualWidth, h = panel.ActualHeight;
                if (w <= 19.0 || h <= 19.0) return;
                var g = new StreamGeometry();
                using (StreamGeometryContext c = g.Open())
                {
                    // Only the two left corners are rounded with radius 19; the right edge stays
                    // square. For a 300 by 600 panel the figure runs (19,0) to (300,0) to
                    // (300,600) to (19,600), arcs to (0,581), rises to (0,19) and arcs back to
                    // (19,0).
                    c.BeginFigure(new Point(19, 0), true, true);
                    c.LineTo(new Point(w, 0), true, false);
                    c.LineTo(new Point(w, h), true, false);
                    c.LineTo(new Point(19, h), true, false);
                    c.ArcTo(new Point(0, h - 19), new Size(19, 19), 0, false,
                        SweepDirection.Clockwise, true, false);
                    c.LineTo(new Point(0, 19), true, false);
                    c.ArcTo(new Point(19, 0), new Size(19, 19), 0, false,
                        SweepDirection.Clockwise, true, false);
                }
                g.Freeze();
                panel.Clip = g;
            };

            _pages["welcome"] = Find<Grid>("WelcomePage");
            _pages["options"] = Find<Grid>("OptionsPage");
            _pages["installing"] = Find<Grid>("InstallingPage");
            _pages["complete"] = Find<Grid>("CompletePage");

            // Preview shows a fixed example folder; otherwise the default is Programs\Syvonex
            // under the user's local application data folder.
            _defaultDir = opt.Preview
                ? @"C:\Users\You\AppData\Local\Programs\Syvonex"
                : System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Syvonex");

            // Preview never probes the machine, so _existing stays null and WebView2 counts as
            // present.
            if (!opt.Preview)
            {
                _existing = PackageOperations.FindExisting(opt.Package.AppId);
                _hasWebView2 = PackageOperations.HasWebView2();
            }

            ApplyExisting();

            // In update mode the box holds the existing install's folder. Select(0,0) leaves the
            // caret at the start with nothing selected.
            Find<TextBox>("PathBox").Text = _existing != null ? _existing.Dir : _defaultDir;
            Find<TextBox>("PathBox").Select(0, 0);

            Border titleBar = Find<Border>("TitleBar");
            titleBar.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, so that race is swallowed.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // Interactive elements on the bar must never start a window drag.
                    var d = e.OriginalSource as DependencyObject;
                    if (d == null || !IsInsideButton(d))
                    {
                        try { DragMove(); }
                        catch (InvalidOperationException) { }
                    }
                }
            };

            // Cycles to the next language, then re-applies every string, font and message in the
            // window.
            Button("LangButton").Click += delegate { Localizer.Next(); Localize(); };
            Button("WindowMin").Click += delegate { WindowState = WindowState.Minimized; };
            Button("WindowClose").Click += delegate { Close(); };

            Button("WelStart").Click += delegate { Go("options"); };
            Button("OptBack").Click += delegate { Go("welcome"); };
            // BeginInstall returns at once if an install is already running, so repeated clicks
            // cannot start a second one.
            Button("OptInstall").Click += async delegate { await BeginInstall(); };
            Button("BrowseButton").Click += delegate { Browse(); };
            Button("LicenseLink").Click += delegate { ShowLicense(); };
            // Closing the license returns focus to the agreement checkbox that the license link
            // sits beside.
            Button("LicClose").Click += delegate { HideOverlay();
                Find<CheckBox>("LicenseCheck").Focus(); };
            Button("DoneFinish").Click += delegate { Finish(); };
            Find<CheckBox>("LicenseCheck").Click += delegate { UpdateInstallEnabled(); };

            // Tunnelling PreviewKeyDown sees Escape before any focused control. Escape closes an
            // open overlay only when no install is running; otherwise the key passes on unhandled.
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape && _overlay != null && !_installRunning)
                {
                    HideOverlay();
                    e.Handled = true;
                }
            };

            // Closing can veto the close during an install; Closed stops the preview timer.
            Closing += OnClosing;
            Closed += delegate { if (_previewTimer != null) _previewTimer.Stop(); };

            // These buttons get the hover and press scale feedback; the license link is not among
            // them.
            string[] buttonNames = { "LangButton", "WindowMin", "WindowClose", "WelStart",
                "OptBack", "OptInstall", "BrowseButton", "LicClose", "DoneFinish",
                "MsgPrimary", "MsgSecondary" };
            foreach (string bn in buttonNames) AttachFeedback(Button(bn));

            // A missing license resource leaves the overlay text empty rather than failing.
            Find<TextBlock>("LicText").Text = LoadText(asm, "Syvonex.Setup.LICENSE.txt");
            Button("MsgPrimary").Click += delegate { MessagePrimary(); };
            Button("MsgSecondary").Click += delegate { MessageSecondary(); };

            // Localize runs before the first Go so the welcome page never shows unlocalized text.
            Localize();
            Go("welcome");
            // Keyboard focus lands on the start button once the window has loaded.
            Loaded += delegate { Button("WelStart").Focus(); };
        }

        public static bool IsValidState(string s)
        {
            // A linear, case-sensitive search over the eleven names.
            return Array.IndexOf(States, s) >= 0;
        }

        private T Find<T>(string name) where T : class
        {
            // The cast is a soft one, so a missing name and an element of the wrong type both end
            // in the same exception. A renamed XAML element therefore fails at its first lookup
            // instead of as a null reference later.
            T found = _root.FindName(name) as T;
            if (found == null) throw new InvalidOperationException("UI element missing: " + name);
            return found;
        }

        private Button Button(string name) { return Find<Button>(name); }

        private static bool IsInsideButton(DependencyObject d)
        {
            // Walks up from the clicked element until it meets any ButtonBase. Visual parents are
            // used for visuals; logical parents are used for content elements such as text runs,
            // which have no visual parent.
            while (d != null)
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private static string LoadText(Assembly asm, string name)
        {
            using (Stream s = asm.GetManifestResourceStream(name))
            {
                // Returns an empty string when the resource is absent, which callers treat as "no
                // content".
                if (s == null) return "";
                // The encoding writes no BOM, but BOM detection is on, so a BOM at the start of
                // the resource is honoured and not returned as text.
                using (var r = new StreamReader(s, new UTF8Encoding(false), true))
                    return r.ReadToEnd();
            }
        }

        // The wordmark paths come from an embedded geometry resource and are
        // shown at their nominal heights; nothing rescales at runtime.
        private void LoadWordmark(Assembly asm)
        {
            // Parses key=value lines, splitting at the first '='. Lines without '=' or starting
            // with it are skipped, and a later duplicate key replaces an earlier one. Trim drops a
            // trailing '\r', so "wordmark = M0 0 L1 1\r" yields key "wordmark" and value "M0 0 L1
            // 1".
            string text = LoadText(asm, "Syvonex.Setup.geometry.txt");

            var map = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            System.Windows.Shapes.Path en = Find<System.Windows.Shapes.Path>("WordmarkPath");
            System.Windows.Shapes.Path zh = Find<System.Windows.Shapes.Path>("WordmarkZhPath");
            // Both keys must be present to use either path. Path data that Geometry.Parse cannot
            // read throws from here, and so from the constructor.
            if (map.ContainsKey("wordmark") && map.ContainsKey("wordmarkZh"))
            {
                en.Data = Geometry.Parse(map["wordmark"]);
                zh.Data = Geometry.Parse(map["wordmarkZh"]);
                en.Height = 26;
                zh.Height = 18;
            }
            else
            {
                // Without the geometry resource the product word is shown as
                // plain text instead.
                en.Visibility = Visibility.Collapsed;
                zh.Visibility = Visibility.Collapsed;
                Find<TextBlock>("WordmarkText").Visibility = Visibility.Visible;
            }
        }

        private void ApplyExisting()
        {
        }

        private void AttachFeedback(Button b)
        {
            // Animates the template's ScaleTransform named "Scale" to the given factor over 110
            // ms. With only a target value, each animation starts from the current animated scale,
            // so an interrupted hover or press continues smoothly.
            Action<double> to = delegate(double scale)
            {
                if (!Motion) return;
                // The press is paint only, never a layout change: the
                // template's own ScaleTransform scales the whole button.
                var st = b.Template == null ? null : b.Template.FindName("Scale", b) as ScaleTransform;
                if (st == null) return;
                var a = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(110));
                a.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            };
            b.MouseEnter += delegate { to(1.025); };
            b.MouseLeave += delegate { to(1.0); };
            b.PreviewMouseLeftButtonDown += delegate { to(0.965); };
            // On release the button returns to the hover size only if the pointer is still over
            // it; otherwise it returns to 1.0.
            b.PreviewMouseLeftButtonUp += delegate { to(b.IsMouseOver ? 1.025 : 1.0); };
        }

        private void Localize()
        {
            // Sets every localized string, so it must run again whenever the language, the update
            // mode or the launch-failure flag changes.
            Title = Localizer.T("win_title");
            // The font is set on the root through the inherited TextElement.FontFamily property,
            // so every text element picks up the language's body font.
            _root.SetValue(TextElement.FontFamilyProperty,
                new FontFamily(Localizer.BodyFonts[Localizer.Lang]));

            Find<TextBlock>("LangCode").Text = Localizer.Code.ToUpperInvariant();
            Button("LangButton").ToolTip = Localizer.F("tip_lang", Localizer.NativeNames[Localizer.Lang]);
            Button("WindowMin").ToolTip = Localizer.T("tip_min");
            UpdateCloseTip();

            Find<TextBlock>("PillText").Text = Localizer.T("pill");
            Find<TextBlock>("Tagline").Text = Localizer.T("tagline");

            Find<TextBlock>("WelTitle").Text = Localizer.T("wel_title");
            Find<TextBlock>("WelDesc").Text = Localizer.Wrap(Localizer.T("wel_desc"));
            Find<TextBlock>("ChipFree").Text = Localizer.T("chip_free");
            Find<TextBlock>("ChipVersion").Text = Localizer.F("chip_version", Version());
            Button("WelStart").Content = Localizer.T("wel_start");

            Find<TextBlock>("OptFolderLabel").Text = Localizer.T("opt_folder");
            Button("BrowseButton").Content = Localizer.T("opt_browse");
            Find<CheckBox>("DesktopCheck").Content = Localizer.T("opt_desktop");
            Find<CheckBox>("LicenseCheck").Content = Localizer.T("opt_license_check");
            // A fresh underlined TextBlock is built each time because the link text changes with
            // the language.
            var linkText = new TextBlock { Text = Localizer.T("opt_license_link"),
                TextDecorations = TextDecorations.Underline };
            Button("LicenseLink").Content = linkText;
            Button("OptBack").Content = Localizer.T("opt_back");
            Button("OptInstall").Content = IsUpdate ? Localizer.T("opt_update") : Localizer.T("opt_install");

            if (IsUpdate)
            {
                // Without a known installed version, the "nover" key is still given an empty first
                // argument, so the new version keeps the second argument position in both formats.
                string note = string.IsNullOrEmpty(_existing.Version)
                    ? Localizer.F("opt_update_note_nover", "", Version())
                    : Localizer.F("opt_update_note", _existing.Version, Version());
                Find<TextBlock>("UpdateNoteText").Text = Localizer.Wrap(note);
            }
            Find<TextBox>("PathBox").IsReadOnly = IsUpdate;
            Find<Grid>("UpdateNote").Visibility = IsUpdate ? Visibility.Visible : Visibility.Collapsed;
            Button("BrowseButton").Visibility = IsUpdate ? Visibility.Collapsed : Visibility.Visible;

            Find<TextBlock>("LicTitle").Text = Localizer.T("lic_title");
            Button("LicClose").Content = Localizer.T("lic_close");

            Find<TextBlock>("InsTitle").Text = IsUpdate ? Localizer.T("ins_title_update") : Localizer.T("ins_title");
            Find<TextBlock>("InsProgressLabel").Text = Localizer.T("ins_progress");
            UpdateProgressText();

            Find<TextBlock>("DoneBadge").Text = Localizer.T("done_badge");
            Find<TextBlock>("DoneTitle").Text = IsUpdate ? Localizer.T("done_title_update") : Localizer.T("done_title");
            Find<TextBlock>("DoneDesc").Text = Localizer.Wrap(_launchFailed ? Localizer.T("done_launch_failed") : Localizer.T("done_desc"));
            Find<CheckBox>("LaunchCheck").Content = Localizer.T("done_launch");
            Button("DoneFinish").Content = Localizer.T("done_finish");
            Find<TextBlock>("Wv2NoteText").Text = Localizer.Wrap(Localizer.T("done_no_wv2"));
            // Same rule as in Go: the WebView2 note shows only on the complete page when WebView2
            // was not found.
            Find<Grid>("Wv2Note").Visibility = !_hasWebView2 && _page == "complete"
                ? Visibility.Visible : Visibility.Collapsed;

            // Re-renders any stored message so an open message overlay follows the language
            // switch.
            RenderMessage();
        }

        private string Version()
        {
            // Falls back to "1.0.0" when no package is set.
            return _opt.Package == null ? "1.0.0" : _opt.Package.AppVersion;
        }

        private void UpdateCloseTip()
        {
            Button("WindowClose").ToolTip = _installRunning ? Localizer.T("tip_close_busy") : Localizer.T("tip_close");
        }

        private void Go(string page)
        {
            _page = page;
            // Exactly one page grid is visible afterwards; an unknown key hides all four.
            foreach (var kv in _pages) kv.Value.Visibility = kv.Key == page ? Visibility.Visible : Visibility.Collapsed;
            Find<Grid>("Wv2Note").Visibility = !_hasWebView2 && page == "complete"
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateInstallEnabled();
            // The orbit spins only on the installing page, and UpdateProgressUi starts or stops
            // the sweep for the new page.
            SetOrbit(page == "installing");
            UpdateProgressUi();

            // Focus is deferred to Input priority, which runs after pending layout and render
            // work, so controls that were just made visible can take it. It is skipped when an
            // overlay is open so the overlay keeps focus.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_overlay != null) return;
                if (page == "welcome") Button("WelStart").Focus();
                else if (page == "options") Find<CheckBox>("LicenseCheck").Focus();
                else if (page == "complete") Button("DoneFinish").Focus();
            }), DispatcherPriority.Input);
        }

        private void UpdateInstallEnabled()
        {
            // Install needs the agreement box ticked and no install running; update mode uses the
            // same rule.
            Button("OptInstall").IsEnabled = Find<CheckBox>("LicenseCheck").IsChecked == true && !_installRunning;
        }

        private void SetOrbit(bool on)
        {
            var rot = Find<RotateTransform>("OrbitRotate");
            if (on && Motion)
            {
                // One full turn every 22 seconds, repeated until cleared.
                var a = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(22));
                a.RepeatBehavior = RepeatBehavior.Forever;
                rot.BeginAnimation(RotateTransform.AngleProperty, a);
            }
            else
            {
                // Passing null removes the animation, and the angle returns to its base value.
                rot.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        private void ShowOverlay(string which)
        {
            _overlay = which;
            Find<Grid>("Scrim").Visibility = Visibility.Visible;
            // The scrim blocks the page underneath; only the chosen panel is shown. Any value
            // other than "message" or "license" shows the scrim alone.
            Find<Grid>("MessageOverlay").Visibility = which == "message" ? Visibility.Visible : Visibility.Collapsed;
            Find<Grid>("LicenseOverlay").Visibility = which == "license" ? Visibility.Visible : Visibility.Collapsed;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // Deferred like Go's focus so that the newly visible button can take focus.
                if (which == "license") Button("LicClose").Focus();
                else Button("MsgPrimary").Focus();
            }), DispatcherPriority.Input);
        }

        private void HideOverlay()
        {
            _overlay = null;
            Find<Grid>("Scrim").Visibility = Visibility.Collapsed;
            Find<Grid>("MessageOverlay").Visibility = Visibility.Collapsed;
            Find<Grid>("LicenseOverlay").Visibility = Visibility.Collapsed;
        }

        private void ShowLicense()
        {
            ShowOverlay("license");
            // Each opening starts at the top of the license, whatever was scrolled before.
            Find<ScrollViewer>("LicScroll").ScrollToTop();
        }

        private void ShowMessage(string kind, string titleKey, string descKey, object[] descArgs, string detail)
        {
            _msgKind = kind;
            _msgTitleKey = titleKey;
            _msgDescKey = descKey;
            _msgDescArgs = descArgs;
            _msgDetailText = detail;
            // Rendering before showing means the overlay never appears with the previous message's
            // text.
            RenderMessage();
            ShowOverlay("message");
        }

        private void RenderMessage()
        {
            // Nothing to render until ShowMessage has stored a message.
            if (_msgKind == null) return;
            Find<TextBlock>("MsgTitle").Text = Localizer.Wrap(Localizer.T(_msgTitleKey));
            string desc = _msgDescArgs == null ? Localizer.T(_msgDescKey) : Localizer.F(_msgDescKey, _msgDescArgs);
            Find<TextBlock>("MsgDesc").Text = Localizer.Wrap(desc);

            // Visibility follows the raw detail. An install error with no log path hides the box
            // even though the "err_log" format would produce text.
            bool hasDetail = !string.IsNullOrEmpty(_msgDetailText);
            Find<Grid>("MsgDetailBox").Visibility = hasDetail ? Visibility.Visible : Visibility.Collapsed;
            string detail = _msgDetailText ?? "";
            if (_msgKind == "install")
                detail = Localizer.F("err_log", _msgDetailText);
            // Longer text is cut to 197 characters plus an ellipsis, so a 250-character log line
            // shows as 198 characters.
            Find<TextBlock>("MsgDetail").Text = detail.Length > 200 ? detail.Substring(0, 197) + "…" : detail;

            bool cannot = _msgKind == "running";
            // The "running" case gets the "?" glyph; every other kind gets "!".
            Find<TextBlock>("MsgGlyph").Text = cannot ? "?" : "!";
            // Install errors offer only one button, which leads back to the options page.
            Button("MsgSecondary").Visibility = _msgKind == "install" ? Visibility.Collapsed : Visibility.Visible;

            if (_msgKind == "folder")
            {
                Button("MsgPrimary").Content = Localizer.T("btn_change_folder");
                Button("MsgSecondary").Content = Localizer.T("btn_back");
            }
            else if (_msgKind == "running")
            {
                Button("MsgPrimary").Content = Localizer.T("btn_retry");
                Button("MsgSecondary").Content = Localizer.T("btn_back");
            }
            else
            {
                Button("MsgPrimary").Content = Localizer.T("btn_back");
            }
        }

        private void MessagePrimary()
        {
            string kind = _msgKind;
            HideOverlay();
            // A folder error puts the user back in the path box with its text selected, ready to
            // retype.
            if (kind == "folder")
            {
                TextBox tb = Find<TextBox>("PathBox");
                tb.Focus(); tb.SelectAll();
            }
            else if (kind == "running")
            {
                // Retry starts the whole install again, including the check for a running copy;
                // the returned task is not awaited.
                var _ = BeginInstall();
            }
            else
            {
                // Install errors return to options, where BeginInstall has already placed the
                // window.
                Go("options");
            }
        }

        private void MessageSecondary()
        {
            // Only closes the overlay and leaves the current page as it was.
            HideOverlay();
        }

        private void Browse()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = Localizer.T("opt_browse_title");
                dlg.ShowNewFolderButton = true;
                // Cancel leaves the path box unchanged.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Find<TextBox>("PathBox").Text = dlg.SelectedPath;
                }
            }
        }

        // The whole install, off the UI thread; the hop back here is plain
        // async/await.
        private async Task BeginInstall()
        {
            // Guards against a second run while a real or preview install is in progress.
            if (_installRunning) return;

            string target;
            if (_opt.Preview) { StartPreviewProgress(); return; }

            try
            {
                // An update installs into the existing folder as is, while a new install goes
                // through ValidateFolder. That call can throw SetupException, whose Key names the
                // message.
                target = IsUpdate ? _existing.Dir : PackageOperations.ValidateFolder(Find<TextBox>("PathBox").Text, false);
            }
            catch (SetupException ex)
            {
                // An empty-folder error shows no detail; other folder errors show the exception
                // text as detail.
                ShowMessage("folder", "err_folder_title", ex.Key,
                    null, string.Equals(ex.Key, "err_folder_empty") ? null : ex.Message);
                return;
            }

            // This check runs before any state change, so on a hit the window stays on options and
            // the retry button runs this method again.
            string running = PackageOperations.FindRunningFrom(target);
            if (running != null)
            {
                ShowMessage("running", "run_title", "run_desc", null, target);
                return;
            }

            // The checkbox is read here on the UI thread, because WPF controls cannot be touched
            // from the worker.
            bool desktop = Find<CheckBox>("DesktopCheck").IsChecked == true;

            // The close button and tooltip are locked before navigating; progress restarts as
            // indeterminate in the verify stage.
            _installRunning = true;
            UpdateCloseTip();
            Button("WindowClose").IsEnabled = false;
            _stage = "verify"; _percent = -1;
            Go("installing");

            // Everything the worker needs is copied into locals so the worker lambda never reads
            // window controls.
            string inno = Localizer.InnoName;
            PackageInfo pkg = _opt.Package;
            string exe = _opt.ExePath;

            InstallOutcome outcome = null;
            Exception failed = null;
            try
            {
                await Task.Run(delegate
                {
                    outcome = PackageOperations.Install(exe, pkg, target, desktop, inno,
                        delegate(string stage, int percent, int count)
                        {
                        // Progress is posted without waiting, so the worker never blocks on the UI
                        // thread. The item count passed to the callback is not used.
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            _stage = stage; _percent = percent; UpdateProgressUi();
                        }));
                    });
                });
            }
            catch (Exception ex) { failed = ex; }

            // Reset before any result is shown, so Escape, closing and the Install button work
            // again on the error path too.
            _installRunning = false;
            Button("WindowClose").IsEnabled = true;
            UpdateCloseTip();

            if (failed != null)
            {
                // InvalidDataException maps to the corrupt-package text, SetupException to its own
                // key with its message as the format argument, and anything else to the generic
                // text.
                if (failed is InvalidDataException)
                    ShowMessage("install", "err_install_title", "err_corrupt", null, null);
                else if (failed is SetupException)
                    ShowMessage("install", "err_install_title", ((SetupException)failed).Key, new object[] { failed.Message }, null);
                else
                    ShowMessage("install", "err_install_title", "err_generic", null, null);
                // Go runs after ShowMessage, so its deferred focus sees the open overlay and
                // leaves focus on the message.
                Go("options");
                return;
            }

            if (outcome.ExitCode != 0)
            {
                // Only the "err_code_other" text receives the numeric code as an argument; for
                // example, if code 7 maps to it, the description is formatted with 7. The log path
                // becomes the detail, which RenderMessage formats with "err_log".
                string key = PackageOperations.ExitCodeKey(outcome.ExitCode);
                ShowMessage("install", "err_install_title", key,
                    key == "err_code_other" ? new object[] { outcome.ExitCode } : null, outcome.LogPath);
                Go("options");
                return;
            }

            // The folder is kept for Finish's launch, and the bar is drawn full before the page
            // switches.
            _installedDir = target;
            _stage = "finish"; _percent = 100;
            UpdateProgressUi();
            Go("complete");
        }

        private void UpdateProgressUi()
        {
            UpdateProgressText();
            Find<Grid>("TrackInner");

            // Fill: the Fill column at Percent parts, the remainder the track.
            // Indeterminate: a sweep on a repeating horizontal move.
            ColumnDefinition fill = Find<ColumnDefinition>("FillCol");
            ColumnDefinition rest = Find<ColumnDefinition>("RestCol");
            Border sweep = Find<Border>("Sweeper");
            var sweepMove = Find<TranslateTransform>("SweeperMove");
            // Indeterminate mode: the fill is empty and the sweep moves from -110 to 440 every 1.6
            // s. The sweep animates only on the installing page, so leaving that page through Go
            // stops it.
            if (_percent < 0)
            {
                fill.Width = new GridLength(0, GridUnitType.Star);
                rest.Width = new GridLength(100, GridUnitType.Star);
                sweep.Visibility = Visibility.Visible;
                if (Motion && _page == "installing")
                {
                    var a = new DoubleAnimation(-110, 440, TimeSpan.FromSeconds(1.6));
                    a.RepeatBehavior = RepeatBehavior.Forever;
                    sweep.Opacity = 1;
                    sweepMove.BeginAnimation(TranslateTransform.XProperty, a);
                }
                else
                {
                    sweepMove.BeginAnimation(TranslateTransform.XProperty, null);
                    sweepMove.X = 0;
                    // Without motion the sweep stays still at its start, dimmed to 35 percent
                    // opacity.
                    sweep.Opacity = 0.35;
                }
            }
            else
            {
                sweepMove.BeginAnimation(TranslateTransform.XProperty, null);
                sweep.Visibility = Visibility.Collapsed;
                // Clamped so a stray report such as 130 still draws as 100.
                int p = Math.Max(0, Math.Min(100, _percent));
                fill.Width = new GridLength(p, GridUnitType.Star);
                rest.Width = new GridLength(100 - p, GridUnitType.Star);
            }
        }

        private void UpdateProgressText()
        {
            // Any stage name other than "finish" or "files" is shown as the verify stage.
            string stageKey = _stage == "finish" ? "ins_stage_finish"
                : _stage == "files" ? "ins_stage_files" : "ins_stage_verify";
            Find<TextBlock>("InsStage").Text = Localizer.T(stageKey);
            Find<TextBlock>("InsPercent").Text = _percent < 0 ? "" : _percent + "%";
        }

        // Preview progress has no real stages, only an animation to look at.
        private void StartPreviewProgress()
        {
            // It sets the same running flag as a real install, but OnClosing ignores it in
            // preview, so the window can still close.
            _installRunning = true;
            _stage = "verify"; _percent = -1;
            Go("installing");
            int tick = 0;
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _previewTimer.Tick += delegate
            {
                tick++;
                // Ticks come every 60 ms. Ticks 1 to 11 stay indeterminate; from tick 12 the
                // percent is (tick - 12) * 2, so tick 12 gives 0 and tick 62 gives 100, about 3.7
                // seconds in all.
                if (tick < 12) return;
                _stage = "files";
                _percent = Math.Min(100, (tick - 12) * 2);
                UpdateProgressUi();
                if (_percent >= 100)
                {
                    _previewTimer.Stop();
                    _installRunning = false;
                    _installedDir = _defaultDir;
                    Go("complete");
                }
            };
            _previewTimer.Start();
        }

        private void Finish()
        {
            // The launch is attempted only for a real install that finished, with the launch box
            // ticked.
            if (!_opt.Preview &&
                Find<CheckBox>("LaunchCheck").IsChecked == true &&
                _installedDir != null)
            {
                try
                {
                    string exe = System.IO.Path.Combine(_installedDir, "syvonex_host.exe");
                    // The host runs from the install folder as its working directory, started
                    // directly without the shell.
                    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _installedDir, UseShellExecute = false });
                }
                catch (Exception)
                {
                    // On failure the window stays open with the box unticked and the failure text
                    // shown; a second Finish then just closes it.
                    _launchFailed = true;
                    Find<CheckBox>("LaunchCheck").IsChecked = false;
                    Find<TextBlock>("DoneDesc").Text = Localizer.Wrap(Localizer.T("done_launch_failed"));
                    return;
                }
            }
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Only a real install vetoes closing; this also covers closes that bypass the disabled
            // close button, such as Alt+F4.
            if (_installRunning && !_opt.Preview)
            {
                // A running install keeps the window open.
                e.Cancel = true;
            }
        }

        // --- preview states -------------------------------------------------

        public void SetPreviewState(string state)
        {
            // Resets the window to a baseline (no existing install, WebView2 present, no message
            // or overlay, license unticked, default path), then applies the state's data. Progress
            // is fixed at 56 percent in the files stage, and Localize must follow so that text
            // depending on IsUpdate matches. Navigation comes last. For "options-update", the fake
            // existing version is 1.0.0, so the update note compares it with Version().
            if (!_opt.Preview) throw new InvalidOperationException("preview only");
            _existing = null;
            _hasWebView2 = true;
            _msgKind = null;
            HideOverlay();
            Find<CheckBox>("LicenseCheck").IsChecked = false;
            Find<TextBox>("PathBox").Text = _defaultDir;

            switch (state)
            {
                case "options-update":
                    _existing = new PackageOperations.Existing { Dir = _defaultDir, Version = "1.0.0" };
                    Find<TextBox>("PathBox").Text = _existing.Dir;
                    break;
                case "complete-nowebview2":
                    _hasWebView2 = false; break;
            }

            _stage = "files"; _percent = 56;
            Localize();

            switch (state)
            {
                case "welcome": Go("welcome"); break;
                case "options": Go("options"); break;
                case "options-agreed": Find<CheckBox>("LicenseCheck").IsChecked = true; Go("options"); break;
                case "options-update": Find<CheckBox>("LicenseCheck").IsChecked = true; Go("options"); break;
                // Go runs first so the license lies over the options page, and Go's deferred focus
                // skips because the overlay is already open.
                case "license": Go("options"); ShowLicense(); break;
                case "installing": Go("installing"); break;
                case "complete": case "complete-nowebview2": Go("complete"); break;
                // The folder error shows the sample path both in the box and as the message
                // detail.
                case "error":
                    Find<TextBox>("PathBox").Text = @"D:\Music\Projects";
                    Go("options");
                    ShowMessage("folder", "err_folder_title", "err_folder_nonempty", null, @"D:\Music\Projects");
                    break;
                case "running":
                    Go("options");
                    ShowMessage("running", "run_title", "run_desc", null, _defaultDir);
                    break;
                case "install-error":
                    Go("options");
                    ShowMessage("install", "err_install_title", "err_code_4", null,
                        @"C:\Users\You\AppData\Local\Temp\Syvonex-Setup-20261129-101500-4242.log");
                    break;
                default:
                    throw new ArgumentException("unknown preview state " + state);
            }
        }
    }
}
