// Stand-in: Android.Views (views, keys, menus, inflater, window) and Android.Views.Animations (not the real Android bindings).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Util;
using Android.Views.Animations;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0, Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        Start = 0x800003
    }

    public interface IViewParent
    {
    }

    public class View : Java.Lang.Object
    {
        EventHandler click;

        public View(Context context) => Context = context;
        public Context Context { get; }
        public int Id { get; set; } = -1;
        public ViewStates Visibility { get; set; }
        public IViewParent Parent { get; internal set; }
        public string ContentDescription { get; set; }
        public bool Clickable { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Animation Animation { get; private set; }
        internal virtual View[] Children => new View[0];
        internal bool IsShown => Visibility == ViewStates.Visible && (Parent as View)?.IsShown != false;

        public event EventHandler Click
        {
            add
            {
                click += value;
                Clickable = true;
            }
            remove => click -= value;
        }

        internal void PerformClick() => click?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// This and the next three methods do nothing in this stub, while Android changes the
        /// background, padding, inset handling or redraw state.
        /// </summary>
        public void SetBackgroundColor(Color color) { }
        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetFitsSystemWindows(bool fit) { }
        public void Invalidate() { }
        public bool Post(Action action) => new OS.Handler().Post(action);
        /// <summary>
        /// The animation is only stored so it can be read back, while Android also starts running
        /// it on the view.
        /// </summary>
        public void StartAnimation(Animation animation) => Animation = animation;
        public void ClearAnimation() => Animation = null;
        public View FindViewById(int id) => Id == id ? this : Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        /// <summary>
        /// Always reports success here, while Android returns false when the view cannot take
        /// focus.
        /// </summary>
        public bool RequestFocus()
        {
            Device.Focus = Device.Focused(this) ?? this;
            return true;
        }

        internal virtual bool DispatchKeyEvent(KeyEvent e) => false;
        internal virtual void Render(Screen s) { }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        internal override View[] Children
        {
            get
            {
                lock (children)
                {
                    return children.ToArray();
                }
            }
        }

        public void AddView(View child) => AddView(child, -1, child.LayoutParameters);
        public void AddView(View child, LayoutParams p) => AddView(child, -1, p);

        public void AddView(View child, int index, LayoutParams p)
        {
            if (child.Parent != null)
            {
                throw new Java.Lang.Throwable("IllegalStateException: The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            lock (children)
            {
                children.Insert(index < 0 ? children.Count : index, child);
            }
            (child.Parent, child.LayoutParameters) = (this, p ?? child.LayoutParameters);
        }

        public void RemoveView(View view)
        {
            lock (children)
            {
                if (children.Remove(view))
                {
                    view.Parent = null;
                }
            }
        }

        public void RemoveAllViews() => Array.ForEach(Children, RemoveView);
        public int ChildCount => Children.Length;
        public View GetChildAt(int index) => Children[index];

        internal override void Render(Screen s)
        {
            foreach (var c in Children)
            {
                s.View(c);
            }
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;

            /// <summary>
            /// Width and height are dropped in this stub, while Android keeps them in the Width and
            /// Height fields.
            /// </summary>
            public LayoutParams(int width, int height) { }
        }
    }

    public enum KeyEventActions
    {
        Down, Up
    }

    public enum Keycode
    {
        Unknown, Back = 4, Num0 = 7, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9, Star, Pound, DpadUp, DpadDown, DpadLeft,
        DpadRight, DpadCenter, A = 29, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Comma, Period,
        Tab = 61, Space, Enter = 66, Del, Minus = 69, Escape = 111, F1 = 131, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(long downTime, long eventTime, KeyEventActions action, Keycode code, int repeat)
        {
            (DownTime, EventTime, Action, KeyCode, RepeatCount) = (downTime, eventTime, action, code, repeat);
        }

        public long DownTime { get; }
        public long EventTime { get; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public int RepeatCount { get; }
        /// <summary>
        /// Always false here, while Android reports whether the key event was cancelled.
        /// </summary>
        public bool IsCanceled => false;

        /// <summary>
        /// Only letters, digits and a few symbols are mapped, always lowercase, while Android uses
        /// the key character map and the meta state, so Shift gives capitals.
        /// </summary>
        public int UnicodeChar => KeyCode switch
        {
            >= Keycode.A and <= Keycode.Z => 'a' + (KeyCode - Keycode.A),
            >= Keycode.Num0 and <= Keycode.Num9 => '0' + (KeyCode - Keycode.Num0),
            Keycode.Star => '*', Keycode.Pound => '#', Keycode.Comma => ',', Keycode.Period => '.', Keycode.Space => ' ', Keycode.Minus => '-',
            _ => 0
        };
    }

    public class MotionEvent : Java.Lang.Object
    {
    }

    [Flags]
    public enum ShowAsAction
    {
        Always = 2
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        int GroupId { get; }
        int Order { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        Drawable Icon { get; }
        bool IsVisible { get; }
        bool HasSubMenu { get; }
        IMenuItem SetIcon(Drawable icon);
        IMenuItem SetVisible(bool visible);
        void SetShowAsAction(ShowAsAction actionEnum);
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, Java.Lang.ICharSequence title);
        int Size();
        IMenuItem GetItem(int index);
    }

    sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal string Title;

        public int ItemId { get; set; }
        public int GroupId { get; set; }
        public int Order { get; set; }
        public Java.Lang.ICharSequence TitleFormatted => new Java.Lang.String(Title);
        public Drawable Icon { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool HasSubMenu => false;

        public IMenuItem SetIcon(Drawable icon)
        {
            Icon = icon;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public void SetShowAsAction(ShowAsAction actionEnum) { }
    }

    sealed class Menu : Java.Lang.Object, IMenu
    {
        readonly List<MenuItem> items = new List<MenuItem>();

        MenuItem[] Items
        {
            get
            {
                lock (items)
                {
                    return items.ToArray();
                }
            }
        }

        public IMenuItem Add(int groupId, int itemId, int order, Java.Lang.ICharSequence title) => Add(groupId, itemId, order, title?.ToString());

        internal IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem { GroupId = groupId, ItemId = itemId, Order = order, Title = title };
            lock (items)
            {
                items.Add(item);
            }
            return item;
        }

        public int Size() => items.Count;
        public IMenuItem GetItem(int index) => Items[index];

        internal void Render(Screen s, Action<IMenuItem> click)
        {
            foreach (var i in Items.Where(i => i.IsVisible && !string.IsNullOrEmpty(i.Title)).OrderBy(i => i.Order))
            {
                s.Tap(i.Title, () => click(i));
            }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        readonly Context context;

        LayoutInflater(Context context) => this.context = context;
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        static string Attr(XElement e, string name) => (string)e.Attribute(A + name);
        static int Id(string id) => id == null ? -1 : Res.Find("id", id.Substring(id.IndexOf('/') + 1));

        public View Inflate(int resource, ViewGroup root)
        {
            var v = Build(XElement.Load(Res.File("layout", resource)));
            root?.AddView(v);
            return root ?? v;
        }

        View Build(XElement e)
        {
            var v = (View)Activator.CreateInstance(Device.ViewType(e.Name.LocalName), context);
            v.Id = Id(Attr(e, "id"));
            (v as TextView)?.Set(Attr(e, "text"), Attr(e, "hint"));
            if (v is LinearLayout l)
            {
                l.Orientation = Attr(e, "orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
            }
            v.Clickable |= Attr(e, "clickable") == "true";
            foreach (var c in e.Elements())
            {
                ((ViewGroup)v).AddView(Build(c));
            }
            return v;
        }

        /// <summary>
        /// Only each item's id and title are read, while Android's MenuInflater also applies order,
        /// group, icon and the other item attributes.
        /// </summary>
        internal static void InflateMenu(int menuRes, IMenu menu)
        {
            foreach (var e in XElement.Load(Res.File("menu", menuRes)).Descendants("item"))
            {
                ((Menu)menu).Add(0, Id(Attr(e, "id")), 0, Attr(e, "title"));
            }
        }
    }

    [Flags]
    public enum SoftInput
    {
        StateAlwaysHidden = 3, AdjustPan = 0x20
    }

    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing in this stub, while Android applies the mode to the window's soft keyboard.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode) { }
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(DisplayMetrics outMetrics) => (outMetrics.WidthPixels, outMetrics.HeightPixels) = (Device.Width, Device.Height);
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
        public const int Infinite = -1;
        public long Duration { get; set; }
        public int RepeatCount { get; set; }
    }

    public class RotateAnimation : Animation
    {
        /// <summary>
        /// The angles are ignored here, while Android's RotateAnimation stores them and rotates
        /// between them.
        /// </summary>
        public RotateAnimation(float fromDegrees, float toDegrees) { }
    }
}
