using System;

namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// Custom event parameters
    /// </summary>
    public class DocumentEventArgs : EventArgs
    {
        /// <summary>
        /// Event type
        /// </summary>
        public string EventType;
        /// <summary>
        /// X coordinate
        /// </summary>
        public int X;

        /// <summary>
        /// Y coordinate
        /// </summary>
        public int Y;

        /// <summary>
        /// Event content
        /// </summary>
        public object Contents;
    }
}
