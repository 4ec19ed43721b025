// Stand-ins for the servers LanriZo.Play.Win talks to, none of which can be had on this machine:
// the AgileConfig config center, the course API, the classroom SignalR hub and the MinIO image store.
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

// MinIO: bucket/{bucket}/{object}, served as static files.
var bucket = Path.Combine(app.Environment.ContentRootPath, "bucket");
Directory.CreateDirectory(Path.Combine(bucket, app.Configuration["Apps:play:Minio:BukectName"]!));
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(bucket) });

// Config center: an app's settings, flattened to keys such as "Listener:Address".
app.MapGet("/api/config/app/{appId}", (string appId) =>
{
    var section = app.Configuration.GetSection("Apps:" + appId);
    return section.Exists()
        ? Results.Json(section.AsEnumerable(true).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value))
        : Results.NotFound();
});

// Course API: a course is online while its snapshot course_{id}.jpg is in the bucket.
app.MapGet("/api/course/GetCourseIdsOnline", () => new
{
    code = 200,
    data = Directory.GetFiles(bucket, "course_*.jpg", SearchOption.AllDirectories)
        .Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f)["course_".Length..], out var id) ? id : (long?)null)
        .Where(id => id != null).Distinct().ToList()
});

// Class hub: the teacher opening and closing the live chat is sent to every connected client.
app.MapHub<ClassHub>("/hubs/class");
app.MapPost("/api/class/{message:regex(^Class(End)?Chat$)}", (string message, IHubContext<ClassHub> hub) =>
    hub.Clients.All.SendAsync(message));

app.Run();

class ClassHub : Hub
{
}
