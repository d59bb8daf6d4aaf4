/*
 * Lists connection test outcomes; SystemController sends them to clients as their numbers.
 */
namespace Zenratec.Hdp.Timeback.Models
{
    public enum TestConnectionStatus
    {
        Connected = 1,
        Unreachable = 2,
        UnknownError = 255,
    }
}
