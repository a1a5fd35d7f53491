namespace VelocityToEdge
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Identification tasks event args.
    /// </summary>
    [Guid("1313ac3e-8d7e-4267-8e74-d8d9614645d1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class IdentificationTasksEventArgs : EventArgs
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
        /// Gets or sets the interface id.
        /// </summary>
        /// <value>
        /// The interface id.
        /// </value>
        public string InterfaceId { get; set; }

        /// <summary>
        /// Gets or sets the card pin.
        /// </summary>
        /// <value>
        /// The card pin.
        /// </value>
        public string CardPin { get; set; }

        /// <summary>
        /// Gets or sets the credential id.
        /// </summary>
        /// <value>
        /// The credential id.
        /// </value>
        public string CredentialId { get; set; }

        /// <summary>
        /// Gets or sets the name of the user first.
        /// </summary>
        /// <value>
        /// The name of the user first.
        /// </value>
        public string UserFirstName { get; set; }

        /// <summary>
        /// Gets or sets the name of the user last.
        /// </summary>
        /// <value>
        /// The name of the user last.
        /// </value>
        public string UserLastName { get; set; }

        /// <summary>
        /// Gets or sets the controller reader address.
        /// </summary>
        /// <value>
        /// The controller reader address.
        /// </value>
        public string ControllerReaderAddress { get; set; }

        /// <summary>
        /// Gets or sets the name of the reader.
        /// </summary>
        /// <value>
        /// The name of the reader.
        /// </value>
        public string ReaderName { get; set; }

        /// <summary>
        /// Gets or sets the velocity reader address.
        /// </summary>
        /// <value>
        /// The velocity reader address.
        /// </value>
        public string VelocityReaderAddress { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public string Result { get; set; }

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
