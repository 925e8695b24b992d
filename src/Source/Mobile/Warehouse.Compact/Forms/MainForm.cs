/*
 * Builds the main menu from the current user, warehouse and group, with one button per document
 * type that opens a session on a new document. Each time the form is shown, it also reopens a
 * pending document. That document is either loaded from storage by the OpenedDocumentId key or
 * deserialized from a string passed in with an intent.
 */
using System;

using Android.Widget;

using Alnotor.CompactForms;
using Alnotor.DataExchanging;

namespace Alnotor.Warehouse.Compact
{
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = LR.Get("Main menu");
            AddView(new TextView(Context) { Text = MainApp.CurrentUser?.Name });
            AddView(new TextView(Context) { Text = MainApp.CurrentWarehouse?.Name });
            var group = MainApp.CurrentGroup;
            if (group == null)
            {
                // Without a group, only the user and warehouse names are shown.
                return;
            }
            foreach (var type in group.GetDocumentTypes(MainApp.Configuration.AppSettings.GetBoolean("hideDemoDocumentTypes")))
            {
                var button = new Button(Context) { Text = type.Name };
                // Each click creates a new document whose id is a 32-character hex string, since
                // format N drops the hyphens.
                button.Click += (s, e) => ActionSession.Open(new Document { Id = Guid.NewGuid().ToString("N"), DocumentType = type }, false);
                AddView(button);
            }
        }

        protected override void OnOpened()
        {
            base.OnOpened();
            var session = FormStack.Session;
            var id = session.GetString("OpenedDocumentId");
            var typeName = session.GetString("OpenedDocumentTypeName");
            var intentDocument = MainApp.IsIntentWithDocument ? session.GetString("IntentDocumentString") : null;
            // The keys are cleared before loading, so a document that fails to load is not tried
            // again the next time the form opens.
            session["QuickRun"] = null;
            session["OpenedDocumentId"] = null;
            session["IntentDocumentString"] = null;
            MainApp.IsIntentWithDocument = false;
            try
            {
                // A stored id takes precedence. The intent string is used only when no id was
                // saved, and fromIntent tells ActionSession which source was used.
                var fromIntent = string.IsNullOrEmpty(id);
                var document = !fromIntent ? DocumentStorage.Load(typeName, id)
                    : string.IsNullOrEmpty(intentDocument) ? null : Serializer.Deserialize(intentDocument) as Document;
                if (document != null)
                {
                    // Opening is posted to run later instead of running inside OnOpened.
                    Post(() => ActionSession.Open(document, fromIntent));
                }
            }
            catch (Exception ex)
            {
                Log.Write("MainForm: opening a document", ex);
            }
        }
    }
}
