namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// The route_mode of an HDP inventory; with Manual, the user set the inventory's network.
/// </summary>
internal enum InventoryRouteMode
{
    Manual = 1,
}
