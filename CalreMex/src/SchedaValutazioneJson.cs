/*
 * Plain classes shaped after JSON replies: one carries a token inside data, the other an error
 * code and description with untyped data.
 */
using System;

namespace CalreMex
{
    #region JSON Contract

    public class Data
    {
        public String token { get; set; }

        public Data()
        {
        }

    }

    public class TokenSchedaValutazione
    {

        public bool status { get; set; }

        /// <summary>
        /// A plain string here, whereas SchedaTseResponse holds an ErrStatusMessage object.
        /// </summary>
        public String err_status_message { get; set; }

        public Data data { get; set; }

        public TokenSchedaValutazione()
        {
        }

    }

    public class ErrStatusMessage
    {

        public String code { get; set; }

        public String description { get; set; }

        public ErrStatusMessage()
        {
        }

    }

    public class SchedaTseResponse
    {

        public bool status { get; set; }

        public ErrStatusMessage err_status_message { get; set; }

        /// <summary>
        /// Typed as object, so no payload shape is fixed.
        /// </summary>
        public object data { get; set; }

        public SchedaTseResponse()
        {
        }
    }

    #endregion

}
