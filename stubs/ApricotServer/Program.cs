// Stand-in for the product's server, for tries and tests on this machine only: not the real
// server. Start: dotnet run --project stubs/ApricotServer -- --urls http://127.0.0.1:5080
ApricotServer.StandInServer.Create(args).Run();
