using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FENLAFEN;
using FENLAFEN.Audio;
using MTDevice;
using Xunit;

// The stand-in reader reads CARD_SWIPE_FILE from the environment, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AudioReaderTests : IDisposable
{
    readonly AudioReader m_reader = new AudioReader();
    readonly BlockingCollection<string> m_events = new BlockingCollection<string>();

    public AudioReaderTests()
    {
        m_reader.DeviceEventDataStart += (sender, e) => m_events.Add("start");
        m_reader.DeviceEventDataChange += (sender, data) => m_events.Add(Convert.ToHexString(data));
        m_reader.DeviceEventDataError += (sender, error) => m_events.Add(error.ToString());
    }

    public void Dispose()
    {
        m_reader.closeDevice();
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", null);
    }

    string nextEvent()
    {
        string name;
        Assert.True(m_events.TryTake(out name, 5000), "no event");
        return name;
    }

    [Theory]
    [InlineData("")]
    [InlineData("COMMAND_OUTPUT_LOGIC=1")]
    public void CommandComesBackFromTheReader(string configParams)
    {
        m_reader.setConfigurationParams(configParams);
        Assert.True(m_reader.openDevice());
        m_reader.sendCommandToDevice("C10206C20503840900");
        Assert.Equal("start", nextEvent());
        Assert.Equal("C10206C20503840900", nextEvent());
    }

    [Fact]
    public void CardOfSeveralPacketsArrivesWhole()
    {
        string card = Path.Combine(AppContext.BaseDirectory, "card.txt");
        byte[] expected = File.ReadAllLines(card).SelectMany(line =>
            new[] { Convert.ToByte(line.Substring(0, 2), 16), (byte)(line.Length - 3) }.Concat(Encoding.ASCII.GetBytes(line.Substring(3)))).ToArray();
        Assert.True(expected.Length > 100);
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", card);
        m_reader.openDevice();
        Assert.Equal("start", nextEvent());
        Assert.Equal(Convert.ToHexString(expected), nextEvent());
        Assert.False(m_events.TryTake(out _, 300));
    }

    // Plays the packet's audio into the reader as the sound card would, on the test's thread.
    void receive(byte[] packet)
    {
        short[] samples = AudioDevice.toSamples(packet);
        byte[] pcm = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
        typeof(AudioReader).GetMethod("processRecordedData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(m_reader, new object[] { pcm, pcm.Length, 1 });
    }

    [Theory]
    [InlineData(0, 0x03, MTCardDataError.MTCardDataChecksumError)]
    [InlineData(1, 0x00, MTCardDataError.MTCardDataPacketNumberSequenceError)]
    public void BadPacketRaisesDataError(int packetNumber, byte dataFlip, MTCardDataError error)
    {
        m_reader.openDevice();
        byte[] packet = AudioDevice.buildPacket(0x99, packetNumber, new byte[] { 0x12, 0x34 });
        packet[10] ^= dataFlip;
        receive(packet);
        Assert.Equal("start", nextEvent());
        Assert.Equal(error.ToString(), nextEvent());
    }

    [Fact]
    public void PacketCutShortTimesOut()
    {
        m_reader.setConfigurationParams("INTRA_PACKET_TIMEOUT_MS=100");
        m_reader.openDevice();
        receive(AudioDevice.buildPacket(0x99, 0, new byte[] { 0x12, 0x34 }).Take(12).ToArray());
        Assert.Equal("start", nextEvent());
        Assert.Equal(MTCardDataError.MTCardDataIntraPacketTimeoutError.ToString(), nextEvent());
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
        config.setConfigurationParams(parameters.ToLower().Replace(",", " , "));
        Assert.Equal(parameters, config.getConfigurationParams());
    }

    [Theory]
    [InlineData(32000, 4.352f, 2.176f, 18, 26, 15f)]
    [InlineData(96000, 13.061f, 6.531f, 55, 77, 45.714f)]
    public void DerivedFieldsFollowTheSampleRate(int sampleRateInHz, float samplesPerBit, float halfBitLimit, int lowerSync, int upperSync, float upper3Bit)
    {
        AudioReaderConfiguration config = AudioReaderConfiguration.getDefaultConfiguration();
        config.setInputSampleRateInHz(sampleRateInHz);
        config.setOutputSampleRateInHz(sampleRateInHz);
        Assert.Equal(samplesPerBit, config.getSamplesPerBit(), 3);
        Assert.Equal(samplesPerBit, config.getOutputSamplesPerBit(), 3);
        Assert.Equal(halfBitLimit, config.getHalfBitLimit(), 3);
        Assert.Equal(halfBitLimit, config.getLower3BitLimit(), 3);
        Assert.Equal(upper3Bit, config.getUpper3BitLimit(), 3);
        Assert.Equal(lowerSync, config.getLowerSyncSampleLimit());
        Assert.Equal(upperSync, config.getUpperSyncSampleLimit());
    }
}
