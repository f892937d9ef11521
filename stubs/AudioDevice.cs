// Stand-in for the sound card, with the card reader plugged into its headset jack. The looped
// playback (the carrier tone) powers the reader; a powered reader reads each command played to it
// and answers with the command's bytes, and when recording starts it swipes the card in the file
// that CARD_SWIPE_FILE names, if any (one "TT=text" field a line, TT the tag in hex). What the
// reader sends reaches the callback as 16-bit mono PCM on the stand-in's own thread, in the
// reader's packets: 10-bit frames (start bit 0, 8 bits LSB first, stop bit 1) at 6 samples a bit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MTDevice
{
    internal class AudioBufferCapturedEventArgs
    {
        public byte[] Buffer;
        public int BytesRecorded;
        public int NumberOfChannels;
    }

    internal class AudioDevice
    {
        const int SAMPLE_RATE_IN_HZ = 44100;
        const int SAMPLES_PER_BIT = 6;
        const int FRAME_BITS = 10;
        const int BUFFER_SAMPLES = 1024;
        const int MAX_PACKET_DATA_LENGTH = 100;
        const int SWIPE_DELAY_IN_MS = 200;
        const byte PACKET_ID_STANDARD = 0x69;
        const byte PACKET_ID_LAST = 0x99;

        readonly Action<AudioBufferCapturedEventArgs> m_bufferCaptured;
        readonly BlockingCollection<short[]> m_transmissions = new BlockingCollection<short[]>();
        byte[] m_loopedPlayback;
        volatile bool m_powered;
        volatile bool m_recording;

        public AudioDevice(Action<AudioBufferCapturedEventArgs> bufferCaptured)
        {
            m_bufferCaptured = bufferCaptured;
        }

        public static bool isPlaybackFormatSupported(int sampleRateInHz)
        {
            return sampleRateInHz == SAMPLE_RATE_IN_HZ;
        }

        public static bool isRecordingFormatSupported(int sampleRateInHz)
        {
            return sampleRateInHz == SAMPLE_RATE_IN_HZ;
        }

        public void setupLoopedPlayback(byte[] pcm)
        {
            m_loopedPlayback = pcm;
        }

        public void startPlayback()
        {
            m_powered = m_loopedPlayback != null && m_loopedPlayback.Length > 0;
        }

        public void stopPlayback()
        {
            m_powered = false;
        }

        public void setupPlayback(byte[] pcm, bool left)
        {
            byte[] command = readPacketData(pcm);
            if (command != null)
            {
                send(command);
            }
        }

        public void startRecording(int sampleRateInHz)
        {
            m_recording = true;
            string cardFile = Environment.GetEnvironmentVariable("CARD_SWIPE_FILE");
            new Thread(() =>
            {
                if (File.Exists(cardFile))
                {
                    Thread.Sleep(SWIPE_DELAY_IN_MS);
                    send(readCard(cardFile));
                }
                while (m_recording)
                {
                    short[] samples;
                    if (m_transmissions.TryTake(out samples, 50))
                    {
                        record(samples);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void stopRecording()
        {
            m_recording = false;
        }

        private void record(short[] samples)
        {
            for (int start = 0; start < samples.Length && m_recording; start += BUFFER_SAMPLES)
            {
                int count = Math.Min(BUFFER_SAMPLES, samples.Length - start);
                byte[] buffer = new byte[count * 2];
                Buffer.BlockCopy(samples, start * 2, buffer, 0, buffer.Length);
                m_bufferCaptured(new AudioBufferCapturedEventArgs { Buffer = buffer, BytesRecorded = buffer.Length, NumberOfChannels = 1 });
            }
        }

        private static byte[] readCard(string cardFile)
        {
            List<byte> card = new List<byte>();
            foreach (string line in File.ReadAllLines(cardFile).Where(line => line.Contains("=")))
            {
                byte[] text = System.Text.Encoding.ASCII.GetBytes(line.Substring(line.IndexOf('=') + 1));
                card.Add(Convert.ToByte(line.Substring(0, line.IndexOf('=')), 16));
                card.Add((byte)text.Length);
                card.AddRange(text);
            }
            return card.ToArray();
        }

        /// <summary>
        /// Reads the data of the packet played in pcm, in either polarity; null where it holds none.
        /// </summary>
        private static byte[] readPacketData(byte[] pcm)
        {
            short[] samples = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length * 2);
            foreach (int polarity in new[] { 1, -1 })
            {
                List<byte> message = new List<byte>();
                for (int start = 0; start + FRAME_BITS * SAMPLES_PER_BIT <= samples.Length; start += FRAME_BITS * SAMPLES_PER_BIT)
                {
                    int frame = 0;
                    for (int bit = 0; bit < FRAME_BITS; bit++)
                    {
                        if (samples[start + bit * SAMPLES_PER_BIT + SAMPLES_PER_BIT / 2] * polarity > 0)
                        {
                            frame |= 1 << bit;
                        }
                    }
                    if ((frame & 0x201) != 0x200)
                    {
                        break;
                    }
                    message.Add((byte)(frame >> 1));
                }

                // sync 0xF0 0xF0, the ID, then the packet number and length nibbles
                int index = 0;
                while (index + 1 < message.Count && (message[index] != 0xF0 || message[index + 1] != 0xF0))
                {
                    index++;
                }
                index += 6;
                if (index > message.Count)
                {
                    continue;
                }
                int length = decodeManchester(message[index - 2]) + 16 * decodeManchester(message[index - 1]);
                if (length < 1 || index + (length - 1) * 2 > message.Count)
                {
                    continue;
                }
                byte[] data = new byte[length - 1];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(decodeManchester(message[index + i * 2]) + 16 * decodeManchester(message[index + i * 2 + 1]));
                }
                return data;
            }
            return null;
        }

        /// <summary>
        /// Sends data in packets of at most MAX_PACKET_DATA_LENGTH bytes, while the reader is powered.
        /// </summary>
        private void send(byte[] data)
        {
            if (!m_powered)
            {
                return;
            }
            List<byte> message = new List<byte>();
            int packetCount = Math.Max(1, (data.Length + MAX_PACKET_DATA_LENGTH - 1) / MAX_PACKET_DATA_LENGTH);
            for (int number = 0; number < packetCount; number++)
            {
                byte id = number == packetCount - 1 ? PACKET_ID_LAST : PACKET_ID_STANDARD;
                message.AddRange(buildPacket(id, number, data.Skip(number * MAX_PACKET_DATA_LENGTH).Take(MAX_PACKET_DATA_LENGTH).ToArray()));
            }
            m_transmissions.Add(toSamples(message.ToArray()));
        }

        internal static byte[] buildPacket(byte id, int number, byte[] data)
        {
            byte length = (byte)(data.Length + 1);
            byte checksum = (byte)(id + (number & 0x0F) + length + data.Sum(b => b));
            List<byte> packet = new List<byte> { 0x55, 0x55, 0x55, 0x55, 0xF0, 0xF0, id, encodeManchester(number) };
            foreach (byte value in new[] { length }.Concat(data).Append((byte)-checksum))
            {
                packet.Add(encodeManchester(value));
                packet.Add(encodeManchester(value >> 4));
            }
            packet.Add(0xF0);
            packet.Add(0xF0);
            return packet.ToArray();
        }

        internal static short[] toSamples(byte[] message)
        {
            short[] samples = new short[message.Length * FRAME_BITS * SAMPLES_PER_BIT];
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = (message[i / (FRAME_BITS * SAMPLES_PER_BIT)] << 1) | 0x200;
                samples[i] = ((frame >> (i / SAMPLES_PER_BIT % FRAME_BITS)) & 1) == 1 ? short.MaxValue : short.MinValue;
            }
            return samples;
        }

        // a nibble's bit n is the pair of bits 2n, 2n+1: 01 for 0, 10 for 1
        private static byte encodeManchester(int nibble)
        {
            int code = 0;
            for (int bit = 0; bit < 4; bit++)
            {
                code |= (((nibble >> bit) & 1) == 1 ? 2 : 1) << (bit * 2);
            }
            return (byte)code;
        }

        private static int decodeManchester(byte code)
        {
            int nibble = 0;
            for (int bit = 0; bit < 4; bit++)
            {
                nibble |= ((code >> (bit * 2 + 1)) & 1) << bit;
            }
            return nibble;
        }
    }
}
