/*
 * Finds the Exif APP1 segment of a JPEG and passes its TIFF data to Tiff, which reads the
 * orientation from IFD0 and copies the thumbnail out of IFD1. Malformed input yields (null, 0)
 * instead of an exception.
 */
namespace LanviNia.Kern;

/// <summary>
/// Liest aus einem JPEG das im Exif-Block eingebettete Vorschaubild und die Exif-Ausrichtung als Drehung in Grad.
/// </summary>
public static class Vorschaubild
{
    public static (byte[]? Daten, int Drehung) Aus(byte[] d)
    {
        try {
            if (d.Length < 4 || d[0]!=0xFF || d[1]!=0xD8) return (null,0);
            int i=2;
            while (i+4<d.Length && d[i]==0xFF) {
                int marke=d[i+1], laenge=(d[i+2]<<8)|d[i+3];
                // The loop stops at start of scan, or at a length below 2, because the length
                // counts its own two bytes.
                if (marke==0xDA || laenge<2) break;
                if (marke==0xE1 && laenge>0x10 && d[i+4]=='E' && d[i+5]=='x' && d[i+6]=='i' && d[i+7]=='f')
                    return Tiff(d, i+10, Math.Min(d.Length, i+2+laenge));
                i += 2+laenge;
            }
        } catch {}
        return (null,0);
    }

    // Zeiger relativ zum TIFF-Kopf; der zweite IFD (IFD1) trägt das Vorschaubild: 513 ist der JPEG-Anfang, 514 seine Länge.
    static (byte[]? Daten, int Drehung) Tiff(byte[] d, int t, int ende)
    {
        bool ii = d[t]=='I';
        int U16(int n) => ii ? d[t+n]|(d[t+n+1]<<8) : (d[t+n]<<8)|d[t+n+1];
        int U32(int q) => ii ? d[t+q]|(d[t+q+1]<<8)|(d[t+q+2]<<16)|(d[t+q+3]<<24) : (d[t+q]<<24)|(d[t+q+1]<<16)|(d[t+q+2]<<8)|d[t+q+3];
        int b = U32(4), n = U16(b), drehung = 0;
        // Each entry is 12 bytes, with its value at offset 8. Orientations 3, 6 and 8 map to 180,
        // 90 and 270 degrees, and anything else maps to 0.
        for (int k=0;k<n;k++) { int e=b+2+k*12; if (U16(e)==274) drehung = U16(e+8) switch {3=>180,6=>90,8=>270,_=>0}; }
        int ifd1 = U32(b+2+n*12);
        if (ifd1<=0 || t+ifd1+2>ende) return (null,drehung);
        int n1=U16(ifd1), anfang=0, laenge=0;
        for (int k=0;k<n1;k++) { int e=ifd1+2+k*12;
            if (U16(e)==513) anfang = U32(e+8);
            if (U16(e)==514) laenge = U32(e+8);
        }
        if (anfang<=0 || laenge<=0 || t+anfang+laenge>ende) return (null,drehung);
        // The thumbnail must lie inside the segment and begin with a JPEG start marker.
        if (!(d[t+anfang]==0xFF && d[t+anfang+1]==0xD8)) return (null,drehung);
        return (d.AsSpan(t+anfang, laenge).ToArray(), drehung);
    }
}
