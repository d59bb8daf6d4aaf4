/*
 * Numbers task templates from 1; WakeUp is the only member.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models
{
    public enum TaskTemplate
    {
        WakeUp = 1,
    }
}
