/*
 * Shows one button per usable database and passes the user's choice back through
 * FormStack.Session. A caller can hand over a prepared list under "avaibleApps"; otherwise every
 * saved record is searched. Choosing a button stores that record under "selectedApp", and going
 * back stores null there.
 */
using System.Linq;

using Android.Widget;

using Alnotor.CompactForms;

namespace Alnotor.Infrastructure.AppSelection
{
    public class AppSelectionForm : Form
    {
        public AppSelectionForm()
        {
            Text = LR.Get("Database selection");
            // The type filter runs again even on a list passed in through the session, so a
            // caller's list cannot add databases of another app type.
            var apps = (FormStack.Session["avaibleApps"] as AppInstanceInfoList ?? AppInstanceInfo.SearchEarlyConnectedApps(true))
                .Where(a => !Alnotor.Warehouse.Compact.Config.Config.Instance.IsAppFiltered(a)).ToList();
            // Clearing the key means the next opening of this form searches again instead of
            // reusing an old list.
            FormStack.Session["avaibleApps"] = null;
            if (apps.Count == 0)
            {
                AddView(new TextView(Context) { Text = LR.Get("No database is available.") });
            }
            foreach (var app in apps)
            {
                var button = new Button(Context) { Text = app.Name };
                // foreach gives each iteration its own app variable, so every button's handler
                // captures its own record.
                button.Click += (s, e) =>
                {
                    FormStack.Session["selectedApp"] = app;
                    Close();
                };
                AddView(button);
            }
        }

        public override bool ProcessBack()
        {
            // A null selection lets the caller tell a cancelled choice apart from a chosen
            // database.
            FormStack.Session["selectedApp"] = null;
            Close();
            return true;
        }
    }
}
