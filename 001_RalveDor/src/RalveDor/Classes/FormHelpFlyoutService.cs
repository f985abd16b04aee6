/*
 * Manages a help panel for a DevExpress form. Toggle and Show hand the content to
 * DaqiqScreenGuideWindow.ShowForForm; any exception from that call is logged and shown through the
 * Daqiq error helpers and is not allowed to escape. The service subscribes to the owner's Move,
 * Resize and FormClosing events, keeps its popup field aligned while visible, and disposes itself
 * when the owner starts closing. As an application message filter it hides the popup on Escape, F1
 * or a mouse click outside it. The nested HelpFlyoutPopup is a borderless, non-activating form
 * hosting a WPF surface that slides and fades in and out on a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using DevExpress.XtraEditors;
using Application = System.Windows.Forms.Application;
using Color = System.Drawing.Color;
using FormClosedEventArgs = System.Windows.Forms.FormClosedEventArgs;
using FormClosingEventArgs = System.Windows.Forms.FormClosingEventArgs;

namespace RalveDor.Classes {
    /// <summary>
    /// Implements IMessageFilter so it sees keyboard and mouse messages before the application's
    /// controls do; _filterAdded keeps registration and removal from happening twice.
    /// </summary>
    public sealed class FormHelpFlyoutService : IMessageFilter, IDisposable {
        private readonly XtraForm _owner;
        /// <summary>
        /// Null whenever no popup is live; HideImmediate and OnPopupClosed reset it together with
        /// the filter so IsVisible stays accurate.
        /// </summary>
        private HelpFlyoutPopup _popup;
        private bool _filterAdded;

        public FormHelpFlyoutService(XtraForm owner) {
            // A null owner is rejected immediately because every handler and the popup's placement
            // depend on it.
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _owner.Move += OnOwnerGeometryChanged;
            _owner.Resize += OnOwnerGeometryChanged;
            // All three subscriptions are undone in Dispose, which OnOwnerFormClosing calls when
            // the owner starts closing.
            _owner.FormClosing += OnOwnerFormClosing;
        }

        /// <summary>
        /// IsDisposed is tested before Visible, so a disposed popup is never queried and counts as
        /// hidden.
        /// </summary>
        public bool IsVisible => _popup != null && !_popup.IsDisposed && _popup.Visible;

        /// <summary>
        /// When the popup is visible this only hides it and ignores the new content, so two calls
        /// in a row open the panel and then close it.
        /// </summary>
        public void Toggle(HelpFlyoutContent content) {
            if (IsVisible) {
                Hide();
                return;
            }

            Show(content);
        }

        /// <summary>
        /// A null topic list becomes an empty list rather than null.
        /// </summary>
        public void Toggle(IEnumerable<HelpTopicItem> items, string title) {
            Toggle(new HelpFlyoutContent {
                Title = title,
                Topics = items != null ? items.ToList() : new List<HelpTopicItem>()
            });
        }

        public void Show(HelpFlyoutContent content) {
            // Any existing popup is closed synchronously first, which also removes the message
            // filter, before the guide window is shown.
            HideImmediate();

            try {
                DaqiqScreenGuideWindow.ShowForForm(_owner, content);
            } catch (Exception ex) {
                // A failure to open the guide is logged under the UI category with the owner's
                // name, then shown to the user as an error dialog; nothing is rethrown.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(FormHelpFlyoutService),
                    _owner?.Name,
                    sourceService: "DaqiqScreenGuideWindow.ShowForForm");
                DaqiqDialogs.ErrorFromException(_owner, "ارشاد صفحه", null, null, ex);
            }
        }

        public void Hide() {
            if (_popup == null || _popup.IsDisposed) {
                return;
            }

            // Only starts the animated slide-out; use HideImmediate when the popup must be gone
            // before the next step.
            _popup.BeginHide();
        }

        /// <summary>
        /// Closes without animation and always clears the field and the filter, even when the form
        /// is already disposed.
        /// </summary>
        public void HideImmediate() {
            if (_popup == null) {
                return;
            }

            try {
                if (!_popup.IsDisposed) {
                    _popup.Close();
                }
            } catch (ObjectDisposedException) {
            } catch (InvalidOperationException) {
            }

            _popup = null;
            RemoveMessageFilter();
        }

        private void OnPopupClosed(object sender, FormClosedEventArgs e) {
            _popup = null;
            RemoveMessageFilter();
        }

        private void OnOwnerGeometryChanged(object sender, EventArgs e) {
            if (IsVisible) {
                // Keeps the panel aligned while the owner moves or resizes; a hidden panel is left
                // alone.
                _popup.PositionRelativeToOwner();
            }
        }

        private void OnOwnerFormClosing(object sender, FormClosingEventArgs e) {
            // Closing the owner ends this service: the filter is removed, the events are detached
            // and the popup is closed.
            Dispose();
        }

        private void AddMessageFilter() {
            if (_filterAdded) {
                return;
            }

            Application.AddMessageFilter(this);
            _filterAdded = true;
        }

        private void RemoveMessageFilter() {
            if (!_filterAdded) {
                return;
            }

            Application.RemoveMessageFilter(this);
            _filterAdded = false;
        }

        /// <summary>
        /// Returns false for every message except a consumed Escape or F1, so all other input still
        /// reaches the application.
        /// </summary>
        public bool PreFilterMessage(ref Message m) {
            if (!IsVisible) {
                return false;
            }

            const int WM_KEYDOWN = 0x0100;
            const int WM_LBUTTONDOWN = 0x0201;
            const int WM_RBUTTONDOWN = 0x0204;
            const int WM_MBUTTONDOWN = 0x0207;

            if (m.Msg == WM_KEYDOWN) {
                // For WM_KEYDOWN, the low 16 bits of WParam hold the virtual-key code.
                var key = (Keys)((int)m.WParam & 0xFFFF);
                if (key == Keys.Escape || key == Keys.F1) {
                    Hide();
                    // Returning true swallows the key, so the focused control never receives it.
                    return true;
                }
            }

            if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN) {
                // MousePosition is in screen coordinates, like a top-level form's Bounds. A click
                // inside the popup leaves it open, and the click is passed on in either case.
                var point = System.Windows.Forms.Control.MousePosition;
                if (_popup != null && !_popup.Bounds.Contains(point)) {
                    Hide();
                }
            }

            return false;
        }

        public void Dispose() {
            // The filter is removed first, then the handlers are detached, then the popup is
            // closed. Each step is guarded, so a second call changes nothing.
            RemoveMessageFilter();

            if (_owner != null) {
                _owner.Move -= OnOwnerGeometryChanged;
                _owner.Resize -= OnOwnerGeometryChanged;
                _owner.FormClosing -= OnOwnerFormClosing;
            }

            HideImmediate();
        }

        /// <summary>
        /// Borderless, topmost, right-to-left panel placed along the owner's right edge inside the
        /// screen's working area.
        /// </summary>
        private sealed class HelpFlyoutPopup : XtraForm {
            private readonly XtraForm _owner;
            private readonly HelpFlyoutContent _content;
            private readonly ElementHost _host;
            private readonly System.Windows.UIElement _surfaceRoot;
            private readonly System.Windows.Forms.Timer _animTimer;
            /// <summary>
            /// Mirrors the WPF surface's Opacity so the timer can step it from a plain field.
            /// </summary>
            private double _contentOpacity;
            /// <summary>
            /// These flags select the timer branch; BeginShow and BeginHide each clear the other
            /// flag, so at most one is set after either call.
            /// </summary>
            private bool _showing;
            private bool _hiding;
            /// <summary>
            /// _targetLeft is the resting X position; _hiddenLeft sits up to 60 px to its right and
            /// is where the slide-in starts and the slide-out ends.
            /// </summary>
            private int _targetLeft;
            private int _hiddenLeft;

            public HelpFlyoutPopup(XtraForm owner, HelpFlyoutContent content) {
                _owner = owner;
                _content = content ?? new HelpFlyoutContent();

                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                KeyPreview = true;
                BackColor = Color.White;
                Width = 500;
                // A first guess of the owner's client height minus 26, never below 430;
                // PositionRelativeToOwner recomputes the height from screen bounds.
                Height = Math.Max(430, owner.ClientSize.Height - 26);
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;

                _surfaceRoot = BuildSurface(_content);
                // The surface starts fully transparent so BeginShow can fade it in.
                _surfaceRoot.Opacity = 0;

                _host = new ElementHost {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = Color.White,
                    TabStop = false,
                    Child = _surfaceRoot
                };
                Controls.Add(_host);

                PositionRelativeToOwner();
                // Moved to the hidden offset right after positioning, so the form first appears at
                // the slide-in start.
                Left = _hiddenLeft;

                // At 15 ms per tick and 0.14 opacity per step, fading in takes 8 ticks (0.98 after
                // seven, clamped to 1.0 on the eighth), about 120 ms, while a 60 px slide needs
                // only two.
                _animTimer = new System.Windows.Forms.Timer { Interval = 15 };
                _animTimer.Tick += AnimTimer_Tick;

                Shown += HelpFlyoutPopup_Shown;
                KeyDown += HelpFlyoutPopup_KeyDown;
                FormClosed += HelpFlyoutPopup_FormClosed;
            }

            /// <summary>
            /// Builds a WPF tree with a top-docked header (title, subtitle and optional intro) and
            /// a vertically scrolling list of bordered topic cards filling the rest, all inside a
            /// right-to-left root.
            /// </summary>
            private static System.Windows.UIElement BuildSurface(HelpFlyoutContent content) {
                var outer = new StackPanel {
                    Margin = new Thickness(0, 0, 0, 10)
                };

                // A null title falls back to a fixed default heading.
                outer.Children.Add(MakeText(content.Title ?? "راهنمای صفحه", 16.7, FontWeights.Bold, Brush(30, 30, 30), new Thickness(0, 0, 0, 2)));
                outer.Children.Add(MakeText("توضیحات تفصیلی بخش‌های صفحه", 11.3, FontWeights.Normal, Brush(105, 105, 105), new Thickness(0, 0, 0, 8)));

                if (!string.IsNullOrWhiteSpace(content.Intro)) {
                    outer.Children.Add(MakeText(content.Intro, 12.3, FontWeights.Normal, Brush(65, 65, 65), new Thickness(0, 0, 0, 4)));
                }

                var topicsPanel = new StackPanel();
                // A null topic list is treated as empty and null topics are skipped, so with
                // nothing to list only the header is built.
                foreach (var topic in content.Topics ?? new List<HelpTopicItem>()) {
                    if (topic == null) {
                        continue;
                    }

                    var item = new StackPanel();
                    item.Children.Add(MakeText("• " + topic.Title, 13.0, FontWeights.SemiBold, Brush(35, 35, 35), new Thickness(0)));
                    item.Children.Add(MakeText(topic.Body ?? string.Empty, 11.9, FontWeights.Normal, Brush(105, 105, 105), new Thickness(0, 4, 0, 0)));

                    topicsPanel.Children.Add(new Border {
                        Background = Brush(250, 250, 250),
                        BorderBrush = Brush(226, 232, 240),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 10, 12, 10),
                        Margin = new Thickness(0, 0, 0, 8),
                        Child = item
                    });
                }

                var scroller = new ScrollViewer {
                    Content = topicsPanel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    PanningMode = PanningMode.VerticalOnly,
                    Focusable = false
                };

                // LastChildFill gives the scroller all the height left under the header, which is
                // what lets a long topic list scroll.
                var panel = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(outer, System.Windows.Controls.Dock.Top);
                panel.Children.Add(outer);
                panel.Children.Add(scroller);

                var border = new Border {
                    Background = System.Windows.Media.Brushes.White,
                    Padding = new Thickness(18),
                    FlowDirection = System.Windows.FlowDirection.RightToLeft,
                    Focusable = false,
                    SnapsToDevicePixels = true,
                    Child = panel
                };
                // The font is set as an inherited property on the root, so every TextBlock inside
                // picks it up.
                border.SetValue(TextElement.FontFamilyProperty, FormKit.UiFont());
                return border;
            }

            private static TextBlock MakeText(string text, double size, FontWeight weight, System.Windows.Media.Brush foreground, Thickness margin) {
                return new TextBlock {
                    Text = text ?? string.Empty,
                    FontSize = size,
                    FontWeight = weight,
                    Foreground = foreground,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left,
                    Margin = margin,
                    Focusable = false
                };
            }

            /// <summary>
            /// A frozen brush is read-only and can be shared between elements.
            /// </summary>
            private static SolidColorBrush Brush(byte r, byte g, byte b) {
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                brush.Freeze();
                return brush;
            }

            /// <summary>
            /// The timer is stopped and unhooked, and the WPF child is detached, before the host is
            /// disposed, so no tick runs against a closed form.
            /// </summary>
            private void HelpFlyoutPopup_FormClosed(object sender, FormClosedEventArgs e) {
                _animTimer.Stop();
                _animTimer.Tick -= AnimTimer_Tick;
                if (_host != null && !_host.IsDisposed) {
                    _host.Child = null;
                    _host.Dispose();
                }
            }

            /// <summary>
            /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets clicks reach the panel without
            /// taking activation from the owner.
            /// </summary>
            protected override void WndProc(ref Message m) {
                const int WM_MOUSEACTIVATE = 0x0021;
                const int MA_NOACTIVATE = 0x0003;

                if (m.Msg == WM_MOUSEACTIVATE) {
                    m.Result = new IntPtr(MA_NOACTIVATE);
                    return;
                }

                base.WndProc(ref m);
            }

            protected override CreateParams CreateParams {
                get {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x08000000;
                    return cp;
                }
            }

            /// <summary>
            /// The form is shown without becoming the active window.
            /// </summary>
            protected override bool ShowWithoutActivation => true;

            private void HelpFlyoutPopup_Shown(object sender, EventArgs e) {
                PositionRelativeToOwner();
            }

            private void HelpFlyoutPopup_KeyDown(object sender, KeyEventArgs e) {
                // Same keys as the service's filter, handled here when the popup receives the key;
                // KeyPreview lets the form see them before its controls.
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F1) {
                    BeginHide();
                    e.Handled = true;
                }
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct PopupBounds {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }

            /// <summary>
            /// GetWindowRect returns the owner's full outer window bounds in screen coordinates;
            /// PopupBounds matches the native four-int rectangle layout.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern bool GetWindowRect(IntPtr hWnd, out PopupBounds rect);

            /// <summary>
            /// Computes the height, resting X, hidden X and top, clamped to the owner screen's
            /// working area. Example: working area 0..1920 by 0..1040, owner 100..1500 by 50..900,
            /// Width 500. Height = max(430, min(826, 1016)) = 826, _targetLeft = 1500-500-12 = 988,
            /// _hiddenLeft = min(1916, 1048) = 1048, and top = 62; since 62+826 = 888 fits under
            /// 1028, that top is kept.
            /// </summary>
            public void PositionRelativeToOwner() {
                if (_owner == null || _owner.IsDisposed) {
                    return;
                }

                const int margin = 12;

                var wa = Screen.FromControl(_owner).WorkingArea;
                Rectangle oa;
                if (_owner.IsHandleCreated && GetWindowRect(_owner.Handle, out var wr)
                    && wr.Right > wr.Left) {
                    oa = Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom);
                } else {
                    oa = _owner.RectangleToScreen(_owner.ClientRectangle);
                    // If the form extends horizontally off-screen, use the working area
                    // so the panel remains visible.
                    if (oa.Right > wa.Right + 100 || oa.Left < wa.Left - 100) {
                        oa = wa;
                    }
                }

                int desired = Math.Min(oa.Height - 24, wa.Height - 24);
                Height = Math.Max(430, desired);

                _targetLeft = oa.Right - Width - margin;
                // The right edge is pulled inside the working area first, then the left edge; when
                // the panel is too wide, the left check wins.
                if (_targetLeft + Width > wa.Right - margin) {
                    _targetLeft = wa.Right - Width - margin;
                }
                if (_targetLeft < wa.Left + margin) {
                    _targetLeft = wa.Left + margin;
                }

                // Hidden X is 60 px right of the target, but never past 4 px inside the screen's
                // right edge.
                _hiddenLeft = Math.Min(wa.Right - 4, _targetLeft + 60);

                int top = oa.Top + margin;
                if (top < wa.Top + margin) {
                    top = wa.Top + margin;
                }
                if (top + Height > wa.Bottom - margin) {
                    // When the panel is taller than the available space, the top is pinned to the
                    // upper margin and the bottom runs past it.
                    top = Math.Max(wa.Top + margin, wa.Bottom - Height - margin);
                }

                // During an animation only the top changes, so a move or resize does not make the
                // slide jump; the running animation carries on towards the recomputed X values.
                if (!_showing && !_hiding) {
                    Location = new System.Drawing.Point(_targetLeft, top);
                } else {
                    Location = new System.Drawing.Point(Left, top);
                }
            }

            /// <summary>
            /// Positions first so both X values are current, then starts at the hidden offset with
            /// zero opacity and lets the timer slide and fade the panel in.
            /// </summary>
            public void BeginShow() {
                PositionRelativeToOwner();
                _showing = true;
                _hiding = false;
                Left = _hiddenLeft;
                SetContentOpacity(0);
                _animTimer.Start();
            }

            private void SetContentOpacity(double value) {
                _contentOpacity = value;
                if (_surfaceRoot != null) {
                    _surfaceRoot.Opacity = value;
                }
            }

            public void BeginHide() {
                // A repeated hide is ignored while one is running; a hide during slide-in reverses
                // from the current position and opacity.
                if (_hiding) {
                    return;
                }
                _showing = false;
                _hiding = true;
                _animTimer.Start();
            }

            /// <summary>
            /// Each tick moves the panel up to 32 px and changes opacity by 0.14. Showing stops
            /// once the panel is at the target and fully opaque. Hiding closes the form when either
            /// the hidden X is reached or opacity drops to 0.01, so across a 60 px gap it closes
            /// after two ticks at 0.72 opacity.
            /// </summary>
            private void AnimTimer_Tick(object sender, EventArgs e) {
                if (_showing) {
                    const int step = 32;
                    if (Left > _targetLeft) {
                        Left = Math.Max(_targetLeft, Left - step);
                    }
                    if (_contentOpacity < 1.0) {
                        SetContentOpacity(Math.Min(1.0, _contentOpacity + 0.14));
                    }
                    if (Left <= _targetLeft && _contentOpacity >= 1.0) {
                        _showing = false;
                        _animTimer.Stop();
                    }
                    return;
                }

                if (_hiding) {
                    const int step = 32;
                    if (Left < _hiddenLeft) {
                        Left = Math.Min(_hiddenLeft, Left + step);
                    }
                    if (_contentOpacity > 0) {
                        SetContentOpacity(Math.Max(0, _contentOpacity - 0.14));
                    }
                    if (Left >= _hiddenLeft || _contentOpacity <= 0.01) {
                        _hiding = false;
                        _animTimer.Stop();
                        Close();
                    }
                    return;
                }

                // A tick with neither flag set just stops the timer.
                _animTimer.Stop();
            }
        }
    }
}
