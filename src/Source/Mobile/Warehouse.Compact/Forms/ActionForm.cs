/*
 * Shows either one action of a running workflow or an open document session, then hands control
 * back when the user confirms or goes back. The caller sets the static Pending before the form is
 * built, and the constructor takes it and clears it. With a workflow present, the form shows that
 * action. With Pending empty, the form attaches itself to ActionSession.ActiveSession instead.
 * Done then either continues the workflow or ends the session and closes.
 */
using Android.Widget;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class ActionForm : Form
    {
        internal static (Action action, ActionWorkflow workflow) Pending;
        readonly ActionWorkflow _workflow;
        readonly ActionSession _session;
        /// <summary>
        /// Holds the current action text view so that ShowAction can swap it out when the workflow
        /// moves to another action on the same form.
        /// </summary>
        Android.Views.View _text;

        public ActionForm()
        {
            var (action, workflow) = Pending;
            Pending = default;
            if (workflow != null)
            {
                _workflow = workflow;
                workflow.Form = this;
                ShowAction(action);
            }
            else
            {
                _session = ActionSession.ActiveSession;
                _session.Workspace = this;
                Text = _session.Document.DocumentTypeName;
                AddView(new TextView(Context) { Text = LR.Get("Document") + " " + _session.Document.Id });
            }
            var ok = new Button(Context) { Text = LR.Get("OK") };
            ok.Click += (s, e) => Done(false);
            AddView(ok);
        }

        internal void ShowAction(Action action)
        {
            if (_text != null)
            {
                RemoveView(_text);
            }
            Text = action.Name;
            _text = TextMarkup.CreateView(Context, action.Text ?? "");
            // Index 0 puts the text above the OK button that the constructor added.
            AddView(_text, 0, null);
        }

        public override bool ProcessEnter()
        {
            Done(false);
            return true;
        }

        public override bool ProcessBack()
        {
            Done(true);
            return true;
        }

        void Done(bool back)
        {
            // Only a workflow-driven form records a back exit, under the BackFinish session key.
            if (back && _workflow != null)
            {
                FormStack.Session["BackFinish"] = true;
            }
            _session?.End();
            if (_workflow == null)
            {
                Close();
            }
            else
            {
                _workflow.Continue(back);
            }
        }
    }
}
