// Stand-in for CytaTo's licence server, which can't be had here. It answers the three routes CytaTo calls
// at the setting LicenseServer, and refuses every request: no key, setting or date makes it accept.

var app = WebApplication.Create(args);

IResult Refuse() => Results.Text("This licence server is a stand-in: it accepts no licence", statusCode: StatusCodes.Status403Forbidden);

app.MapPost("/licenses/Activate", Refuse);
app.MapPost("/licenses/Deactivate", Refuse);
app.MapGet("/licenses/GetScript", Refuse);

app.Run();
