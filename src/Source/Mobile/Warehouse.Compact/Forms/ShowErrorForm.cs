/*
 * Shows MainApp.LastError, or a generic message when it is null, until OK or Enter closes the
 * form.
 */
using Android.Widget;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class ShowErrorForm : Form
    {
        public ShowErrorForm()
        {
            Text = LR.Get("Error");
            AddView(new TextView(Context) { Text = MainApp.LastError ?? LR.Get("Unknown error") });
            var ok = new Button(Context) { Text = LR.Get("OK") };
            ok.Click += (s, e) => Close();
            AddView(ok);
        }

        public override bool ProcessEnter()
        {
            Close();
            return true;
        }
    }
}
