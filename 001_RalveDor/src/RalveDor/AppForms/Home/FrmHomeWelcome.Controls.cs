/*
 * Lays out and styles the welcome screen so it resizes with the window and scrolls once the window
 * gets smaller than a minimum content size. panelMain is the scroll host. tableRoot is taken out
 * of docking and is sized by hand to the larger of the minimum size and the panel's client area
 * less padding, so the panel's scroll bars appear when space runs out. InitializeResponsiveLayout
 * docks the cards, fixes the row heights, wires Resize events once and then calls
 * RunResponsiveLayout. RunResponsiveLayout syncs the scroll content first, then places every
 * card's children at absolute coordinates taken from the card's current client size, with flags
 * that stop recursive layout. Mouse-wheel input is sent to panelMain, and the theme methods set
 * fonts and colors.
 */
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome
    {
        // قلب الشاشة المتجاوب: اللوحة مع شريط تمرير، والمحتوى داخلي وله حد أدنى مريح.
        private void InitializeResponsiveLayout()
        {
            // Any exception during setup is caught and ignored, so a failing step leaves the
            // screen with whatever was applied before it.
            try
            {
                FillParentControl(panelMain);
                // Turns on scrolling on panelMain and frees tableRoot from docking before the
                // cards are set to fill their cells.
                ConfigureScrollHost();

                FillParentControl(cardHero);
                FillParentControl(tableHero);
                FillParentControl(panelHeroLogo);
                FillParentControl(panelHeroText);
                FillParentControl(tableMiddle);
                FillParentControl(cardCompanyInfo);
                FillParentControl(cardClock);
                FillParentControl(cardQuickAccess);
                ConfigureScrollHost();
                if (tableRoot != null)
                {
                    tableRoot.Margin = Padding.Empty;
                    tableRoot.RowStyles.Clear();
                    // The first and last rows are fixed at 270 and 190 pixels and the middle row
                    // takes the rest; an 800-pixel-high table leaves about 340 for the middle.
                    tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 270F));
                    tableRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 190F));
                }

                if (pnlCompanyRows != null)
                {
                    pnlCompanyRows.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                }

                if (pnlQuickCards != null)
                {
                    pnlQuickCards.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                }

                // The flag makes the wiring run only once per form, and each -= before += also
                // keeps a handler from being attached twice.
                if (!_responsiveLayoutConfigured)
                {
                    _responsiveLayoutConfigured = true;
                    Resize -= OnResponsiveResize;
                    Resize += OnResponsiveResize;
                    panelMain.Resize -= OnResponsiveResize;
                    panelMain.Resize += OnResponsiveResize;

                    panelHeroLogo.Resize -= OnResponsiveResize;
                    panelHeroLogo.Resize += OnResponsiveResize;
                    panelHeroText.Resize -= OnResponsiveResize;
                    panelHeroText.Resize += OnResponsiveResize;
                    cardCompanyInfo.Resize -= OnResponsiveResize;
                    cardCompanyInfo.Resize += OnResponsiveResize;
                    cardClock.Resize -= OnResponsiveResize;
                    cardClock.Resize += OnResponsiveResize;
                    cardQuickAccess.Resize -= OnResponsiveResize;
                    cardQuickAccess.Resize += OnResponsiveResize;
                    // The quick cards only re-place their own icon and caption on resize instead
                    // of running the full layout pass.
                    cardQuick01.Resize -= OnQuickCardResize;
                    cardQuick01.Resize += OnQuickCardResize;
                    cardQuick02.Resize -= OnQuickCardResize;
                    cardQuick02.Resize += OnQuickCardResize;
                    cardQuick03.Resize -= OnQuickCardResize;
                    cardQuick03.Resize += OnQuickCardResize;
                    cardQuick04.Resize -= OnQuickCardResize;
                    cardQuick04.Resize += OnQuickCardResize;
                    cardQuick05.Resize -= OnQuickCardResize;
                    cardQuick05.Resize += OnQuickCardResize;
                    cardQuick06.Resize -= OnQuickCardResize;
                    cardQuick06.Resize += OnQuickCardResize;
                }

                // First full pass, so positions are right before any Resize event fires.
                RunResponsiveLayout();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the anchor and docks the control to fill its parent; a null control is skipped.
        /// </summary>
        private void FillParentControl(Control control)
        {
            if (control == null)
            {
                return;
            }

            control.Anchor = AnchorStyles.None;
            control.Dock = DockStyle.Fill;
        }

        private void ConfigureScrollHost()
        {
            if (panelMain != null)
            {
                // The scroll host starts with a 1160 by 800 minimum scroll size, which
                // SyncScrollContent later replaces with one computed from the client size.
                panelMain.AutoScroll = true;
                panelMain.AutoScrollMargin = Size.Empty;
                panelMain.AutoScrollMinSize = new Size(1160, 800);
                panelMain.Padding = new Padding(WELCOME_CONTENT_PADDING);
                panelMain.TabStop = true;
            }

            if (tableRoot != null)
            {
                // A docked table would always shrink to the client area and never overflow. Left
                // undocked and anchored top-left at the padding offset, it can grow past the panel
                // and make the scroll bars appear.
                tableRoot.Dock = DockStyle.None;
                tableRoot.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                tableRoot.Location = new Point(WELCOME_CONTENT_PADDING, WELCOME_CONTENT_PADDING);
                tableRoot.MinimumSize = new Size(WELCOME_MIN_CONTENT_WIDTH, WELCOME_MIN_CONTENT_HEIGHT);
            }
        }

        /// <summary>
        /// Sizes tableRoot to the client area less padding but never below the minimum content
        /// size, and sets the panel's minimum scroll size to that plus padding. For example, if the
        /// minimum width were 1100 and the padding 20, a 1000-pixel client gives max(1100, 960) =
        /// 1100, a 1140 scroll width and a horizontal bar.
        /// </summary>
        private void SyncScrollContent()
        {
            // The flag stops a second call while one is running, since changing sizes here can
            // raise Resize events that lead back into this method.
            if (_scrollHostLayoutInProgress || panelMain == null || tableRoot == null)
            {
                return;
            }

            _scrollHostLayoutInProgress = true;

            try
            {
                // AutoScrollPosition reports negative offsets, so they are negated and saved
                // before resizing so the view can be put back afterwards.
                int scrollX = Math.Max(0, -panelMain.AutoScrollPosition.X);
                int scrollY = Math.Max(0, -panelMain.AutoScrollPosition.Y);
                int contentWidth = Math.Max(WELCOME_MIN_CONTENT_WIDTH, panelMain.ClientSize.Width - panelMain.Padding.Horizontal);
                int contentHeight = Math.Max(WELCOME_MIN_CONTENT_HEIGHT, panelMain.ClientSize.Height - panelMain.Padding.Vertical);
                Size targetScrollSize = new Size(contentWidth + panelMain.Padding.Horizontal, contentHeight + panelMain.Padding.Vertical);

                panelMain.SuspendLayout();
                tableRoot.SuspendLayout();

                // Each property is set only when it differs, which avoids needless layout passes
                // and Resize events.
                if (panelMain.AutoScrollMinSize != targetScrollSize)
                {
                    panelMain.AutoScrollMinSize = targetScrollSize;
                }

                if (tableRoot.Dock != DockStyle.None)
                {
                    tableRoot.Dock = DockStyle.None;
                }

                if (tableRoot.Anchor != (AnchorStyles.Top | AnchorStyles.Left))
                {
                    tableRoot.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                }

                Point rootLocation = new Point(WELCOME_CONTENT_PADDING, WELCOME_CONTENT_PADDING);
                if (tableRoot.Location != rootLocation)
                {
                    tableRoot.Location = rootLocation;
                }

                Size rootSize = new Size(contentWidth, contentHeight);
                if (tableRoot.Size != rootSize)
                {
                    tableRoot.Size = rootSize;
                }

                // The inner table resumes before its host, so the host's scroll range is computed
                // from the table's final size.
                tableRoot.ResumeLayout(performLayout: true);
                panelMain.ResumeLayout(performLayout: true);

                if (scrollX > 0 || scrollY > 0)
                {
                    // AutoScrollPosition takes positive offsets when set, which is why the saved
                    // positive values are used as they are.
                    panelMain.AutoScrollPosition = new Point(scrollX, scrollY);
                }
            }
            finally
            {
                _scrollHostLayoutInProgress = false;
            }
        }

        /// <summary>
        /// Recursively hooks this control and every child it holds at the time of the call.
        /// Controls added later are not hooked.
        /// </summary>
        private void AttachWheelScrolling(Control control)
        {
            if (control == null)
            {
                return;
            }

            control.MouseEnter -= FocusScrollHostOnEnter;
            control.MouseEnter += FocusScrollHostOnEnter;
            control.MouseWheel -= HandleScrollWheel;
            control.MouseWheel += HandleScrollWheel;

            foreach (Control child in control.Controls)
            {
                AttachWheelScrolling(child);
            }
        }

        /// <summary>
        /// Focuses panelMain when the pointer enters a hooked control, so the panel gets focus
        /// while the pointer is over the content.
        /// </summary>
        private void FocusScrollHostOnEnter(object sender, EventArgs e)
        {
            if (panelMain != null && panelMain.CanFocus)
            {
                panelMain.Focus();
            }
        }

        private void HandleScrollWheel(object sender, MouseEventArgs e)
        {
            // The unchecked subtraction stays correct when TickCount wraps around. Events within
            // 80 ms after _lastQuickWheelHandledTick are dropped, and a negative gap is not
            // treated as recent.
            int elapsed = unchecked(Environment.TickCount - _lastQuickWheelHandledTick);
            if (elapsed >= 0 && elapsed < 80)
            {
                return;
            }

            // Events outside that 80 ms window reach ScrollByWheelDelta.
            ScrollByWheelDelta(e);
        }

        private void ScrollByWheelDelta(MouseEventArgs e)
        {
            if (panelMain == null || e == null)
            {
                return;
            }

            // Shift plus the wheel scrolls sideways; if the horizontal bar is hidden, the event
            // falls through to vertical scrolling.
            bool horizontal = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            int scrollX = Math.Max(0, -panelMain.AutoScrollPosition.X);
            int scrollY = Math.Max(0, -panelMain.AutoScrollPosition.Y);

            if (horizontal && panelMain.HorizontalScroll.Visible)
            {
                // Maximum minus LargeChange plus one is the farthest reachable scroll value. For
                // example, Maximum 1199 and LargeChange 900 give 300.
                int max = Math.Max(0, panelMain.HorizontalScroll.Maximum - panelMain.HorizontalScroll.LargeChange + 1);
                // A positive delta, from rolling the wheel away, moves toward the start. One notch
                // of 120 from offset 200 gives 80, clamped to the range 0 to max.
                int next = Math.Max(0, Math.Min(max, scrollX - e.Delta));
                panelMain.AutoScrollPosition = new Point(next, scrollY);
                return;
            }

            if (!panelMain.VerticalScroll.Visible)
            {
                return;
            }

            // The same reachable-maximum rule applies to the vertical bar, and the offset is
            // clamped to it.
            int contentHeight = Math.Max(0, panelMain.VerticalScroll.Maximum - panelMain.VerticalScroll.LargeChange + 1);
            int y = Math.Max(0, Math.Min(contentHeight, scrollY - e.Delta));
            panelMain.AutoScrollPosition = new Point(scrollX, y);
        }

        /// <summary>
        /// Wired to the form, the scroll host and the larger cards, so any of them resizing reruns
        /// the whole layout.
        /// </summary>
        private void OnResponsiveResize(object sender, EventArgs e)
        {
            RunResponsiveLayout();
        }

        private void OnQuickCardResize(object sender, EventArgs e)
        {
            LayoutQuickCards();
        }

        /// <summary>
        /// The order matters: SyncScrollContent sizes tableRoot first, so the docked cards already
        /// have their final client sizes when their children are placed. The flag blocks re-entry
        /// from Resize events raised by SetBounds inside the pass. An exception skips the remaining
        /// steps.
        /// </summary>
        private void RunResponsiveLayout()
        {
            if (_responsiveLayoutInProgress)
            {
                return;
            }

            _responsiveLayoutInProgress = true;
            try
            {
                SyncScrollContent();
                LayoutHeroPanels();
                LayoutCompanyCard();
                LayoutClockCard();
                LayoutQuickAccessCard();
                LayoutQuickCards();
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                _responsiveLayoutInProgress = false;
            }
        }

        private void LayoutHeroPanels()
        {
            if (panelHeroLogo != null)
            {
                // The logo takes a third of the panel width, kept between 110 and 150, and half
                // its height, kept between 105 and 130. The extra 88 pixels reserve room for the
                // subtitle, so logo and subtitle are centered together. For a 360 by 300 panel the
                // logo is 120 by 130 at (120, 41), and the subtitle starts at y 177 and is 115
                // high.
                int logoWidth = Math.Min(150, Math.Max(110, panelHeroLogo.ClientSize.Width / 3));
                int logoHeight = Math.Min(130, Math.Max(105, panelHeroLogo.ClientSize.Height / 2));
                int logoX = Math.Max(8, (panelHeroLogo.ClientSize.Width - logoWidth) / 2);
                int totalVisualHeight = logoHeight + 88;
                int logoY = Math.Max(8, (panelHeroLogo.ClientSize.Height - totalVisualHeight) / 2);
                SetControlBounds(picHeroLogo, logoX, logoY, logoWidth, logoHeight);
                SetControlBounds(lblHeroLogoSub, 8, logoY + logoHeight + 6, Math.Max(100, panelHeroLogo.ClientSize.Width - 16), Math.Max(42, panelHeroLogo.ClientSize.Height - (logoY + logoHeight + 14)));
            }

            if (panelHeroText != null)
            {
                int rightPadding = 38;
                int sideX = 30;
                // The text blocks start 30 pixels in and end 38 from the right edge, with a width
                // of at least 320 even when the panel is narrower.
                int textWidth = Math.Max(320, panelHeroText.ClientSize.Width - sideX - rightPadding);
                int aligned = sideX;
                SetControlBounds(lblSystemName, aligned, 6, textWidth, 50);
                int greetingWidth = Math.Min(455, textWidth);
                // The greeting strip is at most 455 wide and is pushed against the right edge,
                // never left of sideX.
                int greetingX = Math.Max(sideX, panelHeroText.ClientSize.Width - greetingWidth - rightPadding);
                SetControlBounds(flowGreeting, greetingX, 62, greetingWidth, 36);
                SetControlBounds(lblCurrentUser, aligned, 99, textWidth, 31);
                SetControlBounds(lblSystemDescription, aligned, 134, textWidth, Math.Max(72, panelHeroText.ClientSize.Height - 142));
                // ApplyGreetingLayout sets flowGreeting's bounds again with its own edge gap and
                // minimum width, so its values are the ones that remain.
                ApplyGreetingLayout();
            }
        }

        private void LayoutCompanyCard()
        {
            if (cardCompanyInfo == null) return;

            int w = cardCompanyInfo.ClientSize.Width;
            int h = cardCompanyInfo.ClientSize.Height;
            // The header icon sits 56 pixels from the right edge with the 170-wide title just to
            // its left, and neither goes left of 18 and 22.
            int headerRight = Math.Max(22, w - 56);
            int titleW = 170;
            SetControlBounds(lblInfoTitleIcon, headerRight, 12, 28, 28);
            SetControlBounds(lblInfoTitle, Math.Max(18, headerRight - titleW - 6), 12, titleW, 30);

            int startX = 24;
            int startY = 55;
            int rowsW = Math.Max(240, w - 54);
            int rowsH = Math.Max(150, h - 74);
            SetControlBounds(pnlCompanyRows, startX, startY, rowsW, rowsH);
            // Six rows 30 pixels apart, starting 8 pixels into pnlCompanyRows.
            LayoutInfoRow(lblInfoCompany, lblInfoCompanyIcon, 8);
            LayoutInfoRow(lblInfoAddress, lblInfoAddressIcon, 38);
            LayoutInfoRow(lblInfoPhone, lblInfoPhoneIcon, 68);
            LayoutInfoRow(lblInfoActivity, lblInfoActivityIcon, 98);
            LayoutInfoRow(lblInfoEmail, lblInfoEmailIcon, 128);
            LayoutInfoRow(lblInfoCurrency, lblInfoCurrencyIcon, 158);
        }

        /// <summary>
        /// Puts the icon at the right edge of the rows panel and lets the text fill the space to
        /// its left. With a 300-wide panel, the icon is at x 268 and the text is 254 wide.
        /// </summary>
        private void LayoutInfoRow(LabelControl textLabel, LabelControl iconLabel, int rowY)
        {
            if (pnlCompanyRows == null) return;
            int iconW = 26;
            int iconX = Math.Max(8, pnlCompanyRows.ClientSize.Width - iconW - 6);
            int textX = 8;
            int textW = Math.Max(80, iconX - textX - 6);
            SetControlBounds(iconLabel, iconX, rowY, iconW, 24);
            SetControlBounds(textLabel, textX, rowY, textW, 24);
        }

        private void LayoutClockCard()
        {
            if (cardClock == null) return;

            int w = cardClock.ClientSize.Width;
            int h = cardClock.ClientSize.Height;
            // The title icon is pinned 54 from the right edge and the centered blocks keep 24
            // pixels on each side with a width of at least 220.
            int rightX = Math.Max(22, w - 54);
            int titleW = 160;
            int centerX = 24;
            int centerW = Math.Max(220, w - 48);
            SetControlBounds(lblClockTitleIcon, rightX, 12, 28, 28);
            SetControlBounds(lblClockTitle, Math.Max(18, rightX - titleW - 6), 7, titleW, 38);
            SetControlBounds(separatorClockTop, centerX, 48, centerW, 18);
            SetControlBounds(lblDate, centerX, 92, centerW, 30);
            SetControlBounds(lblTime, centerX, 130, centerW, 42);
            // The bottom separator and hint follow the bottom edge but never rise above y 178 and
            // 200. With a 300-high card they land at 212 and 238.
            SetControlBounds(separatorClockBottom, centerX, Math.Max(178, h - 88), centerW, 18);
            SetControlBounds(lblClockHint, centerX, Math.Max(200, h - 62), centerW, 48);
        }

        private void LayoutQuickAccessCard()
        {
            if (cardQuickAccess == null) return;

            int w = cardQuickAccess.ClientSize.Width;
            int h = cardQuickAccess.ClientSize.Height;
            int rightX = Math.Max(22, w - 54);
            int titleW = 130;
            int qTitleX = Math.Max(18, rightX - titleW - 6);
            int subtitleX = 34;
            // The subtitle takes the space left of the title, at least 160 wide, and the
            // quick-cards panel fills the card below y 60.
            int subtitleW = Math.Max(160, qTitleX - subtitleX - 14);
            SetControlBounds(lblQuickTitleIcon, rightX, 10, 28, 28);
            SetControlBounds(lblQuickTitle, qTitleX, 9, titleW, 30);
            SetControlBounds(lblQuickSubtitle, subtitleX, 11, subtitleW, 30);
            SetControlBounds(pnlQuickCards, 34, 60, Math.Max(240, w - 68), Math.Max(92, h - 74));
        }

        private void LayoutQuickCards()
        {
            LayoutQuickCard(cardQuick01, lblQuick01Icon, lblQuick01Caption);
            LayoutQuickCard(cardQuick02, lblQuick02Icon, lblQuick02Caption);
            LayoutQuickCard(cardQuick03, lblQuick03Icon, lblQuick03Caption);
            LayoutQuickCard(cardQuick04, lblQuick04Icon, lblQuick04Caption);
            LayoutQuickCard(cardQuick05, lblQuick05Icon, lblQuick05Caption);
            LayoutQuickCard(cardQuick06, lblQuick06Icon, lblQuick06Caption);
        }

        /// <summary>
        /// Centers the icon and caption block vertically in a card treated as at least 40 by 70. A
        /// 120 by 110 card gets a 104-wide icon 55 high at y 10, and a caption at y 69, capped at
        /// the card height minus 32.
        /// </summary>
        private void LayoutQuickCard(Control card, LabelControl icon, LabelControl caption)
        {
            if (card == null)
            {
                return;
            }

            int cardW = Math.Max(40, card.ClientSize.Width);
            int cardH = Math.Max(70, card.ClientSize.Height);
            int iconSide = 8;
            int iconWidth = Math.Max(WELCOME_CONTENT_PADDING, cardW - (iconSide * 2));
            int iconH = Math.Max(42, Math.Min(60, cardH - 55));
            int iconY = Math.Max(8, (cardH - iconH - 35) / 2);
            SetControlBounds(icon, iconSide, iconY, iconWidth, iconH);
            SetControlBounds(caption, iconSide, Math.Min(cardH - 32, iconY + iconH + 4), iconWidth, 28);
        }

        /// <summary>
        /// Sizes are kept at 1 pixel or more. Unchanged bounds are not set again, which avoids
        /// Resize events that would start another layout pass.
        /// </summary>
        private void SetControlBounds(Control control, int x, int y, int width, int height)
        {
            if (control == null)
            {
                return;
            }

            width = Math.Max(1, width);
            height = Math.Max(1, height);
            if (control.Left == x && control.Top == y && control.Width == width && control.Height == height)
            {
                return;
            }

            control.SetBounds(x, y, width, height);
        }

        /// <summary>
        /// Clicks on the card go to RaiseQuickActionRequested, while clicks on its icon and caption
        /// go to OnQuickActionClicked.
        /// </summary>
        private void BindQuickCardClick(Control card, LabelControl icon, LabelControl caption)
        {
            if (card == null) return;
            card.Cursor = Cursors.Hand;
            card.Click -= RaiseQuickActionRequested;
            card.Click += RaiseQuickActionRequested;

            if (icon != null)
            {
                icon.Cursor = Cursors.Hand;
                icon.Click -= OnQuickActionClicked;
                icon.Click += OnQuickActionClicked;
            }

            if (caption != null)
            {
                caption.Cursor = Cursors.Hand;
                caption.Click -= OnQuickActionClicked;
                caption.Click += OnQuickActionClicked;
            }
        }

        private void ApplyTheme()
        {
            this.BackColor = Color.FromArgb(246, 247, 251);
            panelMain.BackColor = Color.FromArgb(246, 247, 251);
            ApplyCardStyle(cardHero, Color.FromArgb(252, 253, 255));
            ApplyCardStyle(cardCompanyInfo, Color.White);
            ApplyCardStyle(cardClock, Color.White);
            ApplyCardStyle(cardQuickAccess, Color.White);

            StyleBoldLabel(lblSystemName, 24F, Color.FromArgb(15, 23, 42));
            StyleLabel(lblGreeting, 12.5F, FontStyle.Bold, Color.FromArgb(92, 111, 255), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblSunIcon, 16F, FontStyle.Regular, Color.FromArgb(245, 158, 11), Localization2.UiStrings.QuranDisplayFont());
            // Called right after the greeting and sun labels get their fonts, so their fixed sizes
            // and alignment are applied on top.
            ApplyGreetingLayout();
            StyleLabel(lblCurrentUser, 12.5F, FontStyle.Bold, Color.FromArgb(59, 130, 246), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblSystemDescription, 10.5F, FontStyle.Bold, Color.FromArgb(63, 76, 105), Localization2.UiStrings.DefaultFontFamily());

            StyleTitleWithIcon(lblInfoTitle, lblInfoTitleIcon);
            StyleTitleWithIcon(lblClockTitle, lblClockTitleIcon);
            StyleTitleWithIcon(lblQuickTitle, lblQuickTitleIcon);

            StyleLabel(lblInfoCompany, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblInfoActivity, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblInfoAddress, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblInfoPhone, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblInfoEmail, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblInfoCurrency, 9.5F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleIconLabel(lblInfoCompanyIcon);
            StyleIconLabel(lblInfoActivityIcon);
            StyleIconLabel(lblInfoAddressIcon);
            StyleIconLabel(lblInfoPhoneIcon);
            StyleIconLabel(lblInfoEmailIcon);
            StyleIconLabel(lblInfoCurrencyIcon);

            StyleLabel(lblDate, 11F, FontStyle.Bold, Color.FromArgb(31, 41, 55), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblTime, 19F, FontStyle.Bold, Color.FromArgb(15, 23, 42), Localization2.UiStrings.NumberFont());
            StyleLabel(lblClockHint, 9F, FontStyle.Regular, Color.FromArgb(100, 116, 139), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(lblQuickSubtitle, 9.5F, FontStyle.Regular, Color.FromArgb(100, 116, 139), Localization2.UiStrings.DefaultFontFamily());

            StyleQuickCard(cardQuick01, lblQuick01Icon, lblQuick01Caption);
            StyleQuickCard(cardQuick02, lblQuick02Icon, lblQuick02Caption);
            StyleQuickCard(cardQuick03, lblQuick03Icon, lblQuick03Caption);
            StyleQuickCard(cardQuick04, lblQuick04Icon, lblQuick04Caption);
            StyleQuickCard(cardQuick05, lblQuick05Icon, lblQuick05Caption);
            StyleQuickCard(cardQuick06, lblQuick06Icon, lblQuick06Caption);
        }

        private void ApplyCardStyle(Control card, Color backColor)
        {
            if (card == null) return;
            card.BackColor = backColor;
            card.Padding = new Padding(18);
        }

        /// <summary>
        /// Computes the greeting strip's width and place in the hero text panel and fixes the sizes
        /// of its two labels. With a 600-wide panel, the strip is 455 wide at x 112 and the
        /// greeting label is 395 wide.
        /// </summary>
        private void ApplyGreetingLayout()
        {
            try
            {
                int greetingWidth = 455;
                if (flowGreeting != null)
                {
                    int edgeGap = 33;
                    int maxGreetingWidth = panelHeroText == null ? 455 : Math.Max(220, panelHeroText.ClientSize.Width - 66);
                    greetingWidth = Math.Min(455, maxGreetingWidth);
                    int greetingX = panelHeroText == null ? 190 : Math.Max(WELCOME_CONTENT_PADDING, panelHeroText.ClientSize.Width - greetingWidth - edgeGap);
                    flowGreeting.Location = new Point(greetingX, 62);
                    flowGreeting.Size = new Size(greetingWidth, 36);
                    // Right-to-left flow without wrapping keeps the sun icon and greeting on one
                    // line.
                    flowGreeting.FlowDirection = FlowDirection.RightToLeft;
                    flowGreeting.WrapContents = false;
                }

                if (lblSunIcon != null)
                {
                    // AutoSizeMode None lets the fixed sizes set here hold instead of being
                    // replaced by text-based sizing.
                    lblSunIcon.AutoSizeMode = LabelAutoSizeMode.None;
                    lblSunIcon.Size = new Size(34, 30);
                    lblSunIcon.Margin = new Padding(3, 3, 4, 3);
                    lblSunIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                    lblSunIcon.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                }

                if (lblGreeting != null)
                {
                    lblGreeting.AutoSizeMode = LabelAutoSizeMode.None;
                    lblGreeting.Size = new Size(Math.Max(150, greetingWidth - 60), 30);
                    lblGreeting.Margin = new Padding(0, 3, 3, 3);
                    lblGreeting.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                    lblGreeting.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                }
            }
            catch
            {
                // تنسيق النص لا يجب أن يوقف رسم الشاشة.
            }
        }

        private void StyleBoldLabel(LabelControl label, float size, Color color)
        {
            StyleLabel(label, size, FontStyle.Bold, color, Localization2.UiStrings.DefaultFontFamily());
        }

        private void StyleTitleWithIcon(LabelControl title, LabelControl icon)
        {
            StyleLabel(title, 12F, FontStyle.Bold, Color.FromArgb(15, 23, 42), Localization2.UiStrings.DefaultFontFamily());
            StyleLabel(icon, 14F, FontStyle.Bold, Color.FromArgb(59, 130, 246), Localization2.UiStrings.QuranDisplayFont());
        }

        /// <summary>
        /// Every call in this class passes a font family, so the default is not used here.
        /// DevExpress applies the font, color and alignment values only when their Use options are
        /// turned on.
        /// </summary>
        private void StyleLabel(LabelControl label, float size, FontStyle style, Color color, string fontFamily = "Cairo")
        {
            if (label == null) return;
            label.Appearance.Font = new Font(fontFamily, size, style);
            label.Appearance.ForeColor = color;
            label.Appearance.Options.UseFont = true;
            label.Appearance.Options.UseForeColor = true;
            label.Appearance.Options.UseTextOptions = true;
            label.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            label.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        }

        private void StyleIconLabel(LabelControl label)
        {
            if (label == null) return;
            label.Appearance.Font = new Font(Localization2.UiStrings.QuranDisplayFont(), 13F, FontStyle.Regular);
            label.Appearance.ForeColor = Color.FromArgb(59, 130, 246);
            label.Appearance.Options.UseFont = true;
            label.Appearance.Options.UseForeColor = true;
            label.Appearance.Options.UseTextOptions = true;
            label.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            label.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        }

        private void StyleQuickCard(Control card, LabelControl icon, LabelControl caption)
        {
            if (card != null)
            {
                card.BackColor = Color.White;
                card.Padding = new Padding(8);
                card.Cursor = Cursors.Hand;
            }

            if (icon != null)
            {
                icon.Appearance.Font = new Font(Localization2.UiStrings.QuranDisplayFont(), 27F, FontStyle.Regular);
                icon.Appearance.ForeColor = Color.FromArgb(59, 130, 246);
                icon.Appearance.Options.UseFont = true;
                icon.Appearance.Options.UseForeColor = true;
                icon.Appearance.Options.UseTextOptions = true;
                icon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                icon.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            }

            if (caption != null)
            {
                caption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.5F, FontStyle.Bold);
                caption.Appearance.ForeColor = Color.FromArgb(30, 64, 175);
                caption.Appearance.Options.UseFont = true;
                caption.Appearance.Options.UseForeColor = true;
                caption.Appearance.Options.UseTextOptions = true;
                caption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                caption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            }
        }
    }
}
