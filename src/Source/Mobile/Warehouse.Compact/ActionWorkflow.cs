/*
 * Runs an operation's actions in order, pausing at each interactive action to show it in an
 * ActionForm, and resuming when Continue is called. _next is the cursor shared by these calls:
 * non-interactive actions are only logged and passed over. When no actions remain, or Continue is
 * called with back set to true, the form is closed and Ended is raised on the UI thread.
 * ActionSession separately keeps a single active document session. Its End method stores the
 * document and may broadcast it back to the app that asked for it.
 */
using System;

using Android.Content;
using Android.Views;

using Alnotor.CompactForms;
using Alnotor.DataExchanging;

namespace Alnotor.Warehouse.Compact
{
    public class WorkflowEventArgs : EventArgs
    {
    }

    public class ActionWorkflow
    {
        readonly Operation _operation;
        int _next;
        internal ActionForm Form;

        ActionWorkflow(Operation operation)
        {
            _operation = operation;
        }

        public event EventHandler<WorkflowEventArgs> Ended;

        public static ActionWorkflow Create(Operation operation, object parent)
        {
            // The parent is attached to the operation before the workflow wraps it.
            operation.ParentActivity = parent;
            return new ActionWorkflow(operation);
        }

        public void Start()
        {
            // The "BackFinish" session value is cleared at every start.
            FormStack.Session["BackFinish"] = null;
            Continue(false);
        }

        internal void Continue(bool back)
        {
            // With back set to true the loop is skipped and the workflow ends, whatever actions
            // remain. For [automatic, interactive, automatic], Start logs the first action and
            // shows the second, leaving _next at 2. Continue(false) then logs the third action and
            // ends.
            while (!back && _next < _operation.Actions.Count)
            {
                var action = _operation.Actions[_next++];
                if (action.Interactive)
                {
                    // The first interactive action has no form yet, so the action and this
                    // workflow are handed over through ActionForm.Pending and a new form is
                    // opened. Later interactive actions reuse that form.
                    if (Form != null)
                    {
                        Form.ShowAction(action);
                    }
                    else
                    {
                        ActionForm.Pending = (action, this);
                        FormStack.Show(typeof(ActionForm));
                    }
                    return;
                }
                Log.Write(_operation.Name + ": " + action.Name, Log.LogType.Info);
            }
            // Form is still null when no interactive action ran, and the call is then skipped.
            Form?.Close();
            FormStack.InvokeIfNeeded(() => Ended?.Invoke(this, new WorkflowEventArgs()));
        }
    }

    public class ActionSession
    {
        public static ActionSession ActiveSession { get; set; }

        public Document Document { get; private set; }
        public ViewGroup Workspace { get; set; }
        bool _fromIntent;

        public static void Open(Document document, bool fromIntent)
        {
            // Replaces any earlier session. Only one is active at a time.
            ActiveSession = new ActionSession { Document = document, _fromIntent = fromIntent };
            FormStack.Show(typeof(ActionForm));
        }

        public void End()
        {
            // Cleared before saving, so the session is inactive even if saving fails.
            ActiveSession = null;
            try
            {
                // Virtual document types are not stored. A null DocumentType counts as not
                // virtual, so such a document is stored.
                if (Document.DocumentType?.Virtual != true)
                {
                    DocumentStorage.Persist(Document);
                }
                var reply = FormStack.Session.GetString("IntentReply");
                // Broadcast only for sessions opened from an intent when an "IntentReply" action
                // name is set. That name becomes the intent action, and the serialized document
                // goes in the "IntentDocument" extra.
                if (_fromIntent && !string.IsNullOrEmpty(reply))
                {
                    var intent = new Intent(reply);
                    intent.PutExtra("IntentDocument", Serializer.Serialize(Document));
                    MainApp.Context.SendBroadcast(intent);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and shown to the user, not rethrown.
                Log.Write("ActionSession.End", ex);
                MessageBox.Show(LR.Get("The document was not saved: ") + ex.Message);
            }
        }
    }
}
