// The start: does the CMS's part for the add-on, then runs one command a line from standard input.
using var host = CmsHost.Build(args);
await host.StartAsync();
await CmsHost.RunCommands(host, Console.In, Console.Out);
await host.StopAsync();
