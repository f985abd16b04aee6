// Stands in for DevExpress.XtraTab and DevExpress.XtraTabbedMdi (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraTab
{
    public enum TabHeaderLocation { Top, Bottom, Left, Right }
    [Flags] public enum TabButtons { None = 0, Prev = 1, Next = 2, Close = 4, Default = 8 }
    public enum TabButtonShowMode { Default, Always, Never, WhenNeeded }
    public enum ClosePageButtonShowMode { Default, InActiveTabPageHeader, InAllTabPageHeaders, InActiveTabPageAndTabControlHeader, InAllTabPagesAndTabControlHeader, InTabControlHeader, InActiveTabPageHeaderAndOnMouseHover }

    public class PageAppearance
    {
        public AppearanceObject Header { get; } = new AppearanceObject();
        public AppearanceObject HeaderActive { get; } = new AppearanceObject();
        public AppearanceObject PageClient { get; } = new AppearanceObject();
    }

    public class XtraTabPage : TabPage
    {
        public XtraTabPage() { }
        public XtraTabPage(string text) : base(text) { }
        public PageAppearance Appearance { get; } = new PageAppearance();
        public bool PageEnabled { get => Enabled; set => Enabled = value; }
        /// <summary>
        /// ShowCloseButton and Tooltip are only stored, so no close button or tooltip appears,
        /// unlike DevExpress.
        /// </summary>
        public DefaultBoolean ShowCloseButton { get; set; }
        public string Tooltip { get; set; }
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
    }

    public class TabPageChangedEventArgs : EventArgs
    {
        public TabPageChangedEventArgs(XtraTabPage prevPage, XtraTabPage page) { PrevPage = prevPage; Page = page; }
        public XtraTabPage PrevPage { get; }
        public XtraTabPage Page { get; }
    }
    public delegate void TabPageChangedEventHandler(object sender, TabPageChangedEventArgs e);

    public class XtraTabControl : TabControl, ISupportInitialize
    {
        XtraTabPage prev;
        public XtraTabControl()
        {
            SelectedIndexChanged += (s, e) => { var cur = SelectedTabPage; SelectedPageChanged?.Invoke(this, new TabPageChangedEventArgs(prev, cur)); prev = cur; };
        }
        public XtraTabPage SelectedTabPage { get => SelectedTab as XtraTabPage; set => SelectedTab = value; }
        public PageAppearance AppearancePage { get; } = new PageAppearance();
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public TabHeaderLocation HeaderLocation { get => (TabHeaderLocation)(int)Alignment; set => Alignment = (TabAlignment)(int)value; }
        /// <summary>
        /// These button settings are only stored, so no close or navigation buttons are drawn in
        /// the headers, unlike DevExpress.
        /// </summary>
        public ClosePageButtonShowMode ClosePageButtonShowMode { get; set; }
        public TabButtons HeaderButtons { get; set; }
        public TabButtonShowMode HeaderButtonsShowMode { get; set; }
        public event TabPageChangedEventHandler SelectedPageChanged;
        public void BeginInit() { }
        public void EndInit() { prev = SelectedTabPage; }
    }
}

namespace DevExpress.XtraTabbedMdi
{
    using DevExpress.XtraTab;

    public class XtraMdiTabPage
    {
        public XtraMdiTabPage(Form child) { MdiChild = child; Text = child.Text; }
        public Form MdiChild { get; }
        public string Text { get => MdiChild.Text; set => MdiChild.Text = value; }
        public DefaultBoolean ShowCloseButton { get; set; }
        public PageAppearance Appearance { get; } = new PageAppearance();
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
    }

    public class MdiTabPageEventArgs : EventArgs
    {
        public MdiTabPageEventArgs(XtraMdiTabPage page) { Page = page; }
        public XtraMdiTabPage Page { get; }
    }
    public delegate void MdiTabPageEventHandler(object sender, MdiTabPageEventArgs e);

    // Keeps one page per MDI child of its parent form; the children stay plain MDI windows.
    public class XtraTabbedMdiManager : Component, ISupportInitialize
    {
        Form parent;
        public XtraTabbedMdiManager() { }
        public XtraTabbedMdiManager(IContainer container) { container?.Add(this); }
        public List<XtraMdiTabPage> Pages { get; } = new List<XtraMdiTabPage>();
        public Form MdiParent
        {
            get => parent;
            set
            {
                if (parent != null) parent.MdiChildActivate -= OnChildActivate;
                parent = value;
                if (parent != null) parent.MdiChildActivate += OnChildActivate;
            }
        }
        public PageAppearance AppearancePage { get; } = new PageAppearance();
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public ClosePageButtonShowMode ClosePageButtonShowMode { get; set; }
        public TabHeaderLocation HeaderLocation { get; set; }
        /// <summary>
        /// HeaderLocation and RightToLeftLayout are only stored and change no layout, unlike
        /// DevExpress.
        /// </summary>
        public DefaultBoolean RightToLeftLayout { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        public event MdiTabPageEventHandler PageAdded;
        public event MdiTabPageEventHandler PageRemoved;
        public event EventHandler SelectedPageChanged;
        /// <summary>
        /// A page is created only when a child is first activated, not when it is opened, unlike
        /// DevExpress.
        /// </summary>
        void OnChildActivate(object sender, EventArgs e)
        {
            var child = parent.ActiveMdiChild;
            if (child != null && !Pages.Any(p => p.MdiChild == child))
            {
                var page = new XtraMdiTabPage(child);
                Pages.Add(page);
                child.FormClosed += (s, x) => { Pages.Remove(page); PageRemoved?.Invoke(this, new MdiTabPageEventArgs(page)); };
                PageAdded?.Invoke(this, new MdiTabPageEventArgs(page));
            }
            SelectedPageChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
