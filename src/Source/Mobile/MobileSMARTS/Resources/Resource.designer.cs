// The R class of the app, written by hand: no Android build generates it here (DESIGN.md §2).
[assembly: Android.Runtime.ResourceDesigner("Alnotor.Warehouse.Compact.Resource", IsApplication = true)]

namespace Alnotor.Warehouse.Compact
{
    public partial class Resource
    {
        public partial class Animation
        {
            public const int slidedown = 0x7F010000;
            public const int slideup = 0x7F010001;
        }

        public partial class Drawable
        {
            public const int abc_ic_menu_moreoverflow_mtrl_alpha = 0x7F080000;
            public const int btn_default_appear = 0x7F080001;
            public const int btn_default_disappear = 0x7F080002;
            public const int btn_pressed = 0x7F080003;
            public const int checkbox_button = 0x7F080004;
            public const int collapse_expand = 0x7F080005;
            public const int container_selection = 0x7F080006;
            public const int corelogo = 0x7F080007;
            public const int corelogoland = 0x7F080008;
            public const int corelogoland_small = 0x7F080009;
            public const int default_button_px = 0x7F08000A;
            public const int demotext_shape = 0x7F08000B;
            public const int flat_button_blue = 0x7F08000C;
            public const int flat_button_green = 0x7F08000D;
            public const int flat_button_grey = 0x7F08000E;
            public const int ic_add_white_36dp = 0x7F08000F;
            public const int ic_arrow_back = 0x7F080010;
            public const int ic_barcode_scan = 0x7F080011;
            public const int ic_camera_white = 0x7F080012;
            public const int ic_radiation_pow = 0x7F080013;
            public const int ic_save = 0x7F080014;
            public const int ic_search_white_24dp = 0x7F080015;
            public const int ic_stat_scan = 0x7F080016;
            public const int ico_barcode = 0x7F080017;
            public const int ico_batrunout = 0x7F080018;
            public const int ico_cell = 0x7F080019;
            public const int ico_check = 0x7F08001A;
            public const int ico_error = 0x7F08001B;
            public const int ico_incoming = 0x7F08001C;
            public const int ico_msg = 0x7F08001D;
            public const int ico_radiation = 0x7F08001E;
            public const int MobileSMARTS = 0x7F08001F;
            public const int toggle_button = 0x7F080020;
        }

        public partial class Id
        {
            public const int drawer_layout = 0x7F0A0000;
            public const int main_frame = 0x7F0A0001;
            public const int nav_change_database = 0x7F0A0002;
            public const int nav_check_updates = 0x7F0A0003;
            public const int nav_exit = 0x7F0A0004;
            public const int search_close_btn = 0x7F0A0005;
            public const int search_mag_icon = 0x7F0A0006;
            public const int search_src_text = 0x7F0A0007;
            public const int toolbar_top_actions = 0x7F0A0008;
            public const int userLabel = 0x7F0A0009;
            public const int userSubLabel = 0x7F0A000A;
        }

        public partial class Layout
        {
            public const int button_panel_edge_layout = 0x7F0E0000;
            public const int button_panel_layout = 0x7F0E0001;
            public const int floating_action_button = 0x7F0E0007;
            public const int nav_header = 0x7F0E000A;
        }

        public partial class Menu
        {
            public const int left_drawer_menu = 0x7F0F0000;
        }

        public partial class Style
        {
            public const int App = 0x7F130000;
            public const int App_Splash = 0x7F130001;
        }
    }
}
