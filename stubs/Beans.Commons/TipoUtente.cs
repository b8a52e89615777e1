// Stand-in for the host's Beans.Commons: the kinds of user of the practice program.
namespace Beans.Commons
{
    public enum TipoUtente
    {
        Titolare,
        Associato
    }
}
