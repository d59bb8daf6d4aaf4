/*
 * Row holding a URL, its access and refresh tokens and an SSL-verification flag; AcquireToken
 * expects at most one such row.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class HdpInfo
    {
        [Key]
        public string Url { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public bool VerifySsl { get; set; }
    }
}
