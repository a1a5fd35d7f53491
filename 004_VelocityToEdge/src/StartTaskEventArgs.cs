namespace VelocityToEdge
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Start task event args.
    /// </summary>
    [Guid("702a1ab4-a546-44aa-9b1e-a84135175fd8")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class StartTaskEventArgs : EventArgs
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
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version { get; set; }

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
