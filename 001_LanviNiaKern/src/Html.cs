using MimeKit;

namespace LanviNia.Kern;

public static class Html
{
    public static string AlsText(string html) => throw new NotImplementedException();
    public static (string text, string html) Koerper(MimeMessage nachricht) => throw new NotImplementedException();
}
