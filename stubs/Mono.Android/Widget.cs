// Stand-in: Android.Widget, Android.Graphics, Android.Graphics.Drawables (not the real Android bindings).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal, Vertical
    }

    public enum ToastLength
    {
        Short, Long
    }

    public enum LayoutRules
    {
        Above = 2, AlignParentLeft = 9, AlignParentRight = 11, AlignParentBottom = 12
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }

        public Orientation Orientation { get; set; }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            /// <summary>
            /// The weight argument is dropped in this stub, whereas Android's
            /// LinearLayout.LayoutParams keeps it for sharing spare space.
            /// </summary>
            public LayoutParams(int width, int height, float weight = 0) : base(width, height) { }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        internal override void Render(Screen s)
        {
            foreach (var c in Children.OrderBy(c => (c.LayoutParameters as LayoutParams)?.Rules.Contains(LayoutRules.AlignParentBottom) == true))
            {
                s.View(c);
            }
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            internal readonly List<LayoutRules> Rules = new List<LayoutRules>();

            public LayoutParams(int width, int height) : base(width, height) { }
            public void AddRule(LayoutRules verb) => Rules.Add(verb);
            /// <summary>
            /// The subject view id is ignored here, unlike Android, which places the view relative
            /// to that anchor.
            /// </summary>
            public void AddRule(LayoutRules verb, int subject) => Rules.Add(verb);
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; } = "";
        public string Hint { get; set; }
        public InputTypes InputType { get; set; }
        public float TextSize { get; private set; }
        /// <summary>
        /// The unit is ignored in this stub; Android converts the size according to the unit.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
        internal void Set(string text, string hint) => (Text, Hint) = (text ?? "", hint);

        internal override void Render(Screen s)
        {
            var size = TextSize > 0 ? $" ({TextSize}sp)" : "";
            if (Clickable)
            {
                s.Tap(Text.Replace('\n', ' '), PerformClick, size);
                return;
            }
            foreach (var line in Text.Split('\n').Where(l => l.Trim() != ""))
            {
                s.Line(line + size);
            }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) => Clickable = true;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }

        internal override bool DispatchKeyEvent(KeyEvent e)
        {
            if (e.KeyCode == Keycode.Del)
            {
                Text = e.Action == KeyEventActions.Down && Text.Length > 0 ? Text.Substring(0, Text.Length - 1) : Text;
            }
            else if (e.UnicodeChar > 0 && e.Action == KeyEventActions.Down)
            {
                Text += (char)e.UnicodeChar;
            }
            return e.KeyCode == Keycode.Del || e.UnicodeChar > 0;
        }

        internal override void Render(Screen s) => s.Edit(this, $"<{Hint}: {(InputType.HasFlag(InputTypes.TextVariationPassword) ? new string('*', Text.Length) : Text)}>");
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        /// <summary>
        /// Both image setters do nothing here, unlike Android's ImageView, which displays the
        /// image.
        /// </summary>
        public void SetImageResource(int resId) { }
        public void SetImageDrawable(Drawable drawable) { }

        internal override void Render(Screen s)
        {
            if (Clickable && !string.IsNullOrEmpty(ContentDescription))
            {
                s.Tap(ContentDescription, PerformClick);
            }
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) => Clickable = true;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }

        public bool Indeterminate { get; set; }
        public int Progress { get; set; }
        public int Max { get; set; }
    }

    public class Toast : Java.Lang.Object
    {
        string text;

        /// <summary>
        /// Context and duration are ignored in this stub.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() => Device.Toast(text);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        /// <summary>
        /// The components are discarded, so every Color is alike here, unlike Android's Color.
        /// </summary>
        public Color(int r, int g, int b) { }
        public static Color White => new Color(255, 255, 255);
        public static Color Black => new Color(0, 0, 0);
    }

    public enum TypefaceStyle
    {
        Normal, Bold
    }

    public class Bitmap : Java.Lang.Object
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap { Width = dstWidth, Height = dstHeight };
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The options are ignored in this stub, whereas Android reads InScaled to decide on
        /// density scaling.
        /// </summary>
        public static Bitmap DecodeResource(Resources res, int id, Options opts) => DecodeFile(Res.File("drawable", id, ".png"));

        public static Bitmap DecodeFile(string pathName)
        {
            var b = File.Exists(pathName) ? File.ReadAllBytes(pathName) : new byte[0];
            int be(int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
            return b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' ? Bitmap.CreateScaledBitmap(null, be(16), be(20), false) : b.Length > 2 ? Bitmap.CreateScaledBitmap(null, 1, 1, false) : null;
        }

        public class Options : Java.Lang.Object
        {
            public bool InScaled { get; set; } = true;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { }
    }
}
