namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// Carries a RoutingRuleError that the controller maps to a response.
/// </summary>
public class RoutingRuleException(RoutingRuleError error) : Exception(error.ToString())
{
    public RoutingRuleError Error { get; } = error;
}
