using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace M2Launcher.Core
{
    /// <summary>Markdown -> FlowDocument to read patch notes.</summary>
    public static class Markdown
    {
        /// <summary>
        /// Shared, writable brushes read when blocks are built. Assigning a new brush affects only
        /// documents built afterwards.
        /// </summary>
        public static Brush TextBrush   = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(230, 225, 216));
        public static Brush MutedBrush  = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(154, 163, 174));
        public static Brush AccentBrush = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(232, 176, 74));
        public static Brush CodeBackground = new SolidColorBrush(global::System.Windows.Media.Color.FromArgb(64, 255, 255, 255));
        public static Brush RuleBrush   = new SolidColorBrush(global::System.Windows.Media.Color.FromArgb(48, 255, 255, 255));

        /// <summary>
        /// Group 1 is the indent, group 2 the marker (-, *, + or digits followed by . or )), group
        /// 3 the text. Whitespace must follow the marker, so "-x" stays plain text. "  2) Fixed"
        /// gives indent 2, ordered, text "Fixed".
        /// </summary>
        private static readonly Regex ListItem = new Regex(@"^(\s*)([-*+]|\d+[.)])\s+(.*)$");
        /// <summary>
        /// One to six # followed by whitespace. Trailing # and spaces are dropped, so "## Fixes ##"
        /// is level 2 with text "Fixes", while "#Fixes" is not a heading.
        /// </summary>
        private static readonly Regex Heading  = new Regex(@"^(#{1,6})\s+(.*?)\s*#*\s*$");
        /// <summary>
        /// Alternatives are tried left to right, so double markers win over single ones and "**x**"
        /// is bold, not italic. AddInlines relies on these group numbers: 2 and 4 hold bold text, 6
        /// code, 8 and 9 the link label and target, 11 and 13 italic text.
        /// </summary>
        private static readonly Regex Inline   = new Regex(@"(\*\*(.+?)\*\*)|(__(.+?)__)|(`([^`]+)`)|(\[([^\]]+)\]\(([^)\s]+)\))|(\*([^*\s][^*]*?)\*)|(_([^_\s][^_]*?)_)");

        public static FlowDocument ToDocument(string markdown, double baseSize = 14)
        {
            var doc = NewDocument(baseSize);
            AppendTo(doc.Blocks, markdown, baseSize);
            return doc;
        }

        /// <summary>
        /// Line height scales with the base size; at 14 it is 14 × 1.45 = 20.3.
        /// </summary>
        public static FlowDocument NewDocument(double baseSize = 14) => new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize   = baseSize,
            Foreground = TextBrush,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
            LineHeight = baseSize * 1.45,
        };

        public static void AppendTo(BlockCollection blocks, string markdown, double baseSize = 14)
        {
            // Null counts as empty. Converting CRLF to LF first means no line keeps a trailing \r.
            string[] lines = (markdown ?? "").Replace("\r\n", "\n").Split('\n');
            var para = new List<string>();
            // Stack of open lists with the innermost last. Each entry stores the indent that
            // opened it.
            var lists = new List<KeyValuePair<int, List>>();   // (indent, list), by depth

            // Consecutive plain lines are joined with spaces into one paragraph, so wrapped source
            // lines read as one block.
            Action flushPara = () =>
            {
                if (para.Count == 0) return;
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, baseSize * 0.6) };
                AddInlines(p.Inlines, string.Join(" ", para));
                blocks.Add(p);
                para.Clear();
            };
            // Only clears the stack. Lists already added stay in the document, and the next item
            // starts a new top-level list.
            Action closeList = () => lists.Clear();

            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Trim().Length == 0) { flushPara(); closeList(); continue; }

                var h = Heading.Match(line);
                if (h.Success)
                {
                    flushPara(); closeList();
                    int level = h.Groups[1].Value.Length;
                    // At base 14, level 1 is 22.4, level 2 is 18.2, and levels 3 to 6 are 15.4.
                    double size = level == 1 ? baseSize * 1.6 : level == 2 ? baseSize * 1.3 : baseSize * 1.1;
                    var p = new Paragraph
                    {
                        FontSize = size,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = level <= 2 ? AccentBrush : TextBrush,
                        Margin = new Thickness(0, blocks.Count == 0 ? 0 : baseSize * 0.8, 0, baseSize * 0.4)
                    };
                    AddInlines(p.Inlines, h.Groups[2].Value);
                    blocks.Add(p);
                    continue;
                }

                // A line made only of three or more -, * or _ becomes a thin rule.
                if (Regex.IsMatch(line.Trim(), @"^(-{3,}|\*{3,}|_{3,})$"))
                {
                    flushPara(); closeList();
                    blocks.Add(new BlockUIContainer(new global::System.Windows.Shapes.Rectangle
                    {
                        Height = 1, Fill = RuleBrush,
                        Margin = new Thickness(0, baseSize * 0.4, 0, baseSize * 0.8)
                    }));
                    continue;
                }

                if (line.TrimStart().StartsWith(">"))
                {
                    flushPara(); closeList();
                    var q = new Paragraph
                    {
                        Foreground = MutedBrush, FontStyle = FontStyles.Italic,
                        BorderBrush = AccentBrush, BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(10, 2, 0, 2),
                        Margin = new Thickness(0, 0, 0, baseSize * 0.6)
                    };
                    // Only the first > is removed, and each quoted line becomes its own paragraph.
                    AddInlines(q.Inlines, line.TrimStart().Substring(1).Trim());
                    blocks.Add(q);
                    continue;
                }

                var li = ListItem.Match(line);
                if (li.Success)
                {
                    flushPara();
                    // A tab counts as four spaces when comparing depths.
                    int indent = li.Groups[1].Value.Replace("\t", "    ").Length;
                    bool ordered = char.IsDigit(li.Groups[2].Value[0]);
                    while (lists.Count > 0 && lists[lists.Count - 1].Key > indent) lists.RemoveAt(lists.Count - 1);
                    List list;
                    // Deeper lists were popped above. An indent greater than the innermost list's
                    // opens a nested list, and an equal indent reuses that list. For "- a", "    -
                    // b", "  - c": a opens a list at 0 and b opens a list at 4 inside item a. Then
                    // c pops the list at 4 and opens one at 2, also inside a. A reused list keeps
                    // the marker style it was created with.
                    if (lists.Count == 0 || lists[lists.Count - 1].Key < indent)
                    {
                        list = new List
                        {
                            MarkerStyle = ordered ? TextMarkerStyle.Decimal
                                        : lists.Count == 0 ? TextMarkerStyle.Disc : TextMarkerStyle.Circle,
                            Margin = new Thickness(0, 0, 0, lists.Count == 0 ? baseSize * 0.6 : 0),
                            Padding = new Thickness(baseSize * 1.3, 0, 0, 0),
                            Foreground = TextBrush
                        };
                        // A top-level list goes straight into blocks. A nested list goes inside
                        // the parent's last item, or into a new empty item if the parent has none.
                        if (lists.Count == 0) blocks.Add(list);
                        else
                        {
                            var parent = lists[lists.Count - 1].Value.ListItems.LastListItem;
                            if (parent != null) parent.Blocks.Add(list);
                            else { var wrap = new ListItem(); wrap.Blocks.Add(list); lists[lists.Count - 1].Value.ListItems.Add(wrap); }
                        }
                        lists.Add(new KeyValuePair<int, List>(indent, list));
                    }
                    else list = lists[lists.Count - 1].Value;
                    // Each item's text is its own paragraph, so continuation lines below can
                    // append to it.
                    var item = new Paragraph { Margin = new Thickness(0, 0, 0, baseSize * 0.2) };
                    AddInlines(item.Inlines, li.Groups[3].Value);
                    list.ListItems.Add(new ListItem(item));
                    continue;
                }

                // A continuation line of the list item above.
                if (lists.Count > 0 && raw.StartsWith(" "))
                {
                    // Checks the untrimmed line, so only a line indented with spaces continues an
                    // item. If the item's last block is a nested list, the line falls through and
                    // ends the lists.
                    var last = lists[lists.Count - 1].Value.ListItems.LastListItem;
                    if (last != null && last.Blocks.LastBlock is Paragraph par)
                    {
                        par.Inlines.Add(new Run(" "));
                        AddInlines(par.Inlines, line.Trim());
                        continue;
                    }
                }

                // Any other line ends all open lists and joins the pending paragraph.
                closeList();
                para.Add(line.Trim());
            }
            // Emits the paragraph still pending when the text ends without a blank line.
            flushPara();
        }

        /// <summary>
        /// Text between matches becomes plain runs. Bold and italic recurse so they can hold other
        /// inline markup. Code text is added literally at a fixed 12.5 size, whatever the base
        /// size.
        /// </summary>
        public static void AddInlines(InlineCollection target, string text)
        {
            int pos = 0;
            foreach (Match m in Inline.Matches(text))
            {
                if (m.Index > pos) target.Add(new Run(text.Substring(pos, m.Index - pos)));
                if (m.Groups[2].Success || m.Groups[4].Success)
                {
                    var b = new Span { FontWeight = FontWeights.SemiBold };
                    AddInlines(b.Inlines, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value);
                    target.Add(b);
                }
                else if (m.Groups[6].Success)
                    target.Add(new Run(m.Groups[6].Value)
                    {
                        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                        Background = CodeBackground, FontSize = 12.5
                    });
                else if (m.Groups[8].Success)
                {
                    // A link opens in the browser only if its target is http(s);
                    // any other target stays a plain label with no way to open it.
                    string target_url = m.Groups[9].Value;
                    var link = new Hyperlink(new Run(m.Groups[8].Value)) { Foreground = AccentBrush };
                    if (Uri.TryCreate(target_url, UriKind.Absolute, out var u) &&
                        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    {
                        link.NavigateUri = u;
                        link.ToolTip = target_url;
                        link.RequestNavigate += (s, e) =>
                        {
                            // Opens the address through the shell so the default handler takes it,
                            // then marks the event handled.
                            global::System.Diagnostics.Process.Start(
                                new global::System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                            e.Handled = true;
                        };
                    }
                    target.Add(link);
                }
                else if (m.Groups[11].Success || m.Groups[13].Success)
                {
                    var i = new Span { FontStyle = FontStyles.Italic };
                    AddInlines(i.Inlines, m.Groups[11].Success ? m.Groups[11].Value : m.Groups[13].Value);
                    target.Add(i);
                }
                // Moves past the match; the text after the last match is added as a plain run
                // below.
                pos = m.Index + m.Length;
            }
            if (pos < text.Length) target.Add(new Run(text.Substring(pos)));
        }
    }
}
