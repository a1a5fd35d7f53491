/*
 * Declares the COM dispatch interface through which the eleven args types reach COM clients.
 * Because it is IDispatch only, clients bind each method by its DispId rather than by its position
 * in the interface.
 */
namespace VelocityToEdge
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [Guid("69BFC529-1DED-450a-AB03-7DA067555914")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICustomEvents
    {
        /// <summary>
        /// Late-bound clients call by these numbers, so they must stay unique and unchanged;
        /// renaming a method keeps them working, but renumbering one breaks existing callers.
        /// </summary>
        [DispId(1)]
        void UnhandledExceptionsEvent(UnhandledExceptionsEventArgs e);
        [DispId(2)]
        void HandledExceptionsEvent(HandledExceptionsEventArgs e);
        [DispId(3)]
        void UserTransactionsEvent(UserTransactionsEventArgs e);
        [DispId(4)]
        void IdentificationTasksEvent(IdentificationTasksEventArgs e);
        [DispId(5)]
        void AccessTasksEvent(AccessTasksEventArgs e);
        [DispId(6)]
        void EventLoggerTasksEvent(EventLoggerTasksEventArgs e);
        [DispId(7)]
        void MonitorTasksEvent(MonitorTasksEventArgs e);
        [DispId(8)]
        void StartTaskEvent(StartTaskEventArgs e);
        [DispId(9)]
        void RS485TaskEvent(RS485TaskEventArgs e);
        [DispId(10)]
        void IOLinkerTasksEvent(IOLinkerTasksEventArgs e);
        [DispId(11)]
        void MomentaryCommandsEvent(MomentaryCommandsEventArgs e);
    }
}
