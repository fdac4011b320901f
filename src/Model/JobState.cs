/*
 * Lifecycle states of a job, stored as long values.
 */
namespace CloudFileTransferService.Model
{
    public enum JobState : long
    {
        Unknown = 0,
        Submitted = 1,
        InProgress = 2,
        Completed = 3,
        Canceled = 4,
        Failed = 5,
        Cancelling = 6,
        CancelRequested = 7,
        PauseRequested = 8,
        Paused = 9,
        ResumeRequested = 10,
        CompletedWithErrors = 11,
        Deleted = 12,
        Interrupted = 13,
        ReadyToProcess = 14,
        // The names under which the transfer jobs report their end states.
        Succeeded = Completed,
        ErrorWhileProcessing = CompletedWithErrors
    }
}
