/*
 * An event log row. Uuid defaults to a new GUID string for each instance, so entries get unique
 * keys unless a caller sets one.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class HdpEventLog
    {
        [Key]
        public string Uuid { get; set; } = Guid.NewGuid().ToString();
        public DateTime Time { get; set; }
        public string Content { get; set; }
        public int Level { get; set; }
        public string Category { get; set; }
        public string UserName { get; set; }
        public string InventoryId { get; set; }
    }
}
