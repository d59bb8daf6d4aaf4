/*
 * Declares a contract for named templates that configure a Windows Task Scheduler task definition.
 */
namespace Zenratec.Hdp.Timeback.Utils.Windows
{
    internal interface ITaskTemplate
    {
        string Name { get; }
        void Configure(Microsoft.Win32.TaskScheduler.TaskDefinition def);
    }
    
}
