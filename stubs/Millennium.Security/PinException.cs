// Stand-in for the maker's Millennium.Security: the exception for a wrong or cancelled smart-card
// PIN.
using System;

namespace Millennium.Security
{
    public class PinException : Exception
    {
        public PinException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
