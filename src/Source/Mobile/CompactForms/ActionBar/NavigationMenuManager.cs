/*
 * Fills a navigation drawer's menu from a resource and turns three item ids into app actions after
 * closing the drawer. Drawer is set separately and may be null, in which case only the action
 * runs.
 */
using AndroidX.DrawerLayout.Widget;
using Google.Android.Material.Navigation;

namespace Alnotor.CompactForms.ActionBar
{
    public class NavigationMenuManager
    {
        public NavigationMenuManager(MainActivity activity, NavigationView navigationView, int menuRes)
        {
            NavigationView = navigationView;
            navigationView.InflateMenu(menuRes);
            navigationView.NavigationItemSelected += (s, e) => OnItemSelected(e.MenuItem.ItemId);
        }

        public NavigationView NavigationView { get; }
        public DrawerLayout Drawer { get; set; }

        void OnItemSelected(int id)
        {
            // Any other item id only closes the drawer.
            Drawer?.CloseDrawers();
            if (id == Resource.Id.nav_change_database)
            {
                // Both session flags are set before the active form closes, so code that reacts to
                // the close can read them.
                FormStack.Session["ChangeApp"] = true;
                FormStack.Session["EndApp"] = true;
                FormStack.ActiveForm?.Close();
            }
            else if (id == Resource.Id.nav_check_updates)
            {
                Alnotor.Warehouse.Compact.CheckUpdate.CheckForUpdates(true);
            }
            else if (id == Resource.Id.nav_exit)
            {
                FormStack.Show(typeof(Alnotor.Warehouse.Compact.ExitAppForm));
            }
        }
    }
}
