/*
 * Wraps an Android ImageButton as a floating button with exactly two shared instances, Default and
 * NewOp, which differ only in their description text. Create must run first: it inflates the
 * layout, adds the button hidden above an anchor view and wires its click. Before that, the show,
 * hide, image and color calls reach no button, because they use null-conditional calls, though the
 * drawable and color values are still kept. All UI changes go through FormStack.InvokeIfNeeded. A
 * click on Default is sent to the owner form's OnFloatingButtonClick, while clicks on other
 * instances raise the Click event.
 */
using System;

using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

namespace Alnotor.CompactForms
{
    public class FloatingActionButton
    {
        public static FloatingActionButton Default { get; } = new FloatingActionButton("Scan");
        public static FloatingActionButton NewOp { get; } = new FloatingActionButton("New");
        public static string DbDirectory { get; set; }

        readonly string _description;
        ImageButton _button;
        Color _color;

        /// <summary>
        /// The constructor is private, so Default and NewOp are the only instances.
        /// </summary>
        FloatingActionButton(string description)
        {
            _description = description;
        }

        public event EventHandler Click;

        public Drawable FloatingButtonDrawable { get; private set; }

        public Color CustomBackgroundColor
        {
            get => _color;
            set
            {
                _color = value;
                FormStack.InvokeIfNeeded(() => _button?.SetBackgroundColor(value));
            }
        }

        public void Create(Activity activity, ViewGroup parent, int anchorId, int layoutRes, int index)
        {
            // Screen metrics are refreshed first, so the density used for the padding below is
            // current.
            FormStack.UpdateDisplayMetricsParams();
            _button = (ImageButton)LayoutInflater.From(activity).Inflate(layoutRes, null);
            _button.ContentDescription = LR.Get(_description);
            _button.Visibility = ViewStates.Gone;
            // Twelve density-independent units. At a density of 2.0 this gives 24 pixels on each
            // side.
            var padding = (int)(12 * FormStack.Density);
            _button.SetPadding(padding, padding, padding, padding);
            _button.Click += (s, e) =>
            {
                // Reference comparison with the shared Default instance.
                if (this == Default)
                {
                    FormStack.OwnerForm.OnFloatingButtonClick();
                }
                else
                {
                    RaiseFloatingButtonClickEvent();
                }
            };
            var lp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            lp.AddRule(LayoutRules.Above, anchorId);
            // Index 0 puts the button on the left edge, and any other index puts it on the right.
            lp.AddRule(index == 0 ? LayoutRules.AlignParentLeft : LayoutRules.AlignParentRight);
            parent.AddView(_button, lp);
        }

        public void Show() => SetVisible(true);

        public void Hide() => SetVisible(false);

        /// <summary>
        /// The null check runs inside the marshalled delegate, so hiding or showing before Create
        /// does nothing.
        /// </summary>
        void SetVisible(bool visible) => FormStack.InvokeIfNeeded(() =>
        {
            if (_button != null)
            {
                _button.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            }
        });

        public void SetFloatingButtonDrawable(Drawable drawable)
        {
            FloatingButtonDrawable = drawable;
            FormStack.InvokeIfNeeded(() => _button?.SetImageDrawable(drawable));
        }

        public void SetFloatingButtonResorceImage(int resId)
        {
            FormStack.InvokeIfNeeded(() => _button?.SetImageResource(resId));
        }

        /// <summary>
        /// For Default, the owner form's GlobalCameraClick runs first, and is skipped when there is
        /// no owner form. Click is then raised for every instance.
        /// </summary>
        public void RaiseFloatingButtonClickEvent()
        {
            if (this == Default)
            {
                FormStack.OwnerForm?.GlobalCameraClick();
            }
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
