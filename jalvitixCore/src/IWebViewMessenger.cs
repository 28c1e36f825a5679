namespace jalvitix.Core
{
    /// <summary>
    /// The page's message channel. Each host (the WPF window, the Android host) implements it and
    /// delivers what the services send to the web page.
    /// </summary>
    public interface IWebViewMessenger
    {
        void SendToWeb(object message);

        void SendToWeb(string target, object data);
    }
}
