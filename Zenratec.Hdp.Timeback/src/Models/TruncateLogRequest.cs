/*
 * Extends DbOperationRequest with a database name list that object initializers must set.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class DbOperationWithNamesRequest : DbOperationRequest
{
    public required IList<string> DbNames { get; set; }
}
