// Stand-in for the host's contract of a notification receiver (Millennium.PDS.Contract).
namespace Millennium.PDS.Contract
{
    public interface IPdsNotification
    {
        string Notification(string evento, string datiXml, string custom);
    }
}
