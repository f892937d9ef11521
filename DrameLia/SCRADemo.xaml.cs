/*
 * Drives a card-reader demo page. The constructor creates a DrameLiaShared object, prints its SDK
 * info and subscribes to its connection, card-data and device-response events, whose handlers
 * write text into StatusBlock. Connecting goes through connect, which for the headset type shows a
 * confirmation dialog: OK opens the device and Cancel restores the idle buttons. The Connect,
 * Disconnect and Send Command buttons follow the reported connection state, and suspension or
 * leaving the page closes the device. Output goes through the UI dispatcher so that updates from
 * event handlers reach the controls on the UI thread.
 */
namespace DrameLia
{
    using System;
    using System.Linq;
    using System.Text;
    using Windows.Storage.Streams;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Navigation;
    using Windows.UI.Popups;

    using FENLAFEN;

    /// <summary>
    /// A page that connects to a card reader, sends commands to it and shows the card data it reports.
    /// </summary>
    public sealed partial class SCRADemo : DrameLia.Common.LayoutAwarePage
    {
        /// <summary>
        /// Hex command strings passed unchanged to sendCommandToDevice; SendCommandButton_Click
        /// picks one by connection type.
        /// </summary>
        static string SCRA_DEVICE_COMMAND_STRING_AUDIO_DISCOVERY = @"C10206C20503840900";
        static string SCRA_DEVICE_COMMAND_STRING_BLE_GET_BATTERY_LEVEL = @"460401000005";

        MainPage rootPage;
        DrameLiaShared m_sharedDemo;

        public SCRADemo()
        {
            this.rootPage = MainPage.Current;
            this.m_sharedDemo = null;

            this.InitializeComponent();
            Application.Current.Suspending += new SuspendingEventHandler(this.OnSuspending);

            // The shared object is built after InitializeComponent, so the version lines written
            // next land in an existing StatusBlock.
            m_sharedDemo = new DrameLiaShared();
            sendToDisplay(@"[Version Info]");
            sendToDisplay(m_sharedDemo.getSDKInfo());

            // Each handler attached here reports to the page through sendToDisplay or ClearOutput.
            m_sharedDemo.ConnectionStateChanged += ConnectionStateChanged;
            m_sharedDemo.CardDataStateChanged += CardDataStateChanged;
            m_sharedDemo.CardDataReceived += CardDataReceived;
            m_sharedDemo.DeviceResponseReceived += DeviceResponseReceived;
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        protected void OnSuspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            sendToDisplay(@"[Application Suspending]");

            // Closes the reader on suspend so that no session stays open if the app is then
            // terminated.
            this.disconnect();
        }

        private async void ConnectionStateChanged(object sender, MTConnectionState state)
        {
            sendToDisplay(@"State: " + state);

            // Button changes go through the dispatcher because this handler may be raised off the
            // UI thread. A state outside the four listed cases leaves the buttons as they are.
            await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
            () =>
            {
                switch (state)
                {
                    case MTConnectionState.Disconnected:
                        ConnectButton.IsEnabled = true;
                        DisconnectButton.IsEnabled = false;
                        SendCommandButton.IsEnabled = false;
                        break;
                    // While connecting, Disconnect stays enabled so an attempt can be abandoned,
                    // but commands wait for Connected.
                    case MTConnectionState.Connecting:
                        ConnectButton.IsEnabled = false;
                        DisconnectButton.IsEnabled = true;
                        SendCommandButton.IsEnabled = false;
                        break;
                    case MTConnectionState.Connected:
                        ConnectButton.IsEnabled = false;
                        DisconnectButton.IsEnabled = true;
                        SendCommandButton.IsEnabled = true;
                        break;
                    case MTConnectionState.Disconnecting:
                        ConnectButton.IsEnabled = false;
                        DisconnectButton.IsEnabled = true;
                        SendCommandButton.IsEnabled = false;
                        break;
                }
            });
        }

        /// <summary>
        /// Only writes a status marker, relying on sendToDisplay for the thread switch. Any other
        /// state value is ignored.
        /// </summary>
        private void CardDataStateChanged(object sender, MTCardDataState state)
        {
            switch (state)
            {
                case MTCardDataState.DataError:
                    sendToDisplay(@"[Data Error]");
                    break;
                case MTCardDataState.DataNotReady:
                    sendToDisplay(@"[Data Not Ready]");
                    break;
                case MTCardDataState.DataReady:
                    sendToDisplay(@"[Data Ready]");
                    break;
            }
        }

        private void CardDataReceived(object sender, IMTCardData cardData)
        {
            // Clears earlier output so each read shows just the latest card. The card text comes
            // from getCardInfo on the shared object rather than from the cardData argument.
            ClearOutput();

            sendToDisplay(@"[Card Data]");

            sendToDisplay(m_sharedDemo.getCardInfo());       
        }

        private void DeviceResponseReceived(object sender, String data)
        {
            sendToDisplay(@"[Device Response]");

            sendToDisplay(data);
        }

        private async void ClearOutput()
        {
            await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
            () =>
            {
                StatusBlock.Text = "";
            });
        }

        /// <summary>
        /// Because this is async void, the caller does not wait, and the text is appended whenever
        /// the dispatcher runs the queued lambda. The message and the newline are added as two
        /// separate Text updates.
        /// </summary>
        private async void sendToDisplay(string message)
        {
            await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
            () =>
            {
                StatusBlock.Text += message;
                StatusBlock.Text += System.Environment.NewLine;
            });
        }

        #region Navigation

        /// <summary>
        /// Invoked when this page is about to be displayed in a Frame.
        /// </summary>
        /// <param name="e">Event data that describes how this page was reached.  The Parameter
        /// property is typically used to configure the page.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Puts the buttons in the idle state, with only Connect enabled.
            ResetTheScenarioState();
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            // each visit makes a new page, so this one lets go of the app and closes its reader
            Application.Current.Suspending -= this.OnSuspending;
            ResetTheScenarioState();
            this.disconnect();
        }

        #endregion

        /// <summary>
        /// Formats at most the first 20 bytes of a buffer as space-separated two-digit uppercase
        /// hex. A null buffer yields "No data".
        /// </summary>
        private string GetDataString(IBuffer data)
        {
            var ret = new StringBuilder();

            if (data == null)
            {
                ret.Append("No data");
            }
            else
            {
                // Limit how much we are reading into the buffer just in case they send us a large buffer
                uint length = Math.Min(data.Length, 20);
                DataReader dataReader = DataReader.FromBuffer(data);
                byte[] readData = new byte[length];

                // ReadBytes fills exactly length bytes, which the Min above keeps within the
                // buffer.
                dataReader.ReadBytes(readData);
                for (uint i = 0; i < length; i++)
                {
                    ret.AppendFormat("{0:X2} ", readData[i]);
                }

                // For example, a 32-byte buffer gives 20 hex groups followed by "...", while a
                // 5-byte buffer gives five groups and no ellipsis.
                if (length < data.Length)
                {
                    ret.Append("...");
                }
            }

            return ret.ToString();
        }

        private string GetDataLabelString(IBuffer data, uint scanDataType)
        {
            string ret = null;

            if (data == null)
            {
                ret = "No data";
            }
            else
            {
            }

            return ret;
        }

        /// <summary>
        /// Resets the scenario's UI and state
        /// </summary>
        private void ResetTheScenarioState()
        {
            SendCommandButton.IsEnabled = false;

            DisconnectButton.IsEnabled = false;

            ConnectButton.IsEnabled = true;
        }

        /// <summary>
        /// Always returns Headset, which decides both the dialog shown in connect and the command
        /// chosen in SendCommandButton_Click.
        /// </summary>
        private MTConnectionType getConnectionType()
        {
            return MTConnectionType.Headset;
        }
        private void ConnectButton_Click(Object sender, RoutedEventArgs e)
        {
            connect();
        }

        private async void connect()
        {
            // The buttons switch to the connected layout before the dialog is shown.
            // ConnectionStateChanged later sets them to match the real state, and Cancel resets
            // them.
            await this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
            () =>
            {
                ConnectButton.IsEnabled = false;
                DisconnectButton.IsEnabled = true;
                SendCommandButton.IsEnabled = true;
            });

            MTConnectionType type = getConnectionType();
            if (type == MTConnectionType.Headset)
            {
                var dialog = new MessageDialog("Please make sure the audio reader is fully plugged into the headset jack and the volume is set to the highest level.");
                dialog.Title = "Connecting Card Reader";
                dialog.Commands.Add(new UICommand("OK", new UICommandInvokedHandler(this.CommandConfirmedHandler)));
                dialog.Commands.Add(new UICommand("Cancel", new UICommandInvokedHandler(this.CommandCancelledHandler)));

                // Index 1 is Cancel, so both Enter and Escape dismiss the dialog without opening
                // the device.
                dialog.DefaultCommandIndex = 1;
                dialog.CancelCommandIndex = 1;
                // The outcome is handled entirely by the two command callbacks, so the result of
                // ShowAsync is not inspected.
                await dialog.ShowAsync();
            }
            else
            {
                this.openDevice();
            }
        }

        private void CommandConfirmedHandler(IUICommand command)
        {
            this.openDevice();
        }

        private void CommandCancelledHandler(IUICommand command)
        {
            ResetTheScenarioState();
        }

        private void openDevice()
        {
            MTConnectionType type = getConnectionType();
            // Open the device with the selected connection type
            m_sharedDemo.openSCRADevice(type);
        }

        private void DisconnectButton_Click(Object sender, RoutedEventArgs e)
        {
            this.disconnect();
        }

        private void SendCommandButton_Click(Object sender, RoutedEventArgs e)
        {
            MTConnectionType type = getConnectionType();

            // cmd stays empty for a type that is neither Headset nor BLE, and that empty string is
            // still displayed and sent.
            string cmd = "";
            if (type == MTConnectionType.Headset)
            {
                cmd = SCRA_DEVICE_COMMAND_STRING_AUDIO_DISCOVERY;
            }
            else if (type == MTConnectionType.BLE )
            {
                cmd = SCRA_DEVICE_COMMAND_STRING_BLE_GET_BATTERY_LEVEL;
            }

            sendToDisplay(@"[Send Command]");
            sendToDisplay(cmd);

            // Any reply arrives later through DeviceResponseReceived rather than as a return
            // value.
            m_sharedDemo.sendCommandToDevice(cmd);
        }

        private void ClearButton_Click(Object sender, RoutedEventArgs e)
        {
            ClearOutput();
        }

        /// <summary>
        /// Disconnect from the card reader.
        /// </summary>
        private void disconnect()
        {
            sendToDisplay(@"Disconnect Device");

            // The buttons are set directly rather than through the dispatcher, so callers need to
            // be on the UI thread.
            ConnectButton.IsEnabled = true;
            DisconnectButton.IsEnabled = false;
            SendCommandButton.IsEnabled = false;

            // close all open session
            m_sharedDemo.closeSCRADevice();
        }

        private void scanDevices(MTConnectionType connectionType)
        {
            // Asks the shared object for devices of the given type, and does nothing if
            // m_sharedDemo is null.
            if (m_sharedDemo != null)
            {
                m_sharedDemo.requestDeviceList(connectionType);
            }
        }
    }
}
