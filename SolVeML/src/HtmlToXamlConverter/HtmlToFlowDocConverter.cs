/*
 * Converts an HTML string into a WPF FlowDocument, parsing it with HtmlAgilityPack and walking the
 * nodes in two mutually recursive passes: AddBlocks builds paragraphs, headings and lists and
 * hands everything else to AddInline, which builds runs, line breaks, bold, italic and hyperlinks.
 * Container tags such as div, table and body are flattened into their parent's blocks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using HtmlAgilityPack;

namespace HtmlToXamlConverter
{
    /// <summary>
    /// Turns an HTML string into a FlowDocument: paragraphs, headings, line breaks, bold and
    /// italic text, links (opened with the shell) and list items. Style and script blocks are
    /// left out; other tags keep only their content.
    /// </summary>
    public class HtmlToFlowDocConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var html = new HtmlDocument();
            // A null or non-string value is parsed as empty HTML and yields an empty FlowDocument.
            html.LoadHtml(value as string ?? "");
            var document = new FlowDocument();
            AddBlocks(html.DocumentNode, document.Blocks);
            return document;
        }

        private static void AddBlocks(HtmlNode node, BlockCollection blocks)
        {
            // Gathers consecutive inline content at this level into one paragraph; each block
            // branch resets it, so "x<p>y</p>z" gives three paragraphs.
            Paragraph loose = null;
            foreach (var child in node.ChildNodes)
            {
                string name = child.Name.ToLowerInvariant();
                if (name == "style" || name == "script" || name == "head" || child.NodeType == HtmlNodeType.Comment)
                    continue;
                if (name == "p" || Regex.IsMatch(name, "^h[1-6]$"))
                {
                    var paragraph = new Paragraph();
                    if (name != "p")
                    {
                        paragraph.FontWeight = FontWeights.Bold;
                        // The regex allows only digits 1 to 6, so name[1] - '1' indexes 0 to 5: h1
                        // gets 24, h3 gets 17, h6 gets 13.
                        paragraph.FontSize = new[] { 24, 20, 17, 15, 14, 13 }[name[1] - '1'];
                    }
                    AddInlines(child, paragraph.Inlines);
                    blocks.Add(paragraph);
                    loose = null;
                }
                else if (name == "ul" || name == "ol")
                {
                    var list = new List { MarkerStyle = name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
                    // Only direct li children become items, and other children of the list are
                    // dropped; an item's text lands in a loose paragraph and nested lists recurse.
                    foreach (var item in child.Elements("li"))
                    {
                        var listItem = new ListItem();
                        AddBlocks(item, listItem.Blocks);
                        list.ListItems.Add(listItem);
                    }
                    blocks.Add(list);
                    loose = null;
                }
                else if (name == "div" || name == "root" || name == "html" || name == "body" || name == "section" || name == "blockquote" || name == "table" || name == "tbody" || name == "tr" || name == "td")
                {
                    AddBlocks(child, blocks);
                    loose = null;
                }
                else if (child.NodeType != HtmlNodeType.Text || child.InnerText.Trim().Length > 0)
                {
                    if (loose == null)
                    {
                        loose = new Paragraph();
                        blocks.Add(loose);
                    }
                    // Whitespace-only text nodes fail the condition above, so blank lines between
                    // blocks never open an empty paragraph.
                    AddInline(child, loose.Inlines);
                }
            }
        }

        private static void AddInlines(HtmlNode node, InlineCollection inlines)
        {
            foreach (var child in node.ChildNodes)
            {
                AddInline(child, inlines);
            }
        }

        private static void AddInline(HtmlNode node, InlineCollection inlines)
        {
            switch (node.Name.ToLowerInvariant())
            {
                case "#text":
                    // DeEntitize turns entities such as &amp; into characters, then each
                    // whitespace run, newlines included, becomes one space.
                    inlines.Add(new Run(Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " ")));
                    break;
                case "br":
                    inlines.Add(new LineBreak());
                    break;
                case "b":
                case "strong":
                    var bold = new Bold();
                    AddInlines(node, bold.Inlines);
                    inlines.Add(bold);
                    break;
                case "i":
                case "em":
                    var italic = new Italic();
                    AddInlines(node, italic.Inlines);
                    inlines.Add(italic);
                    break;
                case "a":
                    var link = new Hyperlink();
                    Uri target;
                    // Only an absolute href gets a target and a shell-open handler; a relative or
                    // missing href still shows its text.
                    if (Uri.TryCreate(node.GetAttributeValue("href", ""), UriKind.Absolute, out target))
                    {
                        link.NavigateUri = target;
                        link.RequestNavigate += (sender, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    AddInlines(node, link.Inlines);
                    inlines.Add(link);
                    break;
                // Also needed here because content inside p or a heading reaches this method
                // without the block-level filter.
                case "style":
                case "script":
                case "#comment":
                    break;
                default:
                    // Any other tag, including p, div or ul nested in inline content, contributes
                    // only its children.
                    AddInlines(node, inlines);
                    break;
            }
        }
    }
}
