/*
 * Starts installing APK files through the system package installer, either from a path on disk or
 * after copying one out of the app's assets.
 */
using System.IO;

using Android.Content;
using AndroidX.Core.Content;

namespace Alnotor.Warehouse.Compact
{
    public static class AndroidOps
    {
        public static void Install(Context ctx, string apkPath)
        {
            var intent = new Intent(Intent.ActionView);
            // The authority must match the FileProvider declared for this package, since
            // installers cannot open a raw file path.
            var uri = FileProvider.GetUriForFile(ctx, ctx.PackageName + ".provider", new Java.IO.File(apkPath));
            intent.SetDataAndType(uri, "application/vnd.android.package-archive");
            // Read permission lets the installer open the content URI; NewTask is needed when ctx
            // is not an activity.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            ctx.StartActivity(intent);
        }

        public static void DeployFromAsset(Context ctx, string file, string dir)
        {
            // The asset is copied to LaunchDirectory/Updates first, replacing any earlier copy of
            // the same name.
            var path = Path.Combine(MainApp.LaunchDirectory, "Updates", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var source = ctx.Assets.Open(dir + "/" + file))
            using (var target = File.Create(path))
            {
                source.CopyTo(target);
            }
            Install(ctx, path);
        }
    }
}
