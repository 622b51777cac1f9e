/*
 * Carries the per-connection KesServerSocket that AcceptCallback creates for each accepted client
 * when raising AcceptEvent.
 */
using System;

namespace Welnemex
{
    namespace KesSocket
    {
        public class AcceptEventArgs : EventArgs
        {
            public AcceptEventArgs(KesServerSocket socket)
            {
                KSocket = socket;
            }

            public KesServerSocket KSocket { get; private set; }
        }
    }
}
