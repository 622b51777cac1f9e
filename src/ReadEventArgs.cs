/*
 * Carries the Windows-1252 decoded text of one complete received frame to ReadEvent subscribers.
 */
using System;

namespace Welnemex
{
    namespace KesSocket
    {  
        public class ReadEventArgs : EventArgs
        {
            public ReadEventArgs(string message)
            {
                Message = message;
            }
            
            public string Message { get; private set; }        
        } 
    }
}
