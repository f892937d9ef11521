using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Popups;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using FENLAFEN;


namespace DrameLia
{
    public sealed partial class MainPage : Page
    {
        private DrameLiaShared m_sharedDemo = null;
        private static string SCRA_DEVICE_COMMAND_STRING_AUDIO_DISCOVERY = "C10206C20503840900";
        private static string SCRA_DEVICE_COMMAND_STRING_BLE_GET_BATTERY_LEVEL = "460401000005";

        private List<MTDeviceInformation> m_deviceInfoList;        

        public static MainPage Current;

        public MainPage()
        {            
            this.InitializeComponent();
            Current = this;

            //This keeps the data in cache when navigation occurs between pages.
            this.NavigationCacheMode = NavigationCacheMode.Required;

            //Use Current to refer to the running Application object.
            Application.Current.Suspending += new SuspendingEventHandler(OnSuspending);

            //Create an instance from the DrameLiaShared class..This class contains instances of
            //all device types and also subscribes to the device events.
            m_sharedDemo = new DrameLiaShared();

            //Display SDK version Info on application screen.
            sendToDisplay("[Version Info]");
            sendToDisplay(m_sharedDemo.getSDKInfo());

            //Subscribe to the connection state change events.
            m_sharedDemo.ConnectionStateChanged += new DrameLiaShared.ConnectionStateHandler(ConnectionStateChanged);

            //Subscribe to the data state change events.
            m_sharedDemo.CardDataStateChanged += new DrameLiaShared.CardDataStateHandler(CardDataStateChanged);

            //Subscribe to the data received events.
            m_sharedDemo.CardDataReceived += new DrameLiaShared.CardDataHandler(CardDataReceived);

            //Subscribe to the device response events
            m_sharedDemo.DeviceResponseReceived += new DrameLiaShared.DeviceResponseHandler(DeviceResponseReceived);


            //Set the initial state of the button controls.
            ConnectButton.IsEnabled = true;
            DisconnectButton.IsEnabled = false;
            SendCommandButton.IsEnabled = false;
            ClearButton.IsEnabled = true;

        }


        protected void OnSuspending(object sender, SuspendingEventArgs e)
        {
            sendToDisplay("[Application Suspending]");

            disconnect();
        }

        private async void ConnectionStateChanged(Object sender, MTConnectionState state)
        {
            //The connection state changed notification may occur outside the UI thread. You need to use the
            //Dispatcher object to access UI objects.
            //
            //You can use CoreWindow.Dispatcher to run code on the same thread that processes the CoreWindow's events. 
            //CoreWindow.Dispatcher.RunAsync calls the specified code and returns immediately, without waiting for the Dispatched
            //code to complete. This method may be called from any thread, including the UI thread.

            sendToDisplay("State: " + state);

            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                        switch(state)
                        {
                            case MTConnectionState.Disconnected:
                            {
                                ConnectButton.IsEnabled = true;
                                DisconnectButton.IsEnabled = false;
                                SendCommandButton.IsEnabled = false;
                            }
                            break;

                            case MTConnectionState.Connecting:
                            {
                                ConnectButton.IsEnabled = false;
                                DisconnectButton.IsEnabled = true;
                                SendCommandButton.IsEnabled = false;
                            }
                            break;

                            case MTConnectionState.Connected:
                            {
                                ConnectButton.IsEnabled = false;
                                DisconnectButton.IsEnabled = true;
                                SendCommandButton.IsEnabled = true;
                            }
                            break;

                            case MTConnectionState.Disconnecting:
                            {
                                ConnectButton.IsEnabled = false;
                                DisconnectButton.IsEnabled = true;
                                SendCommandButton.IsEnabled = false;
                            }
                            break;

                        }
            });
        }


        private void CardDataStateChanged(Object sender, MTCardDataState state)
        {
            switch (state)
            {
                case MTCardDataState.DataError:
                    {
                        sendToDisplay("[Data Error]");
                    }
                    break;
                case MTCardDataState.DataNotReady:
                    {
                        sendToDisplay("[Data Not Ready]");
                    }
                    break;
                case MTCardDataState.DataReady:
                    {
                        sendToDisplay("[Data Ready]");
                    }
                    break;
            }
        }

        private void CardDataReceived(Object sender, IMTCardData cardData)
        {
            ClearOutput();

            sendToDisplay("[Card Data]");

            sendToDisplay(m_sharedDemo.getCardInfo());

        }

        private void DeviceResponseReceived(Object sender, string data)
        {
            sendToDisplay("[Device Response]");

            sendToDisplay(data);

        }

        private async void ClearOutput()
        {
            //The 'Clear' command may occur outside the UI thread. You need to use the
            //Dispatcher object to access UI objects.
            //
            //You can use CoreWindow.Dispatcher to run code on the same thread that processes the CoreWindow's events. 
            //CoreWindow.Dispatcher.RunAsync calls the specified code and returns immediately, without waiting for the Dispatched
            //code to complete. This method may be called from any thread, including the UI thread.

            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                            StatusBlock.Text = "";

            });
        }

        private async void sendToDisplay(String message)
        {
            //The 'Send to Display' command may occur outside the UI thread. You need to use the
            //Dispatcher object to access UI objects.
            //
            //You can use CoreWindow.Dispatcher to run code on the same thread that processes the CoreWindow's events. 
            //CoreWindow.Dispatcher.RunAsync calls the specified code and returns immediately, without waiting for the Dispatched
            //code to complete. This method may be called from any thread, including the UI thread.

            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                            // Output the incoming data to the user.
                            StatusBlock.Text += message;
                            StatusBlock.Text += Environment.NewLine;

                            OutputScroller.UpdateLayout();

            });
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            //Clear the screen.
            ClearOutput();

            //Get the connection type from the UI.
            MTConnectionType connectionType = getConnectionType();

            //Initiate the process to open a device session with the selected device type.
            if (connectionType == MTConnectionType.Headset)
            {
                var dialog = new MessageDialog("Please make sure the audio reader is fully plugged into the headset jack and the volume is set to the highest level.", "Connecting Audio Reader");

                // Add commands and set their callbacks
                dialog.Commands.Add(new UICommand("OK"));

                // Show the message dialog
                await dialog.ShowAsync();
            }

            m_sharedDemo.openSCRADevice(connectionType);
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            disconnect();
        }

        private void disconnect()
        {
            //Call the the closeSCRADevice() method to switch the application to a Ready- Not Connected state .
            if (m_sharedDemo != null)
            {
                m_sharedDemo.closeSCRADevice();
            }
        }

        private MTConnectionType getConnectionType()
        {
            return MTConnectionType.Headset;
        }

        private void SendCommandButton_Click(object sender, RoutedEventArgs e)
        {
            MTConnectionType connectionType = getConnectionType();

            String commandToSend = "";

            if (connectionType == MTConnectionType.Headset)
            {
                commandToSend = SCRA_DEVICE_COMMAND_STRING_AUDIO_DISCOVERY;
            }
            else if (connectionType == MTConnectionType.BLE)
            {
                commandToSend = SCRA_DEVICE_COMMAND_STRING_BLE_GET_BATTERY_LEVEL;

            }

            sendToDisplay("[Sending Command]");
            sendToDisplay(commandToSend);

            m_sharedDemo.sendCommandToDevice(commandToSend);
        }

		private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearOutput();
        }

        private void SCRADemoButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(SCRADemo));
        }
    }
}
