/*
 * Start runs the broadcast driver and a background loop that takes each discovered device from the
 * driver's queue and raises NasFound on that background thread. Stop cancels the loop first and
 * then the driver, logging any failure from the driver instead of rethrowing it.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.NasFinder;

public class NasFinder
{
    public event NasFoundEventHandler NasFound;

    private Serilog.ILogger logger = LogManager.GetLogger();
    private BroadcastDriver driver = new BroadcastDriver();
    private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

    public void Start()
    {
        logger.Information("Start broadcast.");
        var nasInfoList = driver.Start();

        var cancelToken = cancelTokenSource.Token;
        // Take ends with the token, so Stop ends the wait for the next device.
        Task.Run(() =>
        {
            while (!cancelToken.IsCancellationRequested)
            {
                var nasInfo = nasInfoList.Take(cancelToken);
                NasFound?.Invoke(nasInfo);
            }
        }, cancelToken);
    }

    public void Stop()
    {
        logger.Information("Stop broadcast.");
        cancelTokenSource.Cancel();

        try
        {
            driver.Stop();
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to stop broadcast.");
        }
    }
}
