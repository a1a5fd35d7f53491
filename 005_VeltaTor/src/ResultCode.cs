namespace VeltaTor
{
    /// <summary>
    /// Edge message identifiers of the controller results notified to the SDServer (event definitions in Edge_SP_GetEventDefinitions)
    /// </summary>
    public enum ResultCode
    {
        MomentaryCommandExecuted = 190,
        UnableToGetCurrentSavedMessagesFromController = 191,
        EdgeEstablishedTwoWayConnectionWithController = 192,
        FileRetrievalFromControllerFailed = 193,
        UnableToEstablish2WayConnectionWithController = 194,
        ControllerStatusReceived = 195,
        MomentaryCommandSentToController = 196,
        NoResponseFromController = 197,
        UncategorizedDataReceivedFromController = 198,
        UnhandledExceptionWhileProcessingControllerData = 199
    }

    /// <summary>
    /// Edge message identifiers of errors notified to the SDServer
    /// </summary>
    public static class ErrorCodes
    {
        public const int UnknownError = 200;
    }
}
