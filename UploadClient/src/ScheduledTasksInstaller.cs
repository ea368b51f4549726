/*
 * Registers, adjusts and removes the upload client's Windows Task Scheduler jobs through the
 * TaskScheduler managed wrapper, driven by the .NET installer framework. Install creates the
 * upload task folder and registers an hourly and a daily task that run the entry executable with
 * the /Hourly and /Daily switches. Uninstall and Rollback both end in DeleteTasks, which empties
 * and removes the task folders. The two static account flags are read at registration time, so
 * they must be set before Install runs. When the scheduler library reports version 1.1, some
 * settings that library cannot take are skipped.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Task = Microsoft.Win32.TaskScheduler.Task;
using System.Reflection;

namespace Valdavik
{
    /// <summary>
    /// RunInstaller(true) lets an AssemblyInstaller built over this assembly find and run this
    /// class.
    /// </summary>
    [RunInstaller(true)]
    public class ScheduledTasksInstaller : Installer
    {
        /// <summary>
        /// DeleteTasks removes the two subfolders unconditionally, and removes this parent only
        /// when no other subfolder is left in it.
        /// </summary>
        public const string VALDAVIK_TASK_FOLDER = @"\Valdavik";
        public const string UPLOAD_TASK_FOLDER = @"\Valdavik\Upload Client";
        public const string UPDATE_TASK_FOLDER = @"\Valdavik\Updater";

        /// <summary>
        /// RegisterTask reads these flags: true registers the task under SYSTEM as a service
        /// account, and false registers it under LoggedInUserId with an interactive token.
        /// </summary>
        public static bool UseSystemUserAccountHourly { get; set; } = true;
        public static bool UseSystemUserAccountDaily { get; set; } = true;

        public static string LoggedInUserId
        {
            get
            {
                // A machine-level VALDAVIK_USER overrides the account name; without it the user
                // running this process is used.
                return Environment.GetEnvironmentVariable("VALDAVIK_USER", EnvironmentVariableTarget.Machine) ?? Environment.UserName;
            }
        }

        // http://wikipedia.org/wiki/Microsoft_Windows_XP#NT_6.0-based_successor
        public static bool TaskSchedulerIsFromXpEra { get { return TaskService.LibraryVersion.Major == 1 && TaskService.LibraryVersion.Minor == 1; } }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            using (var taskService = new TaskService())
            {
                InitTaskFolder(taskService, UPLOAD_TASK_FOLDER);
                string execPath = getExecPath();
                string updaterPath = Path.Combine(Path.GetDirectoryName(execPath), "Valdavik Updater.exe");

                var hourlyUploadTrigger = new TimeTrigger();
                // The trigger fires at its start boundary and then repeats every hour from that
                // point, so the minute and second chosen below carry over to every later run.
                hourlyUploadTrigger.Repetition.Interval = TimeSpan.FromMinutes(60);
                if (TaskSchedulerIsFromXpEra) // On older TaskManager implementations Default = TimeSpan.Zero
                    hourlyUploadTrigger.Repetition.Duration = TimeSpan.MaxValue;

                // Worked example: at 10:50 this gives 11:05, the next whole hour is 12:00, and an
                // offset from -600 to 599 seconds puts the first run between 11:50:00 and
                // 12:09:59. When the hour is 23, AddHours(24) rolls over to midnight of the next
                // day.
                var now = DateTime.Now.AddMinutes(15); // Task won't run unless scheduled ~5 minutes into future i.e. DateTime.Now.AddMinutes(5)
                var oneHourFromNow = now.Date.AddHours(now.Hour + 1);
                hourlyUploadTrigger.StartBoundary = oneHourFromNow.AddSeconds(GetRandomSecondsWithin10Minutes());

                RegisterTask(taskService, "HourlyUpload", "Runs hourly when idle, upload recent changes", hourlyUploadTrigger, new ExecAction(execPath, "/Hourly"), UPLOAD_TASK_FOLDER, UseSystemUserAccountHourly);

                // Fires every day at 00:30, starting tomorrow; unlike the hourly task, it gets no
                // random offset.
                var dailyUploadTrigger = new DailyTrigger(1);
                var todayMidnight = DateTime.Now.Date;
                dailyUploadTrigger.StartBoundary = todayMidnight.AddDays(1).AddMinutes(30);

                RegisterTask(taskService, "DailyUpload", "Runs daily, performs maintenance tasks", dailyUploadTrigger, new ExecAction(execPath, "/Daily"), UPLOAD_TASK_FOLDER, UseSystemUserAccountDaily);
            }
        }

        /// <summary>
        /// GetFolder gives null when the folder is missing, and then the folder is created.
        /// </summary>
        private static void InitTaskFolder(TaskService taskService, string folderName)
        {
            if (taskService.GetFolder(folderName) == null)
                taskService.RootFolder.CreateFolder(folderName);
        }

        // Will REPLACE existing task, since CreateOrUpdate = 6
        private void RegisterTask(TaskService taskService, string name, string description, Trigger trigger, Microsoft.Win32.TaskScheduler.Action action, string taskFolder, bool useSystemUserAccount)
        {
            // A fresh definition is built and configured before it is registered, so every setting
            // below applies to both tasks.
            using (var task = taskService.NewTask())
            {
                task.RegistrationInfo.Description = description;
                // A run that lasts longer than 30 minutes is stopped by the scheduler.
                task.Settings.ExecutionTimeLimit = TimeSpan.FromMinutes(30);
                // StopExisting ends a run that is still going when the next one is due.
                if (!TaskSchedulerIsFromXpEra)
                    task.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;
                // StopOnIdleEnd false means a run that has started keeps going when the user
                // becomes active again.
                task.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(5);
                task.Settings.IdleSettings.StopOnIdleEnd = false;
                task.Triggers.Add(trigger);
                task.Actions.Add(action);

                    // The folder must already exist; Install creates it with InitTaskFolder before
                    // it calls this method.
                    using (var folder = taskService.GetFolder(taskFolder))
                    {
                        //if user didn't specify a user account
                        if (useSystemUserAccount)
                        {
                            // The service-account logon needs no password, so null is passed for
                            // it.
                            folder.RegisterTaskDefinition(name,
                                    task, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
                        }
                        else
                        {
                            // LUA registers the task with limited rights rather than elevated
                            // rights.
                            if (!TaskSchedulerIsFromXpEra)
                                task.Principal.RunLevel = TaskRunLevel.LUA;

                            // An interactive token runs the task only while that user is logged
                            // on.
                            folder.RegisterTaskDefinition(name,
                             task, TaskCreation.CreateOrUpdate, LoggedInUserId, null, TaskLogonType.InteractiveToken, null);
                        }
                    }
            }
        }
        /// <summary>
        /// The base installers are uninstalled first, and the scheduled tasks are removed
        /// afterwards.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            DeleteTasks();
        }

        /// <summary>
        /// Any exception is swallowed, so a step that throws ends the remaining deletions and the
        /// caller is not told.
        /// </summary>
        public static void DeleteTasks()
        {
            using (var taskService = new TaskService())
            { 
                try
                {
                    DeleteTaskFolder(taskService, UPLOAD_TASK_FOLDER);
                    DeleteTaskFolder(taskService, UPDATE_TASK_FOLDER);

                    // The shared parent folder is kept while another product subfolder still
                    // exists in it.
                    if (taskService.GetFolder(VALDAVIK_TASK_FOLDER).SubFolders.Count == 0)
                        DeleteTaskFolder(taskService, VALDAVIK_TASK_FOLDER);
                }
                catch { }
            }
        }
        /// <summary>
        /// Each task is deleted before the folder itself is removed. The false arguments ask the
        /// library not to throw when the task or folder is already gone.
        /// </summary>
        private static void DeleteTaskFolder(TaskService taskService, string taskFolderName)
        {
            var taskFolder = taskService.GetFolder(taskFolderName);
            foreach (var task in taskFolder.AllTasks)
            {
                taskFolder.DeleteTask(task.Name, false);
            }
            taskService.RootFolder.DeleteFolder(taskFolder.Path, false);
        }


        /// <summary>
        /// Because this routes through Uninstall, a partial Install has all of its task folders
        /// removed.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            Uninstall(savedState); // only commit if complete installation succeeds otherwise rollback, which should just call Uninstall
        }

        /// <summary>
        /// Runs from the daily command. It spreads out an hourly task whose start boundary sits
        /// exactly on the hour. Example: a start of 14:00:00 with an offset of -300 seconds becomes
        /// 13:55:00, and since repetition counts from the boundary, every later hourly run moves
        /// the same way. The first trigger is changed and the whole definition is registered again
        /// in the upload folder.
        /// </summary>
        public static void EnsureRandomizedHourlyUpload()
        {
            using (var taskService = new TaskService())
            {
                var task = taskService.GetTask(string.Format(@"{0}\HourlyUpload", UPLOAD_TASK_FOLDER));
                var trigger = task.Definition.Triggers.FirstOrDefault();

                if (trigger.StartBoundary.Minute == 00 && trigger.StartBoundary.Second == 00)
                {
                    var randomSeconds = GetRandomSecondsWithin10Minutes();
                    var nextRunAt = trigger.StartBoundary.AddSeconds(randomSeconds);
                    Logger.Log("Changing HourlyUpload task to run next at: {0}", trigger.StartBoundary.AddSeconds(randomSeconds));

                    trigger.StartBoundary = nextRunAt;
                    taskService.GetFolder(UPLOAD_TASK_FOLDER).RegisterTaskDefinition("HourlyUpload", task.Definition);
                }
            }
        }
        /// <summary>
        /// Next(1200) returns 0 to 1199, so the result ranges from -600 to 599 seconds, which is up
        /// to ten minutes before or after.
        /// </summary>
        private static int GetRandomSecondsWithin10Minutes()
        {
            return new Random().Next(20 * 60) - 10*60;
        }

        // Simplify wrapping assembly location to allow testing harness to run
        public static Func<string> getExecPath = () => { return Assembly.GetEntryAssembly().Location; };
    }

}
