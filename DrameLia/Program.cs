namespace DrameLia
{
    /// <summary>
    /// The app's start: App holds its generated members itself, so nothing generates a Main for it.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Windows.UI.Xaml.Application.Start((p) => new App());
        }
    }
}
