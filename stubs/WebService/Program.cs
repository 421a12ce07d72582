// Stand-in for the time tracker's web service, which cannot be had here. It serves the calls the
// desktop program makes: projects and tasks from projects.json beside it, and today's time from
// the spans that the tracker posts, kept in memory. Each stored span is also printed.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var projects = JsonSerializer.Deserialize<ProjectData[]>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "projects.json")))!;
var spans = new List<Span>();

app.MapGet("/api/v1/app/projects", () =>
    new { status_code = 1, data = projects.Select(p => new { p.id, p.name }) });

app.MapGet("/api/v1/app/projects/{id:int}/tasks", (int id) =>
{
    var project = projects.FirstOrDefault(p => p.id == id);
    if (project == null)
    {
        return Results.Ok(new { status_code = 0, message = "Project not found" });
    }
    return Results.Ok(new { status_code = 1, data = project.tasks.Select(t => new { t.id, t.name, project_id = id }) });
});

app.MapPost("/api/v1/app/user-activity", (Span span) =>
{
    lock (spans)
    {
        spans.Add(span);
    }
    Console.WriteLine($"span: project {span.project_id}, task {span.task_id}, {span.start_time:o} to {span.end_time:o}");
    return new { status_code = 1 };
});

// The whole seconds of the stored spans that fall on today (local time).
app.MapGet("/api/v1/app/user-activity/fetch-time", () =>
{
    var dayStart = new DateTimeOffset(DateTime.Today);
    var dayEnd = dayStart.AddDays(1);
    double seconds;
    lock (spans)
    {
        seconds = spans.Sum(s => Math.Max(0,
            ((s.end_time < dayEnd ? s.end_time : dayEnd) - (s.start_time > dayStart ? s.start_time : dayStart)).TotalSeconds));
    }
    return new { status_code = 1, data = new { total_time = (int)seconds } };
});

app.Run();

record TaskData(int id, string name);
record ProjectData(int id, string name, TaskData[] tasks);
record Span(int project_id, int task_id, DateTimeOffset start_time, DateTimeOffset end_time);
