// Stand-in: AndroidX (AppCompat, DrawerLayout, Core) and Google Material (toolbar, navigation view) bindings (not the real libraries).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace AndroidX.AppCompat.App
{
    using AndroidX.AppCompat.Widget;
    using AndroidX.DrawerLayout.Widget;

    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Toolbar toolbar)
        {
            SupportActionBar = new ActionBar { Bar = toolbar };
            toolbar.Title ??= Title;
            Device.Post(() => OnCreateOptionsMenu(toolbar.Menu));
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        internal Toolbar Bar;

        public string Title
        {
            get => Bar.Title;
            set => Bar.Title = value;
        }

        public bool IsShowing => Bar.Visibility == ViewStates.Visible;
        public void Show() => Bar.Visibility = ViewStates.Visible;
        public void Hide() => Bar.Visibility = ViewStates.Gone;
        /// <summary>
        /// Empty in this stub, so the logo is ignored, whereas AppCompat's ActionBar shows it when
        /// logo display is enabled.
        /// </summary>
        public void SetLogo(Drawable logo) { }
        public void SetDisplayUseLogoEnabled(bool useLogo) { }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object
    {
        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes) => toolbar.Drawer = drawerLayout;
        /// <summary>
        /// Does nothing here; in AndroidX it updates the drawer indicator to match whether the
        /// drawer is open.
        /// </summary>
        public void SyncState() { }
        public void OnConfigurationChanged(Configuration newConfig) { }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        internal DrawerLayout.Widget.DrawerLayout Drawer;

        public Toolbar(Context context) : base(context) { }

        public string Title { get; set; }
        public IMenu Menu { get; } = new Android.Views.Menu();

        internal override void Render(Screen s)
        {
            if (Drawer != null)
            {
                s.Tap("Menu", () => Drawer.Open = !Drawer.Open);
            }
            base.Render(s);
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : ViewGroup
    {
        internal bool Open;

        public DrawerLayout(Context context) : base(context) { }

        /// <summary>
        /// The gravity argument is ignored here, while AndroidX checks only the drawer at that
        /// edge.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => Open;
        public void CloseDrawers() => Open = false;

        internal override void Render(Screen s)
        {
            foreach (var c in Children.Take(Open ? int.MaxValue : 1))
            {
                s.View(c);
            }
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height, int gravity) : base(width, height) { }
        }
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
        /// <summary>
        /// Always returns a new empty ColorStateList here, while AndroidX resolves the color
        /// resource by id.
        /// </summary>
        public static ColorStateList GetColorStateList(Context context, int id) => new ColorStateList();
    }

    public class FileProvider : Java.Lang.Object
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse($"content://{authority}/{Path.GetRelativePath(Device.Storage, file.AbsolutePath)}");
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : Content.ContextCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Device.RequestPermissions(activity, permissions, requestCode);
    }
}

namespace Google.Android.Material.AppBar
{
    public class MaterialToolbar : AndroidX.AppCompat.Widget.Toolbar
    {
        public MaterialToolbar(Context context) : base(context) { }
    }
}

namespace Google.Android.Material.Navigation
{
    public class NavigationView : FrameLayout
    {
        readonly List<View> headers = new List<View>();
        readonly IMenu menu = new global::Android.Views.Menu();

        public NavigationView(Context context) : base(context) { }

        public ColorStateList ItemTextColor { get; set; }
        public ColorStateList ItemIconTintList { get; set; }
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
        public View GetHeaderView(int index) => headers[index];
        public void InflateMenu(int resId) => LayoutInflater.InflateMenu(resId, menu);

        public View InflateHeaderView(int res)
        {
            var v = LayoutInflater.From(Context).Inflate(res, null);
            headers.Add(v);
            AddView(v);
            return v;
        }

        internal override void Render(Screen s)
        {
            base.Render(s);
            ((global::Android.Views.Menu)menu).Render(s, item => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs { MenuItem = item }));
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public IMenuItem MenuItem { get; internal set; }
        }
    }
}
