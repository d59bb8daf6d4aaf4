/*
 * Maps an HdpUuid primary key to an inventory id.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class Registration
    {
        [Key]
        public string HdpUuid { get; set; }
        public string InventoryId { get; set; }
    }
}
