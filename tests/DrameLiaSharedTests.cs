using DrameLia;
using FENLAFEN;
using Xunit;

// The app's jobs, through DrameLiaShared as its pages use it, with the stand-in reader.
public class DrameLiaSharedTests : ReaderTest
{
    readonly DrameLiaShared m_shared = new DrameLiaShared();

    public DrameLiaSharedTests()
    {
        m_shared.DeviceListReceived += (sender, type, list) => m_events.Add(type + ":" + list.Count);
        m_shared.ConnectionStateChanged += (sender, state) => m_events.Add(state.ToString());
        m_shared.CardDataStateChanged += (sender, state) => m_events.Add(state.ToString());
        m_shared.CardDataReceived += (sender, cardData) => m_events.Add("card");
        m_shared.DeviceResponseReceived += (sender, data) => m_events.Add(data);
    }

    public override void Dispose()
    {
        m_shared.closeSCRADevice();
        base.Dispose();
    }

    void connect()
    {
        m_shared.openSCRADevice(MTConnectionType.Headset);
        expectEvents("Connecting", "Connected");
    }

    [Fact]
    public void VersionInfo()
    {
        // getSDKInfo puts "SDK Version: " in front of MTSCRA's version string.
        Assert.Equal("SDK Version: 1.0.0.1", m_shared.getSDKInfo());
    }

    [Fact]
    public void Connect()
    {
        connect();
        Assert.Equal(MTConnectionState.Connected, m_shared.getConnectionState());
        // A second open while Connected raises no event.
        m_shared.openSCRADevice(MTConnectionType.Headset);
        expectNoEvent();
    }

    [Fact]
    public void Disconnect()
    {
        // Closing before any open raises nothing; otherwise connect would see that event first.
        m_shared.closeSCRADevice();
        connect();
        m_shared.closeSCRADevice();
        expectEvents("Disconnecting", "Disconnected");
        Assert.Equal(MTConnectionState.Disconnected, m_shared.getConnectionState());
    }

    [Fact]
    public void SendDiscoveryCommand()
    {
        connect();
        m_shared.sendCommandToDevice("C10206C20503840900");
        // An answer gets DataNotReady but no DataReady, since MTSCRA passes it on as hex without
        // parsing it.
        expectEvents("DataNotReady", "C10206C20503840900");
        expectNoEvent();
    }

    [Fact]
    public void SwipeCard()
    {
        swipeCardFile(sampleCardFile);
        connect();
        expectEvents("DataNotReady", "DataReady", "card");
        // The PAN, IIN, last four, PAN length, expiry and service code come from the masked track
        // 2, and the name comes from track 1. Data.Field.Count is the number of fields in the
        // file. The decode status 000001 shows up as the three Track statuses 00, 00 and 01.
        Assert.Equal(
            "Tracks.Masked=%B411111******1111^DOE/JOHN^2812101000000000000000?;411111******1111=28121010000000000000?\n" +
            "Track1.Encrypted=9A1F7C0B5E3D2A4C8E6F1B0D9C7A5E3F2B4D6A8C0E1F3B5D7A9C2E4F6B8D0A1C\n" +
            "Track2.Encrypted=5C3E1A7F9B2D4C6E8A0F1D3B5C7E9A2F4B6D8C0E\n" +
            "Track3.Encrypted=\n" +
            "Track1.Masked=%B411111******1111^DOE/JOHN^2812101000000000000000?\n" +
            "Track2.Masked=;411111******1111=28121010000000000000?\n" +
            "Track3.Masked=\n" +
            "MagnePrint.Encrypted=0A5F3C7E9B1D2F4A6C8E0B3D5F7A9C1E2B4D6F8A\n" +
            "MagnePrint.Status=00002000\n" +
            "Session.ID=3F6A9C2E5B8D1F4A\n" +
            "KSN=9010010B0C2A0E000025\n" +
            "Battery.Level=87\n" +
            "Cap.MagnePrint=1\n" +
            "Cap.MagnePrintEncryption=1\n" +
            "Cap.MSR=1\n" +
            "Cap.Tracks=63\n" +
            "Card.Data.CRC=00\n" +
            "Card.Exp.Date=2812\n" +
            "Card.IIN=411111\n" +
            "Card.Last4=1111\n" +
            "Card.Name=DOE/JOHN\n" +
            "Card.PAN.Length=16\n" +
            "Card.Service.Code=101\n" +
            "Card.Status=00\n" +
            "Card.EncodeType=00\n" +
            "Data.Field.Count=20\n" +
            "Encryption.Status=0000\n" +
            "MagTek.Device.Serial=B1C2D3E4F5\n" +
            "TLV.Version=0101\n" +
            "Track.Decode.Status=000001\n" +
            "Track1.Status=00\n" +
            "Track2.Status=00\n" +
            "Track3.Status=01\n" +
            "SDK.Version=1.0.0.1\n",
            m_shared.getCardInfo());
    }

    [Fact]
    public void CardInfoLeavesOutOptionalLines()
    {
        // With no swipe there are no fields, so Data.Field.Count and Swipe.Count are left out and
        // the battery level reads -1.
        string noCard = m_shared.getCardInfo();
        Assert.DoesNotContain("Swipe.Count", noCard);
        Assert.DoesNotContain("Data.Field.Count", noCard);
        Assert.Contains("Battery.Level=-1\n", noCard);

        // Only three fields: a swipe count of 0, Cap.MagnePrint, and a four-character decode
        // status.
        swipeCard("1B=0", "0B=1", "19=0001");
        connect();
        expectEvents("DataNotReady", "DataReady", "card");
        string info = m_shared.getCardInfo();
        Assert.Contains("Swipe.Count=0\n", info);
        Assert.Contains("Data.Field.Count=3\n", info);
        // Track1.Masked and Card.PAN.Length are still listed, as empty and 0. Cap.MSR is left out
        // without its field, and the Track statuses are left out for a four-character decode
        // status.
        Assert.Contains("Track1.Masked=\n", info);
        Assert.Contains("Card.PAN.Length=0\n", info);
        Assert.Contains("Cap.MagnePrint=1\n", info);
        Assert.DoesNotContain("Cap.MSR", info);
        Assert.Contains("Track.Decode.Status=0001\n", info);
        Assert.DoesNotContain("Track1.Status", info);
    }

    [Fact]
    public void DeviceList()
    {
        m_shared.requestDeviceList(MTConnectionType.Headset);
        // BLE gets an empty list, yet the event is still raised.
        m_shared.requestDeviceList(MTConnectionType.BLE);
        expectEvents("Headset:1", "BLE:0");
    }
}
