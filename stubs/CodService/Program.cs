// Stand-in for the outside configuration service (КОД), which can't be had here.
// GET file/{id} with a JSON body {"fileName": "..."} answers the bytes of the named file
// from this program's folder, 404 for a file that it doesn't have.
using Microsoft.AspNetCore.Mvc;

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("file/{id}", ([FromBody] FileRequest request) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(request.FileName));
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.Run(app.Configuration["COD_SERVICE_URL"] ?? "http://localhost:8079");

record FileRequest(string FileName);
