/*
 * Archives the page named by the first argument into the file named by the second, resolving the
 * archiver from a service provider with console logging; any other argument count prints usage and
 * exits with 1.
 */
using System;
using System.IO;
using DalvaNo.HtmlArk;
using DalvaNo.HtmlArk.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: <page path or http(s) address> <output file>");
    return 1;
}

using var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddHtmlArchiver()
    .BuildServiceProvider();

var pageUri = args[0].StartsWith("http://", StringComparison.OrdinalIgnoreCase) || args[0].StartsWith("https://", StringComparison.OrdinalIgnoreCase)
    ? new Uri(args[0])
    : new Uri(Path.GetFullPath(args[0]));

var html = await services.GetRequiredService<IHtmlArchiver>().ArchiveAsync(pageUri);
await File.WriteAllTextAsync(args[1], html);
return 0;
