/*
 * Wraps a single MTSCRA reader object for the demo UI, republishing its five events as its own
 * with itself as sender. The connection state is cached from the reader's state-change event and
 * used to skip redundant open and close calls. Callers set the address and device ID first, then
 * open; device lists, card data and command responses arrive later through the events, not as
 * return values. getCardInfo reads the reader's current values into newline-separated "Name=value"
 * text, leaving out optional fields that are empty or zero.
 */
using System;
using System.Collections.Generic;
using MTPCL;
using FENLAFEN;

namespace DrameLia
{
    class DrameLiaShared
    {
        #region Delegates
        public delegate void DeviceListHandler(object sender,
            MTConnectionType connectionType, List<MTDeviceInformation> deviceList);
        public delegate void ConnectionStateHandler(object sender, MTConnectionState state);
        public delegate void CardDataStateHandler(object sender, MTCardDataState state);
        public delegate void CardDataHandler(object sender, IMTCardData cardData);
        public delegate void DeviceResponseHandler(object sender, string data);
        #endregion

        #region Event Handlers
        public event DeviceListHandler DeviceListReceived;
        public event ConnectionStateHandler ConnectionStateChanged;
        public event CardDataStateHandler CardDataStateChanged;
        public event CardDataHandler CardDataReceived;
        public event DeviceResponseHandler DeviceResponseReceived;
        #endregion

        #region Private Members
        /// <summary>
        /// Created in the constructor and kept for the object's lifetime; all reader calls and
        /// events pass through it.
        /// </summary>
        private MTSCRA m_SCRA;
        private string m_address;
        private string m_deviceID;
        /// <summary>
        /// Changed only by OnDeviceConnectionStateChanged, so it holds the last state the reader
        /// reported, not the result of the last call made here.
        /// </summary>
        private MTConnectionState m_connectionState;
        #endregion

        #region Members
        public DrameLiaShared()
        {
            // Starting at Disconnected lets the first open go through and makes a close before any open
            // do nothing.
            m_connectionState = MTConnectionState.Disconnected;

            m_SCRA = new MTSCRA();
            // Handlers are attached once here and never removed, so events are forwarded for as
            // long as this object exists.
            m_SCRA.OnDeviceList += OnDeviceList;
            m_SCRA.OnDeviceConnectionStateChanged += OnDeviceConnectionStateChanged;
            m_SCRA.OnCardDataState += OnCardDataState;
            m_SCRA.OnDataReceived += OnDataReceived;
            m_SCRA.OnDeviceResponse += OnDeviceResponse;
        }

        public MTConnectionState getConnectionState()
        {
            return m_connectionState;
        }

        public string getSDKInfo()
        {
            return "SDK Version: " + m_SCRA.getSDKVersion();
        }

        /// <summary>
        /// The list comes back through OnDeviceList and the DeviceListReceived event.
        /// </summary>
        public void requestDeviceList(MTConnectionType connectionType)
        {
            m_SCRA.requestDeviceList(connectionType);
        }

        public void openSCRADevice(MTConnectionType connectionType)
        {

            // Only the Connected state skips; any other cached state, including one reported while
            // a connection is still being made, lets openDevice run again.
            if (m_connectionState == MTConnectionState.Connected)
            {
                return;
            }

            // Connection type, address and device ID are all set before openDevice; an address or
            // ID that was never set is passed as null.
            m_SCRA.setConnectionType(connectionType);
            m_SCRA.setAddress(m_address);
            m_SCRA.setDeviceID(m_deviceID);
            m_SCRA.openDevice();
        }

        public void closeSCRADevice()
        {
            // Only the Disconnected state skips the call; any other cached state sends closeDevice.
            if (m_connectionState == MTConnectionState.Disconnected)
                return;

            m_SCRA.closeDevice();
        }

        public void sendCommandToDevice(string command)
        {
            m_SCRA.sendCommandToDevice(command);
        }

        public void setAddress(string address)
        {
            m_address = address;
        }

        public void setDeviceID(string deviceID)
        {
            m_deviceID = deviceID;
        }

        /// <summary>
        /// Null and empty input both give an empty string, so the caller appends nothing and the
        /// field's line is left out.
        /// </summary>
        private string formatStringIfNotEmpty(string format, string data)
        {
            string formattedString = "";

            if (!string.IsNullOrEmpty(data))
            {
                formattedString = string.Format(format, data);
            }

            return formattedString;
        }

        /// <summary>
        /// A zero value gives an empty string, so the field's line is left out.
        /// </summary>
        private string formatStringIfNotValueZero(string format, int data)
        {
            string formattedString = "";

            if (data != 0)
            {
                formattedString = string.Format(format, data);
            }

            return formattedString;
        }

        public string getCardInfo()
        {
            string strInfo = "";
            strInfo += string.Format("Tracks.Masked={0}\n", m_SCRA.getMaskedTracks());
            strInfo += string.Format("Track1.Encrypted={0}\n", m_SCRA.getTrack1());
            strInfo += string.Format("Track2.Encrypted={0}\n", m_SCRA.getTrack2());
            strInfo += string.Format("Track3.Encrypted={0}\n", m_SCRA.getTrack3());
            strInfo += string.Format("Track1.Masked={0}\n", m_SCRA.getTrack1Masked());
            strInfo += string.Format("Track2.Masked={0}\n", m_SCRA.getTrack2Masked());
            strInfo += string.Format("Track3.Masked={0}\n", m_SCRA.getTrack3Masked());
            strInfo += string.Format("MagnePrint.Encrypted={0}\n", m_SCRA.getMagnePrint());
            strInfo += string.Format("MagnePrint.Status={0}\n", m_SCRA.getMagnePrintStatus());
            strInfo += string.Format("Session.ID={0}\n", m_SCRA.getSessionID());
            strInfo += string.Format("KSN={0}\n", m_SCRA.getKSN());
            strInfo += string.Format("Battery.Level={0}\n", m_SCRA.getBatteryLevel());

            // A negative swipe count leaves out the Swipe.Count line; zero is still shown.
            if (m_SCRA.getSwipeCount() >= 0)
            {
                strInfo += string.Format("Swipe.Count={0}\n", m_SCRA.getSwipeCount());
            }

            strInfo += formatStringIfNotEmpty("Cap.MagnePrint={0}\n", m_SCRA.getCapMagnePrint());
            strInfo += formatStringIfNotEmpty("Cap.MagnePrintEncryption={0}\n", m_SCRA.getCapMagnePrintEncryption());
            strInfo += formatStringIfNotEmpty("Cap.MagneSafe20Encryption={0}\n", m_SCRA.getCapMagneSafe20Encryption());
            strInfo += formatStringIfNotEmpty("Cap.MagStripeEncryption={0}\n", m_SCRA.getCapMagStripeEncryption());
            strInfo += formatStringIfNotEmpty("Cap.MSR={0}\n", m_SCRA.getCapMSR());
            strInfo += formatStringIfNotEmpty("Cap.Tracks={0}\n", m_SCRA.getCapTracks());
            strInfo += string.Format("Card.Data.CRC={0}\n", m_SCRA.getCardDataCRC());
            strInfo += string.Format("Card.Exp.Date={0}\n", m_SCRA.getCardExpDate());
            strInfo += string.Format("Card.IIN={0}\n", m_SCRA.getCardIIN());
            strInfo += string.Format("Card.Last4={0}\n", m_SCRA.getCardLast4());
            strInfo += string.Format("Card.Name={0}\n", m_SCRA.getCardName());
            strInfo += string.Format("Card.PAN.Length={0}\n", m_SCRA.getCardPANLength());
            strInfo += string.Format("Card.Service.Code={0}\n", m_SCRA.getCardServiceCode());
            strInfo += formatStringIfNotEmpty("Card.Status={0}\n", m_SCRA.getCardStatus());
            strInfo += formatStringIfNotEmpty("Card.EncodeType={0}\n", m_SCRA.getCardEncodeType());
            strInfo += formatStringIfNotEmpty("HashCode={0}\n", m_SCRA.getHashCode());

            // A zero field count leaves out the Data.Field.Count line.
            if (m_SCRA.getDataFieldCount() != 0)
            {
                strInfo += string.Format("Data.Field.Count={0}\n", m_SCRA.getDataFieldCount());
            }

            strInfo += string.Format("Encryption.Status={0}\n", m_SCRA.getEncryptionStatus());
            strInfo += formatStringIfNotEmpty("MagTek.Device.Serial={0}\n", m_SCRA.getMagTekDeviceSerial());
            strInfo += formatStringIfNotEmpty("Response.Type={0}\n", m_SCRA.getResponseType());
            strInfo += formatStringIfNotEmpty("TLV.Version={0}\n", m_SCRA.getTLVVersion());
            strInfo += string.Format("Track.Decode.Status={0}\n", m_SCRA.getTrackDecodeStatus());
            // The status is read from the reader a second time here, this time to split it into
            // the three per-track codes below.
            string trackDecode = m_SCRA.getTrackDecodeStatus();

            string track1 = "01";
            string track2 = "01";
            string track3 = "01";

            // Each track takes two characters; for example, "000102" gives Track1 "00", Track2
            // "01" and Track3 "02", and a status shorter than six characters adds no per-track
            // lines at all.
            if (trackDecode.Length >= 6)
            {
                track1 = trackDecode.Substring(0, 2);
                track2 = trackDecode.Substring(2, 2);
                track3 = trackDecode.Substring(4, 2);
                strInfo += string.Format("Track1.Status={0}\n", track1);
                strInfo += string.Format("Track2.Status={0}\n", track2);
                strInfo += string.Format("Track3.Status={0}\n", track3);
            }

            // The SDK version is appended last, after all card and device fields.
            strInfo += string.Format("SDK.Version={0}\n", m_SCRA.getSDKVersion());

            return strInfo;
        }
        #endregion

        #region Protected Members
        protected void OnDeviceList(object sender,
            MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            // Each forwarder checks for subscribers first, so an event with no handlers attached
            // is silently dropped.
            if(DeviceListReceived != null)
            {
                DeviceListReceived(this, connectionType, deviceList);
            }
        }

        protected void OnDeviceConnectionStateChanged(object sender, MTConnectionState state)
        {
            // The cache is updated before subscribers run, so a handler that calls
            // getConnectionState already sees the new state.
            m_connectionState = state;
            if(ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, state);
            }
        }

        protected void OnCardDataState(object sender, MTCardDataState state)
        {
            if(CardDataStateChanged != null)
            {
                CardDataStateChanged(this, state);
            }
        }

        protected void OnDataReceived(object sender, IMTCardData cardData)
        {
            if(CardDataReceived != null)
            {
                CardDataReceived(this, cardData);
            }
        }

        protected void OnDeviceResponse(object sender, string data)
        {
            if(DeviceResponseReceived != null)
            {
                DeviceResponseReceived(this, data);
            }
        }
        #endregion
    }
}
