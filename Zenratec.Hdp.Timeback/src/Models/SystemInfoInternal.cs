/*
 * Plain data holder for device, OS and product identifiers plus Timeback details.
 */
namespace Zenratec.Hdp.Timeback.Models
{
    public class SystemInfoInternal            //holds the system infos
    {
        public string DeviceName { get; set; } = "";
        public string OsName { get; set; } = "";
        public string ProductId { get; set; } = "";
        /// <summary>
        /// Unlike the string properties, which start empty, this stays null until assigned.
        /// </summary>
        public TimebackInfo Timeback { get; set; }
    };
}
