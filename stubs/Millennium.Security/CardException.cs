// Stand-in for the maker's Millennium.Security: the exception for a smart-card or certificate
// failure during a send.
using System;

namespace Millennium.Security
{
    public class CardException : Exception
    {
        public CardException(string message) : base(message)
        {
        }
    }
}
