using System;

namespace Millennium.LottiNre
{
    /// <summary>
    /// A failure of the batch operations; Code is one of the LOTTI_ERR_* values of LottiNreManager.
    /// </summary>
    public class LottiNreException : Exception
    {
        public LottiNreException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    /// <summary>
    /// What GetInfoLotto reports: the numbers still left over every batch and the XML report.
    /// </summary>
    public class InfoLotto
    {
        public int Rimaste { get; set; }
        public string Xml { get; set; }
    }
}
