using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Text;

namespace LanviNia.Kern;

public static class Html
{
    /// <summary>Der lesbare Text einer HTML-Seite: Umbrüche aus Zeilen- und Blockenden, Zeichen entschlüsselt.</summary>
    public static string AlsText(string html)
    {
        var t = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        t = Regex.Replace(Regex.Replace(t, @"\s+", " "), @"<br\b[^>]*>|</(p|div|li|tr|h[1-6]|blockquote|table)\s*>", "\n", RegexOptions.IgnoreCase);
        t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", "")).Replace('\u00a0', ' ');
        return Regex.Replace(Regex.Replace(t, @" *\n *", "\n"), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Text und HTML einer Nachricht zum Anzeigen. Fehlt das HTML, wird es aus dem Text gemacht, fehlt der Text, aus dem
    /// HTML; eingebettete Bilder (cid:) kommen als data:-Adressen hinein, weil die Anzeige die Nachricht nicht kennt.
    /// </summary>
    public static (string text, string html) Koerper(MimeMessage nachricht)
    {
        var text = nachricht.TextBody ?? (nachricht.HtmlBody is { } h ? AlsText(h) : "");
        if (nachricht.HtmlBody is not { } html) return (text, new TextToHtml { OutputHtmlFragment = true }.Convert(text));
        html = Regex.Replace(html, @"cid:([^""'\s)>]+)", z =>
            nachricht.BodyParts.OfType<MimePart>().FirstOrDefault(t => t.ContentId == Uri.UnescapeDataString(z.Groups[1].Value)) is { } teil
                ? "data:" + teil.ContentType.MimeType + ";base64," + Convert.ToBase64String(Inhalt(teil)) : z.Value, RegexOptions.IgnoreCase);
        return (text, html);
    }

    private static byte[] Inhalt(MimePart teil)
    {
        using var ms = new MemoryStream();
        teil.Content.DecodeTo(ms);
        return ms.ToArray();
    }
}
