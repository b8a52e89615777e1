// Stand-in for the host's Beans: the logged-in professional and a patient's host ids.
namespace Beans
{
    public class User
    {
        public string CodiceFiscale { get; set; }
    }

    public class IdMwPaziente
    {
        public string IdEsa { get; set; }
    }
}
