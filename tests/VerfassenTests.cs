using LanviNia.Kern;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

public class VerfassenTests
{
    static readonly byte[] Mini = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };

    /// <summary>Ein JPEG, dessen Exif-Block (IFD0: Ausrichtung 6, IFD1: Vorschaubild) Mini trägt.</summary>
    internal static byte[] Jpeg()
    {
        var t = new List<byte> { (byte)'I', (byte)'I', 42, 0 };
        void U16(int v) { t.Add((byte)v); t.Add((byte)(v >> 8)); }
        void U32(int v) { U16(v); U16(v >> 16); }
        U32(8); U16(1); U16(274); U16(3); U32(1); U32(6); U32(26);
        U16(2); U16(513); U16(4); U32(1); U32(56); U16(514); U16(4); U32(1); U32(Mini.Length); U32(0);
        t.AddRange(Mini);
        var l = t.Count + 8;
        return new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(l >> 8), (byte)l, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 }
            .Concat(t).Concat(new byte[] { 0xFF, 0xDA, 0, 2, 0xFF, 0xD9 }).ToArray();
    }

    [Fact]
    public async Task ExifVorschaubildAusGemachtemJpeg()
    {
        using var t = new TestDienst();
        var pfad = Path.Combine(t.Ordner, "foto.jpg");
        File.WriteAllBytes(pfad, Jpeg());
        var d = (await t.Rufen("anhangMini", new { pfad }))!;
        Assert.Equal(("image/jpeg", Convert.ToBase64String(Mini), 90), ((string?)d["mime"], (string?)d["daten"], (int)d["drehen"]!));
    }

    [Fact]
    public void SichereUndFreieDateinamen()
    {
        Assert.Equal("a_b_c_d_.pdf", Dienst.Sicherer("a/b:c*d?.pdf. "));
        Assert.Equal("Anhang", Dienst.Sicherer(".."));
        Assert.Equal(("E-Mail.eml", "AW_ Wie_.eml"), (EmlExport.Name(" "), EmlExport.Name("AW: Wie?")));
        var o = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(o, "x.eml"), "");
        File.WriteAllText(Path.Combine(o, "x (2).eml"), "");
        Assert.Equal(Path.Combine(o, "x (3).eml"), EmlExport.FreierPfad(o, "x.eml"));
        Directory.Delete(o, true);
    }

    [Fact]
    public void AntwortVerweistAufKetteUndInlineBildWirdEinmalCid()
    {
        var bild = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 1, 2, 3 });
        var bezug = new MimeMessage { MessageId = "b@x" };
        bezug.References.Add("a@x");
        var e = new Entwurf { An = "b@x.de", Art = "antworten", Text = "t", Html = $"<img src=\"{bild}\"><td background='{bild}'>" };
        var m = Verfassen.Bauen(new Konto { Adresse = "a@x.de" }, e, bezug, (_, _) => null);
        Assert.Equal(("b@x", "a@x b@x"), (m.InReplyTo, string.Join(" ", m.References)));
        var bilder = m.BodyParts.OfType<MimePart>().Where(p => p.ContentType.MediaType == "image").ToList();
        Assert.Equal($"<img src=\"cid:{bilder.Single().ContentId}\"><td background='cid:{bilder[0].ContentId}'>", m.HtmlBody);
        e.Art = "weiterleiten";
        Assert.Null(Verfassen.Bauen(new Konto { Adresse = "a@x.de" }, e, bezug, (_, _) => null).InReplyTo);
    }
}
