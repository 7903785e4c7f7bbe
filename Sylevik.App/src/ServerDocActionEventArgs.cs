using System;
using Sylevik.App.Content;

namespace Sylevik.App
{
    // A button of a server document was pressed; the block says what it does.
    public sealed class ServerDocActionEventArgs : EventArgs
    {
        public ServerDocActionEventArgs(ContentBlock block)
        {
            Block = block;
        }

        public ContentBlock Block { get; private set; }
    }
}
