using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Power settings.
/// </summary>
public class PowerSettings
{
    /// <summary>
    ///  Idle timeout.
    /// </summary>
    public IdleTimeoutModel IdleTimeout { get; set; } = null!;

    /// <summary>
    ///  Idle timeout.
    /// </summary>
    public class IdleTimeoutModel
    {
        /// <summary>
        /// Sleep timeout, in seconds. 0 (zero) means sleep is disabled.
        /// </summary>
        public int Sleep { get; set; }

        /// <summary>
        /// Hibernation timeout, in seconds. 0 (zero) means hibernation is disabled.
        /// </summary>
        public int Hibernate { get; set; }
    }
}
