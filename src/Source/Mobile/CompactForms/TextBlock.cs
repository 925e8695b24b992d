/*
 * Turns a small HTML-like markup into Android text views with tappable links. CreateView splits
 * the markup at each <a href="..."> anchor and adds one TextBlock for every non-empty text run and
 * one for every anchor. Each TextBlock shows its markup as plain text. When the markup holds a
 * link, tapping the block raises the static OnUrlDirection event with the decoded href and a MIME
 * type guessed from the file extension. Blocks with links are tracked through weak references, so
 * HasMarkuper can tell whether any of them is still attached to a view tree without keeping them
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

using Android.Content;
using Android.Views;
using Android.Widget;

namespace Alnotor.CompactForms
{
    public class TextBlock : TextView
    {
        public static event Action<string, string> OnUrlDirection;

        public TextBlock(Context context, string markup) : base(context)
        {
            // Only the first anchor is used. The blocks that CreateView makes for a link hold
            // exactly one anchor.
            var link = TextMarkup.LinkRegex.Match(markup ?? "");
            Text = TextMarkup.ToPlain(markup);
            if (link.Success)
            {
                // The href is entity-decoded. "a&amp;b.pdf" becomes "a&b.pdf", which is then
                // reported with "application/pdf".
                var href = WebUtility.HtmlDecode(link.Groups[1].Value);
                Clickable = true;
                Click += (s, e) => OnUrlDirection?.Invoke(href, TextMarkup.MimeType(href));
                TextMarkup.Register(this);
            }
        }
    }

    public static class TextMarkup
    {
        /// <summary>
        /// Group 1 is the href and group 2 the link text. Singleline lets the link text span lines,
        /// and the lazy match stops at the first closing tag.
        /// </summary>
        internal static readonly Regex LinkRegex = new Regex("<a\\s+href\\s*=\\s*\"([^\"]*)\"\\s*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly List<WeakReference<TextBlock>> _linkBlocks = new List<WeakReference<TextBlock>>();

        public static string CssStyleFolderDB { get; set; }

        public static bool HasMarkuper
        {
            // True when any registered block is still alive and has a parent view.
            get { lock (_linkBlocks) { return _linkBlocks.Exists(w => w.TryGetTarget(out var b) && b.Parent != null); } }
        }

        /// <summary>
        /// On each touch, drops the entries whose TextBlock has already been collected, which keeps
        /// the list from growing.
        /// </summary>
        public static void OnGlobalTouchEvent(MotionEvent e)
        {
            lock (_linkBlocks)
            {
                _linkBlocks.RemoveAll(w => !w.TryGetTarget(out _));
            }
        }

        internal static void Register(TextBlock block)
        {
            lock (_linkBlocks)
            {
                _linkBlocks.Add(new WeakReference<TextBlock>(block));
            }
        }

        internal static bool HasLinks(string markup) => markup != null && LinkRegex.IsMatch(markup);

        internal static string ToPlain(string markup)
        {
            // Line breaks become newlines, other tags are removed, entities are decoded and the
            // result is trimmed. "Line<br/>&lt;b&gt;" becomes "Line\n<b>", and null gives "".
            var text = Regex.Replace(markup ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).Trim();
        }

        internal static View CreateView(Context context, string markup)
        {
            var panel = new LinearLayout(context) { Orientation = Orientation.Vertical };
            var start = 0;
            // "Saved. <a href=\"x.pdf\">Open</a> now" yields three blocks: "Saved.", a link block
            // showing "Open", and "now".
            foreach (Match m in LinkRegex.Matches(markup))
            {
                AddText(panel, markup.Substring(start, m.Index - start));
                panel.AddView(new TextBlock(context, m.Value));
                start = m.Index + m.Length;
            }
            AddText(panel, markup.Substring(start));
            return panel;
        }

        static void AddText(LinearLayout panel, string markup)
        {
            // Runs that are empty after conversion are skipped, such as the whitespace between two
            // adjacent links.
            if (ToPlain(markup).Length > 0)
            {
                panel.AddView(new TextBlock(panel.Context, markup));
            }
        }

        internal static string MimeType(string href)
        {
            switch (System.IO.Path.GetExtension(href).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".txt": case ".log": return "text/plain";
                case ".htm": case ".html": return "text/html";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                default: return "*/*";
            }
        }
    }
}
