// Stand-in for the central server of the sync API: answers APIClient's calls (009_VPAPIMessagesLib)
// with real work on the in-memory CloudStore. Start: dotnet run --project stubs/ICM_Cloud_API -- --urls http://127.0.0.1:5080
using System;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ICM_Cloud_API;
using VPAPIMessagesLib;

WebApplication App = WebApplication.Create(args);
CloudStore Store = new CloudStore(App.Configuration.GetSection("ICMCloud"));
IResult Refused = Results.Text("Not signed in, or the session has ended. ", statusCode: 401);

App.MapPost("/api/login", (ConnectionRequest Request) =>
{
    // Authentication is base64 of "login:password".
    string[] Parts = Encoding.UTF8.GetString(Convert.FromBase64String(Request.Authentication ?? "")).Split(':', 2);
    LoginResponse Response = Parts.Length == 2 ? Store.Login(Parts[0], Parts[1]) : null;
    return Response == null ? Results.Text("The login name or password is not correct. ", statusCode: 401) : Results.Json(Response);
});
App.MapGet("/api/clubs", (HttpRequest Http) =>
    Store.GetSession(Http) is CloudStore.Session S ? Results.Json(S.User.Clubs) : Refused);
App.MapPost("/api/imageids", (HttpRequest Http, [FromBody] int NumIds) =>
    Store.GetSession(Http) is CloudStore.Session S ? Results.Json(Store.NewImageIds(NumIds)) : Refused);
App.MapPost("/api/competitions/close", (HttpRequest Http, [FromBody] DateTime CompDate) =>
    Store.GetSession(Http) is CloudStore.Session S ? Results.Json(Store.CloseComps(S, CompDate)) : Refused);
App.MapPost("/api/updates", (HttpRequest Http, long priorServerCheckpoint, string changeContext, ICMUpdates Updates) =>
    Store.GetSession(Http) is CloudStore.Session S ? Results.Text(Store.Upload(S, priorServerCheckpoint, changeContext, Updates)) : Refused);
App.MapGet("/api/updates", (HttpRequest Http) =>
    Store.GetSession(Http) is CloudStore.Session S ? Results.Json(Store.Download(S)) : Refused);

App.Run();
