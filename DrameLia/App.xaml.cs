/*
 * Sets up the app's single window: loading the app's XAML resources at start-up, creating or
 * reusing a root Frame on launch, restoring saved session state only after the app was terminated,
 * and showing MainPage when the frame has no page yet. It also answers XAML type lookups through
 * one provider object that is created on first use and shared by both lookup overloads.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=234227

namespace DrameLia
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed class App : Application, global::Windows.UI.Xaml.Markup.IComponentConnector, global::Windows.UI.Xaml.Markup.IXamlMetadataProvider
    {
		/// <summary>
		/// Guard flag, so that InitializeComponent loads App.xaml and attaches its handlers at most
		/// once per App instance.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 4.0.0.0")]
		private bool _contentLoaded;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
			// Resources from App.xaml are loaded before the Suspending handler is attached and
			// before any launch can navigate to a page that may use them.
			this.InitializeComponent();
            this.Suspending += OnSuspending;
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected async override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // The "as" cast yields null both when the window has no content yet and when its
            // content is not a Frame; either way a new frame is built.
            Frame rootFrame = Window.Current.Content as Frame;

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();

                SuspensionManager.RegisterFrame(rootFrame, "AppFrame");

                // Saved state is restored only after a termination; other previous states, such as
                // NotRunning or ClosedByUser, start with an empty frame.
                if (args.PreviousExecutionState == ApplicationExecutionState.Terminated)
                {
                    // Restore the saved session state only when appropriate
                    try
                    {
                        // Because OnLaunched is async void, any exception other than
                        // SuspensionManagerException escapes from here rather than to a caller.
                        await SuspensionManager.RestoreAsync();
                    }
                    catch (SuspensionManagerException)
                    {
                        //Something went wrong restoring state.
                        //Assume there is no state and continue
                    }
                }
                
                // Place the frame in the current Window
                Window.Current.Content = rootFrame;
            }

            // A frame whose restored navigation stack already shows a page keeps it; only an empty
            // frame is sent to MainPage with the launch arguments.
            if (rootFrame.Content == null)
            {
                // When the navigation stack isn't restored navigate to the first page,
                // configuring the new page by passing required information as a navigation
                // parameter
                if (!rootFrame.Navigate(typeof(MainPage), args.Arguments))
                {
                    // Navigate returns false when the first page cannot be created, and launch
                    // stops here without activating the window.
                    throw new Exception("Failed to create initial page");
                }
            }

            // Ensure the current window is active
            Window.Current.Activate();
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private void OnSuspending(object sender, SuspendingEventArgs e)
		{
            // The deferral is completed right away, so suspension is not held open beyond this
            // handler.
            var deferral = e.SuspendingOperation.GetDeferral();
			
			
			deferral.Complete();
        }


		/// <summary>
		/// Initializes the component.
		/// </summary>
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 4.0.0.0")]
		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;

			_contentLoaded = true;
			global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///App.xaml"), 
				global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
			this.DebugSettings.BindingFailed += (sender, args) => {
				
				System.Diagnostics.Debug.WriteLine(args.Message);
				
			};
			this.UnhandledException += (sender, e) => { if (global::System.Diagnostics.Debugger.IsAttached) global::System.Diagnostics.Debugger.Break(); };
		}
		
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 4.0.0.0")]
		/// <summary>
		/// Connects the specified loose-coded reference to the control instance.
		/// </summary>
		/// <param name="connectionId">Connection identifier.</param>
		/// <param name="target">Connected object instance.</param>
		public void Connect(int connectionId, object target)
		{
			// The connection id and target are ignored; the only effect is to set the load flag,
			// so a later InitializeComponent call returns without loading App.xaml.
			_contentLoaded = true;
		}

		/// <summary>
		/// Created lazily by whichever GetXamlType overload runs first, then reused by both.
		/// </summary>
		private DrameLia_Windows_XamlTypeInfo.XamlTypeInfoProvider _provider;

		public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
		{
			if (_provider == null)
			{
				_provider = new DrameLia_Windows_XamlTypeInfo.XamlTypeInfoProvider();
			}
			return _provider.GetXamlTypeByType(type);
		}

		public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
		{
			if (_provider == null)
			{
				_provider = new DrameLia_Windows_XamlTypeInfo.XamlTypeInfoProvider();
			}
			return _provider.GetXamlTypeByName(fullName);
		}

		public global::Windows.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
		{
			// Returns an empty array on every call, so no XML namespace definitions are reported.
			return new global::Windows.UI.Xaml.Markup.XmlnsDefinition[0];
		}
    }
}
