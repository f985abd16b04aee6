global using MelroliaAppIcon = RalveDor.Models.DaqiqAppIcon;
using System;
using System.Drawing;

namespace RalveDor.Models
{
    /// <summary>
    /// أيقونة تطبيق واحدة تُطبّق على نوافذ الواجهة — WinForms (Form.Icon) وWPF (Window.Icon).
    /// مُستخرَجة من ملف التنفيذ نفسه.
    /// </summary>
    public static class DaqiqAppIcon
    {
        private static readonly object SyncRoot = new object();
        private static System.Drawing.Icon _icon;
        // Held as object: a WPF-typed static field stops the whole class loading where WPF is absent
        // (Mono), and the WinForms sign-in takes its icon from GetIcon of this class.
        private static object _wpfIcon;

        /// <summary>أيقونة التطبيق نفسها — null إن تعذّر استخراجها.</summary>
        public static System.Drawing.Icon GetIcon()
        {
            // One lock guards both cached icons. A failed extraction leaves _icon null, so the
            // next call tries again.
            lock (SyncRoot)
            {
                if (_icon != null)
                {
                    return _icon;
                }

                try
                {
                    _icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                }
                catch (System.IO.IOException)
                {
                    _icon = null;
                }
                catch (UnauthorizedAccessException)
                {
                    _icon = null;
                }
                catch (ArgumentException)
                {
                    _icon = null;
                }

                return _icon;
            }
        }

        /// <summary>WinForms: يضبط أيقونة النافذة على أيقونة الملف نفسه — ShowIcon لازم true ليظهر فعلاً في شريط العنوان.</summary>
        public static void Apply(System.Windows.Forms.Form form)
        {
            // Forms that are disposed or being disposed are skipped, so the icon is never assigned
            // to a closing form.
            if (form == null || form.IsDisposed || form.Disposing)
            {
                return;
            }

            System.Drawing.Icon icon = GetIcon();
            if (icon == null)
            {
                return;
            }

            try
            {
                form.Icon = icon;
                // Without ShowIcon the assigned icon does not appear in the title bar.
                form.ShowIcon = true;
            }
            catch (ObjectDisposedException)
            {
                // ignore — النافذة أغلقت بين الفحص والضبط
            }
            catch (InvalidOperationException)
            {
                // ignore
            }
        }

        /// <summary>WPF: يحوّل نفس HIcon المستخرج من ملف التنفيذ إلى ImageSource مجمّد — مشترك بين كل النوافذ، يُنشأ مرة واحدة.</summary>
        public static void Apply(System.Windows.Window window)
        {
            if (window == null)
            {
                return;
            }

            try
            {
                // Monitor locks are re-entrant, so calling GetIcon while holding SyncRoot does not
                // deadlock.
                lock (SyncRoot)
                {
                    if (_wpfIcon == null)
                    {
                        System.Drawing.Icon icon = GetIcon();
                        if (icon == null)
                        {
                            // If the icon is unavailable, the window keeps its default icon and a
                            // later call retries.
                            return;
                        }

                        _wpfIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the single shared ImageSource read-only, so every window
                        // can reuse it, including windows on other dispatcher threads.
                        ((System.Windows.Media.ImageSource)_wpfIcon).Freeze();
                    }
                }

                // Assignment happens outside the lock. Any failure here is swallowed so that
                // opening the window continues.
                window.Icon = (System.Windows.Media.ImageSource)_wpfIcon;
            }
            catch (Exception)
            {
                // ignore — لا يجوز أن يعرقل فتح النافذة نفسها
            }
        }
    }
}
