/*
 * Drives a device over audio playback and recording: while open it loops a generated tone on one
 * or both output channels and decodes recorded input into data bytes. Each captured buffer passes
 * through a comparator with hysteresis, then a timing state machine that finds two sync runs and
 * assembles ten-bit frames into bytes, then a packet parser that turns two-bit pairs into nibbles,
 * checks packet numbers and a subtractive checksum, and appends payload to a shared buffer until a
 * last-packet ID arrives and the data event fires. Three DispatcherTimers bound the wait inside a
 * packet, between packets and for a whole transaction; any timeout or protocol error raises the
 * error event and resets all receive state. Commands go the other way: a hex string is framed into
 * a packet, expanded into sample runs and handed to playback. openDevice must succeed before
 * commands are sent or timers run.
 */
using System;
using Windows.UI.Xaml;
using MTDevice;

namespace FENLAFEN.Audio
{
    /// <summary>
    /// Fields fall into three groups: playback and command output, the bit-level framer (levels,
    /// sampleCount, bitPos, dataByte, l0_State) and the packet parser (packetState, checksums,
    /// packet numbers, rxData); resetEverything returns the last two to their start state together.
    /// </summary>
    class AudioReader 
    {
        /// <summary>
        /// Bit-level framer states: SYNC1 waits for the first edge to logic low, SYNC2 and SYNC3
        /// each require one run of sync length, and DATA collects frames.
        /// </summary>
        enum L0_STATES { SYNC1, SYNC2, SYNC3, DATA, BYTE_READY, ERROR_TOO_MANY_SAMPLES };
        /// <summary>
        /// Packet parser states in wire order: ID byte, packet number nibble, length as low then
        /// high nibble, each payload byte as low then high nibble, and the checksum as low then
        /// high nibble.
        /// </summary>
        enum PACKET_STATES { PACKET_ID, PACKET_NUM, PACKET_LENGTH_A, PACKET_LENGTH_B, MSG_LSB, MSG_MSB, CHECKSUM_LSB, CHECKSUM_MSB };

        /// <summary>
        /// Capacity of rxData, which holds the payload of every packet in a transaction, not just
        /// one packet.
        /// </summary>
        private static int RX_DATA_MAX_SIZE = 2048;

        /// <summary>
        /// Makes openDevice and closeDevice idempotent.
        /// </summary>
        bool m_isOpened;
        AudioDevice m_audioDevice;
        
        AudioReaderConfiguration m_configuration;
        DispatcherTimer m_intraPacketTimer;
        DispatcherTimer m_interPacketTimer;
        DispatcherTimer m_interTransactionTimer;
        bool m_swapLeftRight;
        bool m_bothLeftRight;
        /// <summary>
        /// Frame counter used by generateStereoSound as the time index of each stereo frame.
        /// </summary>
        int m_totalTime;
        /// <summary>
        /// Byte length of m_playbackBuffer; each stereo frame takes four bytes.
        /// </summary>
        int m_playbackBufferSize;
        byte[] m_playbackBuffer;
        /// <summary>
        /// Counts captured buffers so the sample event fires for every tenth one.
        /// </summary>
        int m_updateCount;
        /// <summary>
        /// Pending hex command; the compose methods read it and set it back to an empty string when
        /// done.
        /// </summary>
        string m_command;

        /// <summary>
        /// Output samples of the framed command, one 16-bit value per sample, before conversion to
        /// bytes for playback.
        /// </summary>
        short[] m_commandBuffer;
        int m_commandBufferSize;
        int m_commandIndex;


        const short audioHighThreshold = 2000;
        const short audioLowThreshold = -2000;

        short currentAudioSample;
        /// <summary>
        /// Level from comparator for the sample being processed; processSample compares it with
        /// lastLevel to detect edges.
        /// </summary>
        short currentLevel;
        short lastLevel;
        /// <summary>
        /// Samples since the last edge; set to 1 at each accepted edge, so sampleCount - 1 is the
        /// length of the run that just ended.
        /// </summary>
        int sampleCount;
        /// <summary>
        /// Single-bit mask of the next frame bit to fill, starting at 0x01; dataByte collects frame
        /// bits LSB first, so a finished frame holds a start bit, eight data bits and a stop bit.
        /// </summary>
        int bitPos;
        short dataByte;
        /// <summary>
        /// Reassembled payload; rxDataIndex is the next free slot and keeps growing across packets
        /// until the transaction ends.
        /// </summary>
        byte[] rxData;
        int rxDataIndex;

        PACKET_STATES packetState;
        L0_STATES l0_State;

        /// <summary>
        /// Set when a checksum nibble completes a packet; the next packet ID is rejected as
        /// incomplete unless it is set.
        /// </summary>
        bool mReceivedWholePacket;

        /// <summary>
        /// These flags mirror whether the matching timer is running and are kept in step by the
        /// start and cancel methods.
        /// </summary>
        bool interPacketTimeoutStarted;
        bool intraPacketTimeoutStarted;
        bool interTransactionTimeoutStarted;

        /// <summary>
        /// Set by a last-packet ID; processPackets delivers rxData only when it is set.
        /// </summary>
        bool lastPacketReceived;
        /// <summary>
        /// True while the next accepted packet ID starts a new transaction; resetEverything sets it
        /// and the first ID clears it.
        /// </summary>
        bool firstPacketReceived;
        /// <summary>
        /// Keeps the start-of-transmission alert from being handled more than once per transaction;
        /// what marks it depends on the configured alert mode.
        /// </summary>
        bool firstPacketReceivedAcknowledged;

        /// <summary>
        /// Payload bytes received in the current packet, compared with packetLength - 1 to know
        /// when the checksum follows.
        /// </summary>
        int packetBytesSoFar;
        byte currentPacketId;
        byte currentPacketNum;
        /// <summary>
        /// Packet number the next packet must carry, 0 through 15 with wraparound so it fits one
        /// nibble.
        /// </summary>
        byte expectedPacketNum;
        int packetLength;
        /// <summary>
        /// Starts at 0 and has the ID, number, length and every payload byte subtracted mod 256; a
        /// valid packet ends with it equal to the received checksum.
        /// </summary>
        byte calcChecksum;
        byte rcvdChecksum;

        /// <summary>
        /// The index of a character in this string is its hex value, which hexStringToByteArray
        /// reads through IndexOf.
        /// </summary>
        const string hexDigits = "0123456789ABCDEF";
        /// <summary>
        /// Raw ID byte values: standard packets are followed by more packets, the last ID ends the
        /// transaction, and the third kind does not arm the intra-packet timer.
        /// </summary>
        const byte PACKET_ID_STANDARD = 0x69;
        const byte PACKET_ID_LAST = 0x99;
        const byte PACKET_ID_ACK_NACK = 0xA9;


        /// <summary>
        /// Sixteen entries indexed by a 4-bit value; the message builders map every nibble they
        /// send through it.
        /// </summary>
        static byte[] MANCHESTER_BYTE = {0x55, 0x56, 0x59, 0x5A, 0x65, 0x66,
                                   0x69, 0x6A, 0x95, 0x96, 0x99, 0x9A,
                                   0xA5, 0xA6, 0xA9, 0xAA };

        const int MAX_TK1_LENGTH = 77;
        const int MAX_TK2_LENGTH = 38;

        public event EventHandler<MTServiceState> DeviceEventStateChange;
        public event EventHandler DeviceEventDataStart;
        /// <summary>
        /// Receives a fresh copy of the whole transaction payload, sized to the bytes received.
        /// </summary>
        public event EventHandler<byte[]> DeviceEventDataChange;
        public event EventHandler<MTCardDataError> DeviceEventDataError;
        /// <summary>
        /// Carries the first sample of every tenth captured buffer, e.g. buffers 1, 11, 21.
        /// </summary>
        public event EventHandler<short> DeviceEventDataSample;

        /************************    Constructor and Destructor     ************************/
            

        public AudioReader()
        {
            m_isOpened = false;


            // Only clears command state; the audio device, timers and rxData are created in
            // openDevice, so nothing can be sent or received before that.
            clearBuffers();
            setConfiguration(AudioReaderConfiguration.getDefaultConfiguration());
        }

        ~AudioReader()
        {
        }

        /// <summary>
        /// Fills m_playbackBuffer with about a tenth of a second of a sine or square wave at the
        /// configured frequency, as interleaved 16-bit little-endian stereo frames; openDevice
        /// plays it in a loop for as long as the device is open.
        /// </summary>
        private void generateStereoSound(int playbackSampleRate, AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveType)
        {
            int waveformFrequency = m_configuration.getWaveFormFrequency();
            int samplesPerPeriod = playbackSampleRate / waveformFrequency;
            int halfPeriod = samplesPerPeriod / 2;
            // These names are the reverse of the values: highLevel is the most negative sample and
            // lowLevel the most positive, which is also the sine amplitude.
            short highLevel = -32768;
            short lowLevel = 32767;

            short inSample = highLevel;
            bool isHigh = true;

            m_totalTime = 0;

            // Example: 48000 Hz output and a 1000 Hz waveform give 48 samples per period and 48 *
            // 2 bytes * 2 channels * 100 periods = 19200 bytes, i.e. 4800 frames or 100 ms; a
            // frequency below 10 yields an empty buffer.
            m_playbackBufferSize = samplesPerPeriod * 2 * 2 * (waveformFrequency / 10);
            m_playbackBuffer = new byte[m_playbackBufferSize];

            // Each pass writes one stereo frame of two 16-bit samples; the bound of size - 3 keeps
            // i + 3 inside the buffer.
            for (int i = 0; i < m_playbackBufferSize - 3; i += 4)
            {
                if (waveType == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE)
                {
                    double t = (double)m_totalTime / playbackSampleRate;
                    inSample = (short)(Math.Sin(2 * Math.PI * waveformFrequency * t) * lowLevel);
                }
                else
                {
                    // The first frame has m_totalTime 0, so the level flips at once from the
                    // initial highLevel to lowLevel; after that it flips every halfPeriod frames.
                    if (m_totalTime % halfPeriod == 0)
                    {
                        isHigh = !isHigh;
                        if (isHigh)
                            inSample = highLevel;
                        else
                            inSample = lowLevel;
                    }
                }

                // With swap set the waveform goes to the first channel (bytes 0-1), otherwise to
                // the second (bytes 2-3); the other channel carries a copy when m_bothLeftRight is
                // set and silence otherwise.
                if (m_swapLeftRight)
                {
                    m_playbackBuffer[i + 0] = (byte)inSample;
                    m_playbackBuffer[i + 1] = (byte)(inSample >> 8);
                    if (m_bothLeftRight)
                    {
                        m_playbackBuffer[i + 2] = (byte)inSample;
                        m_playbackBuffer[i + 3] = (byte)(inSample >> 8);
                    }
                    else
                    {
                        m_playbackBuffer[i + 2] = 0;
                        m_playbackBuffer[i + 3] = 0;
                    }
                }
                else
                {
                    m_playbackBuffer[i + 2] = (byte)inSample;
                    m_playbackBuffer[i + 3] = (byte)(inSample >> 8);
                    if (m_bothLeftRight)
                    {
                        m_playbackBuffer[i + 0] = (byte)inSample;
                        m_playbackBuffer[i + 1] = (byte)(inSample >> 8);
                    }
                    else
                    {
                        m_playbackBuffer[i + 0] = 0;
                        m_playbackBuffer[i + 1] = 0;
                    }

                }
                m_totalTime += 1;
            }
        }

        /// <summary>
        /// Fires when a started packet does not reach its checksum in time; stops the timer so it
        /// does not repeat, reports the error and drops all receive state.
        /// </summary>
        private void OnIntraPacketTimerDue(object sender, object e)
        {
            intraPacketTimeoutStarted = false;
            m_intraPacketTimer.Stop();
            if (this.DeviceEventDataError != null)
            {
                this.DeviceEventDataError(this, MTCardDataError.MTCardDataIntraPacketTimeoutError);
            }
            resetEverything();
        }

        /// <summary>
        /// Fires when no next packet ID arrives after a standard packet; handled like the
        /// intra-packet case.
        /// </summary>
        private void OnInterPacketTimerDue(object sender, object e)
        {
            interPacketTimeoutStarted = false;
            m_interPacketTimer.Stop();
            if (this.DeviceEventDataError != null)
            {
                this.DeviceEventDataError(this, MTCardDataError.MTCardDataInterPacketTimeoutError);
            }
            resetEverything();
        }
        /// <summary>
        /// Fires when the transaction timer runs out before a reset cancels it; reports the error
        /// and resets all receive state.
        /// </summary>
        private void OnInterTransactionTimerDue(object sender, object e)
        {
            interTransactionTimeoutStarted = false;
            m_interTransactionTimer.Stop();
            if (this.DeviceEventDataError != null)
            {
                this.DeviceEventDataError(this, MTCardDataError.MTCardDataInterTransactionTimeoutError);
            }
            resetEverything();
        }

        /// <summary>
        /// Converts the raw capture bytes to 16-bit samples and feeds only the first channel of
        /// each interleaved frame through the comparator and the framer. Any exception thrown while
        /// decoding, including a payload that overruns rxData, is reported as an incomplete-packet
        /// error and resets all receive state.
        /// </summary>
        private void processRecordedData(byte[] dataBuffer, int bufferSize, int numChannels)
        {
            if (bufferSize <= 0)
            {
                return;
            }

            try
            {
                int shortArraySize = bufferSize / 2;
                short[] sampleBuffer = new short[shortArraySize];

                // Reinterprets the bytes as native-endian shorts; bytes {0x10, 0x00, 0xF0, 0xFF}
                // on a little-endian machine give 16 and -16.
                Buffer.BlockCopy(dataBuffer, 0, sampleBuffer, 0, bufferSize);

                // Stepping by numChannels picks the first sample of each frame; with two channels
                // and 8 shorts it reads indices 0, 2, 4 and 6.
                for (int n = 0; n < shortArraySize; n += numChannels)
                {
                    currentAudioSample = sampleBuffer[n];
                    currentLevel = comparator(currentAudioSample);
                    processSample();
                }

                // The post-increment makes the first buffer (count 0) report, then every tenth
                // after it.
                if ((m_updateCount++ % 10) == 0)
                {
                    if (this.DeviceEventDataSample != null)
                    {
                        this.DeviceEventDataSample(this, sampleBuffer[0]);
                    }
                }
            }
            catch (Exception)
            {
                if (this.DeviceEventDataError != null)
                {
                    this.DeviceEventDataError(this, MTCardDataError.MTCardDataIncompletePacketError);
                }
                resetEverything();
            }
        }

        /// <summary>
        /// Turns a sample into a logic level with hysteresis: above the high threshold it is logic
        /// high, below the low threshold logic low, and in between the previous level is kept so
        /// small swings create no edges. With inversion the result is logicHigh minus the level, so
        /// with high 1 and low 0 the outputs swap to 0 and 1.
        /// </summary>
        private short comparator(short audioSample)
        {
            short res;

            short logicHigh = m_configuration.getLogicHigh();
            short logicLow = m_configuration.getLogicLow();
            bool isInverted = m_configuration.isLogicInverted();

            if (audioSample > m_configuration.getHighComparatorThreshold())
            {
                res = logicHigh;
                if (isInverted)
                    res = (short)(logicHigh - res);
            }
            else if (audioSample < m_configuration.getLowComparatorThreshold())
            {
                res = logicLow;
                if (isInverted)
                    res = (short)(logicHigh - res);
            }
            else
            {
                // lastLevel is the level from the last edge, since processSample updates it only
                // on a change.
                res = lastLevel;
            }
            return res;
        }

        /// <summary>
        /// Resets all receive state and makes rxData a zeroed buffer of RX_DATA_MAX_SIZE bytes,
        /// reusing the existing array when there is one.
        /// </summary>
        private void initSettings()
        {
            resetEverything();

            if (rxData != null)
            {
                for (int n = 0; n < rxData.Length; n++)
                    rxData[n] = 0;
            }
            else
            {
                rxData = new byte[RX_DATA_MAX_SIZE];
            }
            rxDataIndex = 0;
        }

        /// <summary>
        /// Returns framer, packet parser and transaction tracking to their start and cancels all
        /// three timers; called after every error, every timeout and every delivered transaction.
        /// It resets rxDataIndex but leaves the contents of rxData as they are.
        /// </summary>
        public void resetEverything()
        {
            initPacket();
            // Starting level for edge detection; the first comparator result that differs from it
            // counts as an edge.
            lastLevel = 1;
            reset_L0();
            sampleCount = 0;
            // Marks the next valid packet ID as the start of a new transaction.
            firstPacketReceived = true;
            firstPacketReceivedAcknowledged = false;
            lastPacketReceived = false;
            expectedPacketNum = 0;
            currentPacketId = 0;
            currentPacketNum = 0;
            rxDataIndex = 0;
            cancelTransmissionTimeouts();
            mReceivedWholePacket = false;
        }

        /// <summary>
        /// Prepares the parser for a packet ID; called when SYNC3 or a resync inside DATA begins a
        /// new frame stream, so the checksum accumulator starts from 0 for each packet.
        /// </summary>
        private void initPacket()
        {
            packetState = PACKET_STATES.PACKET_ID;
            packetBytesSoFar = 0;
            packetLength = 0;
            calcChecksum = 0;
            rcvdChecksum = 0;
        }

        /// <summary>
        /// Sends only the bit-level framer back to hunting for sync and clears the last-packet
        /// flag; packet numbering, rxData and the first-packet state survive, so a multi-packet
        /// transaction carries on across the sync between packets.
        /// </summary>
        private void reset_L0()
        {
            l0_State = L0_STATES.SYNC1;
            lastPacketReceived = false;
        }

        /// <summary>
        /// Measures run lengths between level edges and classifies each run by length: runs within
        /// the sync limits move SYNC2 to SYNC3 to DATA, and in DATA a run within the 3-bit limits
        /// becomes one or more bits of the current ten-bit frame. Samples without an edge only
        /// advance sampleCount.
        /// </summary>
        private void processSample()
        {
            sampleCount += 1;
            if (sampleCount == 1000)
            { // reset if too many samples received
                sampleCount = 0;
            }

            if (currentLevel != lastLevel)
            {
                switch (l0_State)
                {
                    case L0_STATES.SYNC1:
                        // Arms the transaction timer on the first edge seen while it is idle; a
                        // reset cancels it and an accepted first sync run restarts it.
                        if (!interTransactionTimeoutStarted)
                        {
                            startTransactionTimeout();
                        }
                        if (currentLevel == m_configuration.getLogicLow())
                        {
                            l0_State = L0_STATES.SYNC2;
                            sampleCount = 1;
                        }
                        break;

                    case L0_STATES.SYNC2:
                        // Accepts the run only if its length, sampleCount - 1, lies strictly
                        // between the two sync limits; e.g. with limits 10 and 20 a run of 15
                        // samples passes and runs of 10 or 20 fail.
                        if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() && sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            l0_State = L0_STATES.SYNC3;
                            sampleCount = 1;
                            // Restarting gives a full transaction interval counted from the
                            // accepted sync run.
                            if (interTransactionTimeoutStarted)
                            {
                                cancelTransactionTimeout();
                                startTransactionTimeout();
                            }
                        }
                        else
                            reset_L0();
                        break;

                    case L0_STATES.SYNC3:
                        if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() && sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            l0_State = L0_STATES.DATA;
                            sampleCount = 1;
                            // A fresh frame starts at bit 0 with an empty accumulator, and the
                            // packet parser is reset to expect an ID.
                            bitPos = 0x01;
                            dataByte = 0;
                            initPacket();
                        }
                        else
                            reset_L0();
                        break;

                    case L0_STATES.DATA:

                        // A run whose length lies in the 3-bit limits carries data; a run of sync
                        // length restarts the frame stream instead, and any other length drops
                        // back to SYNC1.
                        if (sampleCount - 1 > m_configuration.getLower3BitLimit() && sampleCount - 1 < m_configuration.getUpper3BitLimit())
                        {
                            int count = 0;

                            // Each pass fills the bit at bitPos, set when the new level is logic
                            // low; the loop repeats while sampleCount, reduced by a multiple of
                            // samples per bit each pass, stays above the half-bit limit, so one
                            // long run yields several identical bits.
                            do
                            {
                                if (currentLevel == m_configuration.getLogicLow())
                                {
                                    dataByte |= (short)bitPos;
                                }
                                bitPos <<= 1;
                                count += 1;

                                sampleCount -= (int)(m_configuration.getSamplesPerBit() * count);

                            }
                            while (sampleCount > m_configuration.getHalfBitLimit());

                            // Moving past the configured frame end means the run added more bits
                            // than a frame holds, so the frame is dropped.
                            if (bitPos > m_configuration.getMaxBitPosition())
                            {
                                reset_L0();
                                break;
                            }
                            else if (bitPos == m_configuration.getMaxBitPosition())
                            {
                                // A complete frame must have bit 0 clear and bit 9 set; e.g. frame
                                // 0x2AA passes and its middle eight bits, (0x2AA >> 1) & 0xFF =
                                // 0x55, go to processBytes.
                                if ((dataByte & 0x0201) == 0x200)
                                {
                                    sampleCount = 1;
                                    bitPos = 0x01;
                                    processBytes((byte)((dataByte >> 1) & 0xFF));
                                    dataByte = 0;
                                }
                                else
                                {
                                    reset_L0();
                                    break;
                                }
                            }
                            else
                            {
                                // Frame not yet full: count the next run from this edge.
                                sampleCount = 1;
                            }
                        }
                        else if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() && sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            // A sync-length run inside DATA restarts the frame and the packet
                            // parser in place, without going back through SYNC1 to SYNC3.
                            l0_State = L0_STATES.DATA;
                            sampleCount = 1;
                            bitPos = 0x01;
                            dataByte = 0;
                            initPacket();
                        }
                        else
                            reset_L0();
                        break;
                }
                // Updated only on edges, so the comparator's hold case returns the level from the
                // last edge.
                lastLevel = currentLevel;
            }
        }

        /// <summary>
        /// Reads the byte as four 2-bit pairs from the low end, each giving one result bit from bit
        /// 0 upward: a pair with its upper bit set gives 1, the other valid pair gives 0, and a
        /// pair of 00 or 11 makes the whole byte invalid, returned as 0xFF. Valid results never
        /// exceed 0x0F, so 0xFF cannot be mistaken for data; e.g. 0x57 has low pair 11 and returns
        /// 0xFF.
        /// </summary>
        private static byte decodeManchesterByte(byte b)
        {
            byte ret = 0;
            byte mask;
            byte code;
            for (mask = 0x01; mask <= 0x08; mask <<= 1)
            {
                code = (byte)(b & 0x03);
                if (code == 0x00 || code == 0x03)
                {
                    return 0xFF;
                }
                if ((code & 2) == 2)
                {
                    ret |= mask;
                }
                b >>= 2;
            }
            return ret;
        }

        /// <summary>
        /// Advances the packet parser by one received byte. Every byte must pass Manchester
        /// decoding or the framer drops back to sync hunting; the ID is compared as the raw byte,
        /// while every later field uses the decoded nibble, with multi-nibble fields sent low
        /// nibble first.
        /// </summary>
        private void processBytes(byte rawByte)
        {
            byte nibble = decodeManchesterByte(rawByte);
            if (nibble == 0xFF)
            {
                reset_L0();
                return;
            }

            switch (packetState)
            {
                case PACKET_STATES.PACKET_ID:
                    currentPacketId = rawByte;
                    if (currentPacketId == PACKET_ID_STANDARD ||
                        currentPacketId == PACKET_ID_LAST ||
                        currentPacketId == PACKET_ID_ACK_NACK)
                    {
                        packetState = PACKET_STATES.PACKET_NUM;
                        // Subtracting each header and payload byte lets a correct packet end with
                        // calcChecksum equal to the sender's negated sum.
                        calcChecksum -= currentPacketId;
                        if (currentPacketId == PACKET_ID_LAST)
                        {
                            lastPacketReceived = true;
                        }
                        // reset the rx data buffer for new transactions
                        if (firstPacketReceived)
                        {
                            // First ID of a transaction: payload collection restarts at index 0
                            // and, depending on the alert mode, the start is signalled once.
                            firstPacketReceived = false;
                            rxDataIndex = 0;

                            if (!firstPacketReceivedAcknowledged)
                            {
                                // FIRST_REAL_BYTE raises DeviceEventDataStart now,
                                // FIRST_CALIBRATION_BYTE only marks the alert as done, and
                                // FIRST_REAL_PACKET is left to processPackets. The returns skip
                                // only the trailing break, since packetState and the checksum are
                                // already updated.
                                if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE)
                                {
                                    if (this.DeviceEventDataStart != null)
                                    {
                                        this.DeviceEventDataStart(this, null);
                                    }
                                    firstPacketReceivedAcknowledged = true;
                                    return;
                                }
                                else if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_CALIBRATION_BYTE)
                                {
                                    firstPacketReceivedAcknowledged = true;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // A later ID is accepted only if the previous packet reached its
                            // checksum; then the inter-packet timer that packet started is stopped
                            // and the flag is cleared for this packet.
                            if (!mReceivedWholePacket)
                            {
                                if (this.DeviceEventDataError != null)
                                {
                                    this.DeviceEventDataError(this, MTCardDataError.MTCardDataIncompletePacketError);
                                }
                                resetEverything();
                                return;
                            }
                            if (interPacketTimeoutStarted)
                            {
                                cancelInterPacketTimeout();
                            }
                            mReceivedWholePacket = false;
                            return;
                        }
                    }
                    else
                    {
                        reset_L0();
                        return;
                    }
                    break;

                case PACKET_STATES.PACKET_NUM:
                    // Packet numbers must run 0, 1, 2 ... 15, 0 in order within a transaction; a
                    // gap or repeat reports a sequence error and resets everything.
                    currentPacketNum = nibble;
                    if (currentPacketNum != expectedPacketNum)
                    {
                        if (this.DeviceEventDataError != null)
                        {
                            this.DeviceEventDataError(this, MTCardDataError.MTCardDataPacketNumberSequenceError);
                        }
                        resetEverything();
                        return;
                    }
                    else if (currentPacketId == PACKET_ID_STANDARD || currentPacketId == PACKET_ID_LAST)
                    {
                        // Only standard and last packets are timed until their checksum arrives.
                        startIntraPacketTimeout();
                    }
                    packetState = PACKET_STATES.PACKET_LENGTH_A;
                    calcChecksum -= currentPacketNum;
                    return;

                case PACKET_STATES.PACKET_LENGTH_A:
                    // Length is one byte sent as two nibbles, low first; e.g. nibbles 3 then 1
                    // give 3 + 16 * 1 = 19.
                    packetLength = nibble;
                    packetState = PACKET_STATES.PACKET_LENGTH_B;
                    return;

                case PACKET_STATES.PACKET_LENGTH_B:
                    packetLength += 16 * nibble;
                    calcChecksum -= (byte)packetLength;
                    // Length counts payload bytes plus one: 0 is invalid, 1 means no payload so
                    // the checksum follows at once, and n means n - 1 payload bytes.
                    if (packetLength < 1)
                    {
                        reset_L0();
                        return;
                    }
                    else if (packetLength == 1)
                    {
                        packetState = PACKET_STATES.CHECKSUM_LSB;
                        return;
                    }
                    else
                    {
                        packetState = PACKET_STATES.MSG_LSB;
                        return;
                    }
                case PACKET_STATES.MSG_LSB:
                    // The low nibble is stored first and the high nibble added on top in MSG_MSB.
                    // An index past the end of rxData throws, which processRecordedData turns into
                    // an incomplete-packet error.
                    rxData[rxDataIndex] = nibble;
                    packetState = PACKET_STATES.MSG_MSB;
                    return;

                case PACKET_STATES.MSG_MSB:
                    rxData[rxDataIndex] += (byte)(nibble * 16);
                    calcChecksum -= rxData[rxDataIndex];
                    packetBytesSoFar += 1;
                    rxDataIndex += 1;
                    // With length 3, two payload bytes are read before the checksum.
                    if (packetBytesSoFar == packetLength - 1)
                    {
                        packetState = PACKET_STATES.CHECKSUM_LSB;
                        return;
                    }
                    else
                    {
                        packetState = PACKET_STATES.MSG_LSB;
                        return;
                    }

                case PACKET_STATES.CHECKSUM_LSB:
                    rcvdChecksum = nibble;
                    packetState = PACKET_STATES.CHECKSUM_MSB;
                    return;

                case PACKET_STATES.CHECKSUM_MSB:
                    this.rcvdChecksum += (byte)(nibble * 16);
                    mReceivedWholePacket = true;
                    if (intraPacketTimeoutStarted)
                    {
                        cancelIntraPacketTimeout();
                    }
                    // processPackets must run before reset_L0, because reset_L0 clears
                    // lastPacketReceived, which decides whether rxData is delivered.
                    processPackets();
                    reset_L0();
                    // After a delivered transaction or a checksum error resetEverything has set
                    // currentPacketId to 0, so the inter-packet timer is armed only when a
                    // standard packet passed and more packets are due.
                    if (currentPacketId == PACKET_ID_STANDARD)
                    {
                        startInterPacketTimeout();
                    }
                    break;

                default:
                    reset_L0();
                    break;
            }
        }

        /// <summary>
        /// Runs when a packet's checksum is complete: verifies it, advances the expected packet
        /// number and, for a last packet, hands a copy of the accumulated payload to
        /// DeviceEventDataChange and resets for the next transaction.
        /// </summary>
        private void processPackets()
        {
            if (!firstPacketReceivedAcknowledged)
            {
                if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_PACKET)
                {
                    // FIRST_REAL_PACKET mode only marks the alert as done; no start event is
                    // raised in this mode.
                    firstPacketReceivedAcknowledged = true;
                }
            }

            if (calcChecksum != rcvdChecksum)
            {
                if (this.DeviceEventDataError != null)
                {
                    this.DeviceEventDataError(this, MTCardDataError.MTCardDataChecksumError);
                }
                resetEverything();
                return;
            }

            incrementExpectedPacketNumber();

            if (lastPacketReceived)
            {
                // Copying exactly rxDataIndex bytes gives subscribers an array of their own, apart
                // from rxData, which the next transaction overwrites.
                byte[] dataBuffer = new byte[rxDataIndex];
                Array.Copy(rxData, dataBuffer, rxDataIndex);

                if (this.DeviceEventDataChange != null)
                {
                    this.DeviceEventDataChange(this, dataBuffer);
                }
                resetEverything();
            }
        }

        /// <summary>
        /// Wraps 15 to 0 because the packet number travels as a single nibble.
        /// </summary>
        private void incrementExpectedPacketNumber()
        {
            expectedPacketNum += 1;
            if (expectedPacketNum == 16)
            {
                expectedPacketNum = 0;
            }
        }

        /// <summary>
        /// Parses pairs of hex digits, case-insensitive, into bytes; "0a1F" gives {0x0A, 0x1F}. An
        /// odd-length string or a non-hex character throws ArgumentException, an empty string gives
        /// an empty array and a null string throws on str.Length.
        /// </summary>
        public static byte[] hexStringToByteArray(String str)
        {
            byte[] bytes = new byte[str.Length >> 1];
            for (int i = 0; i < str.Length; i += 2)
            {
                int highNibble = hexDigits.IndexOf(Char.ToUpperInvariant(str[i]));
                int lowNibble = i + 1 < str.Length ? hexDigits.IndexOf(Char.ToUpperInvariant(str[i + 1])) : -1;
                if (highNibble == -1 || lowNibble == -1)
                {
                    throw new ArgumentException("The string contains an invalid digit.", "s");
                }
                // E.g. digits '1' and 'F' give (1 << 4) | 15 = 0x1F.
                bytes[i >> 1] = (byte)((highNibble << 4) | lowNibble);
            }
            return bytes;
        }

        /// <summary>
        /// Encodes m_command as one packet and queues it for playback: buildMessage frames the hex,
        /// each message byte becomes ten bits (a 0 start bit, eight data bits LSB first, a 1 stop
        /// bit), and each bit becomes six identical full-scale samples. Needs m_audioDevice from
        /// openDevice; invalid hex throws out of this method before m_command is cleared.
        /// </summary>
        private void composeMessage(bool invertCommand)
        {
            if (m_command.Length <= 0)
            {
                return;
            }

            byte[] bytes = hexStringToByteArray(m_command);
            if (bytes.Length <= 0)
            {
                m_command = "";
                return;
            }

            int preambleLength = 12;
            // Fourteen framing bytes plus two per data byte: a two-byte command gives 12 + 4 + 2 =
            // 18, matching the layout buildMessage writes.
            int msgLen = preambleLength + (bytes.Length * 2) + 2;
            byte[] message = new byte[msgLen];

            buildMessage(message, 0, bytes, bytes.Length);

            short val;
            int outputSampleIdx = 0;

            short highSample;
            short lowSample;
            // Inversion swaps which extreme stands for a 1 bit.
            if (invertCommand)
            {
                highSample = -32768;
                lowSample = 32767;
            }
            else
            {
                highSample = 32767;
                lowSample = -32768;

            }

            int numBits = 10;
            int minSamplesPerBit = 6;
            // For msgLen 18 this is 18 * 10 * 6 = 1080 samples, which the loops below fill
            // exactly.
            int minByteSampleLen = (msgLen * numBits * minSamplesPerBit);
            m_commandBuffer = new short[minByteSampleLen];

            for (int i = 0; i < msgLen; i++)
            {
                // E.g. message byte 0x55 shifts to 0xAA and gains the stop bit to become 0x2AA,
                // sent from bit 0 as 0, 1, 0, 1 ... ending in the stop bit 1.
                short s = message[i];
                s <<= 1;

                s |= 0x200;
                int mask = 0x1;

                for (int j = 0; j < numBits; j++)
                {
                    if ((s & mask) == mask)
                    {
                        val = highSample;
                    }
                    else
                    {
                        val = lowSample;
                    }

                    for (int k = 0; k < minSamplesPerBit; k++)
                    {
                        m_commandBuffer[outputSampleIdx++] = val;
                    }
                    mask <<= 1;
                }
            }

            m_commandBufferSize = minByteSampleLen;
            m_commandIndex = 0;

            if (m_commandBufferSize > 0)
            {
                // Samples become two little-endian bytes each, the form setupPlayback receives;
                // the flag passed is the inverse of the swap setting.
                int byteBufferSize = m_commandBufferSize * 2;
                byte[] byteBuffer = new byte[byteBufferSize];

                short tempVal;
                for (int n = 0; n < m_commandBufferSize; n++)
                {
                    tempVal = m_commandBuffer[n];
                    byteBuffer[(n * 2) + 0] = (byte)(tempVal);
                    byteBuffer[(n * 2) + 1] = (byte)(tempVal >> 8);
                }

                m_audioDevice.setupPlayback(byteBuffer, !m_swapLeftRight);
            }
            m_command = "";
        }

        /// <summary>
        /// Builds the same framed command as composeMessage but places it twice in one buffer,
        /// first with 1 bits as the positive extreme and then inverted, using the configured and
        /// possibly fractional samples per bit. Positions come from float products truncated to
        /// int, so bit j of message byte i starts at sample (int)(i * 10 * spb + j * spb) and bit
        /// lengths vary to average spb. Every write is checked against the buffer size.
        /// </summary>
        private void composeNonInvertedAndInvertedMessage()
        {
            if (m_command.Length <= 0)
            {
                return;
            }


            byte[] bytes = hexStringToByteArray(m_command);
            if (bytes.Length <= 0)
            {
                m_command = "";
                return;
            }

            int preambleLength = 12;
            int outputSampleIdx = 0;
            int msgLen = preambleLength + (bytes.Length * 2) + 2;
            byte[] message = new byte[msgLen];

            buildMessage(message, 0, bytes, bytes.Length);

            short val = 0;

            int numBits = 10;
            float minSamplesPerBit = m_configuration.getOutputSamplesPerBit();
            // E.g. msgLen 18 and 6.5 samples per bit give 1170 samples per copy, so the buffer
            // holds 2340 samples and the inverted copy starts at index 1170.
            int minByteSampleLen = (int)(msgLen * numBits * minSamplesPerBit);
            m_commandBufferSize = minByteSampleLen * 2;
            m_commandBuffer = new short[m_commandBufferSize];

            short highLevel = 32767;
            short lowLevel = -32768;
            for (int i = 0; i < msgLen; i++)
            {
                short s = message[i];
                s <<= 1;

                s |= 0x200;
                int mask = 0x1;
                float idx1 = i * numBits * minSamplesPerBit;

                for (float j = 0; j < numBits + 0.5; j++)
                {
                    if ((s & mask) == mask)
                    {
                        val = highLevel;
                    }
                    else
                    {
                        val = lowLevel;
                    }

                    float idx2 = idx1 + (minSamplesPerBit * j);

                    for (float k = 0; k < minSamplesPerBit + 0.5; k++)
                    {
                        outputSampleIdx = (int)(idx2 + k);
                        if (outputSampleIdx < m_commandBufferSize)
                        {
                            m_commandBuffer[outputSampleIdx] = val;
                        }
                    }
                    outputSampleIdx = (int)(idx2 + minSamplesPerBit);

                    if (outputSampleIdx < m_commandBufferSize)
                    {
                        m_commandBuffer[outputSampleIdx] = val;
                    }
                    mask <<= 1;
                }
            }
            // Second pass: the same frames with the levels swapped, offset by minByteSampleLen
            // into the second half.
            highLevel = -32768;
            lowLevel = 32767;
            for (int i = 0; i < msgLen; i++)
            {
                short s = message[i];
                s <<= 1;

                s |= 0x200;
                int mask = 0x1;
                float idx1 = i * numBits * minSamplesPerBit;

                for (float j = 0; j < numBits + 0.5f; j++)
                {
                    if ((s & mask) == mask)
                    {
                        val = highLevel;
                    }
                    else
                    {
                        val = lowLevel;
                    }

                    float idx2 = idx1 + (minSamplesPerBit * j);

                    for (float k = 0; k < minSamplesPerBit + 0.5; k++)
                    {
                        outputSampleIdx = (int)(idx2 + k) + minByteSampleLen;
                        if (outputSampleIdx < m_commandBufferSize)
                        {
                            m_commandBuffer[outputSampleIdx] = val;
                        }
                    }

                    mask <<= 1;
                }
            }
            m_commandIndex = 0;

            if (m_commandBufferSize > 0)
            {
                int byteBufferSize = m_commandBufferSize * 2;
                byte[] byteBuffer = new byte[byteBufferSize];

                short tempVal;
                for (int n = 0; n < m_commandBufferSize; n++)
                {
                    tempVal = m_commandBuffer[n];
                    byteBuffer[(n * 2) + 0] = (byte)(tempVal);
                    byteBuffer[(n * 2) + 1] = (byte)(tempVal >> 8);
                }

                m_audioDevice.setupPlayback(byteBuffer, !m_swapLeftRight);
            }
            m_command = "";
        }

        /// <summary>
        /// Lays out one outgoing packet: four 0x55 pad bytes, two 0xF0 bytes, the sync ID, the
        /// packet number, the length, the payload, the checksum and two trailing 0xF0 bytes, each
        /// field after the sync ID as nibbles mapped through MANCHESTER_BYTE, low nibble first. For
        /// two data bytes the length goes to indices 8 and 9, data to 10 to 13, the checksum to 14
        /// and 15 and the trailer to 16 and 17, so message must hold 14 + 2 * dataLength bytes.
        /// </summary>
        private void buildMessage(byte[] message, int pNum, byte[] data, int dataLength)
        {
            const int padByteNum = 4;            // 4 pad bytes
            const int syncLength = 2;            // 2 synch bytes
            int headerLength = padByteNum + syncLength;

            const int syncIdLen = 1;             // synch ID length
            const int packetNumberLen = 1;       // packet number length
            const int dataLengthLen = 2;         // data length length
            const int dataChecksumLen = 2;       // data checksum length

            const int syncId = 0x99;             // synch ID value is always 153


            int i;

            for (i = 0; i < padByteNum; i++)
            {
                message[i] = 0x55;
            }
            for (; i < headerLength; i++)
            {
                message[i] = 0xF0;
            }
            message[headerLength] = syncId;

            message[headerLength + syncIdLen] = MANCHESTER_BYTE[pNum & 0x0F];

            // Length is sent as payload length plus one, the same rule the receiver applies.
            buildMessageDataLength(message, headerLength + syncIdLen + packetNumberLen + 0, headerLength + syncIdLen + packetNumberLen + 1, (byte)(dataLength + 0x01));

            buildMessageData(message, headerLength + syncIdLen + packetNumberLen + dataLengthLen, data, dataLength);

            // The checksum is computed over PACKET_ID_STANDARD, the packet number, the length
            // value and the payload bytes.
            calcResponseChksum(message,
                        headerLength + syncIdLen + packetNumberLen + dataLengthLen + dataLength * 2,
                        (byte)pNum,
                        PACKET_ID_STANDARD,
                        (byte)(dataLength + 0x01),
                        data,
                        dataLength);

            message[headerLength + syncIdLen + packetNumberLen + dataLengthLen + (dataLength * 2) + dataChecksumLen] = 0xF0;
            message[headerLength + syncIdLen + packetNumberLen + dataLengthLen + (dataLength * 2) + dataChecksumLen + 1] = 0xF0;
        }

        /// <summary>
        /// Splits len into low and high nibble and stores their table entries at indexLo and
        /// indexHi.
        /// </summary>
        private static void buildMessageDataLength(byte[] message, int indexLo, int indexHi, byte len)
        {
            byte len_lo = (byte)(len & 0x0F);
            byte len_hi = (byte)((len >> 4) & 0x0F);
            message[indexLo] = MANCHESTER_BYTE[len_lo];
            message[indexHi] = MANCHESTER_BYTE[len_hi];
        }

        /// <summary>
        /// Each data byte takes two message slots, low nibble first; the caller must leave 2 *
        /// dataLength slots from indexData.
        /// </summary>
        private static void buildMessageData(byte[] message, int indexData, byte[] data, int dataLength)
        {
            for (int i = 0; i < dataLength; i++)
            {
                message[indexData + (i * 2)] = MANCHESTER_BYTE[data[i] & 0x0F];
                message[indexData + (i * 2) + 1] = MANCHESTER_BYTE[(data[i] >> 4) & 0x0F];
            }
        }

        /// <summary>
        /// Sums ID, number, length and data bytes mod 256 and stores the two's complement, so sum
        /// plus checksum is 0 mod 256; the low nibble goes to indexData and the high to indexData +
        /// 1. Example: ID 0x69, number 0, length 2 and data {0x10} sum to 0x7B, giving checksum
        /// 0x85, which a receiver subtracting the same values from 0 also reaches.
        /// </summary>
        private static void calcResponseChksum(byte[] message, int indexData, byte num, byte pid, byte len, byte[] data, int dataLength)
        {
            byte checksum = (byte)(pid + num + len);

            for (int i = 0; i < dataLength; ++i)
            {
                checksum += data[i];
            }

            byte dataCSum = (byte)(-checksum);
            byte data_csum_hi = (byte)((dataCSum >> 4) & 0x0F);
            message[indexData + 1] = MANCHESTER_BYTE[data_csum_hi];

            byte data_csum_lo = (byte)(dataCSum & 0x0F);
            message[indexData] = MANCHESTER_BYTE[data_csum_lo];
        }

        /// <summary>
        /// A null configuration falls back to the defaults, so m_configuration is set once the
        /// constructor has run.
        /// </summary>
        private void setConfiguration(AudioReaderConfiguration config)
        {
            if (config != null)
            {
                m_configuration = config;
            }
            else
            {
                m_configuration = AudioReaderConfiguration.getDefaultConfiguration();
            }
        }

        /// <summary>
        /// Start and cancel keep each flag in step with its timer; the start methods need the
        /// timers openDevice creates, while the cancel methods accept null timers so resets work
        /// before open and after close.
        /// </summary>
        private void startIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = true;
            m_intraPacketTimer.Start();
        }
        private void startInterPacketTimeout()
        {
            interPacketTimeoutStarted = true;
            m_interPacketTimer.Start();
        }
        private void startTransactionTimeout()
        {
            interTransactionTimeoutStarted = true;
            m_interTransactionTimer.Start();
        }

        private void cancelIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = false;
            if (m_intraPacketTimer != null)
            {
                m_intraPacketTimer.Stop();
            }
        }
        private void cancelInterPacketTimeout()
        {
            interPacketTimeoutStarted = false;
            if (m_interPacketTimer != null)
            {
                m_interPacketTimer.Stop();
            }
        }
        private void cancelTransactionTimeout()
        {
            interTransactionTimeoutStarted = false;
            if (m_interTransactionTimer != null)
            {
                m_interTransactionTimer.Stop();
            }
        }

        private void cancelTransmissionTimeouts()
        {
            cancelIntraPacketTimeout();
            cancelInterPacketTimeout();
            cancelTransactionTimeout();
        }

        /// <summary>
        /// Capture callback handed to AudioDevice in openDevice; empty buffers are ignored.
        /// </summary>
        private void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
        {
            if (e.BytesRecorded > 0)
            {
                processRecordedData(e.Buffer, e.BytesRecorded, e.NumberOfChannels);
            }
        }

        /// <summary>
        /// Negotiates sample rates, creates the audio device, starts the looped tone and recording,
        /// creates the three timers and arms the transaction timer. Returns true at once if already
        /// open, and false with nothing started if no listed rate is supported for output or for
        /// input; chosen rates are stored in the configuration.
        /// </summary>
        public bool openDevice()
        {
            if (m_isOpened)
            {
                return true;
            }

            //  finding and setting the output sample rate
            int[] outputSampleRateInHzs = { 44100, 48000, 32000 };
            int outputSampleRateInHz = 0;
            int i = 0;
            // Rates are tried in array order, so 44100 wins whenever supported, then 48000, then
            // 32000.
            for (i = 0; i < outputSampleRateInHzs.Length; i++)
            {
                if (AudioDevice.isPlaybackFormatSupported(outputSampleRateInHzs[i]))
                {
                    outputSampleRateInHz = outputSampleRateInHzs[i];
                    m_configuration.setOutputSampleRateInHz(outputSampleRateInHz);
                    break;
                }
            }
            if (outputSampleRateInHz == 0)
            {
                return false;
            }

            //  finding and setting the input sample rate
            int[] inputSampleRateInHzs = { 44100, 48000, 32000 };
            int inputSampleRateInHz = 0;
            for (i = 0; i < inputSampleRateInHzs.Length; i++)
            {
                if (AudioDevice.isRecordingFormatSupported(inputSampleRateInHzs[i]))
                {
                    inputSampleRateInHz = inputSampleRateInHzs[i];
                    m_configuration.setInputSampleRateInHz(inputSampleRateInHz);
                    break;
                }
            }
            if (inputSampleRateInHz == 0)
            {
                return false;
            }
            m_audioDevice = new AudioDevice(OnAudioBufferCaptured);

            clearBuffers();
            initSettings();

            // Must be read before generateStereoSound, which picks the output channels from these
            // flags.
            m_swapLeftRight = m_configuration.getSwapLeftRight();
            m_bothLeftRight = m_configuration.getBothLeftRight();

            generateStereoSound(m_configuration.getOutputSampleRateInHz(), m_configuration.getWaveFormSignalType());

            m_audioDevice.setupLoopedPlayback(m_playbackBuffer);
            m_audioDevice.startPlayback();

            intraPacketTimeoutStarted = false;
            interPacketTimeoutStarted = false;
            interTransactionTimeoutStarted = false;

            // The timers exist before recording starts, so the first captured buffer can arm them.
            m_intraPacketTimer = new DispatcherTimer();
            m_intraPacketTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getIntraPacketTimeoutInMs());
            m_intraPacketTimer.Tick += OnIntraPacketTimerDue;

            m_interPacketTimer = new DispatcherTimer();
            m_interPacketTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getInterPacketTimeoutInMs());
            m_interPacketTimer.Tick += OnInterPacketTimerDue;

            m_interTransactionTimer = new DispatcherTimer();
            m_interTransactionTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getInterTransactionTimeoutInMs());
            m_interTransactionTimer.Tick += OnInterTransactionTimerDue;

            m_updateCount = 0;

            m_audioDevice.startRecording(m_configuration.getInputSampleRateInHz());

            m_isOpened = true;

            if (this.DeviceEventStateChange != null)
            {
                this.DeviceEventStateChange(this, MTServiceState.MTStateReadyForDevice);
            }

            // Arms the transaction timer at once, so an open reader that receives no complete
            // transaction reports a timeout.
            startTransactionTimeout();

            return true;
        }

        /// <summary>
        /// Cancels the timers before dropping them, stops recording then playback and raises the
        /// not-ready state; does nothing when not open. The audio device object is kept.
        /// </summary>
        public void closeDevice()
        {
            if (!m_isOpened)
                return;

            cancelTransmissionTimeouts();
            m_intraPacketTimer = null;
            m_interPacketTimer = null;
            m_interTransactionTimer = null;

            m_audioDevice.stopRecording();
            m_audioDevice.stopPlayback();

            m_isOpened = false;

            if (this.DeviceEventStateChange != null)
            {
                this.DeviceEventStateChange(this, MTServiceState.MTStateNotReadyForDevice);
            }
        }

        /// <summary>
        /// Resets the receive index and all command state but leaves rxData contents and the rest
        /// of the receive state alone.
        /// </summary>
        public void clearBuffers()
        {
            rxDataIndex = 0;
            m_command = "";
            m_commandBuffer = null;
            m_commandBufferSize = 0;
            m_commandIndex = 0;
        }

        /// <summary>
        /// Chooses the encoding from the configured output logic, falling back to non-inverted for
        /// any other value. command must be non-null hex, and openDevice must have succeeded first
        /// because playback setup goes through m_audioDevice.
        /// </summary>
        public void sendCommandToDevice(String command)
        {
            m_command = command;

            if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED)
            {
                composeMessage(false);
            }
            else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.INVERTED)
            {
                composeMessage(true);
            }
            else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED)
            {
                composeNonInvertedAndInvertedMessage();
            }
            else
            {
                composeMessage(false); // default
            }
        }

        /// <summary>
        /// Passes the string to the configuration; settings openDevice copies, such as timer
        /// intervals and the swap flags, take effect only on the next open, while values the
        /// receive path reads per sample apply at once.
        /// </summary>
        public void setConfigurationParams(String configParams)
        {
            if (m_configuration != null)
            {
                m_configuration.setConfigurationParams(configParams);
            }
        }

        /// <summary>
        /// Returns the configuration's string form, or an empty string when there is no
        /// configuration.
        /// </summary>
        public String getConfigurationParams()
        {
            String configParams = "";

            if (m_configuration != null)
            {
                configParams = m_configuration.getConfigurationParams();
            }
            return configParams;
        }
    }
}
