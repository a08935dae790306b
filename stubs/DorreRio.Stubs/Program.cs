/*
 * Stand-in for the maker's servers, which can't be had: a small ASP.NET Core minimal API for
 * loopback. Start it with `dotnet run --project stubs/DorreRio.Stubs -- --urls http://127.0.0.1:5080`
 * and point the app at it with DORRERIO_SERVER=http://127.0.0.1:5080/.
 */
using DorreRio.Stubs;

var app = StubServer.Create(args, new StubState());
app.Run();
