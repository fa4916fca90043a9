/*
 * Turns a text selection into an immutable capture with a generated ID, a one-line title and an
 * escaped Markdown body under a timestamp header, and exposes them as an anonymous object for
 * serialization. Invalid input raises JsonException with a user-facing message.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace WELVORO.Windows.QuickCapture
{
    internal sealed class TextCapture
    {
        public string Id { get; }
        public string Epoch { get; }
        public string Title { get; }
        public string Markdown { get; }

        public TextCapture(string text, DateTimeOffset time, string epoch)
        {
            Id = Guid.NewGuid().ToString("D");
            Epoch = epoch;
            // Counts runes, not UTF-16 chars, and stops after 10,001 so a huge selection is never
            // fully enumerated; exactly 10,000 passes.
            if (text.EnumerateRunes().Take(10_001).Count() > 10_000) throw new JsonException("选中文字不能超过 10,000 字符，请缩小选区后重新收集。");
            // Each run of line breaks plus adjacent spaces or tabs becomes one space: "a \r\n\tb"
            // gives "a b".
            var normalized = Regex.Replace(text.Trim(), @"[ \t]*[\r\n]+[ \t]*", " ");
            // Cutting by runes keeps surrogate pairs whole.
            Title = string.Concat(normalized.EnumerateRunes().Take(180).Select(r => r.ToString())).Trim();
            // The shared collect-inbox contract is Markdown text. Escape user Markdown without
            // adding a URL/link, so an arbitrary selection cannot create a renderer-controlled feature.
            var markdown = new StringBuilder();
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var ch in lines)
            {
                // Every ASCII punctuation character gets a backslash, so "*x*" becomes "\*x\*";
                // letters, digits and newlines pass unchanged.
                if (ch is (>= '!' and <= '/') or (>= ':' and <= '@') or (>= '[' and <= '`') or (>= '{' and <= '~')) markdown.Append('\\');
                markdown.Append(ch);
            }
            Markdown = $"> [来自鼠标划圈取词 · {time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}](rf-color:#636e72)\n\n{markdown}";
            // A whitespace-only selection leaves Title empty and fails here.
            if (Title.Length == 0 || text.Contains('\0') || Markdown.EnumerateRunes().Count() > 100_000) throw new JsonException("选中文字为空、过长或包含不支持的字符，请重新选择。");
        }

        public object Body => new { content_id = Id, title = Title, kind = "markdown_v1", markdown_body = Markdown };
    }

    internal sealed record TextSelection(string Text);
}
