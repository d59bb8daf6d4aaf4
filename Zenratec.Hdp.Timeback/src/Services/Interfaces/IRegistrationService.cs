/*
 * Declares registering, unregistering and reading server state as an int. Each error enum has a
 * single member, which is numbered zero.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum RegisterError
    {
        AlreadyRegistered,
    }

    public enum UnregisterError
    {
        NoRegisteredServer,
    }

    public interface IRegistrationService
    {
        void Register(RegistrationInfo r);
        void Unregister();
        int GetServerState();
    }
}
