using Microsoft.Win32.TaskScheduler;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Utils.Windows
{
    /// <summary>
    /// Creates and deletes the agent's tasks in the Windows Task Scheduler, all kept in one folder.
    /// </summary>
    internal static class TaskScheduler
    {
        private const string FolderName = @"ZENRATEC\HDP";

        /// <summary>
        /// Registers the task of the template with the given triggers; a task of the same name is
        /// replaced.
        /// </summary>
        public static void CreateTask(TaskTemplate template, ITaskTrigger[] triggers)
        {
            ITaskTemplate taskTemplate = template switch
            {
                TaskTemplate.WakeUp => new WakeUpTaskTemplate(),
                _ => throw new NotImplementedException()
            };

            using var service = new TaskService();
            var definition = service.NewTask();
            taskTemplate.Configure(definition);
            // The schedule is the union of the triggers, with one instance running at a time.
            definition.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
            foreach (var trigger in triggers)
            {
                definition.Triggers.Add(ToTrigger(trigger));
            }

            var folder = service.RootFolder.CreateFolder(FolderName, null, false);
            folder.RegisterTaskDefinition(taskTemplate.Name, definition);
        }

        /// <summary>
        /// Deletes every task in the agent's folder.
        /// </summary>
        public static void DeleteAllTasks()
        {
            using var service = new TaskService();
            var folder = service.GetFolder(FolderName);
            if (folder == null)
            {
                return;
            }

            foreach (var task in folder.Tasks.ToArray())
            {
                folder.DeleteTask(task.Name, false);
            }
        }

        private static Trigger ToTrigger(ITaskTrigger trigger)
        {
            switch (trigger)
            {
                case TaskTriggerOneTime oneTime:
                    return new TimeTrigger(oneTime.ToDateTime());

                case TaskTriggerWeekly weekly:
                    // Weekdays run 1 = Monday to 7 = Sunday; the flags start with Sunday = 1.
                    var days = weekly.Weekdays.Aggregate((DaysOfTheWeek)0, (all, day) => all | (DaysOfTheWeek)(1 << (day % 7)));
                    return Bound(new WeeklyTrigger(days, 1), weekly.Hour, weekly.Minute, weekly.EndTime);

                case TaskTriggerMonthly monthly:
                    var monthlyTrigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths) { DaysOfMonth = monthly.Days };
                    return Bound(monthlyTrigger, monthly.Hour, monthly.Minute, monthly.EndTime);

                case TaskTriggerPeriodic periodic:
                    // Every day from the start time on, repeated each Interval minutes.
                    var dailyTrigger = new DailyTrigger(1);
                    dailyTrigger.Repetition.Interval = TimeSpan.FromMinutes(periodic.Interval);
                    dailyTrigger.Repetition.Duration = TimeSpan.FromDays(1);
                    return Bound(dailyTrigger, periodic.Hour, periodic.Minute, periodic.EndTime);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Starts a recurring trigger today at the given time and ends it at the end time, if any.
        /// </summary>
        private static Trigger Bound(Trigger trigger, int hour, int minute, TaskTriggerOneTime? endTime)
        {
            trigger.StartBoundary = DateTime.Today.AddHours(hour).AddMinutes(minute);
            if (endTime != null)
            {
                trigger.EndBoundary = endTime.ToDateTime();
            }
            return trigger;
        }
    }
}
