/*
 * CPCL device error codes, covering discovery, connection, authentication, messaging, licensing
 * and synchronisation failures. NoError is the first member, so it has value 0 and is the default
 * of an unset field.
 */
namespace Warehouse.Hardware.Labels.Languages.Enums
{
    internal enum ECPCLErrors
    {
        NoError,
        NoAgentFound,
        SendDataFailedDuringDiscovery,
        ReceivedDataFailedDuringDiscovery,
        AgentAuthenticationFailed,
        AgentConnectionFailed,
        SocketConnectFailed,
        DeviceRegistrationFailed,
        MessageSendFailed,
        MessageReceivedFailed,
        MessageTooLargeToProcess,
        DataTimeout,
        UnknownEncryptionTypeUsed,
        UnknownCommandReceived,
        DevicePropertiesUpdateFailed,
        UserAuthenticationFailed,
        PackageUpdateFailed,
        NoLicenseAvailableForDevice,
        DeviceOutOfResources,
        DeviceNeedsData,
        DeviceNeedsToBeSynced,
        UnknownStateReached
    }
}
