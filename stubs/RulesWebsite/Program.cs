// Stand-in for the rules website: answers RulesWebsiteURL with a zip of the rule set in Rules/,
// made on each request, and any other path with 404.
using System.IO.Compression;
using System.Net;

var url = new Uri(args.Length > 0 ? args[0] : "http://localhost:8911/RSARules.zip");
string rules = Path.Combine(AppContext.BaseDirectory, "Rules");
using var listener = new HttpListener();
listener.Prefixes.Add(url.GetLeftPart(UriPartial.Authority) + "/");
listener.Start();
Console.WriteLine("Serving the rules of " + rules + " at " + url);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    using HttpListenerResponse response = context.Response;
    if (context.Request.Url.AbsolutePath != url.AbsolutePath)
    {
        response.StatusCode = 404;
        continue;
    }
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(rules, zip);
    response.ContentType = "application/zip";
    response.ContentLength64 = zip.Length;
    zip.Position = 0;
    zip.CopyTo(response.OutputStream);
}
