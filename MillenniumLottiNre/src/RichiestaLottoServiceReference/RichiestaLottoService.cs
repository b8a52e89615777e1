#pragma warning disable 1591

namespace Millennium.LottiNre.RichiestaLottoServiceReference
{
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2117.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://lottorichiesta.xsd.nre.mirsac.sanita.finanze.it")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LottoRichiestaNRE {
        
        private string codRegioneField;
        
        private string identificativoLottoField;
        
        private string cFMedicoField;
        
        public string CodRegione {
            get {
                return this.codRegioneField;
            }
            set {
                this.codRegioneField = value;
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
        
        public string CFMedico {
            get {
                return this.cFMedicoField;
            }
            set {
                this.cFMedicoField = value;
            }
        }
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2117.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://lottoricevuta.xsd.nre.mirsac.sanita.finanze.it")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LottoRicevutaNRE {
        
        private string codRegioneField;
        
        private string codRagLottoField;
        
        private string identificativoLottoField;
        
        private string codLottoField;
        
        private string cFMedicoField;
        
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

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2053.0")]
    public delegate void richiestaLottoCompletedEventHandler(object sender, richiestaLottoCompletedEventArgs e);
}

namespace Millennium.LottiNre.NreRichiestaLottoWebReference
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2053.0")]
    public delegate void richiestaLottoCompletedEventHandler(object sender, richiestaLottoCompletedEventArgs e);
}

#pragma warning restore 1591
