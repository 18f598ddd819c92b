// Starts the CMP stand-in server on the address in appsettings.json (Urls) or --urls.
CmpServer.Create(args).Run();
