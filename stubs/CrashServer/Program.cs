// Stand-in for the crash-report server that SERVER_ENDPOINT names, which can't be had here.
// POST /minidumps takes the multipart form that HttpUploader sends and saves it in a new folder
// under the reports folder (the first argument, default "reports"): fields.txt with a name=value
// line per text field, and each file as its part name plus the extension of its file name.
var reports = args.Length > 0 ? args[0] : "reports";
var app = WebApplication.CreateBuilder().Build();
app.Urls.Add("http://localhost:1127");

app.MapPost("/minidumps", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var folder = Directory.CreateDirectory(Path.Combine(reports, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}")).FullName;
    await File.WriteAllLinesAsync(Path.Combine(folder, "fields.txt"), form.Select(field => $"{field.Key}={field.Value}"));
    foreach (var file in form.Files)
    {
        using var output = File.Create(Path.Combine(folder, file.Name + Path.GetExtension(file.FileName)));
        await file.CopyToAsync(output);
    }
    Console.WriteLine(folder);
    return Results.Ok();
});

app.Run();
