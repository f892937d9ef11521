/*
 * Enums and marker types shared by MTSCRA, AudioReader and the app: connection and card-data
 * states, reader service states and error kinds.
 */
namespace FENLAFEN
{
    public enum MTServiceState
    {
        MTStateReadyForDevice,
        MTStateNotReadyForDevice
    }

    public enum MTCardDataError
    {
        MTCardDataIntraPacketTimeoutError,
        MTCardDataInterPacketTimeoutError,
        MTCardDataInterTransactionTimeoutError,
        MTCardDataIncompletePacketError,
        MTCardDataPacketNumberSequenceError,
        MTCardDataChecksumError
    }

    public enum MTConnectionType
    {
        /// <summary>
        /// Headset is the zero value, so an unset connection type means the headset.
        /// </summary>
        Headset,
        BLE
    }

    public enum MTConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public enum MTCardDataState
    {
        DataNotReady,
        DataReady,
        DataError
    }

    public interface IMTCardData
    {
    }

    public class MTDeviceInformation
    {
    }
}
