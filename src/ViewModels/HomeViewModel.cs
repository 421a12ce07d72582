/*
 * Holds the bindable state of the home screen and has no logic beyond change notification. Every
 * setter goes through RaiseAndSetIfChanged, so listeners hear only about real changes. The
 * tracking switch also re-announces the derived status text and colour. The project and task
 * collections start null until something assigns them, so readers must allow for null.
 */
using System.Collections.ObjectModel;
using Cynero.Models;
using ReactiveUI;

namespace Cynero.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        private string name = string.Empty;
        private bool isTimeTrackingEnabled;
        private bool isLoading;
        private ObservableCollection<Project>? projects;
        private ObservableCollection<Tasks>? tasks;
        private Project? selectedProject;
        private Tasks? selectedTask;
        /// <summary>
        /// Kept as hh:mm:ss text, starting at zero so the display is valid before any total is
        /// known.
        /// </summary>
        private string totalRunningTime = "00:00:00";

        /// <summary>The productivity dashboard's page on the web service's host.</summary>
        public string dashboardLink { get; } = "https://app.timetracker.example/dashboard";

        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        /// <summary>The status text and colour follow this value.</summary>
        public bool IsTimeTrackingEnabled
        {
            get => isTimeTrackingEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref isTimeTrackingEnabled, value);
                // The status text and colour are computed properties and raise nothing of their
                // own, so without these two calls bound status would stay stale; they fire even
                // when the value did not change, which is harmless.
                this.RaisePropertyChanged(nameof(TimeTrackingStatusText));
                this.RaisePropertyChanged(nameof(TimeTrackingStatusColor));
            }
        }

        /// <summary>
        /// true gives "Tracking on" with the first colour string, and false gives "Tracking off"
        /// with the second.
        /// </summary>
        public string TimeTrackingStatusText => IsTimeTrackingEnabled ? "Tracking on" : "Tracking off";

        public string TimeTrackingStatusColor => IsTimeTrackingEnabled ? "#FF27AE60" : "#FF95A5A6";

        public bool IsLoading
        {
            get => isLoading;
            set => this.RaiseAndSetIfChanged(ref isLoading, value);
        }

        /// <summary>
        /// Assigning a new collection notifies here; adding to or removing from the existing one is
        /// reported by the collection itself.
        /// </summary>
        public ObservableCollection<Project>? Projects
        {
            get => projects;
            set => this.RaiseAndSetIfChanged(ref projects, value);
        }

        public ObservableCollection<Tasks>? Tasks
        {
            get => tasks;
            set => this.RaiseAndSetIfChanged(ref tasks, value);
        }

        /// <summary>
        /// Project does not override Equals, so a different instance with the same id and name
        /// still counts as a change and is announced.
        /// </summary>
        public Project? SelectedProject
        {
            get => selectedProject;
            set => this.RaiseAndSetIfChanged(ref selectedProject, value);
        }

        public Tasks? SelectedTask
        {
            get => selectedTask;
            set => this.RaiseAndSetIfChanged(ref selectedTask, value);
        }

        public string TotalRunningTime
        {
            get => totalRunningTime;
            set => this.RaiseAndSetIfChanged(ref totalRunningTime, value);
        }
    }
}
