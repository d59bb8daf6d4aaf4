/*
 * Numbers the four trigger kinds from 1, so zero matches no member.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models
{
    public enum TaskTriggerType
    {
        OneTime = 1,
        Weekly = 2,
        Monthly = 3,
        Periodic = 4,
    }
}
