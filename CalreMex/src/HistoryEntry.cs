/*
 * Carries one HISTORY row in memory. HistoryManager.Find fills each property from the matching
 * column, so DateIns holds the stored insert time. The other properties hold the column text, or
 * an empty string when the column was NULL.
 */
using System;

namespace CalreMex
{
    public class HistoryEntry
    {
        private DateTime m_dateIns;
        private string m_cfMedico;
        private string m_cfPaziente;
        private string m_operazione;
        private string m_request;
        private string m_response;

        public DateTime DateIns
        {
            get { return m_dateIns; }
            set { m_dateIns = value; }
        }

        public string CfMedico
        {
            get { return m_cfMedico; }
            set { m_cfMedico = value; }
        }

        public string CfPaziente
        {
            get { return m_cfPaziente; }
            set { m_cfPaziente = value; }
        }

        /// <summary>
        /// Holds the value that HistoryManager.Write was given as its servizio argument.
        /// </summary>
        public string Operazione
        {
            get { return m_operazione; }
            set { m_operazione = value; }
        }

        public string Request
        {
            get { return m_request; }
            set { m_request = value; }
        }

        public string Response
        {
            get { return m_response; }
            set { m_response = value; }
        }
    }
}
