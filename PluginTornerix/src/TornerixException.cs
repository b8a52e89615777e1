using System;

namespace Plugin_Tornerix
{
    /// <summary>
    /// A failure while building the CDA; code 0 marks an expected data problem.
    /// </summary>
    public class TornerixException : Exception
    {
        public TornerixException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    /// <summary>
    /// One error of the regional service's answer: its code and text.
    /// </summary>
    public class ErroreInvio
    {
        public string Codice { get; set; }
        public string Descrizione { get; set; }
    }
}
