using System;
using System.Security.Cryptography.X509Certificates;

namespace Millennium.LottiNre
{
    /// <summary>
    /// Every field is a string, numeric ones included, so callers must parse values themselves.
    /// </summary>
    public struct VolumeInfo
    {
        public string volumeName;
        public string serialNumber;
        public string maxComponentLength;
        public string fileSystemName;
        public string fileSystemFlags;
    }
	
	/// <summary>
	/// The obsolete PrendiLottoSAC overload only raises a compile-time warning; new callers should
	/// pass the client certificate and NRC flag.
	/// </summary>
	public interface ILottiNREManager
	{
        /// <summary>
        /// Richiede un LOTTO
        /// </summary>
        /// <param name="url">Url al servizio SAC</param>
        /// <param name="user">User SAC</param>
        /// <param name="pwd">Password SAC</param>
        [Obsolete("Usare PrendiLottoSAC con parametri aggiuntivi SSLClientCertificate e isNRC")]
        void PrendiLottoSAC(string cfMedico, string codRegione, string identificativoLotto, string url, string user, string pwd);

        /// <summary>
        /// Richiede un LOTTO
        /// </summary>
        /// <param name="url">Url al servizio SAC</param>
        /// <param name="user">User SAC</param>
        /// <param name="pwd">Password SAC</param>
        /// <param name="SSLClientCertificate">Certifcato PKCS#12 per mutua autenticazione</param>
        /// <param name="isNRC">Flag per servizio di NRC</param>
        void PrendiLottoSAC(string cfMedico, string codRegione, string identificativoLotto, string url, string user, string pwd,
                            X509Certificate2 SSLClientCertificate, bool isNRC);
		
        /// <summary>
        /// Every operation takes cfMedico, so batches and cached numbers are tracked per doctor.
        /// </summary>
        void AggiungiLotto(string cfMedico, DateTime data, string codRegione, string codRagLotto, string identificativoLotto, string codLotto, int minProtocollo, int maxProtocollo);
        void AggiungiNreToCache(string cfMedico, DateTime data, string nre);
        InfoLotto GetInfoLotto(string cfMedico);
        string DammiNre(string cfMedico);
	}
}
