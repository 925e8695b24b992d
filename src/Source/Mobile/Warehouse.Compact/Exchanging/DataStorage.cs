/*
 * Runs a file-based document exchange for the current database. Under its documents folder,
 * changed files in Documents are copied to Outbox, each XML in Inbox that holds a Document is
 * stored and then deleted, and the time of the run is recorded in Outbox/.exchanged. Started and
 * Finished are posted to the main thread around each run, and a lock keeps runs from overlapping.
 */
using System;
using System.IO;

using Android.OS;

using Alnotor.DataExchanging;

namespace Alnotor.Warehouse.Compact.Exchanging
{
    public class ExchangeEventArgs : EventArgs
    {
    }

    public class MainExchangerSingleton
    {
        public static MainExchangerSingleton Current { get; } = new MainExchangerSingleton();

        object _display;

        public void InitExchangeProgressDisplay(object display)
        {
            _display = display;
        }
    }

    public static class DataStorage
    {
        static readonly object _lock = new object();

        public static event EventHandler<ExchangeEventArgs> Started;
        public static event EventHandler<ExchangeEventArgs> Finished;

        public static void Exchange()
        {
            // With no current database the method returns without raising Started or Finished.
            var path = MainApp.CurrentApp?.GetDocumentsPath();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // A second caller waits here until the running exchange finishes instead of working on
            // the same folders at once.
            lock (_lock)
            {
                Raise(Started);
                try
                {
                    var outbox = Path.Combine(path, "Outbox");
                    var stamp = Path.Combine(outbox, ".exchanged");
                    // The stamp's file time, not its text, marks the last run; with no stamp every
                    // document counts as changed.
                    var last = File.Exists(stamp) ? File.GetLastWriteTimeUtc(stamp) : DateTime.MinValue;
                    var documents = Path.Combine(path, "Documents");
                    Directory.CreateDirectory(outbox);
                    if (Directory.Exists(documents))
                    {
                        foreach (var file in Directory.GetFiles(documents, "*.xml", SearchOption.AllDirectories))
                        {
                            if (File.GetLastWriteTimeUtc(file) > last)
                            {
                                // The folder structure under Documents is kept in Outbox, and a
                                // newer copy overwrites the older one.
                                var target = Path.Combine(outbox, Path.GetRelativePath(documents, file));
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                File.Copy(file, target, true);
                            }
                        }
                    }
                    var inbox = Path.Combine(path, "Inbox");
                    if (Directory.Exists(inbox))
                    {
                        foreach (var file in Directory.GetFiles(inbox, "*.xml", SearchOption.AllDirectories))
                        {
                            try
                            {
                                // An inbox file that is not a Document stays in place; a file that
                                // fails is logged and kept for the next run.
                                if (Serializer.Deserialize(File.ReadAllText(file)) is Document document)
                                {
                                    DocumentStorage.Persist(document);
                                    // The file is deleted only after Persist returns, so a failed
                                    // store keeps it for a retry.
                                    File.Delete(file);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Exchange " + file, ex);
                            }
                        }
                    }
                    // Written only when both phases get this far; after an error the old stamp
                    // stays and the same files are copied again next time.
                    File.WriteAllText(stamp, DateTime.Now.ToString("O"));
                }
                catch (Exception ex)
                {
                    Log.Write("Exchange", ex);
                }
                // Finished is raised even after a failure, so a progress display started by
                // Started can always close.
                Raise(Finished);
            }
        }

        /// <summary>
        /// The handler is posted to the main looper, so subscribers run on the UI thread after
        /// Exchange has moved on, and they are the ones subscribed when Raise was called.
        /// </summary>
        static void Raise(EventHandler<ExchangeEventArgs> handler)
        {
            if (handler != null)
            {
                new Handler(Looper.MainLooper).Post(() => handler(null, new ExchangeEventArgs()));
            }
        }
    }
}
