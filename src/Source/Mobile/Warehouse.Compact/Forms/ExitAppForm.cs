/*
 * Asks whether to quit. Yes sets the EndApp session flag, closes this form and then closes
 * FormStack.ActiveForm if there is one. No only closes this form.
 */
using Android.Widget;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class ExitAppForm : Form
    {
        public ExitAppForm()
        {
            Text = LR.Get("Exit");
            AddView(new TextView(Context) { Text = LR.Get("Exit the application?") });
            var yes = new Button(Context) { Text = LR.Get("Yes") };
            yes.Click += (s, e) => ProcessEnter();
            AddView(yes);
            var no = new Button(Context) { Text = LR.Get("No") };
            no.Click += (s, e) => Close();
            AddView(no);
        }

        public override bool ProcessEnter()
        {
            FormStack.Session["EndApp"] = true;
            Close();
            FormStack.ActiveForm?.Close();
            return true;
        }
    }
}
