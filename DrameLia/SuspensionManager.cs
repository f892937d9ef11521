/*
 * RegisterFrame files each frame under a key. RestoreAsync later walks every registered frame and,
 * where the app's local settings hold a value under that key, passes it to the frame's
 * SetNavigationState. A frame registered after RestoreAsync has run is not restored, and any
 * failure comes out wrapped in SuspensionManagerException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace DrameLia
{
    /// <summary>
    /// Restores the navigation state of the registered frames, stored in the app's local settings
    /// under each frame's key.
    /// </summary>
    internal static class SuspensionManager
    {
        private static Dictionary<string, Frame> _registeredFrames = new Dictionary<string, Frame>();

        public static void RegisterFrame(Frame frame, string sessionStateKey)
        {
            // The indexer replaces a frame already filed under the same key instead of throwing.
            _registeredFrames[sessionStateKey] = frame;
        }

        public static Task RestoreAsync()
        {
            try
            {
                foreach (KeyValuePair<string, Frame> registered in _registeredFrames)
                {
                    object navigationState;
                    if (ApplicationData.Current.LocalSettings.Values.TryGetValue(registered.Key, out navigationState))
                    {
                        // A stored value that is not a string throws here, and the catch below
                        // wraps it.
                        registered.Value.SetNavigationState((string)navigationState);
                    }
                }
            }
            catch (Exception e)
            {
                throw new SuspensionManagerException(e);
            }
            // All the work is done before this line, so an error is thrown by the call itself
            // rather than through the returned task.
            return Task.CompletedTask;
        }
    }

    public class SuspensionManagerException : Exception
    {
        public SuspensionManagerException(Exception e)
            : base("SuspensionManager failed", e)
        {
        }
    }
}
