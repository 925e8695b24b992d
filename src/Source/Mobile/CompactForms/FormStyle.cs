/*
 * Holds UI settings that the form code shares. These are the physical keys that count as Enter and
 * Escape, kiosk mode, resource ids re-exported from the app's Resource class, and the current
 * style with its colours, fonts and drawable ids. FormStack.Attach compares NormalFont with
 * DefaultNormalFont to decide whether to resize form text.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Alnotor.CompactForms
{
    public static class FormOptions
    {
        public static bool Kiosk { get; set; }
        /// <summary>
        /// MainActivity.RemapKey turns the key set here into Enter before any form sees it, and
        /// EscapeKey is handled the same way.
        /// </summary>
        public static Keycode EnterKey { get; set; } = Keycode.Enter;
        public static Keycode EscapeKey { get; set; } = Keycode.Escape;
    }

    public static class Resource
    {
        public static class Drawable
        {
            /// <summary>
            /// These are compile-time constants copied from the app's resource class.
            /// </summary>
            public const int ic_add_white_36dp = Alnotor.Warehouse.Compact.Resource.Drawable.ic_add_white_36dp;
            public const int ico_incoming = Alnotor.Warehouse.Compact.Resource.Drawable.ico_incoming;
        }

        public static class Id
        {
            public const int nav_change_database = Alnotor.Warehouse.Compact.Resource.Id.nav_change_database;
            public const int nav_check_updates = Alnotor.Warehouse.Compact.Resource.Id.nav_check_updates;
            public const int nav_exit = Alnotor.Warehouse.Compact.Resource.Id.nav_exit;
        }
    }

    public class Font
    {
        public Font(string name, float size, TypefaceStyle style) : this(name, size, ComplexUnitType.Sp, style, false)
        {
        }

        /// <summary>
        /// Only the size is kept; FormStack.Attach applies it in sp.
        /// </summary>
        public Font(string name, float size, ComplexUnitType unit, TypefaceStyle style, bool underline)
        {
            Size = size;
        }

        public float Size { get; }
    }

    public class FormStyle
    {
        public FormStyle(Resources resources)
        {
        }

        /// <summary>
        /// Stays null until set, and FormStack.Attach skips font resizing while it is null.
        /// </summary>
        public static FormStyle CurrentStyle { get; set; }

        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Font DefaultListFont { get; set; }
        public Font DefaultNormalFont { get; set; }
        public Font DefaultBiggerFont { get; set; }
        public Font DefaultLargeFont { get; set; }
        public Font ListFont { get; set; }
        public Font NormalFont { get; set; }
        public Font BiggerFont { get; set; }
        public Font LargeFont { get; set; }
        public int ButtonBackgroundResId { get; set; }
        public int FlatButtonGreenBackgroundResId { get; set; }
        public int FlatButtonBlueBackgroundResId { get; set; }
        public int FlatButtonGreyBackgroundResId { get; set; }
        public int SlideDownAnimationResId { get; set; }
        public int SlideUpAnimationResId { get; set; }
        public int CheckBoxButtonResId { get; set; }
        public int ListItemSelected { get; set; }
        public int ToggleButton { get; set; }
        public int CollapseExpandResId { get; set; }
    }
}
