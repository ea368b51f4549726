/*
 * Registers and removes the updater's scheduled task through the managed TaskService wrapper for
 * the Windows Task Scheduler. Install clears and recreates the task folder, then registers a task
 * that runs the updater executable with /update every 60 minutes as SYSTEM. When the scheduler
 * library reports version 1.1, settings are adjusted: the repetition duration is set explicitly
 * and the multiple-instances policy is skipped. Removal deletes each task before removing its
 * folder, then drops the parent folder once it has no subfolders left.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Reflection;

namespace Valdavik
{
    public static class ScheduledTasksInstaller
    {
        public const string VALDAVIK_TASK_FOLDER = "\\Valdavik";
        public const string UPDATE_TASK_FOLDER = VALDAVIK_TASK_FOLDER + "\\Updater";
        public const string UPDATE_TASK_NAME = "HourlyAutoUpdate";

        /// <summary>
        /// True when the scheduler library reports version 1.1; Install and RegisterTask use it to
        /// choose settings for that version.
        /// </summary>
        private static bool TaskSchedulerIsFromXpEra =>
            TaskService.LibraryVersion.Major == 1 && TaskService.LibraryVersion.Minor == 1;

        /// <summary>
        /// Deletes Valdavik's scheduled tasks and installs fresh and correct ones.
        /// </summary>
        public static void Install()
        {
            using (var taskService = new TaskService())
            {
                // Clearing the folder first means a second run of Install replaces the task
                // instead of registering it again next to the old one.
                InitTaskFolder(taskService, UPDATE_TASK_FOLDER);

                // The task points at the executable beside the loaded Updater assembly, so it
                // follows wherever this copy runs from.
                string exePath = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(Updater)).Location), Updater.exeName);

                // Run the updater every hour
                var updateTrigger = new TimeTrigger();
                updateTrigger.Repetition.Interval = TimeSpan.FromMinutes(60);
                if (TaskSchedulerIsFromXpEra)
                    updateTrigger.Repetition.Duration = TimeSpan.MaxValue;
                var mediumUpdateTrigger = new TimeTrigger();
                mediumUpdateTrigger.Repetition.Interval = TimeSpan.FromMinutes(60);
                if (TaskSchedulerIsFromXpEra)
                    mediumUpdateTrigger.Repetition.Duration = TimeSpan.MaxValue;
                // The first run falls on a half hour. At 10:10 it starts at 10:30. At 10:45 it
                // adds one hour and then minus 15 minutes, giving 11:30. At 10:21 it also gives
                // 11:30, because any minute above 20 moves to the next hour. Seconds are kept.
                mediumUpdateTrigger.StartBoundary = DateTime.Now.Minute <= 20 ? DateTime.Now.AddMinutes(30 - DateTime.Now.Minute) : DateTime.Now.AddHours(1).AddMinutes(30 - DateTime.Now.Minute);
                RegisterTask(taskService, UPDATE_TASK_NAME, "Runs hourly when idle, downloads and installs updates",
                    mediumUpdateTrigger, new ExecAction(exePath, "/update"), UPDATE_TASK_FOLDER);
            }
        }

        private static void InitTaskFolder(TaskService taskService, string folderName)
        {
            // An existing folder is emptied and removed first, so CreateFolder always starts from
            // nothing.
            if (taskService.GetFolder(folderName) != null)
                DeleteTaskFolder(taskService, folderName);
            taskService.RootFolder.CreateFolder(folderName);
        }

        private static void RegisterTask(TaskService taskService, string name, string description, Trigger trigger, Microsoft.Win32.TaskScheduler.Action action, string taskFolder)
        {
            using (var task = taskService.NewTask())
            {
                task.RegistrationInfo.Description = description;
                // A run longer than 30 minutes is stopped, and outside version 1.1 a new run stops
                // any instance that is still running.
                task.Settings.ExecutionTimeLimit = TimeSpan.FromMinutes(30);
                if (!TaskSchedulerIsFromXpEra)
                    task.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;
                task.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(5);
                task.Settings.IdleSettings.StopOnIdleEnd = false;
                task.Triggers.Add(trigger);
                task.Actions.Add(action);

                using (var folder = taskService.GetFolder(taskFolder))
                    folder.RegisterTaskDefinition(name, task, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
            }
        }

        public static void Uninstall()
        {
            DeleteTasks();
        }

        /// <summary>
        /// Any failure is swallowed, including folders that are already gone, so uninstalling can
        /// be run again.
        /// </summary>
        public static void DeleteTasks()
        {
            using (var taskService = new TaskService())
            {
                try
                {
                    DeleteTaskFolder(taskService, UPDATE_TASK_FOLDER);
                    // The parent folder is removed only when it has no subfolders left; tasks held
                    // directly in it are not counted.
                    if (taskService.GetFolder(VALDAVIK_TASK_FOLDER).SubFolders.Count == 0)
                        DeleteTaskFolder(taskService, VALDAVIK_TASK_FOLDER);
                }
                catch
                {
                    // Skip this error
                }
            }
        }

        private static void DeleteTaskFolder(TaskService taskService, string taskFolderName)
        {
            var taskFolder = taskService.GetFolder(taskFolderName);
            // Each task is deleted first, so the folder is empty when it is removed.
            foreach (var task in taskFolder.AllTasks)
                taskFolder.DeleteTask(task.Name, false);
            taskService.RootFolder.DeleteFolder(taskFolder.Path);
        }
    }
}
