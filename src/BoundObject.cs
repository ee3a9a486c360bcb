namespace EmbeddedBrowserHost
{
    /// <summary>
    /// Registered for pages as "boundAsync": the page's way to send a message to the parent program.
    /// </summary>
    public class BoundObject
    {
        private CEFBrowserHostFrm myParent;

        public BoundObject(CEFBrowserHostFrm parent)
        {
            myParent = parent;
        }

        public bool SendMessage(string message)
        {
            return myParent.SendMessageToInterop(message);
        }
    }
}
