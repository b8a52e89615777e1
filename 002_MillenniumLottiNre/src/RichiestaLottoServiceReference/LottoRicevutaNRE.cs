using System.Xml.Serialization;

namespace Millennium.LottiNre.RichiestaLottoServiceReference
{
    public partial class LottoRicevutaNRE {
        private string codRegioneField;
        private string codRagLottoField;
        private string identificativoLottoField;
        private string codLottoField;
        private string cFMedicoField;
        /// <summary>
        /// Outcome code and text from the service; the manager reads only the region, grouping,
        /// type and batch code fields when storing a batch.
        /// </summary>
        private string codEsitoField;
        private string esitoField;

        public string CodRegione {
            get {
                return this.codRegioneField;
            }
            set {
                this.codRegioneField = value;
            }
        }
        
        public string CodRagLotto {
            get {
                return this.codRagLottoField;
            }
            set {
                this.codRagLottoField = value;
            }
        }
        
        public string IdentificativoLotto {
            get {
                return this.identificativoLottoField;
            }
            set {
                this.identificativoLottoField = value;
            }
        }
        
        public string CodLotto {
            get {
                return this.codLottoField;
            }
            set {
                this.codLottoField = value;
            }
        }
        
        public string CFMedico {
            get {
                return this.cFMedicoField;
            }
            set {
                this.cFMedicoField = value;
            }
        }
        
        public string CodEsito {
            get {
                return this.codEsitoField;
            }
            set {
                this.codEsitoField = value;
            }
        }
        
        public string Esito {
            get {
                return this.esitoField;
            }
            set {
                this.esitoField = value;
            }
        }
    }
}
