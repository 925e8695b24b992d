/*
 * Keeps the activity's toolbar in line with the form stack. It remembers the requested title, logo
 * and theme, and whether the exchange icon is spinning. Apply replays these after
 * InitializeActionBarDrawerToggle binds a new toolbar. The title comes from the active form unless
 * that form has none or a brand name is applied. UI changes run on the UI thread through
 * FormStack, and the animation ones are posted without waiting.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DrawerLayout.Widget;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Alnotor.CompactForms.ActionBar
{
    public enum ActionBarTheme { LightColoredDark }

    public class ActionBarManager
    {
        readonly MainActivity _activity;
        ActionBarDrawerToggle _toggle;
        Toolbar _toolbar;
        ImageView _exchangeIcon;
        string _title;
        Drawable _logo;
        ActionBarTheme? _theme;
        bool _animating;

        public ActionBarManager(MainActivity activity)
        {
            _activity = activity;
        }

        public int SearchSrcText, SearchMagIcon, SearchCloseBtn, IcSearch, IcRfidPow, OverflowIcon, IcBack, IcMenuSave;
        public bool IsInLandscapeMode { get; private set; }

        public ActionBarDrawerToggle GetActionBarDrawerToggle() => _toggle;

        /// <summary>
        /// The drawer toggle exists only in portrait, and the old icon reference is dropped so that
        /// StartAnimate adds a fresh icon to the new toolbar.
        /// </summary>
        public void InitializeActionBarDrawerToggle(DrawerLayout drawer, Toolbar toolbar, bool landscapeMode)
        {
            IsInLandscapeMode = landscapeMode;
            _toolbar = toolbar;
            _exchangeIcon = null;
            _toggle = null;
            if (!landscapeMode)
            {
                _toggle = new ActionBarDrawerToggle(_activity, drawer, toolbar, 0, 0);
                // SyncState matches the toggle icon to the drawer's current open or closed state.
                _toggle.SyncState();
            }
            Apply();
        }

        public void Apply()
        {
            FormStack.InvokeIfNeeded(() =>
            {
                RefreshTitle();
                if (_logo != null)
                {
                    _activity.SupportActionBar?.SetLogo(_logo);
                    _activity.SupportActionBar?.SetDisplayUseLogoEnabled(true);
                }
                if (_theme.HasValue)
                {
                    UpdateTheme(_theme.Value);
                }
                // Restarts the spin on the newly bound toolbar if StartAnimate was called and
                // StopAnimate has not been called since.
                if (_animating)
                {
                    StartAnimate();
                }
            });
        }

        public void SetTitle(string title)
        {
            _title = title;
            FormStack.InvokeIfNeeded(RefreshTitle);
        }

        public void RefreshTitle()
        {
            var formTitle = FormStack.ActiveForm?.Text;
            // If the active form's text is "Goods" and no brand is applied, the title is "Goods".
            // Empty text or an applied brand falls back to the last SetTitle value, and a null
            // result leaves the bar unchanged.
            var title = string.IsNullOrEmpty(formTitle) || Alnotor.Warehouse.Compact.Rebranding.HasBrandNameApplied ? _title : formTitle;
            if (title != null && _activity.SupportActionBar != null)
            {
                _activity.SupportActionBar.Title = title;
            }
        }

        public void SetLogo(Drawable logo)
        {
            _logo = logo;
            Apply();
        }

        public void UpdateTheme(ActionBarTheme theme)
        {
            _theme = theme;
            // The stored theme is replayed by Apply, and the colour is set only once a toolbar has
            // been bound.
            FormStack.InvokeIfNeeded(() => _toolbar?.SetBackgroundColor(new Color(48, 84, 27)));
        }

        public void SetActionBarVisibility(bool visible)
        {
            FormStack.InvokeIfNeeded(() =>
            {
                var bar = _activity.SupportActionBar;
                if (bar == null)
                {
                    return;
                }
                // The bar is shown only when visible is true and the activity's default allows it;
                // otherwise it is hidden, even when visible is true.
                if (visible && _activity.ActionBarShowDefault)
                {
                    bar.Show();
                }
                else
                {
                    bar.Hide();
                }
            });
        }

        public void StartAnimate()
        {
            // The flag is set before the posted work runs, so Apply can restart the animation on a
            // toolbar bound later; while there is no toolbar, the posted work does nothing.
            _animating = true;
            FormStack.Invoke(() =>
            {
                if (_toolbar == null)
                {
                    return;
                }
                // The icon view is created once per bound toolbar and after that is only shown and
                // hidden.
                if (_exchangeIcon == null)
                {
                    _exchangeIcon = new ImageView(_activity);
                    _exchangeIcon.SetImageResource(Resource.Drawable.ico_incoming);
                    _toolbar.AddView(_exchangeIcon);
                }
                _exchangeIcon.Visibility = ViewStates.Visible;
                // One full turn takes 1000 ms and repeats until StopAnimate clears the animation.
                _exchangeIcon.StartAnimation(new RotateAnimation(0f, 360f) { Duration = 1000, RepeatCount = Animation.Infinite });
            }, false);
        }

        public void StopAnimate()
        {
            _animating = false;
            FormStack.Invoke(() =>
            {
                if (_exchangeIcon != null)
                {
                    _exchangeIcon.ClearAnimation();
                    // Gone rather than Invisible, so the hidden icon takes no space in the
                    // toolbar.
                    _exchangeIcon.Visibility = ViewStates.Gone;
                }
            }, false);
        }
    }
}
