/*
 * Lets each task trigger report through Validate whether its settings hold.
 */
using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.Models
{
    public interface ITaskTrigger
    {
        bool Validate();
    }
}
