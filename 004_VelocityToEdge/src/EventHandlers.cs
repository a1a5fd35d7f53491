/*
 * Declares one delegate for each event-args type, eleven in all, matching the eleven methods of
 * ICustomEvents. Each takes only the args object and no sender, so a handler has the same shape as
 * the matching interface method.
 */
namespace VelocityToEdge
{
    /// <summary>
    /// Receivers read every detail from the args object's properties, since no other value is
    /// passed.
    /// </summary>
    public delegate void AccessTasksEventHandler(AccessTasksEventArgs e);

    public delegate void EventLoggerTasksEventHandler(EventLoggerTasksEventArgs e);

    public delegate void HandledExceptionsEventHandler(HandledExceptionsEventArgs e);

    public delegate void IOLinkerTasksEventHandler(IOLinkerTasksEventArgs e);

    public delegate void IdentificationTasksEventHandler(IdentificationTasksEventArgs e);

    public delegate void MomentaryCommandsEventHandler(MomentaryCommandsEventArgs e);

    public delegate void MonitorTasksEventHandler(MonitorTasksEventArgs e);

    public delegate void RS485TaskEventHandler(RS485TaskEventArgs e);

    public delegate void StartTaskEventHandler(StartTaskEventArgs e);

    public delegate void UnhandledExceptionsEventHandler(UnhandledExceptionsEventArgs e);

    public delegate void UserTransactionsEventHandler(UserTransactionsEventArgs e);
}
