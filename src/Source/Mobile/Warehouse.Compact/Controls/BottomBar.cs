/*
 * Bottom bar that shows an external-scanner icon on demand. The most recently built bar is kept in
 * a static field so SetExternalScanner can reach it without a reference.
 */
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Alnotor.Warehouse.Compact.Controls
{
    public class BottomBar : LinearLayout
    {
        /// <summary>
        /// Each constructor overwrites this, so only the newest bar reacts to SetExternalScanner.
        /// </summary>
        static BottomBar _current;
        readonly ImageView _externalScanner;

        public BottomBar(Context context) : base(context)
        {
            Orientation = Orientation.Horizontal;
            // Gone rather than Invisible, so the hidden icon takes up no space in the bar.
            _externalScanner = new ImageView(context) { ContentDescription = LR.Get("External scanner"), Visibility = ViewStates.Gone };
            _externalScanner.SetImageResource(Resource.Drawable.ic_stat_scan);
            AddView(_externalScanner);
            _current = this;
        }

        public static void SetExternalScanner(bool enabled)
        {
            // Calls made before any bar exists have no effect.
            if (_current != null)
            {
                _current._externalScanner.Visibility = enabled ? ViewStates.Visible : ViewStates.Gone;
            }
        }
    }
}
