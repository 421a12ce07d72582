/*
 * Drives a home screen that greets the newest stored user and fills the project and task
 * drop-downs from the remote API. It restores the last saved project and task from the local
 * database and shows a running clock of time worked today. On attach it reads the user, loads
 * projects, restores selections, fetches today's seconds and starts a one-second clock loop that
 * reads the shared timerRunning flag. The tracking toggle writes IsServiceRunning to the newest
 * user row and starts or stops the background tracker. The selection handlers rewrite the
 * SavedProject and SavedTask tables so each holds at most the current real choice.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynero.Api;
using Cynero.Data;
using Cynero.Models;
using Cynero.ViewModels;
using Cynero.WinCurrentActivity;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Splat;

namespace Cynero.Views
{
    public partial class HomeView : UserControl
    {

        /// <summary>
        /// Seconds shown by the clock. StartTimer overwrites it and each tick adds one second, so
        /// turning tracking back on resumes from the current value.
        /// </summary>
        private TimeSpan totalTime = TimeSpan.Zero;
        /// <summary>
        /// Read by StartTimer's loop before each iteration. If it is cleared during the one-second
        /// delay, that tick still adds its second before the loop ends.
        /// </summary>
        private bool timerRunning = true;
        /// <summary>
        /// Counts the clock loops started. Only the newest loop runs on, so switching tracking off
        /// and on again, or on before the first fetch returns, never leaves two loops counting.
        /// </summary>
        private int timerLoop;
        /// <summary>
        /// These four are resolved from Splat's Locator in the constructor, before any handler can
        /// run.
        /// </summary>
        private DbCntxt dbCntxt;
        private ApiClient apiClient;
        private HomeViewModel homeViewModel;
        private TrackerBackgroundService trackerBackgroundService;

        // Special ID values
        private const int DEFAULT_PROJECT_ID = 0;
        /// <summary>
        /// An ID of 0 marks the "No ... Selected" placeholder and -1 marks the entry that opens the
        /// web page. Real API entries are told apart by Id &gt; 0.
        /// </summary>
        private const int CREATE_NEW_PROJECT_ID = -1;
        private const int DEFAULT_TASK_ID = 0;
        private const int CREATE_NEW_TASK_ID = -1;

        /// <summary>
        /// Opened in the default browser by both "create new" entries.
        /// </summary>
        private const string CYNERO_PROJECT_URL = "https://app.timetracker.example/projects";

        /// <summary>
        /// The toggle-checked handler and both selection handlers return early while this is true.
        /// That keeps selections made during setup from rewriting saved rows or restarting
        /// tracking. It is cleared at the end of the attach handler.
        /// </summary>
        bool isInitializing = true;

        public HomeView()
        {
            InitializeComponent();
            InitializeGlobalServices();

            // Setup waits for attachment because it casts DataContext to HomeViewModel, which is
            // set after construction.
            this.AttachedToVisualTree += HomeView_AttachedToVisualTree;
        }

        private async void HomeView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Assumes at least one user row exists, since user.Name is read directly.
            var user = GetLoginedUser();
            homeViewModel = (HomeViewModel)this.DataContext;
            homeViewModel.Name = "Hi " + user.Name;
            // IsServiceRunning is stored as 1 for on and 0 for off.
            homeViewModel.IsTimeTrackingEnabled = user.IsServiceRunning == 1;
            timerRunning = user.IsServiceRunning == 1;

            // Projects must load before LoadSavedSelections, which matches the saved ID against
            // homeViewModel.Projects.
            await LoadProjects();
            await LoadSavedSelections();
            // Not awaited, so isInitializing is cleared while the fetch for today's time is still
            // pending.
            GetInitTimeSpanTimerAsync();
            isInitializing = false;

            // Deletes the desktop "Cynero.lnk" on every attach. Any failure is ignored.
            DeleteAppShortcut();
        }

        private void InitializeGlobalServices()
        {
            trackerBackgroundService = Locator.Current.GetService<TrackerBackgroundService>();
            dbCntxt = Locator.Current.GetService<DbCntxt>();
            apiClient = Locator.Current.GetService<ApiClient>();
        }

        /// <summary>
        /// Takes the highest-Id SavedProject row and, if a loaded project has that ID, selects it,
        /// loads its tasks and then selects the task matching the highest-Id SavedTask. Otherwise
        /// the first project, the ID 0 placeholder, is selected along with the first entry of a
        /// placeholder-only task list. Any exception leaves whatever was selected so far.
        /// </summary>
        private async Task LoadSavedSelections()
        {
            try
            {
                var savedProject = await dbCntxt.SavedProject
                                                   .OrderByDescending(p => p.Id)
                                                   .FirstOrDefaultAsync();

                if (savedProject != null && homeViewModel.Projects != null)
                {
                    var project = homeViewModel.Projects.FirstOrDefault(p => p.Id == savedProject.Id);
                    if (project != null)
                    {
                        homeViewModel.SelectedProject = project;
                        await LoadTasks(savedProject.Id);

                        var savedTask = await dbCntxt.SavedTask
                                                        .OrderByDescending(t => t.Id)
                                                        .FirstOrDefaultAsync();

                        if (savedTask != null && homeViewModel.Tasks != null)
                        {
                            var task = homeViewModel.Tasks.FirstOrDefault(t => t.Id == savedTask.Id);
                            if (task != null)
                            {
                                homeViewModel.SelectedTask = task;
                            }
                        }
                    }
                    else
                    {
                        // Reached when the saved ID is not in the current list, e.g. saved project
                        // 7 but the API returned only 3 and 5.
                        if (homeViewModel.Projects.Count > 0)
                        {
                            homeViewModel.SelectedProject = homeViewModel.Projects.First();
                            await LoadTasks(DEFAULT_PROJECT_ID);
                            homeViewModel.SelectedTask = homeViewModel.Tasks?.FirstOrDefault();
                        }
                    }
                }
                else if (homeViewModel.Projects != null && homeViewModel.Projects.Count > 0)
                {
                    homeViewModel.SelectedProject = homeViewModel.Projects.First();
                    await LoadTasks(DEFAULT_PROJECT_ID);
                    homeViewModel.SelectedTask = homeViewModel.Tasks?.FirstOrDefault();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The list always starts with the ID 0 placeholder and ends with the ID -1 entry. API
        /// projects sit between them only when status_code is 1 and data is present. On any
        /// exception, including a failed (int) conversion of an id, the list is just the two fixed
        /// entries. IsLoading is cleared on both paths.
        /// </summary>
        private async Task LoadProjects()
        {
            try
            {
                homeViewModel.IsLoading = true;
                dynamic projects = JsonConvert.DeserializeObject(await apiClient.GetAsync("api/v1/app/projects"));

                ObservableCollection<Project> filteredProjects = new()
                {
                    new Project { Id = DEFAULT_PROJECT_ID, Name = "No Project Selected" },
                };

                if (projects?.status_code == 1 && projects.data != null)
                {
                    foreach (var project in projects.data)
                    {
                        filteredProjects.Add(new Project
                        {
                            Id = (int)project.id,
                            Name = project.name?.ToString() ?? "Unnamed Project"
                        });
                    }
                }

                // Add "Create New Project" option
                filteredProjects.Add(new Project { Id = CREATE_NEW_PROJECT_ID, Name = "➕ Create New Project" });
                homeViewModel.Projects = filteredProjects;
                homeViewModel.IsLoading = false;
            }
            catch (Exception)
            {
                homeViewModel.IsLoading = false;
                homeViewModel.Projects = new ObservableCollection<Project>()
                {
                    new Project { Id = DEFAULT_PROJECT_ID, Name = "No Project Selected" },
                    new Project { Id = CREATE_NEW_PROJECT_ID, Name = "➕ Create New Project" }
                };
            }
        }

        /// <summary>
        /// No request is made for projectId 0 or below, so the list is just the two fixed entries.
        /// Request errors are swallowed after the list is built. Tasks added before a failing item
        /// stay, and the "Create New Task" entry is still appended.
        /// </summary>
        private async Task LoadTasks(int projectId)
        {
            homeViewModel.IsLoading = true;
            ObservableCollection<Tasks> tasks = new()
            {
                new Tasks { Id = DEFAULT_TASK_ID, Name = "No Task Selected", ProjectId = projectId },
            };

            if (projectId > 0)
            {
                try
                {
                    dynamic tasksData = JsonConvert.DeserializeObject(await apiClient.GetAsync($"api/v1/app/projects/{projectId}/tasks"));

                    if (tasksData?.status_code == 1 && tasksData.data != null)
                    {
                        foreach (var task in tasksData.data)
                        {
                            tasks.Add(new Tasks
                            {
                                Id = (int)task.id,
                                Name = task.name?.ToString() ?? "Unnamed Task",
                                ProjectId = (int)(task.project_id ?? 0)
                            });
                        }
                    }
                }
                catch (Exception) { }
            }

            // Add "Create New Task" option
            tasks.Add(new Tasks { Id = CREATE_NEW_TASK_ID, Name = "➕ Create New Task", ProjectId = projectId });

            homeViewModel.Tasks = tasks;
            homeViewModel.IsLoading = false;
        }

        /// <summary>
        /// Sets timerRunning before StartTimer so the new loop's while check passes, then restarts
        /// the clock from the current totalTime.
        /// </summary>
        private async void ToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (isInitializing)
            {
                return;
            }
            timerRunning = true;
            await UpdateIsServiceRunningStatusInDb(1);
            await trackerBackgroundService.StartAsync();
            // StartTimer bumps timerLoop, so any loop still waiting on its delay returns instead
            // of counting twice.
            StartTimer(totalTime);
        }

        /// <summary>
        /// Clearing timerRunning lets the running loop exit. Unlike the checked handler, this one
        /// does not test isInitializing.
        /// </summary>
        private async void ToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            timerRunning = false;
            await UpdateIsServiceRunningStatusInDb(0);
            trackerBackgroundService.StopService();
        }

        /// <summary>
        /// Updates the newest user row. Returns true only when a row exists and the save succeeds;
        /// the toggle handlers ignore the result.
        /// </summary>
        private async Task<bool> UpdateIsServiceRunningStatusInDb(int status)
        {
            try
            {
                var user = await dbCntxt.Users.OrderByDescending(u => u.Id).FirstOrDefaultAsync();
                if (user != null)
                {
                    user.IsServiceRunning = status;
                    await dbCntxt.SaveChangesAsync();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void DeleteAppShortcut()
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var shortcutPath = Path.Combine(desktopPath, "Cynero.lnk");

            try
            {
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Synchronous query that yields null when the Users table is empty.
        /// </summary>
        private User GetLoginedUser()
        {
            return dbCntxt.Users.OrderByDescending(u => u.Id).FirstOrDefault();
        }

        /// <summary>
        /// Each call claims a new loop number, and a loop keeps counting only while it is still the
        /// newest. For example, if loop 1 is mid-delay when tracking is switched off and on, loop 2
        /// sets timerLoop to 2, and loop 1 returns after its delay. The "hh" format shows only the
        /// hours component, so 90061 seconds displays as "01:01:01".
        /// </summary>
        private async void StartTimer(TimeSpan totalRunningTime)
        {
            var loop = ++timerLoop;
            totalTime = totalRunningTime;
            homeViewModel.TotalRunningTime = totalTime.ToString(@"hh\:mm\:ss");
            while (timerRunning)
            {
                await Task.Delay(1000);
                // Checked after the delay, because a newer loop may have started while this one
                // waited.
                if (loop != timerLoop)
                {
                    return;
                }
                totalTime = totalTime.Add(TimeSpan.FromSeconds(1));
                homeViewModel.TotalRunningTime = totalTime.ToString(@"hh\:mm\:ss");
            }
        }

        /// <summary>
        /// Returns today's total_time in seconds, or 0 when status_code is not 1, total_time is
        /// absent, or the request or parsing throws. IsLoading is cleared as soon as the response
        /// arrives, or in the catch.
        /// </summary>
        private async Task<int> GetTotalSecondsWorkedToday()
        {
            homeViewModel.IsLoading = true;
            try
            {
                var response = await apiClient.GetAsync("api/v1/app/user-activity/fetch-time");
                homeViewModel.IsLoading = false;

                dynamic responseObj = JsonConvert.DeserializeObject(response);
                if (responseObj?.status_code == 1)
                {
                    return (int)(responseObj?.data?.total_time ?? 0);
                }
            }
            catch (Exception)
            {
                homeViewModel.IsLoading = false;
            }
            return 0;
        }

        private async Task GetInitTimeSpanTimerAsync()
        {
            var totalSecondsWorkedToday = await GetTotalSecondsWorkedToday();
            // For example, 3725 seconds starts the clock at "01:02:05".
            StartTimer(TimeSpan.FromSeconds(totalSecondsWorkedToday));
        }

        private void ProductivityTrends_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the view model's dashboardLink with the shell's default handler; failures
                // are ignored.
                Process.Start(new ProcessStartInfo(homeViewModel.dashboardLink) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Choosing the -1 entry opens the projects page and moves the selection back to the ID 0
        /// placeholder without touching saved rows. Any other choice clears the task selection and
        /// saved tasks, reloads tasks, selects the first task and then replaces the saved project.
        /// </summary>
        private async void ProjectComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (homeViewModel != null && !isInitializing)
            {
                var combo = sender as ComboBox;
                var selectedProject = combo?.SelectedItem as Project;

                if (selectedProject != null)
                {
                    if (selectedProject.Id == CREATE_NEW_PROJECT_ID)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(CYNERO_PROJECT_URL) { UseShellExecute = true });

                            // Reset to the default selection
                            var defaultProject = homeViewModel.Projects?.FirstOrDefault(p => p.Id == DEFAULT_PROJECT_ID);
                            if (defaultProject != null)
                            {
                                homeViewModel.SelectedProject = defaultProject;
                            }
                        }
                        catch (Exception) { }
                        return;
                    }
                    // Saved tasks are cleared before the reload so a task from the previously
                    // chosen project is never restored.
                    homeViewModel.SelectedTask = null;
                    dbCntxt.SavedTask.RemoveRange(dbCntxt.SavedTask);
                    dbCntxt.SaveChanges();

                    // Both branches select the first entry, which is always the ID 0 "No Task
                    // Selected" placeholder.
                    if (selectedProject.Id > 0)
                    {
                        await LoadTasks(selectedProject.Id);
                        homeViewModel.SelectedTask = homeViewModel.Tasks?.FirstOrDefault();
                    }
                    else
                    {
                        await LoadTasks(DEFAULT_PROJECT_ID);
                        homeViewModel.SelectedTask = homeViewModel.Tasks?.FirstOrDefault();
                    }

                    // Choosing the placeholder leaves SavedProject empty, so the next start falls
                    // back to the first project.
                    dbCntxt.SavedProject.RemoveRange(dbCntxt.SavedProject);
                    dbCntxt.SaveChanges();
                    if (selectedProject.Id > 0)
                    {
                        var savedProject = new SavedProject { Id = selectedProject.Id, Name = selectedProject.Name };
                        dbCntxt.SavedProject.Add(savedProject);
                        dbCntxt.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Choosing the -1 entry opens the projects page and resets to the ID 0 placeholder. A real
        /// task replaces every SavedTask row with one holding only its ID, and the placeholder
        /// empties the table. At startup the stored ID is matched only against tasks of the
        /// restored project.
        /// </summary>
        private void TaskComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (homeViewModel != null && !isInitializing)
            {
                var combo = sender as ComboBox;
                var selectedTask = combo?.SelectedItem as Tasks;

                if (selectedTask != null)
                {
                    if (selectedTask.Id == CREATE_NEW_TASK_ID)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(CYNERO_PROJECT_URL) { UseShellExecute = true });

                            // Reset to the default selection
                            var defaultTask = homeViewModel.Tasks?.FirstOrDefault(t => t.Id == DEFAULT_TASK_ID);
                            if (defaultTask != null)
                            {
                                homeViewModel.SelectedTask = defaultTask;
                            }
                        }
                        catch (Exception) { }
                        return;
                    }

                    if (selectedTask.Id > 0)
                    {
                        dbCntxt.SavedTask.RemoveRange(dbCntxt.SavedTask);
                        dbCntxt.SaveChanges();
                        var savedTask = new SavedTask { Id = selectedTask.Id };
                        dbCntxt.SavedTask.Add(savedTask);
                        dbCntxt.SaveChanges();
                    }
                    else
                    {
                        dbCntxt.SavedTask.RemoveRange(dbCntxt.SavedTask);
                        dbCntxt.SaveChanges();
                    }
                }
            }
        }
    }
}
