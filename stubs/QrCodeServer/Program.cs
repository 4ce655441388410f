// Stand-in for WeChat's QR code web service: GET ?url=X answers a PNG QR code of X. Usage: dotnet run --project stubs/QrCodeServer -- PORT
using System;
using System.Net;
using QRCoder;

var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"QR code server on http://127.0.0.1:{port}/?url=");
while (true)
{
    var context = listener.GetContext();
    var url = context.Request.QueryString["url"];
    Console.WriteLine($"GET {context.Request.RawUrl}");
    if (string.IsNullOrEmpty(url))
    {
        context.Response.StatusCode = 400;
    }
    else
    {
        var png = PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 10);
        context.Response.ContentType = "image/png";
        context.Response.OutputStream.Write(png, 0, png.Length);
    }
    context.Response.Close();
}
