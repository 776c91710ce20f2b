using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace CalreLio.Updater
{
    // A small window that tells the customer what is happening to their
    // app, in a few plain words, with a progress bar and a Cancel button
    // while the download runs.
    public partial class MainWindow : Window
    {
        // Start and end percent of the bar that each stage owns.
        private static readonly Dictionary<Step, int[]> Weight = new Dictionary<Step, int[]>
        {
            [Step.Download] = new[] { 0, 70 },
            [Step.Verify] = new[] { 70, 85 },
            [Step.Install] = new[] { 85, 97 },
            [Step.Done] = new[] { 100, 100 }
        };

        private static readonly string[] Docs = { "terms", "privacy", "accessibility" };

        private readonly Options _opt;
        private readonly Strings _s;
        private readonly string[][] _tips;
        // Rotates the tips while an update runs. It starts with the download
        // and stops in Done, Failed, and on Cancel.
        private readonly DispatcherTimer _tipTimer = new DispatcherTimer();
        private int _tipIdx;

        private ReleaseInfo _info;
        private CancellationTokenSource _cts;
        private string _error = "";
        private string _errorCode = "";
        private Step _step;
        private WpfButton _startButton;
        private WpfButton _cancelButton;

        // Cells are built once, in BuildRail, and repainted on a step change
        // only; the running cell's ripple is a pair of storyboards that only
        // exist while it is active.
        private readonly List<RailCell> _rail = new List<RailCell>();

        // A hint that replaces the default one on the failure pane once.
        // null means no override.
        private string _messageHintOverride;

        public MainWindow(Options opt)
        {
            _opt = opt;
            _s = Strings.For(opt.Lang);
            _tips = Shuffled(opt.Lang == "en" ? Strings.TipsEn : Strings.TipsHe);

            InitializeComponent();

            Title = _s["window"];
            // FlowDirection is an inherited WPF property: setting it on the
            // root is the documented way to switch a whole window to RTL.
            FlowDirection = _s.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            MinBtn.ToolTip = _s["minimize"];
            AutomationProperties.SetName(MinBtn, _s["minimize"]);

            // The header has no title bar to grab, so dragging the window
            // moves it - a plain WPF pattern for borderless windows.
            MouseLeftButtonDown += delegate (object _, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            // Closing is refused while the download is verified or installed.
            Closing += OnClosing;

            BuildRail();
            BuildHowList();
            BuildLegalLinks();

            AcceptText.Text = _s["accept"];
            LblWhatsNew.Text = _s["whats_new"];
            LblHow.Text = _s["how"];
            TipLabel.Text = _s["tip_label"];
            VerOld.Text = "v" + opt.CurrentVersion;

            Accept.Checked += delegate { SyncButtons(); };
            Accept.Unchecked += delegate { SyncButtons(); };

            // Always say it loudly in the demo so a screenshot is never
            // mistaken for a real installation.
            if (opt.Demo)
            {
                DemoBand.Visibility = Visibility.Visible;
                DemoText.Text = _s["demo_band"];
            }

            // A new tip every 7 seconds, with a short fade.
            _tipTimer.Interval = TimeSpan.FromSeconds(7);
            _tipTimer.Tick += delegate { ShowTip(_tipIdx + 1); };

            ManualTitle.Text = _s["manual_title"];
            ManualText.Text = _s["manual_text"];
            ManualUrl.Text = UpdateService.Server.Replace("https://", "");
            ManualOpen.Content = _s["manual_open"];
            ManualCopy.Content = _s["manual_copy"];
            ManualOpen.Click += delegate { UpdateService.OpenSite(); };
            ManualCopy.Click += delegate
            {
                try
                {
                    Clipboard.SetText(UpdateService.Server);
                    ManualCopy.Content = _s["manual_copied"];
                }
                catch { }
            };

            Loaded += async delegate { await CheckAsync(); };

            // Topmost plus Activate puts the window in front, then Topmost is
            // released so it does not nag afterwards.
            ContentRendered += delegate { ComeToTheFront(); };
        }

        // The window must come to the front, and must not cover the
        // installer's dialog afterwards.
        private void ComeToTheFront()
        {
            try
            {
                Topmost = true;
                Activate();
                Focus();
                // ApplicationIdle runs after the activation and the first render have been
                // processed, so the window is already in front when Topmost is dropped.
                Dispatcher.BeginInvoke(() =>
                {
                    // The window may already be closing by the time this runs, so a failure here
                    // is ignored.
                    try { Topmost = false; } catch { }
                }, DispatcherPriority.ApplicationIdle);
            }
            catch { }
        }

        // Four cells, one per stage.
        private void BuildRail()
        {
            var steps = new[]
            {
                Tuple.Create(Step.Download, _s["step_download"]),
                Tuple.Create(Step.Verify, _s["step_verify"]),
                Tuple.Create(Step.Install, _s["step_install"]),
                Tuple.Create(Step.Done, _s["step_done"])
            };

            for (int i = 0; i < steps.Length; i++)
            {
                var cell = new RailCell();

                // A star column on each side of an auto column holding the dot
                // gives a centered track that stays correct in any rail width.
                var track = new WpfGrid();
                track.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                track.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });

                cell.Before = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Center };
                cell.After = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Center };
                if (i == 0) cell.Before.Visibility = Visibility.Hidden;
                if (i == steps.Length - 1) cell.After.Visibility = Visibility.Hidden;

                cell.Tick = new Path
                {
                    Data = Geometry.Parse("M 3.5,8.5 L 7,12 L 14.5,4.5"),
                    StrokeThickness = 2.2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Stretch = Stretch.None,
                    // The check is a child of the RTL window: mirrored, it
                    // would read as pointing the wrong way. Pinning this one
                    // glyph LTR keeps it correct in either language.
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed
                };

                cell.Dot = new Border
                {
                    Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    RenderTransformOrigin = new WpfPoint(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                    Child = cell.Tick
                };

                // A ring behind the dot, animated only while its step is active.
                cell.Halo = new Border
                {
                    Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new WpfPoint(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                    Opacity = 0,
                    IsHitTestVisible = false
                };

                var cellGrid = new WpfGrid();
                cellGrid.Children.Add(cell.Halo);
                cellGrid.Children.Add(cell.Dot);

                WpfGrid.SetColumn(cell.Before, 0);
                WpfGrid.SetColumn(cellGrid, 1);
                WpfGrid.SetColumn(cell.After, 2);
                track.Children.Add(cell.Before);
                track.Children.Add(cellGrid);
                track.Children.Add(cell.After);

                cell.Label = new TextBlock
                {
                    Text = steps[i].Item2,
                    FontSize = 12,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var stack = new StackPanel();
                stack.Children.Add(track);
                stack.Children.Add(cell.Label);

                _rail.Add(cell);
                Rail.Children.Add(stack);
            }
        }

        private void BuildHowList()
        {
            // Numbered circles, tinted in the Accent2 color.
            Color ice = ((SolidColorBrush)FindResource("Accent2")).Color;
            // There are four steps, read as how_1 to how_4.
            for (int i = 1; i <= 4; i++)
            {
                var row = new WpfGrid { Margin = new Thickness(0, 0, 0, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // A circle with a tinted gradient, a lit rim and a soft glow.
                var badge = new Border
                {
                    Width = 21, Height = 21,
                    CornerRadius = new CornerRadius(10.5),
                    Background = new LinearGradientBrush(
                        WpfColor.FromArgb(110, ice.R, ice.G, ice.B),
                        WpfColor.FromArgb(36, ice.R, ice.G, ice.B),
                        new WpfPoint(0.5, 0), new WpfPoint(0.5, 1)),
                    BorderBrush = new SolidColorBrush(WpfColor.FromArgb(176, ice.R, ice.G, ice.B)),
                    BorderThickness = new Thickness(1.2),
                    VerticalAlignment = VerticalAlignment.Top,
                    // Pinned LTR the way the check is above, so it looks the
                    // same in English and Hebrew.
                    FlowDirection = FlowDirection.LeftToRight,
                    Effect = new DropShadowEffect
                    { Color = ice, BlurRadius = 11, ShadowDepth = 0, Opacity = 0.65 },
                    Child = new TextBlock
                    {
                        Text = i.ToString(), FontSize = 11.5, FontWeight = FontWeights.Bold,
                        Foreground = WpfBrushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    }
                };

                var tx = new TextBlock
                {
                    Text = _s["how_" + i],
                    FontSize = 14, LineHeight = 24,
                    Margin = new Thickness(9, 0, 9, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                WpfGrid.SetColumn(badge, 0);
                WpfGrid.SetColumn(tx, 1);
                row.Children.Add(badge);
                row.Children.Add(tx);
                HowList.Children.Add(row);
            }
        }

        private void BuildLegalLinks()
        {
            foreach (string doc in Docs)
            {
                var b = new WpfButton
                {
                    Content = _s["doc_" + doc],
                    Style = (Style)FindResource("LinkButton")
                };
                b.Click += delegate { ShowLegal(doc); };
                LegalLinks.Children.Add(b);
            }
        }

        private WpfButton AddButton(string text, bool primary, Action onClick)
        {
            var b = new WpfButton
            {
                Content = text,
                Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            b.Click += delegate { onClick(); };
            Buttons.Children.Add(b);
            return b;
        }

        // Start is enabled only while the terms box is ticked.
        private void SyncButtons()
        {
            if (_startButton != null) _startButton.IsEnabled = Accept.IsChecked == true;
        }

        // ---------------------------------------------------------------
        // Rendering: one pane per step, in plain words
        // ---------------------------------------------------------------

        private void Render()
        {
            // The footer buttons are rebuilt for every step. The old references are cleared so
            // that SyncButtons and SetProgress never touch a button that has been removed.
            Buttons.Children.Clear();
            _startButton = null;
            _cancelButton = null;

            FootHint.Foreground = (Brush)FindResource("TextMuted");

            // Reset every pane so a change of step cannot leave one half
            // visible on top of another.
            PaneMessage.Visibility = Visibility.Collapsed;
            PaneConfirm.Visibility = Visibility.Collapsed;
            PaneProgress.Visibility = Visibility.Collapsed;
            MessageDetailBox.Visibility = Visibility.Collapsed;
            ManualBox.Visibility = Visibility.Collapsed;
            RailBox.Visibility = Visibility.Collapsed;
            FootHint.Text = "";

            bool working = _step == Step.Download || _step == Step.Verify || _step == Step.Install;

            HeadTitle.Text = _step == Step.Done ? _s["title_done"]
                : _step == Step.Failed ? _s["title_failed"]
                : _step == Step.UpToDate ? _s["up_to_date"]
                : working ? _s["title_working"]
                : _s["title"];

            Subtitle.Text = _step == Step.Done ? string.Format(_s["sub_done"], _info?.Version ?? "")
                : _step == Step.Failed ? _s["sub_failed"]
                : _step == Step.UpToDate ? ""
                : working ? _s["sub_working"]
                : _step == Step.Checking ? _s["checking"]
                : _s["sub"];

            // The version row stays hidden until a release is known, and also on UpToDate, where
            // the old and new versions would be the same.
            Versions.Visibility = _info != null && _step != Step.UpToDate ? Visibility.Visible : Visibility.Collapsed;
            if (_info != null) VerNew.Text = "v" + _info.Version;

            switch (_step)
            {
                case Step.Checking:
                    PaneMessage.Visibility = Visibility.Visible;
                    SetIcon("search");
                    MessageText.Text = _s["checking"];
                    MessageHint.Text = "";
                    break;

                case Step.UpToDate:
                    PaneMessage.Visibility = Visibility.Visible;
                    SetIcon("ok");
                    MessageText.Text = string.Format(_s["up_to_date_msg"], _opt.CurrentVersion);
                    MessageHint.Text = "";
                    AddButton(_s["close"], true, CloseAndLaunch);
                    break;

                case Step.Confirm:
                    PaneConfirm.Visibility = Visibility.Visible;
                    // The notes block is hidden, label included, when this
                    // release has none to show.
                    string notes = _info.NotesFor(_opt.Lang);
                    Notes.Text = notes;
                    NotesSection.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;
                    // A size of 0 or less means it is unknown, so the row is hidden instead of
                    // showing "0.0 MB".
                    SizeRow.Visibility = _info.Size > 0 ? Visibility.Visible : Visibility.Collapsed;
                    SizeLabel.Text = _s["size"];
                    SizeValue.Text = FormatMb(_info.Size);
                    AddButton(_s["later"], false, CloseAndLaunch);
                    // Start is created disabled or enabled straight from the Accept box by the
                    // SyncButtons call that follows.
                    _startButton = AddButton(_s["start"], true, async () => await RunAsync());
                    SyncButtons();
                    break;

                case Step.Download:
                    PaneProgress.Visibility = Visibility.Visible;
                    RailBox.Visibility = Visibility.Visible;
                    FootHint.Text = _s["dont_close"];
                    _cancelButton = AddButton(_s["cancel"], false, () => { try { _cts?.Cancel(); } catch { } });
                    break;

                case Step.Verify:
                case Step.Install:
                    PaneProgress.Visibility = Visibility.Visible;
                    RailBox.Visibility = Visibility.Visible;
                    FootHint.Text = _s["dont_close"];
                    break;

                case Step.Done:
                    PaneMessage.Visibility = Visibility.Visible;
                    RailBox.Visibility = Visibility.Visible;
                    SetIcon("ok");
                    MessageText.Text = string.Format(_s["sub_done"], _info?.Version ?? "");
                    MessageHint.Text = "";
                    AddButton(_s["close"], false, () => Close());
                    AddButton(_s["start_app"], true, CloseAndLaunch);
                    break;

                case Step.Failed:
                    PaneMessage.Visibility = Visibility.Visible;
                    SetIcon("warn");
                    MessageText.Text = _s["title_failed"];
                    SetDetail(_error);
                    MessageDetailBox.Visibility = string.IsNullOrWhiteSpace(_error) ? Visibility.Collapsed : Visibility.Visible;
                    MessageHint.Text = _s["failed_hint"];
                    // The manual download is offered on every failure.
                    ManualBox.Visibility = Visibility.Visible;
                    AddButton(_s["close"], false, CloseAndLaunch);

                    // _errorCode is cleared where a run starts and set by RunAsync's catch, so a
                    // failure reported through Fail() has none.
                    if (_errorCode == "still_running")
                    {
                        // The app refused to close: offer to close it now
                        // instead of a plain retry.
                        AddButton(_s["close_app_now"], true, async () =>
                        {
                            StatusText.Text = _s["st_close_app"];
                            // Moving to Install before the force close makes OnClosing refuse a
                            // close while the app is being killed.
                            _step = Step.Install;
                            Render();
                            await UpdateService.ForceCloseAsync(_opt.AppExe, TimeSpan.FromSeconds(20));
                            await RunAsync();
                        });
                    }
                    else
                    {
                        AddButton(_s["retry"], true, async () => await RunAsync());
                    }
                    break;
            }

            PaintRail();
        }

        // One vector glyph per outcome, in the outcome's own tone.
        private void SetIcon(string kind)
        {
            string data;
            Brush tone;
            switch (kind)
            {
                case "ok":
                    tone = (Brush)FindResource("Success");
                    data = "M 2,9 L 7,14.5 L 18,2.5";
                    break;
                case "warn":
                    tone = (Brush)FindResource("Warning");
                    data = "M 10,2.5 L 10,11.5 M 10,15.6 L 10,16.2";
                    break;
                default:
                    tone = (Brush)FindResource("Accent");
                    data = "M 8,8 m -5.5,0 a 5.5,5.5 0 1,0 11,0 a 5.5,5.5 0 1,0 -11,0 " +
                           "M 12.2,12.2 L 16.5,16.5";
                    break;
            }
            Color c = ((SolidColorBrush)tone).Color;
            IconDisc.Fill = new SolidColorBrush(WpfColor.FromArgb(36, c.R, c.G, c.B));
            IconGlyph.Stroke = tone;
            IconGlyph.Data = Geometry.Parse(data);
        }

        // The direction of the detail follows the text itself: if a Hebrew
        // letter comes before any Latin one it is shown right-to-left in the
        // app's own font, otherwise as a left-to-right monospace block.
        private void SetDetail(string text)
        {
            MessageDetail.Text = text ?? "";
            bool hebrew = false;
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Hebrew block U+0590..U+05FF. Digits and punctuation are skipped, so only the
                // first letter decides the direction.
                if (c >= '\u0590' && c <= '\u05FF') { hebrew = true; break; }
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) break;
            }
            MessageDetail.FlowDirection = hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            MessageDetail.FontFamily = hebrew
                ? (FontFamily)FindResource("UiFont")
                : new FontFamily("Consolas");
        }

        // Quiet activity signal for the one running step: a halo expanding
        // and fading around its dot, plus a 7%-scale breath on the dot itself.
        // Off whenever the OS asks for fewer animations.
        private void SetPulse(RailCell cell, bool on, Brush tone)
        {
            // The stop branch also resets both scales and the halo opacity. Stopping a storyboard
            // with its owner removes the animated values, and this makes the resting state
            // explicit.
            if (!on || !SystemParameters.ClientAreaAnimation)
            {
                cell.Ripple?.Stop(this);
                cell.Breathe?.Stop(this);
                cell.Ripple = null;
                cell.Breathe = null;
                cell.Halo.Opacity = 0;
                foreach (Border b in new[] { cell.Dot, cell.Halo })
                {
                    var st = (ScaleTransform)b.RenderTransform;
                    st.ScaleX = 1; st.ScaleY = 1;
                }
                return;
            }
            // A pulse that is already running is left alone, so repainting the same step does not
            // restart the ripple.
            if (cell.Ripple != null) return;

            cell.Halo.BorderBrush = tone;
            var outCubic = new CubicEase { EasingMode = EasingMode.EaseOut };
            var period = TimeSpan.FromSeconds(1.8);

            // Halo: grow 1.0 -> 1.9 over the period; it fades in to 0.55 by
            // 18% of the period, then fades out to zero.
            var ripple = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            void Swell(string path)
            {
                var a = new DoubleAnimation(1, 1.9, new Duration(period)) { EasingFunction = outCubic };
                Storyboard.SetTarget(a, cell.Halo);
                Storyboard.SetTargetProperty(a, new PropertyPath(path));
                ripple.Children.Add(a);
            }
            Swell("RenderTransform.ScaleX");
            Swell("RenderTransform.ScaleY");
            var fade = new DoubleAnimationUsingKeyFrames { Duration = new Duration(period) };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.55, KeyTime.FromPercent(0.18)));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1)) { EasingFunction = outCubic });
            Storyboard.SetTarget(fade, cell.Halo);
            Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));
            ripple.Children.Add(fade);

            // Dot breath: 1.0 -> 1.07 -> 1.0, half out and half in.
            var breathe = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            foreach (string path in new[] { "RenderTransform.ScaleX", "RenderTransform.ScaleY" })
            {
                var a = new DoubleAnimation(1, 1.07, new Duration(TimeSpan.FromSeconds(1.15)))
                {
                    AutoReverse = true,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Storyboard.SetTarget(a, cell.Dot);
                Storyboard.SetTargetProperty(a, new PropertyPath(path));
                breathe.Children.Add(a);
            }

            cell.Ripple = ripple;
            cell.Breathe = breathe;
            // Begin is called with this window as the controlling owner so that Stop(this) above
            // can stop it later.
            ripple.Begin(this, true);
            breathe.Begin(this, true);
        }

        private void PaintRail()
        {
            // cur is -1 for steps that are not on the rail, which leaves every cell dim.
            int cur = System.Array.IndexOf(new[] { Step.Download, Step.Verify, Step.Install, Step.Done }, _step);
            Brush ok = (Brush)FindResource("Success");
            Brush accent = (Brush)FindResource("Accent");
            Brush dim = (Brush)FindResource("Border");
            bool finished = _step == Step.Done;

            for (int i = 0; i < _rail.Count; i++)
            {
                RailCell c = _rail[i];
                // finished marks every cell done, including the last one, so the whole rail turns
                // green on Done.
                bool done = (cur >= 0 && i < cur) || finished;
                bool running = !finished && cur == i;

                c.Dot.Background = done ? ok : (Brush)FindResource("BgBase");
                c.Dot.BorderBrush = done ? ok : (running ? accent : dim);
                c.Tick.Stroke = WpfBrushes.White;
                c.Tick.Visibility = done ? Visibility.Visible : Visibility.Collapsed;

                // The running step gets a quiet accent tint.
                if (running && !done)
                    c.Dot.Background = new SolidColorBrush(WpfColor.FromArgb(
                        61, ((SolidColorBrush)accent).Color.R,
                        ((SolidColorBrush)accent).Color.G,
                        ((SolidColorBrush)accent).Color.B));

                // A running cell's left connector is already green, showing the track reaching it
                // from the completed step.
                c.Before.Background = done || running ? ok : dim;
                c.After.Background = done ? ok : dim;

                c.Label.Foreground = done ? ok : (running ? (Brush)FindResource("TextPrimary") : (Brush)FindResource("TextMuted"));
                c.Label.FontWeight = running ? FontWeights.Bold : FontWeights.Normal;

                // The running-step test is computed per cell, so every non-running cell has its
                // pulse stopped here and at most one cell animates.
                SetPulse(c, running && !done && _step != Step.Done, accent);
            }
        }

        // ---------------------------------------------------------------
        // Window controls and the close guard
        // ---------------------------------------------------------------

        private void OnMinimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is only blocked in Verify and Install. During Download the window can still
            // close, and Cancel is offered.
            if (_step != Step.Verify && _step != Step.Install) return;
            e.Cancel = true;
            FootHint.Text = _s["cant_close"];
            FootHint.Foreground = (Brush)FindResource("Warning");
            // The hint blinks 100 -> 25 -> 100 over 200 ms, twice, to show
            // that the close was refused.
            FootHint.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(200))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            });
            App.Log("close refused during " + _step);
        }

        // ---------------------------------------------------------------
        // Driving this window from the outside
        // ---------------------------------------------------------------

        // inner is a 0-100 percentage within the stage.
        private void SetProgress(Step step, double inner, string status)
        {
            bool moved = _step != step;
            _step = step;

            // Steps with no Weight entry (Checking, Confirm, UpToDate, Failed) leave the bar where
            // it was.
            if (Weight.TryGetValue(step, out int[] w))
                Bar.Value = w[0] + (w[1] - w[0]) * Math.Max(0, Math.Min(100, inner)) / 100.0;

            StatusText.Text = status;
            PctText.Text = ((int)Math.Round(Bar.Value)).ToString() + "%";

            // Only a step change moves the rail.
            if (moved) PaintRail();

            // Cancel only exists while downloading. Once any later step is reported, the button is
            // hidden so a late click cannot reach the token.
            if (_cancelButton != null && step != Step.Download)
                _cancelButton.Visibility = Visibility.Collapsed;
        }

        // index wraps, so ShowTip(_tipIdx + 1) keeps cycling.
        // animate=false shows the tip at once, at full opacity.
        private void ShowTip(int index, bool animate = true)
        {
            // With no tips there is nothing to index, so the timer ticks do nothing.
            if (_tips.Length == 0) return;
            // The double modulo keeps the index in range for negative inputs as well. With 5 tips,
            // -1 maps to 4 and 5 maps to 0.
            _tipIdx = ((index % _tips.Length) + _tips.Length) % _tips.Length;

            if (!animate)
            {
                ApplyTip();
                // Cancel a still-running storyboard first, or it keeps
                // fighting the value just assigned.
                TipText.BeginAnimation(OpacityProperty, null);
                TipShift.BeginAnimation(TranslateTransform.YProperty, null);
                TipText.Opacity = 1;
                TipShift.Y = 0;
                return;
            }

            // Out: 150 ms fade to 0 with ease-in; swap the line at the
            // bottom, then 220 ms in with ease-out.
            var outFade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            // The text is swapped only after the fade-out completes, so the old line never changes
            // while it is still visible.
            outFade.Completed += delegate
            {
                ApplyTip();

                var inEase = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                TipText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                { EasingFunction = inEase });
                TipShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(220))
                { EasingFunction = inEase });
            };
            TipText.BeginAnimation(OpacityProperty, outFade);
        }

        private void ApplyTip()
        {
            TipTitle.Text = _tips[_tipIdx][0];
            TipBody.Text = _tips[_tipIdx][1];
        }

        private static string[][] Shuffled(string[][] src)
        {
            // The copy is shuffled so the shared Strings tables keep their order. This is a
            // Fisher-Yates shuffle, with j chosen in 0..i.
            var a = (string[][])src.Clone();
            var rnd = new Random();
            for (int i = a.Length - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                string[] t = a[i]; a[i] = a[j]; a[j] = t;
            }
            return a;
        }

        // ---------------------------------------------------------------
        // Work
        // ---------------------------------------------------------------

        private async Task CheckAsync()
        {
            _step = Step.Checking;
            Render();
            if (_opt.Demo)
            {
                _info = new ReleaseInfo
                {
                    Version = NextVersion(_opt.CurrentVersion),
                    Size = 86000000L,
                    NotesHe = _s["demo_notes"],
                    NotesEn = _s["demo_notes"]
                };
                _step = Step.Confirm;
                Render();
                return;
            }
            try
            {
                _info = await UpdateService.CheckAsync(OnRetry, CancellationToken.None);
                // Compare above 0 means the server version is newer than the installed one. An
                // equal or older version counts as up to date.
                App.Log($"check: the server has {_info.Version} ({_info.Size} bytes), this machine has {_opt.CurrentVersion}");
                _step = UpdateService.Compare(_info.Version, _opt.CurrentVersion) > 0 ? Step.Confirm : Step.UpToDate;
            }
            catch (Exception ex)
            {
                UpdateException cls = UpdateError.Classify(ex);
                App.Log("check failed: " + cls.Code + " - " + ex.Message);
                // An error code with no string of its own falls back to err_unknown. The indexer
                // is expected to echo back an unknown key.
                _error = "err_" + cls.Code; _error = _s[_error] == _error ? _s["err_unknown"] : _s[_error];
                _step = Step.Failed;
                _messageHintOverride = _s["err_check"];
            }
            Render();
            // The hint override lands after Render(), which sets the default.
            if (_messageHintOverride != null) { MessageHint.Text = _messageHintOverride; _messageHintOverride = null; }
        }

        private static string NextVersion(string v)
        {
            string[] a = (v ?? "").Split('.');
            // Split always returns at least one element, so this branch is not reached even for an
            // empty string.
            if (a.Length == 0) return "1.0.1";
            // Only a numeric last part is bumped, so "2.4.9" becomes "2.4.10". A non-numeric last
            // part is returned unchanged.
            if (int.TryParse(a[a.Length - 1], out int last)) a[a.Length - 1] = (last + 1).ToString();
            return string.Join(".", a);
        }

        /// <summary>
        /// The demo waits observe the run's token, so Cancel also works in demo mode.
        /// </summary>
        private Task Nap(int ms) { return Task.Delay(ms, _cts.Token); }

        // A simulated update; DemoFail picks a failure to act out.
        private async Task RunDemoAsync()
        {
            long size = _info.Size;
            if (!string.IsNullOrEmpty(_opt.DemoFail))
            {
                // Download is stopped at 40/40 for verify and install, and at 17/40 otherwise.
                // Retry resumes at 18.
                int stopAt = _opt.DemoFail == "verify" ? 40 : _opt.DemoFail == "install" ? 41 : 17;
                for (int i = 1; i <= Math.Min(stopAt, 40); i++)
                {
                    await Nap(70);
                    SetProgress(Step.Download, i * 100.0 / 40, _s["st_download"]);
                    BytesText.Text = FormatMb(size * i / 40) + " / " + FormatMb(size);
                }
                if (_opt.DemoFail == "retry")
                {
                    // Show retry attempts 2 and 3, then finish the download.
                    for (int a = 2; a <= UpdateService.Attempts; a++)
                    { OnRetry(a); await Nap(1600); }
                    for (int i = 18; i <= 40; i++)
                    {
                        await Nap(70);
                        SetProgress(Step.Download, i * 100.0 / 40, _s["st_download"]);
                        BytesText.Text = FormatMb(size * i / 40) + " / " + FormatMb(size);
                    }
                    // Continue into the install so a retry demo still ends
                    // on the Done pane.
                    SetProgress(Step.Verify, 100, _s["st_verify"]);
                    BytesText.Text = "";
                    await Nap(1000);
                    SetProgress(Step.Install, 35, _s["st_install"]);
                    await Nap(1800);
                    _tipTimer.Stop();
                    SetProgress(Step.Done, 100, _s["st_done"]);
                    _step = Step.Done;
                    Render();
                    return;
                }
                if (_opt.DemoFail == "verify")
                {
                    SetProgress(Step.Verify, 100, _s["st_verify"]);
                    BytesText.Text = "";
                    await Nap(1200);
                    _error = _s["err_corrupt"];
                }
                else if (_opt.DemoFail == "install")
                {
                    SetProgress(Step.Verify, 100, _s["st_verify"]);
                    await Nap(800);
                    SetProgress(Step.Install, 35, _s["st_install"]);
                    await Nap(1800);
                    _error = _s["err_install_1223"];
                }
                else
                {
                    string k = "err_" + _opt.DemoFail;
                    _error = _s[k] == k ? _s["err_unknown"] : _s[k];
                }
                Fail();
                return;
            }

            for (int i = 1; i <= 40; i++)
            {
                await Nap(90);
                long got = size * i / 40;
                SetProgress(Step.Download, i * 100.0 / 40, _s["st_download"]);
                BytesText.Text = FormatMb(got) + " / " + FormatMb(size);
            }

            SetProgress(Step.Verify, 100, _s["st_verify"]);
            BytesText.Text = "";
            await Nap(1100);

            SetProgress(Step.Install, 35, _s["st_install"]);
            await Nap(2600);

            SetProgress(Step.Install, 90, _s["st_check"]);
            await Nap(900);

            _tipTimer.Stop();
            SetProgress(Step.Done, 100, _s["st_done"]);
            _step = Step.Done;
            Render();
        }

        private async Task RunAsync()
        {
            // Retry after a failed check has no release yet, so it checks again and stops on the
            // pane the check shows; Start on Confirm then runs the update.
            if (_info == null) { await CheckAsync(); return; }

            _error = "";
            _errorCode = "";
            // Each run gets a fresh token, so a cancel from an earlier run cannot stop this one.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            ShowTip(0, false);
            _tipTimer.Start();

            SetProgress(Step.Download, 0, _s["st_download"]);
            // Render() clears the buttons and repaints the rail, so the progress is set again
            // after it to put the bar, percent and status back at 0 for this run. The first call
            // sets _step to Download so that Render builds the Cancel button.
            Render();
            SetProgress(Step.Download, 0, _s["st_download"]);

            // Everything below runs under one try, so any failure lands on
            // the failure pane and in the log.
            try
            {
                if (_opt.Demo) { await RunDemoAsync(); return; }

                App.Log("downloading " + _info.Version + " from " + _info.Url);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long shownAtMs = -1000;
                string path = await UpdateService.DownloadAsync(_info, (received, total) =>
                {
                    // Throttle to 10 Hz but always forward completion, so
                    // 100% is not eaten.
                    bool final = total > 0 && received >= total;
                    long now = clock.ElapsedMilliseconds;
                    if (!final && now - shownAtMs < 100) return;
                    shownAtMs = now;
                    // The report arrives off the UI thread. Background priority lets a backlog of
                    // updates give way to input and rendering, and each update still carries its
                    // own received and total values. One still queued when the run has moved on
                    // from Download is dropped, so it cannot put the window back on Download.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (_step != Step.Download) return;
                        // An unknown total (0 or less) leaves the bar at the start of the download
                        // stage, while the byte text still counts up.
                        double inner = total > 0 ? received * 100.0 / total : 0;
                        SetProgress(Step.Download, inner, _s["st_download"]);
                        BytesText.Text = FormatMb(received) + " / " + FormatMb(total);
                    }, DispatcherPriority.Background);
                }, OnRetry, _cts.Token);

                SetProgress(Step.Verify, 100, _s["st_verify"]);
                BytesText.Text = "";
                App.Log("downloaded, verifying sha256");
                await UpdateService.VerifyAsync(path, _info.Sha256);
                App.Log("checksum ok");

                SetProgress(Step.Install, 10, _s["st_wait_exit"]);
                // The wait and the force each have their own deadline.
                bool waitOut = _opt.AppPid > 0;
                if (waitOut)
                {
                    // WaitForExitAsync returning true means the process exited. waitOut is
                    // therefore true only when the wait timed out.
                    waitOut = !await UpdateService.WaitForExitAsync(_opt.AppPid, TimeSpan.FromSeconds(30));
                }
                if (waitOut)
                    App.Log($"pid {_opt.AppPid} outlived its timeout; checking by path instead");

                // By path, so any remaining instance of the app is found.
                if (UpdateService.AnyRunning(_opt.AppExe))
                {
                    StatusText.Text = _s["st_close_app"];
                    // If the force close fails within 20 s, a further 30 s wait is allowed before
                    // stopping with still_running. That code is what makes the failure pane offer
                    // "close app now".
                    if (!await UpdateService.ForceCloseAsync(_opt.AppExe, TimeSpan.FromSeconds(20)))
                    {
                        // One more chance before giving up.
                        if (!await UpdateService.WaitForAppClosedAsync(_opt.AppExe, TimeSpan.FromSeconds(30)))
                            throw new UpdateException("still_running", null);
                    }
                }
                App.Log("no instances left; running the installer");

                SetProgress(Step.Install, 35, _s["st_install"]);
                if (!System.IO.File.Exists(path)) throw new UpdateException("missing", null);
                Task<int> installTask = UpdateService.InstallAsync(path);
                // After 8 minutes, tell the customer the installer is slow.
                if (await Task.WhenAny(installTask, Task.Delay(TimeSpan.FromMinutes(8))) != installTask)
                { App.Log("the installer has been running for 8 minutes"); StatusText.Text = _s["st_slow"]; }
                int code = await installTask;
                App.Log($"installer exited with {code}");
                if (code != 0)
                {
                    // Exit code 1223 gets its own message. Any other non-zero code is shown as a
                    // number.
                    _error = code == 1223 ? _s["err_install_1223"] : string.Format(_s["err_install"], code);
                    Fail();
                    return;
                }

                // Verify what actually happened at the install location, and
                // relaunch that location, which may differ from the path the
                // app started from.
                SetProgress(Step.Install, 90, _s["st_check"]);
                // This delay does not observe the token. Cancel is hidden at this point anyway.
                await Task.Delay(900);
                string where = AppLocator.FindExe();
                // An empty result from FindExe keeps the path the app started from.
                if (where != "" && !string.Equals(where, _opt.AppExe, StringComparison.OrdinalIgnoreCase))
                {
                    App.Log("the app moved: " + _opt.AppExe + " -> " + where);
                    _opt.AppExe = where;
                }
                string installedNow = UpdateService.InstalledVersion(_opt.AppExe);
                App.Log("installed version now reads '" + installedNow + "' (wanted " + _info.Version + ")");
                // An empty version reading is not treated as a failure. Only a readable version
                // that is older than the release fails the run.
                if (!string.IsNullOrEmpty(installedNow) && UpdateService.Compare(installedNow, _info.Version) < 0)
                {
                    _error = string.Format(_s["err_version"], _info.Version, installedNow);
                    Fail();
                    return;
                }
                // The installer is not needed after a good install.
                UpdateService.DiscardInstaller(path);

                _tipTimer.Stop();
                SetProgress(Step.Done, 100, _s["st_done"]);
                _step = Step.Done;
                Render();
                App.Log("update complete");
            }
            catch (Exception ex)
            {
                UpdateException cls = UpdateError.Classify(ex);
                App.Log("failed: " + cls.Code + " - " + ex);
                // The real code, so the failure pane can tell what happened.
                _errorCode = cls.Code;
                // A cancel goes back to Confirm with _info still set, so Start can be pressed
                // again without a new check. _errorCode is still overwritten with "cancelled".
                if (cls.Code == "cancelled")
                {
                    // A customer-initiated cancel is not a failure: put the
                    // window back on the Confirm pane.
                    _tipTimer.Stop();
                    _step = Step.Confirm;
                    Render();
                    return;
                }
                _error = "err_" + cls.Code; _error = _s[_error] == _error ? _s["err_unknown"] : _s[_error];
                Fail();
            }
        }

        // Shows which download attempt is running, out of three.
        private void OnRetry(int attempt)
        {
            // Invoke rather than BeginInvoke, so the attempt text is shown before the retry
            // continues.
            Dispatcher.Invoke(() => StatusText.Text = string.Format(_s["st_retry"],
                attempt, UpdateService.Attempts));
        }

        private void Fail()
        {
            App.Log("stopping on: " + _error);
            _tipTimer.Stop();
            _step = Step.Failed;
            Render();
        }

        // Launches the installed app (not in the demo), then closes.
        private void CloseAndLaunch()
        {
            if (!_opt.Demo)
            {
                string where = _opt.AppExe;
                // A stale or missing path falls back to a fresh lookup. If nothing is found, the
                // window still closes without launching anything.
                if (string.IsNullOrWhiteSpace(where) || !System.IO.File.Exists(where)) where = AppLocator.FindExe();
                if (!string.IsNullOrWhiteSpace(where)) UpdateService.Launch(where);
                else App.Log("launch: the app was not found after the install");
            }
            Close();
        }

        private async void ShowLegal(string doc)
        {
            // The dialog opens at once in a loading state and is filled in when the page arrives.
            // Any load failure switches it to an error view.
            var dlg = new LegalWindow(_s, _s["doc_" + doc]) { Owner = this };
            dlg.Show();
            try
            {
                Tuple<string, string> page = await UpdateService.LegalAsync(doc, _opt.Lang);
                dlg.SetContent(page.Item1, page.Item2);
            }
            catch
            {
                dlg.SetError();
            }
        }

        // Fractional megabytes, InvariantCulture so a Hebrew-locale customer
        // never sees a comma decimal.
        private static string FormatMb(long bytes)
        {
            // Worked example: 86000000 bytes / 1048576 = 82.0 MB.
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        private sealed class RailCell
        {
            public Border Before;
            public Border After;
            public Border Dot;
            public Border Halo;
            public Path Tick;
            public TextBlock Label;
            public Storyboard Ripple;
            public Storyboard Breathe;
        }

        private enum Step
        {
            Checking,
            Confirm,
            UpToDate,
            Download,
            Verify,
            Install,
            Done,
            Failed
        }
    }

}
