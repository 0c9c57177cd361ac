// Starts the stand-in account server; pass --urls http://127.0.0.1:PORT to choose where it listens.
await new Fenvavik.Stubs.AccountServer().Build(args).RunAsync();
