/*
 * Drives the whole app headlessly and checks its effects through four channels: the stub service's
 * HTTP API, the stub's log file, the SQLite database and a file of opened links. The constructor
 * points HOME and OPENED_URLS at a fresh folder for each test, and Start then opens the window.
 * The app's work continues asynchronously after the window shows, so assertions poll. Until polls
 * UI or database state, and UntilService polls the service's daily total.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Cynero.Data;
using Cynero.Models;
using Cynero.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cynero.Tests
{
    /// <summary>
    /// Runs the program as App joins it, against the stub web service that API_BASE_URL names,
    /// each test in a home folder of its own (the database and the desktop live there).
    /// </summary>
    public class HomeViewTests
    {
        /// <summary>
        /// Shared by all tests; API_BASE_URL must be set before the class is first used, since a
        /// missing value makes this static initializer throw.
        /// </summary>
        private static readonly HttpClient stub = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("API_BASE_URL")!) };
        /// <summary>
        /// xUnit creates one class instance per test, so every test gets a new temporary home.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("cynero-home").FullName;
        private Window window = null!;
        private HomeViewModel vm = null!;

        public HomeViewTests()
        {
            // Environment variables are process-wide, so these must be set before Start; the
            // Desktop folder is created because Start writes the shortcut file into it.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("OPENED_URLS", Path.Combine(home, "opened.txt"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        }

        private string Shortcut => Path.Combine(home, "Desktop", "Cynero.lnk");

        /// <summary>Opens the main window and waits for HomeView's setup, which ends by deleting the shortcut.</summary>
        private async Task Start()
        {
            // When a test restarts the app, the earlier window is closed first; on the first call
            // window is still null and ?. skips the close.
            window?.Close();
            // Writing the empty file first guarantees there is something to delete, so the wait
            // below cannot pass before setup has run.
            File.WriteAllText(Shortcut, "");
            window = App.CreateMainWindow();
            // The view model is taken from the content's DataContext, so the tests act on the same
            // instance the UI binds to.
            vm = (HomeViewModel)((Control)window.Content!).DataContext!;
            window.Show();
            // The result of Until is not checked here, so if the file is never deleted Start still
            // returns after about ten seconds.
            await Until(() => !File.Exists(Shortcut));
        }

        private static async Task<bool> Until(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about ten seconds, followed by one final check so a
            // condition that turns true at the very end still counts. It never throws; callers
            // assert the returned bool.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            return condition();
        }

        private static async Task<int> TodaysSeconds()
        {
            // The response must carry data.total_time as a number; otherwise the null-forgiving
            // access or the cast throws.
            var body = JObject.Parse(await stub.GetStringAsync("api/v1/app/user-activity/fetch-time"));
            return (int)body["data"]!["total_time"]!;
        }

        private static async Task<bool> UntilService(Func<int, bool> condition)
        {
            // Fetches a fresh total on every check, for up to 50 checks 100 ms apart plus request
            // time.
            for (var i = 0; i < 50 && !condition(await TodaysSeconds()); i++)
            {
                await Task.Delay(100);
            }
            return condition(await TodaysSeconds());
        }

        private static T[] Stored<T>(Func<DbCntxt, IQueryable<T>> rows)
        {
            // A new, immediately disposed context per call, so each read goes to the database and
            // sees what the app has committed so far.
            using var db = new DbCntxt();
            return rows(db).ToArray();
        }

        private static void Store(params object[] rows)
        {
            using var db = new DbCntxt();
            // A fresh home has no database yet, so the schema is built before seeding rows ahead
            // of Start.
            db.Database.EnsureCreated();
            // Accepts mixed entity types; each row is tracked by its runtime type, so users and
            // saved rows can be seeded in one call.
            db.AddRange(rows);
            db.SaveChanges();
        }

        private async Task Choose(int projectId, int taskId)
        {
            // Choosing from the loaded list keeps the very instance the UI holds. Waiting for the
            // stored project gives the app time to reload Tasks for it, and Single then throws if
            // the task id is not in that list.
            vm.SelectedProject = vm.Projects!.Single(p => p.Id == projectId);
            Assert.True(await Until(() => Stored(db => db.SavedProject.Select(p => p.Id)).SequenceEqual(new[] { projectId })));
            vm.SelectedTask = vm.Tasks!.Single(t => t.Id == taskId);
        }

        private static string[] Opened()
        {
            var file = Environment.GetEnvironmentVariable("OPENED_URLS")!;
            // No file yet means nothing was opened, so an empty array is returned rather than an
            // exception.
            return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
        }

        [AvaloniaFact]
        public async Task StartGreetsTheSignedInUser()
        {
            await Start();

            var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            // With a fresh home and no stored user, the greeting is expected to use the OS account
            // name.
            Assert.Contains("Hi " + Environment.UserName, texts);
            Assert.Contains("TODAY'S TIME", texts);
            // Exactly one image with a loaded source is expected on the home view.
            Assert.Single(window.GetVisualDescendants().OfType<Image>(), i => i.Source != null);
        }

        [AvaloniaFact]
        public async Task TodaysTimeComesFromTheServiceAndCountsOnWhileTracking()
        {
            var now = DateTime.UtcNow;
            // A 30-second span ending now, with project and task 0, is posted first; the expected
            // display is then read back from the service, so it includes anything the stub already
            // held. For example, a total of 90 s expects "00:01:30".
            var span = new JObject { ["project_id"] = 0, ["task_id"] = 0, ["start_time"] = now.AddSeconds(-30).ToString("o"), ["end_time"] = now.ToString("o") };
            await stub.PostAsync("api/v1/app/user-activity", new StringContent(span.ToString(), Encoding.UTF8, "application/json"));
            var total = TimeSpan.FromSeconds(await TodaysSeconds());

            await Start();
            Assert.True(await Until(() => vm.TotalRunningTime == total.ToString(@"hh\:mm\:ss")));
            vm.IsTimeTrackingEnabled = true;
            // Continuing the example, two seconds of tracking should show "00:01:32"; polling
            // every 100 ms catches each one-second value.
            Assert.True(await Until(() => vm.TotalRunningTime == (total + TimeSpan.FromSeconds(2)).ToString(@"hh\:mm\:ss")));

            // Off and at once on again: the clock counts at most one second a second.
            vm.IsTimeTrackingEnabled = false;
            vm.IsTimeTrackingEnabled = true;
            await Task.Delay(1100);
            var shown = TimeSpan.Parse(vm.TotalRunningTime);
            await Task.Delay(3000);
            // For example, 00:01:40 followed by 00:01:43 passes, while 00:01:46 would mean two
            // counters were left running by the quick off-on.
            Assert.True(TimeSpan.Parse(vm.TotalRunningTime) - shown <= TimeSpan.FromSeconds(3));
            vm.IsTimeTrackingEnabled = false;
        }

        [AvaloniaFact]
        public async Task ToggleStoresTheStateForTheNextStart()
        {
            await Start();
            // A fresh home starts with tracking off.
            Assert.Equal(("Tracking off", "#FF95A5A6"), (vm.TimeTrackingStatusText, vm.TimeTrackingStatusColor));
            vm.IsTimeTrackingEnabled = true;
            Assert.Equal(("Tracking on", "#FF27AE60"), (vm.TimeTrackingStatusText, vm.TimeTrackingStatusColor));
            // IsServiceRunning is stored as an integer, 1 for on, and exactly one user row is
            // expected.
            Assert.True(await Until(() => Stored(db => db.Users.Select(u => u.IsServiceRunning)).SequenceEqual(new[] { 1 })));

            // Restarting in the same home must read the stored state back; switching off then
            // stores 0.
            await Start();
            Assert.True(vm.IsTimeTrackingEnabled);
            vm.IsTimeTrackingEnabled = false;
            Assert.True(await Until(() => Stored(db => db.Users.Select(u => u.IsServiceRunning)).SequenceEqual(new[] { 0 })));
        }

        [AvaloniaFact]
        public async Task TrackerSendsTheTrackedSpanWithTheChosenProjectAndTask()
        {
            await Start();
            await Choose(2, 21);
            var before = await TodaysSeconds();

            vm.IsTimeTrackingEnabled = true;
            await Task.Delay(3000);
            vm.IsTimeTrackingEnabled = false;

            // Three seconds tracked must add at least 3 to the total, and the upper bound allows
            // for the toggle delays. For example, a start of 120 must end between 123 and 125.
            Assert.True(await UntilService(s => s >= before + 3));
            Assert.True(await TodaysSeconds() <= before + 5);
            // STUB_LOG is read as plain lines; the last one starting "span:" is taken as the most
            // recent span and must name project 2 and task 21.
            var lastSpan = File.ReadLines(Environment.GetEnvironmentVariable("STUB_LOG")!).Last(l => l.StartsWith("span:"));
            Assert.StartsWith("span: project 2, task 21,", lastSpan);
        }

        [AvaloniaFact]
        public async Task StartWithTrackingStoredOnRunsTheTrackerForTheNewestUser()
        {
            // Two users are seeded, the later one with tracking stored on; the app is expected to
            // greet Ann and start tracking on its own.
            Store(new User { Name = "Old", IsServiceRunning = 0 }, new User { Name = "Ann", IsServiceRunning = 1 });
            var before = await TodaysSeconds();

            await Start();
            Assert.Equal("Hi Ann", vm.Name);
            Assert.True(vm.IsTimeTrackingEnabled);
            await Task.Delay(2000);
            vm.IsTimeTrackingEnabled = false;

            // Two seconds of automatic tracking must reach the service after switching off.
            Assert.True(await UntilService(s => s >= before + 2));
        }

        [AvaloniaFact]
        public async Task ProjectListHoldsTheServicesProjectsBetweenTheFixedEntries()
        {
            await Start();

            // The fixed entries bracket the stub's three projects: id 0 comes first and id -1
            // comes last.
            Assert.Equal(new[] { "No Project Selected", "Website Redesign", "Mobile App", "Internal Tools", "➕ Create New Project" },
                vm.Projects!.Select(p => p.Name));
            Assert.Equal(new[] { 0, 1, 2, 3, -1 }, vm.Projects!.Select(p => p.Id));
            Assert.False(vm.IsLoading);
        }

        [AvaloniaFact]
        public async Task UnreachableServiceLeavesTheFixedEntriesAndNoTime()
        {
            var apiBaseUrl = Environment.GetEnvironmentVariable("API_BASE_URL");
            // Port 1 on loopback is expected to refuse connections. The real address is restored
            // in finally, even if Start throws, so later tests are unaffected.
            Environment.SetEnvironmentVariable("API_BASE_URL", "http://127.0.0.1:1/");
            try
            {
                await Start();
            }
            finally
            {
                Environment.SetEnvironmentVariable("API_BASE_URL", apiBaseUrl);
            }

            // On failure both lists keep only their fixed entries, and the time stays at zero.
            Assert.Equal(new[] { 0, -1 }, vm.Projects!.Select(p => p.Id));
            Assert.Equal(new[] { 0, -1 }, vm.Tasks!.Select(t => t.Id));
            Assert.Equal("00:00:00", vm.TotalRunningTime);
            Assert.False(vm.IsLoading);
        }

        [AvaloniaFact]
        public async Task ChoosingAProjectLoadsItsTasksAndStoresIt()
        {
            await Start();
            await Choose(1, 12);
            Assert.True(await Until(() => Stored(db => db.SavedTask.Select(t => t.Id)).SequenceEqual(new[] { 12 })));

            // Switching project must reload the tasks, reset the selection to the id 0 entry and
            // leave no stored task.
            vm.SelectedProject = vm.Projects!.Single(p => p.Id == 3);
            Assert.True(await Until(() => Stored(db => db.SavedProject.Select(p => p.Id)).SequenceEqual(new[] { 3 })));
            Assert.Equal(new[] { "No Task Selected", "Reporting", "Backups", "➕ Create New Task" }, vm.Tasks!.Select(t => t.Name));
            Assert.Equal(0, vm.SelectedTask!.Id);
            Assert.Empty(Stored(db => db.SavedTask));
        }

        [AvaloniaFact]
        public async Task ChoosingATaskKeepsOneStoredTask()
        {
            await Start();
            await Choose(1, 12);
            vm.SelectedTask = vm.Tasks!.Single(t => t.Id == 13);
            Assert.True(await Until(() => Stored(db => db.SavedTask.Select(t => t.Id)).SequenceEqual(new[] { 13 })));

            // The first entry has id 0, and choosing it removes the stored task instead of storing
            // 0.
            vm.SelectedTask = vm.Tasks!.First();
            Assert.True(await Until(() => Stored(db => db.SavedTask).Length == 0));
        }

        [AvaloniaFact]
        public async Task CreateNewEntriesOpenTheProjectsPageAndGoBack()
        {
            await Start();
            // Task -1 is the create entry; choosing it records one opened link and the selection
            // falls back to 0.
            await Choose(1, -1);
            Assert.True(await Until(() => Opened().Length == 1));
            Assert.Equal(0, vm.SelectedTask!.Id);

            // The last project is the create entry; choosing it opens the same page again and
            // resets the project to 0.
            vm.SelectedProject = vm.Projects!.Last();
            Assert.True(await Until(() => Opened().Length == 2 && vm.SelectedProject!.Id == 0));
            Assert.All(Opened(), url => Assert.Equal("https://app.timetracker.example/projects", url));
        }

        [AvaloniaFact]
        public async Task TheChoiceIsRestoredAtTheNextStart()
        {
            await Start();
            await Choose(3, 32);
            Assert.True(await Until(() => Stored(db => db.SavedTask.Select(t => t.Id)).SequenceEqual(new[] { 32 })));

            // A restart in the same home must bring back both the stored project and the stored
            // task.
            await Start();
            Assert.Equal((3, 32), (vm.SelectedProject!.Id, vm.SelectedTask!.Id));
        }

        [AvaloniaFact]
        public async Task AProjectTheServiceDoesNotKnowGetsOnlyTheFixedTasks()
        {
            // A stored project that the service's list lacks makes start fall back to project 0
            // with only the fixed tasks.
            Store(new SavedProject { Id = 99, Name = "Gone" }, new SavedTask { Id = 991 });
            await Start();
            Assert.Equal(0, vm.SelectedProject!.Id);
            Assert.Equal(new[] { 0, -1 }, vm.Tasks!.Select(t => t.Id));

            // The service answers a status_code other than 1 for a project it does not know.
            var unknown = new Project { Id = 99, Name = "Gone" };
            // Adding the project to the list lets it be selected; it is still stored as 99, while
            // the task list keeps only the fixed entries.
            vm.Projects!.Add(unknown);
            vm.SelectedProject = unknown;
            Assert.True(await Until(() => Stored(db => db.SavedProject.Select(p => p.Id)).SequenceEqual(new[] { 99 })));
            Assert.Equal(new[] { 0, -1 }, vm.Tasks!.Select(t => t.Id));
        }

        [AvaloniaFact]
        public async Task DashboardLinkOpensTheDashboard()
        {
            await Start();
            // The last button in the visual tree is expected to be the dashboard link; raising
            // Click directly needs no pointer input.
            window.GetVisualDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(await Until(() => Opened().SequenceEqual(new[] { vm.dashboardLink })));
        }

        [AvaloniaFact]
        public async Task StartDeletesTheDesktopShortcut()
        {
            await Start();

            // Start ignores whether its wait timed out, so this assert confirms that the deletion
            // really happened.
            Assert.False(File.Exists(Shortcut));
        }
    }
}
