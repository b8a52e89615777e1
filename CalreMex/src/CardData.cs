/*
 * Plain holder that pairs an Id with a Pin as two read-write strings. It has no validation or
 * defaults, so both start null.
 */
namespace CalreMex
{
    public class CardData
    {
        #region Variabili interne

        private string m_id;
        private string m_pin;

        #endregion

        #region Proprietà pubbliche

        public string Id
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public string Pin
        {
            get { return m_pin; }
            set { m_pin = value; }
        }

        #endregion
    }
}
