/*
 * Lists the current user's warehouses as buttons; a click sets MainApp.CurrentWarehouse and closes
 * the form.
 */
using Android.Widget;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class WarehouseSelectionForm : Form
    {
        public WarehouseSelectionForm()
        {
            Text = LR.Get("Select a warehouse");
            var user = MainApp.CurrentUser;
            for (var i = 0; i < user.WarehouseIds.Count; i++)
            {
                var warehouse = user.GetWarehouse(i);
                // Ids that match no loaded warehouse are skipped, so the list can be shorter than
                // WarehouseIds.
                if (warehouse == null)
                {
                    continue;
                }
                var button = new Button(Context) { Text = warehouse.Name };
                button.Click += (s, e) =>
                {
                    MainApp.CurrentWarehouse = warehouse;
                    Close();
                };
                AddView(button);
            }
        }
    }
}
