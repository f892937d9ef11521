/*
 * Tests MTSCRA by optionally writing track lines to a temporary card file, setting a connection
 * type, opening the device, then checking the queued events in order and the parsed card fields.
 * Handlers added in the constructor feed the shared event queue; Dispose closes the device before
 * the base cleanup.
 */
using FENLAFEN;
using MTPCL;
using Xunit;

public class MTSCRATests : ReaderTest
{
    readonly MTSCRA m_scra = new MTSCRA();

    public MTSCRATests()
    {
        // State names are queued as text so tests compare them with "Connecting", "Connected" or
        // "Disconnected".
        m_scra.OnDeviceConnectionStateChanged += (sender, state) => m_events.Add(state.ToString());
        m_scra.OnDataReceived += (sender, cardData) => m_events.Add("card");
    }

    public override void Dispose()
    {
        m_scra.closeDevice();
        base.Dispose();
    }

    [Theory]
    [InlineData(";550000******0004=2703201?", "550000", "0004", 16, "2703", "201")]
    [InlineData("", "411111", "1111", 16, "2812", "101")]
    public void CardFieldsComeFromTrack2ElseTrack1(string track2, string iin, string last4, int panLength, string expDate, string serviceCode)
    {
        swipeCard("04=%B411111******1111^DOE/JOHN^2812101000?", "05=" + track2);
        m_scra.setConnectionType(MTConnectionType.Headset);
        m_scra.openDevice();
        expectEvents("Connecting", "Connected", "card");
        // The masked tracks are track 1 joined directly to track 2.
        Assert.Equal("%B411111******1111^DOE/JOHN^2812101000?" + track2, m_scra.getMaskedTracks());
        Assert.Equal("DOE/JOHN", m_scra.getCardName());
        Assert.Equal(iin, m_scra.getCardIIN());
        Assert.Equal(last4, m_scra.getCardLast4());
        Assert.Equal(panLength, m_scra.getCardPANLength());
        Assert.Equal(expDate, m_scra.getCardExpDate());
        Assert.Equal(serviceCode, m_scra.getCardServiceCode());
    }

    [Fact]
    public void OnlyTheHeadsetConnects()
    {
        m_scra.setConnectionType(MTConnectionType.BLE);
        m_scra.openDevice();
        // BLE yields only "Disconnected".
        expectEvents("Disconnected");
    }
}
