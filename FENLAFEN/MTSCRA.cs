/*
 * Turns what a headset card reader sends into events and readable card fields. MTCardData splits a
 * swipe's bytes into tag-to-text fields. MTSCRA owns an AudioReader and maps its state,
 * data-start, data and error events onto its own connection-state, card-data-state, data and
 * response events, and its getters read the newest MTCardData. The m_commandSent flag, set by
 * sendCommandToDevice, decides whether the next data block is a command's answer, passed on as
 * hex, or a swipe, parsed and kept. Commands are only sent once the reader's state event has
 * reported Connected, so openDevice must come first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using FENLAFEN;
using FENLAFEN.Audio;

namespace MTPCL
{
    /// <summary>
    /// The card data that the reader sends for a swipe: fields of a tag byte, a length byte and that
    /// many bytes of ASCII text.
    /// </summary>
    class MTCardData : IMTCardData
    {
        /// <summary>
        /// A tag that appears twice keeps the later text.
        /// </summary>
        Dictionary<byte, string> m_fields = new Dictionary<byte, string>();

        public MTCardData(byte[] data)
        {
            int index = 0;
            // Each field needs its two header bytes and all of its text inside the array, and a
            // short or cut tail ends the parse and is dropped. Example: 01 03 'A' 'B' 'C' 02 05
            // 'X' gives tag 1 = "ABC". At index 5 the parse stops, since 7 + 5 passes the length
            // 8.
            while (index + 2 <= data.Length && index + 2 + data[index + 1] <= data.Length)
            {
                // Bytes above 0x7F come out as '?' under the ASCII encoding.
                m_fields[data[index]] = Encoding.ASCII.GetString(data, index + 2, data[index + 1]);
                index += 2 + data[index + 1];
            }
        }

        public int getFieldCount()
        {
            return m_fields.Count;
        }

        public string getField(byte tag)
        {
            string value;
            // A missing tag gives an empty string, never null, so the string getters below return
            // "" before any swipe or when the card lacks the field.
            return m_fields.TryGetValue(tag, out value) ? value : "";
        }
    }

    public class MTSCRA
    {
        const string SDK_VERSION = "1.0.0.1";

        const byte TAG_TRACK1 = 0x01;
        const byte TAG_TRACK2 = 0x02;
        const byte TAG_TRACK3 = 0x03;
        const byte TAG_TRACK1_MASKED = 0x04;
        const byte TAG_TRACK2_MASKED = 0x05;
        const byte TAG_TRACK3_MASKED = 0x06;
        const byte TAG_MAGNEPRINT = 0x07;
        const byte TAG_MAGNEPRINT_STATUS = 0x08;
        const byte TAG_SESSION_ID = 0x09;
        const byte TAG_KSN = 0x0A;
        const byte TAG_CAP_MAGNEPRINT = 0x0B;
        const byte TAG_CAP_MAGNEPRINT_ENCRYPTION = 0x0C;
        const byte TAG_CAP_MAGNESAFE20_ENCRYPTION = 0x0D;
        const byte TAG_CAP_MAGSTRIPE_ENCRYPTION = 0x0E;
        const byte TAG_CAP_MSR = 0x0F;
        const byte TAG_CAP_TRACKS = 0x10;
        const byte TAG_CARD_DATA_CRC = 0x11;
        const byte TAG_CARD_STATUS = 0x12;
        const byte TAG_CARD_ENCODE_TYPE = 0x13;
        const byte TAG_HASH_CODE = 0x14;
        const byte TAG_ENCRYPTION_STATUS = 0x15;
        const byte TAG_DEVICE_SERIAL = 0x16;
        const byte TAG_RESPONSE_TYPE = 0x17;
        const byte TAG_TLV_VERSION = 0x18;
        const byte TAG_TRACK_DECODE_STATUS = 0x19;
        const byte TAG_BATTERY_LEVEL = 0x1A;
        const byte TAG_SWIPE_COUNT = 0x1B;

        // ISO 7813 layouts; the PAN's middle may be masked
        const string TRACK1_LAYOUT = @"^%B(?<PAN>[^\^]+)\^(?<NAME>[^\^]*)\^(?<EXP>\d{4})?(?<SERVICE>\d{3})?";
        const string TRACK2_LAYOUT = @"^;(?<PAN>[^=]+)=(?<EXP>\d{4})?(?<SERVICE>\d{3})?";

        AudioReader m_audioReader;
        MTConnectionType m_connectionType;
        string m_address;
        string m_deviceID;
        MTConnectionState m_connectionState;
        /// <summary>
        /// True from the moment a command is sent until the next data block arrives.
        /// </summary>
        bool m_commandSent;
        MTCardData m_cardData;

        public event Action<object, MTConnectionType, List<MTDeviceInformation>> OnDeviceList;
        public event EventHandler<MTConnectionState> OnDeviceConnectionStateChanged;
        public event EventHandler<MTCardDataState> OnCardDataState;
        public event EventHandler<IMTCardData> OnDataReceived;
        public event EventHandler<string> OnDeviceResponse;

        public MTSCRA()
        {
            m_connectionState = MTConnectionState.Disconnected;
            // An empty parse gives zero fields, so the getters work before the first swipe:
            // strings come back empty and numbers come back as -1.
            m_cardData = new MTCardData(new byte[0]);

            m_audioReader = new AudioReader();
            m_audioReader.DeviceEventStateChange += OnAudioReaderStateChange;
            m_audioReader.DeviceEventDataStart += OnAudioReaderDataStart;
            m_audioReader.DeviceEventDataChange += OnAudioReaderDataChange;
            m_audioReader.DeviceEventDataError += OnAudioReaderDataError;
        }

        public string getSDKVersion()
        {
            return SDK_VERSION;
        }

        public void setConnectionType(MTConnectionType connectionType)
        {
            m_connectionType = connectionType;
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
        /// Only the headset jack is listed: this SDK holds only the audio transport.
        /// </summary>
        public void requestDeviceList(MTConnectionType connectionType)
        {
            List<MTDeviceInformation> deviceList = new List<MTDeviceInformation>();
            // Any other type yields an empty list, and the event is still raised.
            if (connectionType == MTConnectionType.Headset)
            {
                deviceList.Add(new MTDeviceInformation());
            }
            if (this.OnDeviceList != null)
            {
                this.OnDeviceList(this, connectionType, deviceList);
            }
        }

        public void openDevice()
        {
            // Headset is the enum's zero value, so a new MTSCRA opens the headset without a call
            // to setConnectionType. Any other type is reported Disconnected without touching the
            // audio reader.
            if (m_connectionType != MTConnectionType.Headset)
            {
                setConnectionState(MTConnectionState.Disconnected);
                return;
            }
            // Connecting is raised first, and Connected only follows through
            // OnAudioReaderStateChange once the reader reports that it is ready.
            setConnectionState(MTConnectionState.Connecting);
            if (!m_audioReader.openDevice())
            {
                setConnectionState(MTConnectionState.Disconnected);
            }
        }

        public void closeDevice()
        {
            // Only Disconnecting is raised here; any later Disconnected comes from the reader's
            // state event.
            setConnectionState(MTConnectionState.Disconnecting);
            m_audioReader.closeDevice();
        }

        /// <summary>
        /// The next data that the reader sends is the answer, raised through OnDeviceResponse.
        /// </summary>
        public void sendCommandToDevice(string command)
        {
            // A command sent while not Connected is dropped with no event.
            if (m_connectionState == MTConnectionState.Connected)
            {
                // Set so that the next data block goes to OnDeviceResponse instead of being parsed
                // as a card.
                m_commandSent = true;
                m_audioReader.sendCommandToDevice(command);
            }
        }

        private void setConnectionState(MTConnectionState state)
        {
            // The state is stored before the event is raised, so a handler sees the new state. The
            // event fires on every call, even when the state is unchanged.
            m_connectionState = state;
            if (this.OnDeviceConnectionStateChanged != null)
            {
                this.OnDeviceConnectionStateChanged(this, state);
            }
        }

        private void setCardDataState(MTCardDataState state)
        {
            if (this.OnCardDataState != null)
            {
                this.OnCardDataState(this, state);
            }
        }

        private void OnAudioReaderStateChange(object sender, MTServiceState state)
        {
            // Only MTStateReadyForDevice counts as Connected; every other state becomes
            // Disconnected.
            setConnectionState(state == MTServiceState.MTStateReadyForDevice ? MTConnectionState.Connected : MTConnectionState.Disconnected);
        }

        private void OnAudioReaderDataStart(object sender, EventArgs e)
        {
            // Raised at the start of every block, command answers included, so DataNotReady comes
            // before both a swipe and a response.
            setCardDataState(MTCardDataState.DataNotReady);
        }

        private void OnAudioReaderDataError(object sender, MTCardDataError error)
        {
            setCardDataState(MTCardDataState.DataError);
        }

        private void OnAudioReaderDataChange(object sender, byte[] data)
        {
            if (m_commandSent)
            {
                // Cleared at once, so only the first block after a command is treated as its
                // answer.
                m_commandSent = false;
                if (this.OnDeviceResponse != null)
                {
                    // The bytes go out as upper-case hex with no separators, so C1 02 gives
                    // "C102". No DataReady is raised, and m_cardData keeps the last swipe.
                    this.OnDeviceResponse(this, Convert.ToHexString(data));
                }
                return;
            }
            // The new swipe replaces the old one whole; no fields of an earlier swipe are kept.
            m_cardData = new MTCardData(data);
            // DataReady is raised before the data itself.
            setCardDataState(MTCardDataState.DataReady);
            if (this.OnDataReceived != null)
            {
                this.OnDataReceived(this, m_cardData);
            }
        }

        /// <summary>
        /// A field of the PAN, the expiry date (YYMM) and the service code: from the masked track 2
        /// where the card has it, else from the masked track 1; empty where neither has it.
        /// </summary>
        private string getCardField(string name)
        {
            // Track 2 is tried first, and an empty or unmatched track 2 falls back to track 1.
            // Example: ";411111******1111=2812101000?" gives PAN "411111******1111", EXP "2812"
            // and SERVICE "101".
            Match match = Regex.Match(getTrack2Masked(), TRACK2_LAYOUT);
            if (!match.Success)
            {
                match = Regex.Match(getTrack1Masked(), TRACK1_LAYOUT);
            }
            // When neither track matches, the failed match's groups are all empty, so the result
            // is "". A group that took no part in the match, such as a missing EXP, is "" too.
            return match.Groups[name].Value;
        }

        public string getMaskedTracks()
        {
            // The tracks are joined with no separator, and a missing track adds nothing.
            return getTrack1Masked() + getTrack2Masked() + getTrack3Masked();
        }

        public string getCardName()
        {
            // Only track 1 carries a name, so there is no fallback to track 2 here.
            return Regex.Match(getTrack1Masked(), TRACK1_LAYOUT).Groups["NAME"].Value;
        }

        public string getCardIIN()
        {
            string pan = getCardField("PAN");
            // Returns the first six PAN characters, or the whole PAN if it is shorter:
            // "411111******1111" gives "411111", and "" gives "".
            return pan.Substring(0, Math.Min(6, pan.Length));
        }

        public string getCardLast4()
        {
            string pan = getCardField("PAN");
            // Returns the last four characters. Max keeps the start at 0 for a PAN under four
            // characters, so "123" gives "123".
            return pan.Substring(Math.Max(0, pan.Length - 4));
        }

        public int getCardPANLength()
        {
            // Gives 0 when neither masked track holds a PAN.
            return getCardField("PAN").Length;
        }

        public string getCardExpDate()
        {
            return getCardField("EXP");
        }

        public string getCardServiceCode()
        {
            return getCardField("SERVICE");
        }

        public int getDataFieldCount()
        {
            return m_cardData.getFieldCount();
        }

        public int getBatteryLevel()
        {
            return getNumber(TAG_BATTERY_LEVEL);
        }

        public int getSwipeCount()
        {
            return getNumber(TAG_SWIPE_COUNT);
        }

        private int getNumber(byte tag)
        {
            int number;
            // Text that is missing or not an integer gives -1, and "87" gives 87.
            return int.TryParse(m_cardData.getField(tag), out number) ? number : -1;
        }

        /// <summary>
        /// Each getter returns one field's raw text from the latest swipe, or "" when the card
        /// lacked that tag.
        /// </summary>
        public string getTrack1() { return m_cardData.getField(TAG_TRACK1); }
        public string getTrack2() { return m_cardData.getField(TAG_TRACK2); }
        public string getTrack3() { return m_cardData.getField(TAG_TRACK3); }
        public string getTrack1Masked() { return m_cardData.getField(TAG_TRACK1_MASKED); }
        public string getTrack2Masked() { return m_cardData.getField(TAG_TRACK2_MASKED); }
        public string getTrack3Masked() { return m_cardData.getField(TAG_TRACK3_MASKED); }
        public string getMagnePrint() { return m_cardData.getField(TAG_MAGNEPRINT); }
        public string getMagnePrintStatus() { return m_cardData.getField(TAG_MAGNEPRINT_STATUS); }
        public string getSessionID() { return m_cardData.getField(TAG_SESSION_ID); }
        public string getKSN() { return m_cardData.getField(TAG_KSN); }
        public string getCapMagnePrint() { return m_cardData.getField(TAG_CAP_MAGNEPRINT); }
        public string getCapMagnePrintEncryption() { return m_cardData.getField(TAG_CAP_MAGNEPRINT_ENCRYPTION); }
        public string getCapMagneSafe20Encryption() { return m_cardData.getField(TAG_CAP_MAGNESAFE20_ENCRYPTION); }
        public string getCapMagStripeEncryption() { return m_cardData.getField(TAG_CAP_MAGSTRIPE_ENCRYPTION); }
        public string getCapMSR() { return m_cardData.getField(TAG_CAP_MSR); }
        public string getCapTracks() { return m_cardData.getField(TAG_CAP_TRACKS); }
        public string getCardDataCRC() { return m_cardData.getField(TAG_CARD_DATA_CRC); }
        public string getCardStatus() { return m_cardData.getField(TAG_CARD_STATUS); }
        public string getCardEncodeType() { return m_cardData.getField(TAG_CARD_ENCODE_TYPE); }
        public string getHashCode() { return m_cardData.getField(TAG_HASH_CODE); }
        public string getEncryptionStatus() { return m_cardData.getField(TAG_ENCRYPTION_STATUS); }
        public string getMagTekDeviceSerial() { return m_cardData.getField(TAG_DEVICE_SERIAL); }
        public string getResponseType() { return m_cardData.getField(TAG_RESPONSE_TYPE); }
        public string getTLVVersion() { return m_cardData.getField(TAG_TLV_VERSION); }
        public string getTrackDecodeStatus() { return m_cardData.getField(TAG_TRACK_DECODE_STATUS); }
    }
}
