/*
 * Callback signature for NasFound, receiving one discovered device's details.
 */
namespace Zenratec.Hdp.Timeback.NasFinder;

public delegate void NasFoundEventHandler(NasInfo nasInfo);
