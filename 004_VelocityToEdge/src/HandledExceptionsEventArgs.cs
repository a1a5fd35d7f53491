/*
 * Carries the details of a handled exception to COM clients. The fixed Guid keeps the class
 * identity stable, and AutoDual exposes the properties both through IDispatch and through a vtable
 * interface.
 */
namespace VelocityToEdge
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("F25BA0EA-FB15-4f75-AA02-3C864B251449")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class HandledExceptionsEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int MessageId { get; set; }
        public string MessageType { get; set; }
        public DateTime MessageTimeStamp { get; set; }
        public string VelocityAddress { get; set; }
        public bool IsAlarm { get; set; }
        public int Level { get; set; }
        public string ControllerId { get; set; }
        public string ControllerName { get; set; }
        /// <summary>
        /// The fields above are shared by every args class; IPAddress and FailedCommand appear only
        /// here.
        /// </summary>
        public string IPAddress { get; set; }
        public string BatchId { get; set; }
        public string FailedCommand { get; set; }
        public string Version { get; set; }
        public string VelocityEventType { get; set; }

        /// <summary>
        /// Defaults to 0, which names no Visibility member, until a caller sets it.
        /// </summary>
        public Visibility Visibility { get; set; }
    }
}
