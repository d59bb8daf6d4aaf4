using System.ComponentModel.DataAnnotations;
using Zenratec.Hdp.Timeback.Attributes;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>Request to schedule a new task</summary>
public class AddScheduledTaskRequest
{
    /// <summary>Template</summary>
    /// <remarks>See <see cref="TaskTemplate"/> for possible values.</remarks>
    [EnumDataType(typeof(TaskTemplate))]
    public required TaskTemplate Template { get; set; }

    /// <summary>Triggers</summary>
    /// <remarks>
    /// The schedule's timerange will be the union of all specified triggers and will determine the
    /// scheduling of the task. There will be only one instance of the task active during a timerange
    /// <br />
    /// See <see cref="ScheduledTask.Triggers"/> for details.
    /// </remarks>
    [MinLength(1)]
    public required TaskTriggerModel[] Triggers { get; set; }
}

/// <summary>Task trigger (JSON)</summary>
public class TaskTriggerModel
{
    /// <summary>Type</summary>
    /// <remarks>See <see cref="TaskTriggerType"/> for possible values.</remarks>
    [EnumDataType(typeof(TaskTriggerType))]
    public required TaskTriggerType Type { get; set; }

    /// <summary>
    /// Settings
    /// </summary>
    /// <remarks>See <see cref="TaskTriggerOneTime"/>, <see cref="TaskTriggerWeekly"/>,
    /// <see cref="TaskTriggerMonthly"/> or <see cref="TaskTriggerPeriodic"/>.
    /// </remarks>
    public required object Settings { get; set; }

    /// <summary>
    /// Deserializes a JSON trigger into the corresponding concrete type.
    /// </summary>
    /// <returns>
    /// The deserialized trigger of the concrete type.
    /// </returns>
    public ITaskTrigger Deserialize()
    {
        // Settings arrives untyped, so its text form is parsed again into the concrete trigger
        // class chosen by Type. A Type value not listed here throws NotImplementedException
        // instead of falling back to a default.
        return Utils.GenericJsonSerializer.Deserialize<ITaskTrigger>(Settings.ToString()!, () => Type switch {
            TaskTriggerType.OneTime => typeof(TaskTriggerOneTime),
            TaskTriggerType.Weekly => typeof(TaskTriggerWeekly),
            TaskTriggerType.Monthly => typeof(TaskTriggerMonthly),
            TaskTriggerType.Periodic => typeof(TaskTriggerPeriodic),
            _ => throw new NotImplementedException()
        });
    }
}

/// <summary>
/// Trigger definition for a one-time execution task.
/// </summary>
public class TaskTriggerOneTime : ITaskTrigger
{
    /// <summary>Year</summary>
    public required int Year { get; set; }

    /// <summary>Month (1-12, inclusive)</summary>
    /// <remarks>Check validity for the given year.</remarks>
    [Range(1, 12)]
    public required int Month { get; set; }

    /// <summary>Day (1-31, inclusive)</summary>
    /// <remarks>Check validity for the given month and year.</remarks>
    [Range(1, 31)]
    public required int Day { get; set; }

    /// <summary>Hour</summary>
    [Range(0, 23)]
    public required int Hour { get; set; }

    /// <summary>Minute</summary>
    [Range(0, 59)]
    public required int Minute { get; set; }

    /// <inheritdoc cref="ITaskTrigger.Validate" />
    public bool Validate()
    {
        try {
            // Building the DateTime is the real check. The constructor rejects dates the Range
            // attributes let through, e.g. Day 31 with Month 4, Day 29 with Month 2 in 2023, or a
            // Year outside 1 to 9999.
            ToDateTime();
            return true;
        }
        catch (Exception ex) {
            // Any constructor failure is rethrown as BadRequestException with the same message, so
            // a bad date becomes a client error. Because of this, Validate never returns false.
            throw new Exceptions.BadRequestException(ex.Message);
        }
    }

    /// <inheritdoc cref="ITaskTrigger.ToDateTime" />
    public DateTime ToDateTime()
    {
        // Seconds are always zero. No DateTimeKind is passed, so the result is Unspecified.
        return new DateTime(Year, Month, Day, Hour, Minute, 0);
    }
}

/// <summary>
/// Trigger definition for a weekly recurring task.
/// </summary>
public class TaskTriggerWeekly : ITaskTrigger
{
    /// <summary>Days of the week.</summary>
    /// <remarks>Can be one or multiple weekdays (1 = Monday, ..., 7 = Sunday).</remarks>
    [ArrayRange(1, 7)]
    public required int[] Weekdays { get; set; }

    /// <summary>Hour</summary>
    [Range(0, 23)]
    public required int Hour { get; set; }

    /// <summary>Minute</summary>
    [Range(0, 59)]
    public required int Minute { get; set; }

    /// <summary>End time</summary>
    /// <remarks>Optional</remarks>
    public TaskTriggerOneTime? EndTime { get; set; }

    /// <inheritdoc cref="ITaskTrigger.Validate" />
    public bool Validate()
    {
        // Only the optional end time needs checks beyond the attribute ranges, and a null EndTime
        // passes. A bad end date throws BadRequestException, so true is the only value returned.
        EndTime?.Validate();
        return true;
    }
}

/// <summary>
/// Trigger definition for a monthly recurring task.
/// </summary>
public class TaskTriggerMonthly : ITaskTrigger
{
    /// <summary>Days of the month (1-31).</summary>
    /// <remarks>Checked for validity for each month.</remarks>
    [ArrayRange(1, 31)]
    public required int[] Days { get; set; }

    /// <summary>Hour</summary>
    [Range(0, 23)]
    public required int Hour { get; set; }

    /// <summary>Minute</summary>
    [Range(0, 59)]
    public required int Minute { get; set; }

    /// <summary>End time</summary>
    /// <remarks>Optional</remarks>
    public TaskTriggerOneTime? EndTime { get; set; }

    /// <inheritdoc cref="ITaskTrigger.Validate" />
    public bool Validate()
    {
        // Same rule as the weekly trigger: a null EndTime passes, and a bad one throws instead of
        // returning false.
        EndTime?.Validate();
        return true;
    }
}

/// <summary>
/// Trigger definition for a recurring task with a periodic repetition.
/// </summary>
public class TaskTriggerPeriodic : ITaskTrigger
{
    /// <summary>Interval</summary>
    /// <remarks>In minutes at which the tasks's schedule is re-evaluated.</remarks>
    [Range(1, 1440)]
    public required int Interval { get; set; }

    /// <summary>
    /// Hour
    /// </summary>
    [Range(0, 23)]
    public required int Hour { get; set; }

    /// <summary>
    /// Minute
    /// </summary>
    [Range(0, 59)]
    public required int Minute { get; set; }

    /// <summary>
    /// End time
    /// </summary>
    /// <remarks>Optional</remarks>
    public TaskTriggerOneTime? EndTime { get; set; }

    /// <inheritdoc cref="ITaskTrigger.Validate" />
    public bool Validate()
    {
        // Same rule as the weekly trigger: a null EndTime passes, and a bad one throws instead of
        // returning false.
        EndTime?.Validate();
        return true;
    }
}
