/*
 * Runs the media-creation steps one after another on a background thread and tracks a six-state
 * status that other threads read for progress and cancellation. Run moves the status from Pending
 * to Running and then to Success or Error. Cancel, called from another thread, moves Running to
 * Canceling, stops the current step, cleans up by running a fresh InitStep, and ends in Canceled.
 * Each runner handles one run, since Run refuses to start twice.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Talvotor.Timeback.Exceptions;
using Zenratec.Talvotor.Timeback.Models;
using Zenratec.Talvotor.Timeback.Services.Interfaces;
using Zenratec.Talvotor.Timeback.Utils;

namespace Zenratec.Talvotor.Timeback.Services
{
    internal class MediaCreationTaskRunner
    {
        private enum Status
        {
            Pending,
            Running,
            Success,
            Error,
            Canceling,
            Canceled,
        }

        private CreateMediaRequest request;
        private ILogger logger;
        /// <summary>
        /// Written by Run and read by Cancel and GetProgress from other threads.
        /// </summary>
        private MediaCreationStep? currentStep;
        private Status status;

        public MediaCreationTaskRunner(CreateMediaRequest request)
        {
            this.request = request;
            logger = Application.GetLogger<MediaCreationTaskRunner>();
        }

        private bool IsCanceled => (status == Status.Canceling) || (status == Status.Canceled);

        /// <summary>
        /// True for Success, Error, Canceling and Canceled. RecoveryService uses this to decide
        /// whether a new run may start.
        /// </summary>
        public bool IsCompleted => (status != Status.Pending) && (status != Status.Running);

        public void Run()
        {
            if (status != Status.Pending)
            {
                throw new InvalidOperationException("Task already started.");
            }

            logger.LogInformation("Started media creation task.");
            try
            {
                status = Status.Running;
                // GetSteps is inside the try, so a step list that can't be built, such as one for
                // an unsupported media type, ends in Error.
                foreach (MediaCreationStep step in GetSteps())
                {
                    // Checked before each step, so a cancellation between steps ends the loop
                    // without starting the next one and leaves the status to Cancel.
                    if (IsCanceled)
                    {
                        return;
                    }
                    currentStep = step;
                    logger.LogInformation("Media creation: " + step.DisplayMessage);
                    step.Run();
                }
                status = Status.Success;
                logger.LogInformation("Media creation task completed.");
            }
            catch (Exception e)
            {
                // After a cancellation, the exception from the aborted step is neither logged nor
                // turned into Error.
                if (!IsCanceled)
                {
                    status = Status.Error;
                    logger.LogError($"Media creation task failed.\n{e.ToString()}");
                }
            }
        }

        /// <summary>
        /// Blocks the caller until the current step stops and cleanup finishes or times out.
        /// Returns false unless the run is Running.
        /// </summary>
        public bool Cancel()
        {
            if (status != Status.Running)
            {
                return false;
            }
            logger.LogInformation("Stop '" + currentStep?.Name + "'.");
            try
            {
                // Canceling is set before Stop so that Run treats the resulting exception as a
                // cancellation.
                status = Status.Canceling;
                currentStep?.Stop();
            }
            catch (Exception e)
            {
                logger.LogWarning(e.ToString());
            }
            logger.LogInformation("Media creation task canceled.");

            // Cleanup runs even if Stop threw, for example a TimeoutException from a task-based
            // step.
            CleanUp();
            status = Status.Canceled;
            return true;
        }

        /// <summary>
        /// While running, the percentage is the current step's fraction times 100, truncated:
        /// MountImageStep's 0.3 gives 30. Before the first step is set, it is 0.
        /// </summary>
        public MediaCreationStatus GetProgress()
        {
            return status switch
            {
                Status.Pending   => new MediaCreationStatus { Status = 1, Percentage = 0 },
                Status.Running   => new MediaCreationStatus {
                    Status      = 2,
                    Percentage  = (int) ((currentStep?.Progress ?? 0) * 100),
                    Detail      = currentStep?.DisplayMessage,
                },
                Status.Success   => new MediaCreationStatus { Status = 3, Percentage = 100 },
                Status.Error     => new MediaCreationStatus { Status = 4 },
                Status.Canceling => new MediaCreationStatus { Status = 5 },
                Status.Canceled  => new MediaCreationStatus { Status = 6 },
                _                => throw new AssertionFailedException(status),
            };
        }

        /// <summary>
        /// Creates one shared context, so every step sees the same request and directories.
        /// </summary>
        private MediaCreationStep[] GetSteps()
        {
            var context = new MediaCreationContext(request);
            return new MediaCreationStep[]
            {
                new InitStep(context),
                new PrepareWorkingFilesStep(context),
                new MountImageStep(context),
                new DownloadDotNetRuntimeStep(context),
                new CopyProgramFilesStep(context),
                new AddPackageStep(context),
                new UnmountImageStep(context),
                new MakeProductStep(context),
                new FinalizeStep(context),
            };
        }

        private void CleanUp()
        {
            logger.LogInformation("Cleaning up after cancellation...");
            try
            {
                // A new InitStep on its own task unmounts the image and removes the working
                // directory. The wait is capped at 10 minutes, and any failure is only logged.
                var task = Task.Run(() => new InitStep(new MediaCreationContext(request)).Run());
                if (!task.Wait(TimeSpan.FromMinutes(10)))
                {
                    throw new TimeoutException("clean up");
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e.ToString());
            }
        }
    }
}
