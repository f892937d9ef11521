using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FENLAFEN;
using FENLAFEN.Audio;
using MTDevice;
using Xunit;

public class AudioReaderTests : ReaderTest
{
    readonly AudioReader m_reader = new AudioReader();

    public AudioReaderTests()
    {
        m_reader.DeviceEventDataStart += (sender, e) => m_events.Add("start");
        // Data is logged as upper-case hex so it can be compared with the expected strings.
        m_reader.DeviceEventDataChange += (sender, data) => m_events.Add(Convert.ToHexString(data));
        m_reader.DeviceEventDataError += (sender, error) => m_events.Add(error.ToString());
    }

    public override void Dispose()
    {
        m_reader.closeDevice();
        base.Dispose();
    }

    // Plays the packet's audio into the reader as the sound card would, on the test's thread; a
    // speedup of 2 plays it at twice the stand-in reader's baud.
    void receive(byte[] packet, int speedup = 1)
    {
        // Keeping only every speedup-th sample shortens each bit. toSamples gives 6 samples a bit,
        // which at 44100 Hz is 7350 baud, so a speedup of 2 leaves 3 samples a bit, which is 14700
        // baud.
        short[] samples = AudioDevice.toSamples(packet).Where((sample, index) => index % speedup == 0).ToArray();
        byte[] pcm = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
        // The method is found by name, so renaming processRecordedData makes GetMethod return null
        // and the call throw. The arguments are the PCM, its byte count and one channel.
        typeof(AudioReader).GetMethod("processRecordedData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(m_reader, new object[] { pcm, pcm.Length, 1 });
    }

    [Theory]
    [InlineData("")]
    [InlineData("COMMAND_OUTPUT_LOGIC=1")]
    public void CommandComesBackFromTheReader(string configParams)
    {
        m_reader.setConfigurationParams(configParams);
        Assert.True(m_reader.openDevice());
        m_reader.sendCommandToDevice("C10206C20503840900");
        expectEvents("start", "C10206C20503840900");
    }

    [Fact]
    public void CardOfSeveralPacketsArrivesWhole()
    {
        byte[] card = File.ReadAllLines(sampleCardFile).SelectMany(line =>
            new[] { Convert.ToByte(line.Substring(0, 2), 16), (byte)(line.Length - 3) }.Concat(Encoding.ASCII.GetBytes(line.Substring(3)))).ToArray();
        Assert.True(card.Length > 100);
        swipeCardFile(sampleCardFile);
        m_reader.openDevice();
        expectEvents("start", Convert.ToHexString(card));
        expectNoEvent();
    }

    [Theory]
    [InlineData(0, 0x03, MTCardDataError.MTCardDataChecksumError)]
    [InlineData(1, 0x00, MTCardDataError.MTCardDataPacketNumberSequenceError)]
    public void BadPacketRaisesDataError(int packetNumber, byte dataFlip, MTCardDataError error)
    {
        m_reader.openDevice();
        byte[] packet = AudioDevice.buildPacket(0x99, packetNumber, new byte[] { 0x12, 0x34 });
        // Byte 10 holds the Manchester code of the first data byte's low nibble. A nibble of 2 is
        // coded 0x59, and 0x59 ^ 0x03 = 0x5A decodes to 3, so the data reads 13 34 and the
        // checksum no longer fits. A flip of 0 leaves the packet whole, and the lone packet
        // numbered 1 then gives the sequence error.
        packet[10] ^= dataFlip;
        receive(packet);
        expectEvents("start", error.ToString());
    }

    [Fact]
    public void PacketAtAnotherReaderBaudArrives()
    {
        m_reader.setConfigurationParams("READER_BAUD=14700");
        m_reader.openDevice();
        receive(AudioDevice.buildPacket(0x99, 0, new byte[] { 0x12, 0x34 }), 2);
        expectEvents("start", "1234");
    }

    [Fact]
    public void PacketCutShortTimesOut()
    {
        m_reader.setConfigurationParams("INTRA_PACKET_TIMEOUT_MS=100");
        m_reader.openDevice();
        // Twelve bytes keep the preamble, sync, ID, number, length and the first data byte. The
        // rest never comes, so the 100 ms limit runs out.
        receive(AudioDevice.buildPacket(0x99, 0, new byte[] { 0x12, 0x34 }).Take(12).ToArray());
        expectEvents("start", MTCardDataError.MTCardDataIntraPacketTimeoutError.ToString());
    }
}

public class AudioReaderConfigurationTests
{
    [Fact]
    public void ParametersReadBackAsSet()
    {
        const string parameters = "INPUT_SAMPLE_RATE_IN_HZ=48000,WAVE_FORM_FREQUENCY_IN_HZ=2000,INCREASING_OUTPUT_IN_MS=100,"
            + "BOOST_USING_EQUALIZER=1,SWAP_LEFT_RIGHT=1,BOTH_LEFT_RIGHT=0,INPUT_WAVE_FORM=0,COMMAND_OUTPUT_LOGIC=1";
        AudioReaderConfiguration config = AudioReaderConfiguration.getDefaultConfiguration();
        // Lower case and spaces around the commas still read back in the form written above.
        config.setConfigurationParams(parameters.ToLower().Replace(",", " , "));
        Assert.Equal(parameters, config.getConfigurationParams());
    }

    [Theory]
    [InlineData(32000, 7350, 4.352f, 2.176f, 18, 26, 15f)]
    [InlineData(96000, 7350, 13.061f, 6.531f, 55, 77, 45.714f)]
    [InlineData(44100, 3675, 12f, 6f, 50, 70, 42f)]
    public void DerivedFieldsFollowTheSampleRateAndBaud(int sampleRateInHz, int readerBaud, float samplesPerBit, float halfBitLimit, int lowerSync, int upperSync, float upper3Bit)
    {
        AudioReaderConfiguration config = AudioReaderConfiguration.getDefaultConfiguration();
        // Input and output rates are equal, so the input and output samples per bit must match.
        config.setInputSampleRateInHz(sampleRateInHz);
        config.setOutputSampleRateInHz(sampleRateInHz);
        config.setConfigurationParams("READER_BAUD=" + readerBaud);
        Assert.Equal(samplesPerBit, config.getSamplesPerBit(), 3);
        Assert.Equal(samplesPerBit, config.getOutputSamplesPerBit(), 3);
        Assert.Equal(halfBitLimit, config.getHalfBitLimit(), 3);
        Assert.Equal(halfBitLimit, config.getLower3BitLimit(), 3);
        Assert.Equal(upper3Bit, config.getUpper3BitLimit(), 3);
        Assert.Equal(lowerSync, config.getLowerSyncSampleLimit());
        Assert.Equal(upperSync, config.getUpperSyncSampleLimit());
    }
}
