/*
 * Event data carrying one slot string, fixed when the instance is built.
 */
using System;

namespace Sylevik.App
{
    public sealed class ServerDocRowEventArgs : EventArgs
    {
        public ServerDocRowEventArgs(string slot) 
        {
            this.Slot = slot;
        }

        /// <summary>
        /// Stored as passed, including null; only the constructor assigns it.
        /// </summary>
        public string Slot { get; private set; }
    }
}
