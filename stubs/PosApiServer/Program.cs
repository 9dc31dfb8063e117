// Stand-in for the vendor's REST backend, for tries and tests on this machine:
//   dotnet run --project stubs/PosApiServer -- --urls http://127.0.0.1:5080
PosApiServer.StubApp.Create(args).Run();
