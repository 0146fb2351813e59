/*
 * Stand-in for the Task Scheduler library (Microsoft.Win32.TaskScheduler), which drives the
 * Windows Task Scheduler service. RegisterTaskDefinition records each registered task as a
 * line in ScheduledTasks.txt in the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        S4U = 2
    }

    public enum TaskCompatibility
    {
        V2_1 = 4
    }

    public sealed class RegistrationInfo
    {
        public string Author { get; set; }

        public string Description { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public TaskLogonType LogonType { get; set; }
    }

    public sealed class TaskSettings
    {
        public TaskCompatibility Compatibility { get; set; }
    }

    public sealed class RepetitionPattern
    {
        public TimeSpan Duration { get; set; }

        public TimeSpan Interval { get; set; }
    }

    public sealed class DailyTrigger
    {
        public short DaysInterval { get; set; } = 1;

        public RepetitionPattern Repetition { get; } = new RepetitionPattern();

        public DateTime StartBoundary { get; set; }
    }

    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Arguments { get; set; }

        public string Path { get; set; }

        public string WorkingDirectory { get; set; }
    }

    public sealed class TaskDefinition
    {
        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        public TaskPrincipal Principal { get; } = new TaskPrincipal();

        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public TaskSettings Settings { get; } = new TaskSettings();

        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
    }

    public sealed class TaskFolder
    {
        public static readonly string TasksPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ScheduledTasks.txt");

        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var line = $"task name=\"{path}\" description=\"{definition.RegistrationInfo.Description}\" author=\"{definition.RegistrationInfo.Author}\" logonType=\"{definition.Principal.LogonType}\"";
            foreach (var trigger in definition.Triggers)
            {
                line += $" start=\"{trigger.StartBoundary:s}\" daysInterval=\"{trigger.DaysInterval}\" interval=\"{trigger.Repetition.Interval}\" duration=\"{trigger.Repetition.Duration}\"";
            }

            // Action arguments and Settings.Compatibility never reach the line, so they are not
            // recorded, unlike the real task definition, which stores them.
            foreach (var action in definition.Actions)
            {
                line += $" exec=\"{action.Path}\" workingDirectory=\"{action.WorkingDirectory}\"";
            }

            // Nothing is scheduled or run. Registering the same name again adds a second line,
            // whereas the real folder by default creates or updates a single task.
            File.AppendAllText(TasksPath, line + Environment.NewLine);
        }
    }

    public sealed class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }
}
