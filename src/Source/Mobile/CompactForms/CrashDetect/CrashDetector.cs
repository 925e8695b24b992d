/*
 * Detects an unclean previous exit through a flag kept in the default shared preferences. The flag
 * is set at start and on resume and cleared by OnApplicationClosing, so finding it still set at
 * start means the last run did not close normally. An intent extra "crash" also counts as a crash.
 * AskAndSendCrashLogsIfNeed asks the user and shares the log files through a file provider. It
 * raises CrashLogsSendingCompleteOrCanceled whatever the answer.
 */
using System;
using System.IO;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;

namespace Alnotor.CompactForms.CrashDetect
{
    public static class CrashDetector
    {
        const string RunningMark = "CrashDetector.Running";

        public static event EventHandler CrashLogsSendingCompleteOrCanceled;

        public static bool IsCrashedPreviously(Activity activity)
        {
            var crashed = activity.Intent?.GetBooleanExtra("crash", false) == true
                || PreferenceManager.GetDefaultSharedPreferences(activity).GetBoolean(RunningMark, false);
            // The mark is set only after the old value has been read; setting it first would make
            // every start look like a crash.
            SetRunningMark(activity, true);
            return crashed;
        }

        public static void OnApplicationClosing(Activity activity) => SetRunningMark(activity, false);

        internal static void SetRunningMark(Context context, bool running)
        {
            // Commit writes synchronously, so the mark is stored before this method returns.
            PreferenceManager.GetDefaultSharedPreferences(context).Edit().PutBoolean(RunningMark, running).Commit();
        }

        public static void AskAndSendCrashLogsIfNeed(Activity activity, Bundle bundle)
        {
            MessageBox.Show(activity, LR.Get("The app was closed unexpectedly last time. Send the logs to the developers?"), LR.Get("Crash detected"),
                MessageBoxButtons.YesNo, (bool send) =>
                {
                    if (send)
                    {
                        SendLogs(activity);
                    }
                    // The bundle passed in is sent as the event's sender.
                    CrashLogsSendingCompleteOrCanceled?.Invoke(bundle, EventArgs.Empty);
                });
        }

        static void SendLogs(Activity activity)
        {
            try
            {
                FormStack.OwnerForm?.DumpLogcat();
                var main = Alnotor.Warehouse.PathConfiguration.MainPath;
                // Collects every file in the Log folder plus logcat.log from the main folder if
                // present; a missing Log folder throws, and that error is only logged.
                var files = Directory.GetFiles(Path.Combine(main, "Log")).Concat(Directory.GetFiles(main, "logcat.log"));
                // Each file is shared as a content URI from the provider whose authority is the
                // package name plus ".provider". The intent grants the receiving app read
                // permission.
                var uris = files.Select(f => (IParcelable)AndroidX.Core.Content.FileProvider.GetUriForFile(activity, activity.PackageName + ".provider", new Java.IO.File(f))).ToList();
                var intent = new Intent(Intent.ActionSendMultiple);
                intent.SetType("text/plain");
                intent.PutExtra(Intent.ExtraSubject, LR.Get("Mobile SMARTS logs"));
                intent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                activity.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Log.Write(LR.Get("Failed to send the logs"), ex);
            }
        }
    }
}
