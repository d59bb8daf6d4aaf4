/*
 * Stores a connection key for each business, keyed by Url.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class HdpBusiness
    {
        [Key]
        public string Url { get; set; }
        public string ConnectionKey { get; set; }
    }
}
