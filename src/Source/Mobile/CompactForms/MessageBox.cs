/*
 * Shows Android alert dialogs in the manner of desktop message boxes, plus a single shared wait
 * dialog and a progress dialog. Every MessageBox.Show overload ends in Open, run on the UI thread.
 * The overloads that take only text block a caller off the UI thread until OK is pressed. The
 * callback overloads return at once and report the chosen button later. WaitMessage keeps one
 * static dialog and replaces any dialog it is already showing. ProgressMessage builds its bar in
 * Show and applies later changes to its value through Refresh.
 */
using System;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Alnotor.CompactForms
{
    public enum DialogResult { None, OK, Cancel, Yes, No }

    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }

    public static class MessageBox
    {
        public static void Show(string text) => Show(null, text, null);

        public static void Show(string text, string caption) => Show(null, text, caption);

        /// <summary>
        /// On the UI thread the dialog is opened and the method returns without waiting. Blocking
        /// that thread would stop the dialog from being drawn or answered.
        /// </summary>
        public static void Show(Context owner, string text, string caption)
        {
            if (FormStack.IsUiThread)
            {
                Open(owner, text, caption, MessageBoxButtons.OK, null, null);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                // The OK callback sets the event, so Wait returns only after the user dismisses
                // the dialog.
                FormStack.Invoke(() => Open(owner, text, caption, MessageBoxButtons.OK, null, r => done.Set()), false);
                done.Wait();
            }
        }

        public static void Show(Context owner, string text, string caption, MessageBoxButtons buttons, Action<bool> result)
        {
            // The bool is true for OK or Yes and false for Cancel or No.
            FormStack.InvokeIfNeeded(() => Open(owner, text, caption, buttons, null, r => result?.Invoke(r == DialogResult.OK || r == DialogResult.Yes)));
        }

        public static void Show(Context owner, string text, string caption, MessageBoxButtons buttons, Action<DialogResult> result)
        {
            FormStack.InvokeIfNeeded(() => Open(owner, text, caption, buttons, null, result));
        }

        public static void Show(string text, string caption, MessageBoxButtons buttons, string[] buttonTexts, Action<DialogResult> result)
        {
            FormStack.InvokeIfNeeded(() => Open(null, text, caption, buttons, buttonTexts, result));
        }

        internal static void Open(Context owner, string text, string caption, MessageBoxButtons buttons, string[] buttonTexts, Action<DialogResult> result)
        {
            // Without an owner, the current owner form serves as the dialog's context.
            var context = owner ?? FormStack.OwnerForm;
            // Not cancelable, so the Back key does not close the dialog. It closes only through
            // its buttons, each of which reports a result.
            var builder = new AlertDialog.Builder(context).SetTitle(caption).SetCancelable(false);
            // Text that contains an anchor is shown as a panel of TextBlocks so the link can be
            // tapped. Other text is set as a plain message.
            if (TextMarkup.HasLinks(text))
            {
                builder.SetView(TextMarkup.CreateView(context, text));
            }
            else
            {
                builder.SetMessage(text);
            }
            // OK gives [OK], OKCancel gives [OK, Cancel], YesNo gives [Yes, No], and YesNoCancel
            // or any other value gives [Yes, No, Cancel].
            var results = buttons == MessageBoxButtons.OK ? new[] { DialogResult.OK } : buttons == MessageBoxButtons.OKCancel ? new[] { DialogResult.OK, DialogResult.Cancel }
                : buttons == MessageBoxButtons.YesNo ? new[] { DialogResult.Yes, DialogResult.No } : new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
            for (int i = 0; i < results.Length; i++)
            {
                // Copied into a variable declared inside the loop, so each click handler captures
                // its own result rather than a shared index.
                var r = results[i];
                // A caller's text is used when one is given for this position, otherwise the
                // localized enum name. With YesNo and buttonTexts {"Save"}, the labels are "Save"
                // and LR.Get("No").
                var label = buttonTexts != null && i < buttonTexts.Length ? buttonTexts[i] : LR.Get(r.ToString());
                EventHandler<DialogClickEventArgs> click = (s, e) => result?.Invoke(r);
                // Position 0 becomes the positive button, 1 the negative and 2 the neutral, which
                // sets the Android order of the buttons.
                if (i == 0)
                {
                    builder.SetPositiveButton(label, click);
                }
                else if (i == 1)
                {
                    builder.SetNegativeButton(label, click);
                }
                else
                {
                    builder.SetNeutralButton(label, click);
                }
            }
            builder.Show();
        }
    }

    public static class WaitMessage
    {
        /// <summary>
        /// A single dialog shared by all callers of WaitMessage.
        /// </summary>
        static Dialog _dialog;

        public static void Show(string text, Context context)
        {
            FormStack.InvokeIfNeeded(() =>
            {
                // Any wait dialog already shown is dismissed first, so at most one is on screen.
                _dialog?.Dismiss();
                _dialog = new AlertDialog.Builder(context).SetMessage(text).SetCancelable(false).Show();
            });
        }

        public static void Hide(Context context) => FormStack.InvokeIfNeeded(() => _dialog?.Dismiss());
    }

    public class ProgressMessage
    {
        readonly string _text, _cancelText;
        readonly bool _cancelable;
        readonly System.Action _onCancel;
        bool _indeterminate;
        int _value;
        Dialog _dialog;
        ProgressBar _bar;
        TextView _percent;

        public ProgressMessage(string text, bool indeterminate) : this(text, indeterminate, false, null, null)
        {
        }

        public ProgressMessage(string text, bool indeterminate, bool cancelable, string cancelText, System.Action onCancel)
        {
            _text = text;
            _indeterminate = indeterminate;
            _cancelable = cancelable;
            _cancelText = cancelText;
            _onCancel = onCancel;
        }

        public bool Indeterminate
        {
            get => _indeterminate;
            set
            {
                _indeterminate = value;
                // Refresh does nothing until Show has built the bar. A value set earlier is only
                // stored, and the Refresh inside Show applies it.
                FormStack.Invoke(Refresh, false);
            }
        }

        public int ProgressValue
        {
            get => _value;
            set
            {
                _value = value;
                FormStack.Invoke(Refresh, false);
            }
        }

        public void Show()
        {
            FormStack.InvokeIfNeeded(() =>
            {
                var context = FormStack.OwnerForm;
                var panel = new LinearLayout(context) { Orientation = Orientation.Vertical };
                // Max is 100, so ProgressValue is read as a percentage. A value of 40 shows a bar
                // at 40 and the text "40%".
                panel.AddView(_bar = new ProgressBar(context) { Max = 100 });
                panel.AddView(_percent = new TextView(context));
                var builder = new AlertDialog.Builder(context).SetMessage(_text).SetView(panel).SetCancelable(_cancelable);
                // A cancel button is added only when a callback is given, with the label
                // defaulting to the localized "Cancel". The cancelable flag separately decides
                // whether Back closes the dialog.
                if (_onCancel != null)
                {
                    builder.SetNegativeButton(_cancelText ?? LR.Get("Cancel"), (s, e) => _onCancel());
                }
                Refresh();
                _dialog = builder.Show();
            });
        }

        public void Hide() => FormStack.InvokeIfNeeded(() => _dialog?.Dismiss());

        void Refresh()
        {
            if (_bar == null)
            {
                return;
            }
            _bar.Indeterminate = _indeterminate;
            _bar.Progress = _value;
            _percent.Text = _value + "%";
            // The percentage text is hidden while the bar is indeterminate.
            _percent.Visibility = _indeterminate ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
