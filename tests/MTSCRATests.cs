using System;
using System.Collections.Concurrent;
using System.IO;
using FENLAFEN;
using MTPCL;
using Xunit;

public class MTSCRATests : IDisposable
{
    readonly MTSCRA m_scra = new MTSCRA();
    readonly BlockingCollection<string> m_events = new BlockingCollection<string>();

    public MTSCRATests()
    {
        m_scra.OnDeviceList += (sender, type, list) => m_events.Add(type + ":" + list.Count);
        m_scra.OnDeviceConnectionStateChanged += (sender, state) => m_events.Add(state.ToString());
        m_scra.OnCardDataState += (sender, state) => m_events.Add(state.ToString());
        m_scra.OnDataReceived += (sender, cardData) => m_events.Add("card");
        m_scra.OnDeviceResponse += (sender, data) => m_events.Add(data);
    }

    public void Dispose()
    {
        m_scra.closeDevice();
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", null);
    }

    void expectEvents(params string[] names)
    {
        foreach (string name in names)
        {
            string next;
            Assert.True(m_events.TryTake(out next, 5000), "no " + name);
            Assert.Equal(name, next);
        }
    }

    void swipe(params string[] fields)
    {
        string cardFile = Path.GetTempFileName();
        File.WriteAllLines(cardFile, fields);
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", cardFile);
        m_scra.setConnectionType(MTConnectionType.Headset);
        m_scra.openDevice();
        expectEvents("Connecting", "Connected", "DataNotReady", "DataReady", "card");
        File.Delete(cardFile);
    }

    [Fact]
    public void LackingFieldsAreEmpty()
    {
        swipe("1B=12", "19=0001");
        Assert.Equal(2, m_scra.getDataFieldCount());
        Assert.Equal(12, m_scra.getSwipeCount());
        Assert.Equal("0001", m_scra.getTrackDecodeStatus());
        Assert.Equal(-1, m_scra.getBatteryLevel());
        Assert.Equal("", m_scra.getTrack1());
        Assert.Equal("", m_scra.getCardIIN());
        Assert.Equal(0, m_scra.getCardPANLength());
    }

    [Theory]
    [InlineData(";550000******0004=2703201?", "550000", "0004", 16, "2703", "201")]
    [InlineData("", "411111", "1111", 16, "2812", "101")]
    public void CardFieldsComeFromTrack2ElseTrack1(string track2, string iin, string last4, int panLength, string expDate, string serviceCode)
    {
        swipe("04=%B411111******1111^DOE/JOHN^2812101000?", "05=" + track2);
        Assert.Equal("%B411111******1111^DOE/JOHN^2812101000?" + track2, m_scra.getMaskedTracks());
        Assert.Equal("DOE/JOHN", m_scra.getCardName());
        Assert.Equal(iin, m_scra.getCardIIN());
        Assert.Equal(last4, m_scra.getCardLast4());
        Assert.Equal(panLength, m_scra.getCardPANLength());
        Assert.Equal(expDate, m_scra.getCardExpDate());
        Assert.Equal(serviceCode, m_scra.getCardServiceCode());
    }

    [Fact]
    public void ConnectionStatesOnOpenAndClose()
    {
        m_scra.setConnectionType(MTConnectionType.BLE);
        m_scra.openDevice();
        expectEvents("Disconnected");
        m_scra.setConnectionType(MTConnectionType.Headset);
        m_scra.openDevice();
        expectEvents("Connecting", "Connected");
        m_scra.closeDevice();
        expectEvents("Disconnecting", "Disconnected");
    }

    [Fact]
    public void AnswerToACommandIsAResponse()
    {
        m_scra.setConnectionType(MTConnectionType.Headset);
        m_scra.openDevice();
        m_scra.sendCommandToDevice("C10206C20503840900");
        expectEvents("Connecting", "Connected", "DataNotReady", "C10206C20503840900");
        Assert.Equal(0, m_scra.getDataFieldCount());
    }

    [Fact]
    public void DeviceListHoldsOnlyTheHeadset()
    {
        m_scra.requestDeviceList(MTConnectionType.Headset);
        m_scra.requestDeviceList(MTConnectionType.BLE);
        expectEvents("Headset:1", "BLE:0");
    }
}
