// Stand-in for the Microsoft.Win32.TaskScheduler library: there is no Windows Task Scheduler
// under Mono. Task folders are directories and tasks are small text files under the folder that
// the environment variable TASKSCHEDULER_DIR names (by default the TaskScheduler folder of the
// user's local application data), so what one run registers, a later run finds. Task.Run starts
// the task's program with its arguments; triggers are stored, never fired.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
  public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }

  public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }

  public enum TaskInstancesPolicy { Parallel, Queue, IgnoreNew, StopExisting }

  public enum TaskRunLevel { LUA, Highest }

  public enum TaskState { Unknown, Disabled, Queued, Ready, Running }

  public sealed class TaskService : IDisposable
  {
    /// <summary>The version of the scheduler this stand-in behaves as: not the XP-era 1.1.</summary>
    public static Version LibraryVersion { get; } = new Version(1, 6);

    internal static string StoreRoot
    {
      get
      {
        return Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR") ??
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
      }
    }

    internal static string Normalize(string path)
    {
      var parts = (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
      return "\\" + string.Join("\\", parts);
    }

    internal static string Directory(string path)
    {
      return Path.Combine(new[] { StoreRoot }.Concat(Normalize(path).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
    }

    public TaskFolder RootFolder
    {
      get
      {
        System.IO.Directory.CreateDirectory(StoreRoot);
        return new TaskFolder("\\");
      }
    }

    /// <summary>Null when the folder does not exist.</summary>
    public TaskFolder GetFolder(string folderName)
    {
      var path = Normalize(folderName);
      return System.IO.Directory.Exists(Directory(path)) ? new TaskFolder(path) : null;
    }

    /// <summary>Null when the task does not exist.</summary>
    public Task GetTask(string taskPath)
    {
      var path = Normalize(taskPath);
      var folder = GetFolder(path.Substring(0, path.LastIndexOf('\\')));
      return folder?.Tasks.FirstOrDefault(t => t.Name == path.Substring(path.LastIndexOf('\\') + 1));
    }

    public Task FindTask(string name, bool searchAllFolders = true)
    {
      return searchAllFolders ? RootFolder.AllTasks.FirstOrDefault(t => t.Name == name) : RootFolder.Tasks.FirstOrDefault(t => t.Name == name);
    }

    public TaskDefinition NewTask()
    {
      return new TaskDefinition();
    }

    public void Dispose()
    {
    }
  }

  public sealed class TaskFolder : IDisposable
  {
    internal TaskFolder(string path)
    {
      Path = TaskService.Normalize(path);
    }

    public string Path { get; private set; }

    public string Name { get { return Path == "\\" ? "\\" : Path.Substring(Path.LastIndexOf('\\') + 1); } }

    string Location { get { return TaskService.Directory(Path); } }

    string Child(string name)
    {
      return TaskService.Normalize(Path + "\\" + name);
    }

    public ICollection<TaskFolder> SubFolders
    {
      get { return System.IO.Directory.GetDirectories(Location).Select(d => new TaskFolder(Child(System.IO.Path.GetFileName(d)))).ToList(); }
    }

    /// <summary>The tasks of this folder alone.</summary>
    public IEnumerable<Task> Tasks
    {
      get { return System.IO.Directory.GetFiles(Location, "*.task").Select(f => Task.Load(Child(System.IO.Path.GetFileNameWithoutExtension(f)), f)).ToList(); }
    }

    /// <summary>The tasks of this folder and of all its subfolders.</summary>
    public IEnumerable<Task> AllTasks
    {
      get { return Tasks.Concat(SubFolders.SelectMany(f => f.AllTasks)).ToList(); }
    }

    /// <summary>A path that starts with a backslash is taken from the root.</summary>
    public TaskFolder CreateFolder(string subFolderName, string sddlForm = null, bool exceptionOnExists = true)
    {
      var path = subFolderName.StartsWith("\\") ? TaskService.Normalize(subFolderName) : Child(subFolderName);
      var directory = TaskService.Directory(path);
      if (System.IO.Directory.Exists(directory) && exceptionOnExists)
        throw new IOException("Cannot create a file when that file already exists: " + path);
      System.IO.Directory.CreateDirectory(directory);
      return new TaskFolder(path);
    }

    /// <summary>As the Task Scheduler itself, refuses to delete a folder that still holds tasks or folders.</summary>
    public void DeleteFolder(string subFolderName, bool exceptionOnNotExists = true)
    {
      var path = subFolderName.StartsWith("\\") ? TaskService.Normalize(subFolderName) : Child(subFolderName);
      var directory = TaskService.Directory(path);
      if (!System.IO.Directory.Exists(directory))
      {
        if (exceptionOnNotExists)
          throw new DirectoryNotFoundException("The system cannot find the file specified: " + path);
        return;
      }
      if (System.IO.Directory.EnumerateFileSystemEntries(directory).Any())
        throw new IOException("The directory is not empty: " + path);
      System.IO.Directory.Delete(directory);
    }

    public void DeleteTask(string name, bool exceptionOnNotExists = true)
    {
      var file = System.IO.Path.Combine(Location, name + ".task");
      if (File.Exists(file))
        File.Delete(file);
      else if (exceptionOnNotExists)
        throw new FileNotFoundException("The system cannot find the file specified: " + Child(name));
    }

    public Task RegisterTaskDefinition(string path, TaskDefinition definition)
    {
      return RegisterTaskDefinition(path, definition, TaskCreation.CreateOrUpdate, definition.Principal.UserId, null, definition.Principal.LogonType, null);
    }

    public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
    {
      var file = System.IO.Path.Combine(Location, path + ".task");
      if (File.Exists(file) ? createType == TaskCreation.Create : createType == TaskCreation.Update)
        throw new IOException("Cannot register task " + Child(path) + " with " + createType);
      definition.Principal.UserId = userId;
      definition.Principal.LogonType = logonType;
      definition.Save(file);
      return Task.Load(Child(path), file);
    }

    public void Dispose()
    {
    }
  }

  public sealed class Task : IDisposable
  {
    Process process;

    internal static Task Load(string path, string file)
    {
      return new Task { Path = path, Definition = TaskDefinition.Load(file) };
    }

    public string Path { get; private set; }

    public string Name { get { return Path.Substring(Path.LastIndexOf('\\') + 1); } }

    public TaskDefinition Definition { get; private set; }

    /// <summary>Starts the program of each exec action of the task, with its arguments.</summary>
    public void Run()
    {
      foreach (var action in Definition.Actions.OfType<ExecAction>())
      {
        process = Process.Start(new ProcessStartInfo(action.Path, action.Arguments ?? "")
        {
          UseShellExecute = false,
          WorkingDirectory = action.WorkingDirectory ?? ""
        });
      }
    }

    public TaskState State
    {
      get { return process != null && !process.HasExited ? TaskState.Running : TaskState.Ready; }
    }

    /// <summary>The exit code of the last run; 0x41303 (the task has not yet run) before one ends.</summary>
    public int LastTaskResult
    {
      get { return process != null && process.HasExited ? process.ExitCode : 0x41303; }
    }

    public void Dispose()
    {
    }
  }

  public sealed class TaskDefinition : IDisposable
  {
    public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
    public TaskSettings Settings { get; } = new TaskSettings();
    public TaskPrincipal Principal { get; } = new TaskPrincipal();
    public TriggerCollection Triggers { get; } = new TriggerCollection();
    public ActionCollection Actions { get; } = new ActionCollection();

    static string Format(DateTime value) { return value.ToString("o", CultureInfo.InvariantCulture); }
    static string Format(TimeSpan value) { return value.ToString("c", CultureInfo.InvariantCulture); }

    internal void Save(string file)
    {
      var lines = new List<string>
      {
        "Description=" + RegistrationInfo.Description,
        "UserId=" + Principal.UserId,
        "LogonType=" + Principal.LogonType,
        "RunLevel=" + Principal.RunLevel,
        "ExecutionTimeLimit=" + Format(Settings.ExecutionTimeLimit),
        "MultipleInstances=" + Settings.MultipleInstances,
        "IdleDuration=" + Format(Settings.IdleSettings.IdleDuration),
        "StopOnIdleEnd=" + Settings.IdleSettings.StopOnIdleEnd,
      };
      foreach (var trigger in Triggers)
        lines.Add("Trigger=" + string.Join("|", trigger.GetType().Name, Format(trigger.StartBoundary),
          Format(trigger.Repetition.Interval), Format(trigger.Repetition.Duration), (trigger as DailyTrigger)?.DaysInterval ?? 0));
      foreach (var action in Actions.OfType<ExecAction>())
        lines.Add("Exec=" + string.Join("|", action.Path, action.Arguments, action.WorkingDirectory));
      File.WriteAllLines(file, lines);
    }

    internal static TaskDefinition Load(string file)
    {
      var definition = new TaskDefinition();
      foreach (var line in File.ReadAllLines(file))
      {
        var name = line.Substring(0, line.IndexOf('='));
        var value = line.Substring(name.Length + 1);
        var parts = value.Split('|');
        switch (name)
        {
          case "Description": definition.RegistrationInfo.Description = value; break;
          case "UserId": definition.Principal.UserId = value; break;
          case "LogonType": definition.Principal.LogonType = (TaskLogonType)Enum.Parse(typeof(TaskLogonType), value); break;
          case "RunLevel": definition.Principal.RunLevel = (TaskRunLevel)Enum.Parse(typeof(TaskRunLevel), value); break;
          case "ExecutionTimeLimit": definition.Settings.ExecutionTimeLimit = TimeSpan.Parse(value, CultureInfo.InvariantCulture); break;
          case "MultipleInstances": definition.Settings.MultipleInstances = (TaskInstancesPolicy)Enum.Parse(typeof(TaskInstancesPolicy), value); break;
          case "IdleDuration": definition.Settings.IdleSettings.IdleDuration = TimeSpan.Parse(value, CultureInfo.InvariantCulture); break;
          case "StopOnIdleEnd": definition.Settings.IdleSettings.StopOnIdleEnd = bool.Parse(value); break;
          case "Trigger":
            Trigger trigger = parts[0] == "DailyTrigger" ? new DailyTrigger(short.Parse(parts[4])) : (Trigger)new TimeTrigger();
            trigger.StartBoundary = DateTime.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            trigger.Repetition.Interval = TimeSpan.Parse(parts[2], CultureInfo.InvariantCulture);
            trigger.Repetition.Duration = TimeSpan.Parse(parts[3], CultureInfo.InvariantCulture);
            definition.Triggers.Add(trigger);
            break;
          case "Exec":
            definition.Actions.Add(new ExecAction(parts[0], parts[1], parts[2].Length == 0 ? null : parts[2]));
            break;
        }
      }
      return definition;
    }

    public void Dispose()
    {
    }
  }

  public sealed class RegistrationInfo
  {
    public string Description { get; set; }
  }

  public sealed class TaskSettings
  {
    public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromDays(3);
    public TaskInstancesPolicy MultipleInstances { get; set; } = TaskInstancesPolicy.IgnoreNew;
    public IdleSettings IdleSettings { get; } = new IdleSettings();
  }

  public sealed class IdleSettings
  {
    public TimeSpan IdleDuration { get; set; } = TimeSpan.FromMinutes(10);
    public bool StopOnIdleEnd { get; set; } = true;
  }

  public sealed class TaskPrincipal
  {
    public string UserId { get; set; }
    public TaskLogonType LogonType { get; set; } = TaskLogonType.InteractiveToken;
    public TaskRunLevel RunLevel { get; set; }
  }

  public sealed class RepetitionPattern
  {
    public TimeSpan Interval { get; set; }
    public TimeSpan Duration { get; set; }
  }

  public abstract class Trigger
  {
    public DateTime StartBoundary { get; set; } = DateTime.Now;
    public RepetitionPattern Repetition { get; } = new RepetitionPattern();
  }

  public sealed class TimeTrigger : Trigger
  {
  }

  public sealed class DailyTrigger : Trigger
  {
    public DailyTrigger(short daysInterval = 1)
    {
      DaysInterval = daysInterval;
    }

    public short DaysInterval { get; set; }
  }

  public abstract class Action
  {
  }

  public sealed class ExecAction : Action
  {
    public ExecAction(string path, string arguments = null, string workingDirectory = null)
    {
      Path = path;
      Arguments = arguments;
      WorkingDirectory = workingDirectory;
    }

    public string Path { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
  }

  public sealed class TriggerCollection : List<Trigger>
  {
  }

  public sealed class ActionCollection : List<Action>
  {
  }
}
