// Stand-in for the backend server's documents: QR images (QRCoder) and a plain one-page receipt
// PDF of text lines. Not the real server's rendering.
using System.Globalization;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace StubServer;

public static class Documents
{
    public static byte[] Qr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }

    static string Money(long cents, string currency) =>
        (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + currency.ToUpperInvariant();

    // The receipt's text lines, from a Receipt in its wire shape.
    public static List<string> ReceiptLines(JsonElement r)
    {
        var cur = Api.Str(r, "currency") is { Length: > 0 } c ? c : "usd";
        long L(string k) => r.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0;
        var lines = new List<string>();
        if (r.TryGetProperty("header", out var h) && h.ValueKind == JsonValueKind.Object)
            foreach (var k in new[] { "company_name", "address", "phone", "email", "website", "extra_text" })
                if (Api.Str(h, k) is { Length: > 0 } s) lines.Add(s);
        lines.Add("");
        if (r.TryGetProperty("order_number", out var n) && n.ValueKind == JsonValueKind.Number) lines.Add("Order #" + n.GetInt32());
        lines.Add(Api.Str(r, "destination"));
        lines.Add(Api.Str(r, "placed_at_text"));
        lines.Add("");
        foreach (var (key, mark) in new[] { ("items", ""), ("cancelled", "Cancelled: ") })
            if (r.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var i in arr.EnumerateArray())
                    lines.Add($"{mark}{(i.TryGetProperty("quantity", out var q) ? q.GetInt32() : 0)} x {Api.Str(i, "name")}   {Money(i.TryGetProperty("line_total_cents", out var t) ? t.GetInt64() : 0, cur)}");
        lines.Add("");
        lines.Add("Subtotal   " + Money(L("subtotal_cents"), cur));
        if (L("fees_cents") != 0) lines.Add("Fees   " + Money(L("fees_cents"), cur));
        if (L("tip_cents") != 0) lines.Add("Tip   " + Money(L("tip_cents"), cur));
        lines.Add("Total   " + Money(L("total_cents"), cur));
        var paid = r.TryGetProperty("paid", out var p) && p.ValueKind == JsonValueKind.True;
        lines.Add(paid ? "Paid   " + Money(L("net_paid_cents"), cur) : "Unpaid");
        if (r.TryGetProperty("header", out var f) && f.ValueKind == JsonValueKind.Object && Api.Str(f, "footer") is { Length: > 0 } footer)
        { lines.Add(""); lines.Add(footer); }
        return lines;
    }

    // One A4 page, Helvetica, one text line per entry (Latin-1; other characters become '?').
    public static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 14 TL 50 800 Td\n");
        foreach (var l in lines)
        {
            text.Append('(');
            foreach (var ch in l)
                text.Append(ch is '(' or ')' or '\\' ? "\\" + ch : ch > 255 || ch < 32 ? "?" : ch.ToString());
            text.Append(") Tj T*\n");
        }
        text.Append("ET");
        var content = text.ToString();
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
