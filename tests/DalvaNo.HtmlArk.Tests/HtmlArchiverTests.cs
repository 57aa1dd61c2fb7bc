using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalvaNo.HtmlArk.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalvaNo.HtmlArk.Tests
{
    public sealed class HtmlArchiverTests : IDisposable
    {
        private const string Page = @"<!DOCTYPE html><html><head>
<link rel=""stylesheet"" href=""css/site.css"" integrity=""sha384-link"">
<script src=""js/app.js"" integrity=""sha384-script""></script>
<style>div { background-image: url(""img/inline.png?v=2""); }</style>
</head><body><img src=""img/logo.png""><img><img src=""data:image/png;base64,AAAA""></body></html>";

        private readonly string _root = Directory.CreateTempSubdirectory("htmlark").FullName;

        public HtmlArchiverTests()
        {
            Write("index.html", Page);
            Write("missing.html", @"<img src=""img/missing.png""><img src=""img/logo.png"">");
            Write("css/site.css", "@font-face { font-family: F; src: url(\"../fonts/f.woff2\") format(\"woff2\"); }\nbody { background-image: url(../img/bg.png); }"
                + $"\n@media screen {{ p {{ background-image: url(../img/media.png); }} }}\nh1 {{ background-image: url({new Uri(Path.Combine(_root, "img", "a b.png")).AbsoluteUri}); }}");
            Write("js/app.js", "alert(1);");
            Write("img/logo.png", "LOGO");
            Write("img/bg.png", "BG");
            Write("img/inline.png", "INLINE");
            Write("img/media.png", "MEDIA");
            Write("img/a b.png", "SPACE");
            Write("fonts/f.woff2", "FONT");
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void AddHtmlArchiverKeepsOneRegistration()
        {
            var services = new ServiceCollection().AddLogging().AddHtmlArchiver().AddHtmlArchiver();
            Assert.Single(services, d => d.ServiceType == typeof(IHtmlArchiver));
            Assert.NotNull(services.BuildServiceProvider().GetRequiredService<IHtmlArchiver>());

            var customServices = new ServiceCollection().AddSingleton<IHtmlArchiver>(_ => null).AddHtmlArchiver();
            Assert.NotNull(Assert.Single(customServices, d => d.ServiceType == typeof(IHtmlArchiver)).ImplementationFactory);
        }

        [Fact]
        public async Task ArchivesPageOnDisk()
        {
            var html = await ArchiveAsync(new Uri(Path.Combine(_root, "index.html")));

            Assert.Contains($"<img src=\"{DataUri("image/png", "LOGO")}\">", html);
            Assert.Contains($"<script src=\"{DataUri("text/javascript", "alert(1);")}\" integrity=\"\">", html);
            Assert.Contains($"url(\"{DataUri("image/png", "INLINE")}\")", html);
            Assert.Contains("<img><img src=\"data:image/png;base64,AAAA\">", html);
            Assert.DoesNotContain("sha384", html);

            var css = LinkedCss(html, "data:text/css;base64,");
            Assert.Contains($"url(\"{DataUri("font/woff2", "FONT")}\")", css);
            Assert.Contains($"url({DataUri("image/png", "BG")})", css);
            Assert.Contains($"url({DataUri("image/png", "MEDIA")})", css);
            Assert.Contains($"url({DataUri("image/png", "SPACE")})", css);
        }

        [Fact]
        public async Task ArchivesPageOverHttpWithResponseTypes()
        {
            var port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = ServeAsync(listener);

            var html = await ArchiveAsync(new Uri($"http://127.0.0.1:{port}/index.html"));

            Assert.Contains($"<img src=\"{DataUri("application/x-served", "LOGO")}\">", html);
            var css = LinkedCss(html, "data:text/css;charset=utf-8;base64,");
            Assert.Contains($"url({DataUri("application/x-served", "BG")})", css);
        }

        [Fact]
        public async Task LeavesResourceThatCannotBeFetched()
        {
            var html = await ArchiveAsync(new Uri(Path.Combine(_root, "missing.html")));

            Assert.Contains($"<img src=\"img/missing.png\"><img src=\"{DataUri("image/png", "LOGO")}\">", html);
        }

        private static Task<string> ArchiveAsync(Uri pageUri)
            => new ServiceCollection().AddLogging().AddHtmlArchiver().BuildServiceProvider()
                .GetRequiredService<IHtmlArchiver>().ArchiveAsync(pageUri);

        private static string DataUri(string contentType, string contents)
            => $"data:{contentType};base64,{Convert.ToBase64String(Encoding.UTF8.GetBytes(contents))}";

        private static string LinkedCss(string html, string prefix)
        {
            var match = Regex.Match(html, $"<link rel=\"stylesheet\" href=\"{Regex.Escape(prefix)}([^\"]*)\" integrity=\"\">");
            Assert.True(match.Success, html);
            return Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value));
        }

        private static int FreePort()
        {
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }

        private async Task ServeAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = Path.Combine(_root, context.Request.Url.AbsolutePath.TrimStart('/'));
                context.Response.ContentType = path.EndsWith(".css") ? "text/css; charset=utf-8" : "application/x-served";
                var contents = await File.ReadAllBytesAsync(path);
                await context.Response.OutputStream.WriteAsync(contents);
                context.Response.Close();
            }
        }

        private void Write(string path, string contents)
        {
            var fullPath = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, contents);
        }
    }
}
