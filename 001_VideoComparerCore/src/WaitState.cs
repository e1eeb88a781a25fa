/// <summary>
/// State of a ReportSlot: idle lets WaitForAccess go on, busy makes it wait for a wake signal.
/// </summary>
internal enum WaitState
{
    eThreadTasksAllCompleted = 1,
    eThreadIleTasksNumber = 0
}
