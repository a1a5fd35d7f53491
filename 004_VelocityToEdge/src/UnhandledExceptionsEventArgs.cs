namespace VelocityToEdge
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The unhandled exceptions event args.
    /// </summary>
    [Guid("E25BA0EA-FB15-4f75-AA02-3C864B251449")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UnhandledExceptionsEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the message id.
        /// </summary>
        /// <value>
        /// The message id.
        /// </value>
        public int MessageId { get; set; }

        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public string MessageType { get; set; }

        /// <summary>
        /// Gets or sets the message time stamp.
        /// </summary>
        /// <value>
        /// The message time stamp.
        /// </value>
        public DateTime MessageTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the velocity address.
        /// </summary>
        /// <value>
        /// The velocity address.
        /// </value>
        public string VelocityAddress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is alarm.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is alarm; otherwise, <c>false</c>.
        /// </value>
        public bool IsAlarm { get; set; }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>
        /// The level.
        /// </value>
        public int Level { get; set; }

        /// <summary>
        /// Gets or sets the controller id.
        /// </summary>
        /// <value>
        /// The controller id.
        /// </value>
        public string ControllerId { get; set; }

        /// <summary>
        /// Gets or sets the name of the controller.
        /// </summary>
        /// <value>
        /// The name of the controller.
        /// </value>
        public string ControllerName { get; set; }

        /// <summary>
        /// Gets or sets the batch id.
        /// </summary>
        /// <value>
        /// The batch id.
        /// </value>
        public string BatchId { get; set; }

        /// <summary>
        /// Gets or sets the command id.
        /// </summary>
        /// <value>
        /// The command id.
        /// </value>
        public string CommandId { get; set; }

        /// <summary>
        /// Gets or sets the name of the method.
        /// </summary>
        /// <value>
        /// The name of the method.
        /// </value>
        public string MethodName { get; set; }

        /// <summary>
        /// Gets or sets the name of the class.
        /// </summary>
        /// <value>
        /// The name of the class.
        /// </value>
        public string ClassName { get; set; }

        /// <summary>
        /// Gets or sets the type of the velocity event.
        /// </summary>
        /// <value>
        /// The type of the velocity event.
        /// </value>
        public string VelocityEventType { get; set; }

        public Visibility Visibility { get; set; }
    }
}
