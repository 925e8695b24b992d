/*
 * Implements a stack of full-screen forms inside the activity's forms layout. Show creates a form
 * from its type, pushes it and swaps it in for the previous top view. Close removes a form and
 * reattaches the one below it when the top form was closed. Only the top form is attached, and
 * key, scan and title handling all use ActiveForm. Stack changes run on the UI thread through
 * InvokeIfNeeded, which blocks a background caller until the work is done and rethrows any
 * exception there. Session is a shared key-value store in which storing null removes the key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

using Android.OS;
using Android.Widget;

namespace Alnotor.CompactForms
{
    public class Form : LinearLayout
    {
        string _text;

        /// <summary>
        /// The activity comes from FormStack.OwnerForm, so OwnerForm must be set before any form is
        /// created.
        /// </summary>
        public Form() : base(FormStack.OwnerForm)
        {
            Orientation = Orientation.Vertical;
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                // Only the top form's title reaches the action bar; a lower form's text is shown
                // when Close makes that form the top again.
                if (FormStack.ActiveForm == this)
                {
                    FormStack.InvokeIfNeeded(() => FormStack.OwnerForm.ActionBarManager?.RefreshTitle());
                }
            }
        }

        public void Close() => FormStack.Close(this);

        public virtual bool ProcessEnter() => false;

        /// <summary>
        /// By default both Back and Escape close the form, since keyEventInternal sends both here.
        /// </summary>
        public virtual bool ProcessBack()
        {
            Close();
            return true;
        }

        public virtual void ProcessScan(Alnotor.Barcoding.ScanEventArgs e)
        {
        }

        protected virtual void OnOpened()
        {
        }

        internal void RaiseOpened() => OnOpened();
    }

    public class Session
    {
        readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            get => _values.TryGetValue(key, out var v) ? v : null;
            set
            {
                // Null is never stored, so Contains is true exactly when a non-null value is
                // present.
                if (value == null)
                {
                    _values.TryRemove(key, out _);
                }
                else
                {
                    _values[key] = value;
                }
            }
        }

        public bool Contains(string key) => this[key] != null;

        /// <summary>
        /// Values of any other type, such as the string "true", give def.
        /// </summary>
        public bool GetBoolean(string key, bool def = false) => this[key] is bool b ? b : def;

        public string GetString(string key) => this[key]?.ToString();
    }

    public static class FormStack
    {
        static readonly List<Form> _forms = new List<Form>();

        public static MainActivity OwnerForm { get; set; }
        public static Session Session { get; } = new Session();
        public static event EventHandler Opened, Closed;
        internal static float Density { get; private set; } = 1;
        internal static bool IsUiThread => Looper.MyLooper() == Looper.MainLooper;

        public static Form ActiveForm
        {
            get { lock (_forms) { return _forms.Count == 0 ? null : _forms[_forms.Count - 1]; } }
        }

        public static int StackCount
        {
            get { lock (_forms) { return _forms.Count; } }
        }

        public static void Show(Type formType)
        {
            InvokeIfNeeded(() =>
            {
                // The true argument allows a non-public parameterless constructor; a type without
                // any parameterless constructor throws here.
                var form = (Form)Activator.CreateInstance(formType, true);
                lock (_forms)
                {
                    if (_forms.Count > 0)
                    {
                        // Only the view is removed; the form stays in the list and is reattached
                        // once the forms above it close.
                        OwnerForm.FormsLayout?.RemoveView(_forms[_forms.Count - 1]);
                    }
                    _forms.Add(form);
                }
                Attach(form);
                form.RaiseOpened();
                Opened?.Invoke(form, EventArgs.Empty);
            });
        }

        internal static void Close(Form form)
        {
            InvokeIfNeeded(() =>
            {
                // Read before removal, because afterwards ActiveForm already returns the form
                // below.
                bool wasTop = form == ActiveForm;
                lock (_forms)
                {
                    if (!_forms.Remove(form))
                    {
                        // Closing a form that is not on the stack, or closing one twice, does
                        // nothing.
                        return;
                    }
                }
                OwnerForm.FormsLayout?.RemoveView(form);
                if (wasTop && ActiveForm != null)
                {
                    Attach(ActiveForm);
                }
                OwnerForm.ActionBarManager?.RefreshTitle();
                Closed?.Invoke(form, EventArgs.Empty);
            });
        }

        static void Attach(Form form)
        {
            OwnerForm.FormsLayout?.AddView(form, new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent));
            var font = FormStyle.CurrentStyle?.NormalFont;
            // If the current normal font size differs from the default one, each direct TextView
            // child gets that size in sp; nested views keep their size.
            if (font != null && font.Size != FormStyle.CurrentStyle.DefaultNormalFont.Size)
            {
                for (var i = 0; i < form.ChildCount; i++)
                {
                    (form.GetChildAt(i) as TextView)?.SetTextSize(Android.Util.ComplexUnitType.Sp, font.Size);
                }
            }
            OwnerForm.ActionBarManager?.RefreshTitle();
            OwnerForm.InitGlobalCameraScannerIfNeed();
            // The floating camera button is shown only on devices with a camera and no hardware
            // scanner.
            if (OwnerForm.HasCamera && !OwnerForm.IsHardScannerPresent)
            {
                OwnerForm.ShowFloatingButton();
            }
            else
            {
                OwnerForm.HideFloatingButton();
            }
            form.RequestFocus();
        }

        public static void ClearFormStack()
        {
            InvokeIfNeeded(() =>
            {
                // Removes all views and forgets all forms without raising Closed for any of them.
                OwnerForm?.FormsLayout?.RemoveAllViews();
                lock (_forms)
                {
                    _forms.Clear();
                }
            });
        }

        public static void InvokeIfNeeded(ThreadStart action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            // The exception is carried back to the calling thread and rethrown there with its
            // original stack trace.
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                });
                // Blocks the caller until the posted action ends, so the UI thread must never wait
                // on a thread that calls this.
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static void Invoke(ThreadStart action, bool wait)
        {
            if (wait)
            {
                InvokeIfNeeded(action);
            }
            else
            {
                // The caller does not wait, and an exception thrown by action is not returned to
                // it.
                new Handler(Looper.MainLooper).Post(() => action());
            }
        }

        public static void DefferedInvalidateAllViews(int times, int ms)
        {
            for (int i = 1; i <= times; i++)
            {
                // With times 3 and ms 100, whatever form is active is invalidated at 100, 200 and
                // 300 ms.
                new Handler(Looper.MainLooper).PostDelayed(() => ActiveForm?.Invalidate(), i * ms);
            }
        }

        /// <summary>
        /// Falls back to 1 while no activity is set.
        /// </summary>
        public static void UpdateDisplayMetricsParams() => Density = OwnerForm?.Resources.DisplayMetrics.Density ?? 1;
    }
}
