namespace Millennium.LottiNre.NreRichiestaLottoWebReference
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2117.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://lottorichiesta.xsd.nre.mirsac.sanita.finanze.it")]
    public partial class LottoRichiestaNRE {
        
        private string codRegioneField;
        
        private string identificativoLottoField;
        
        private string cFMedicoField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CodRegione {
            get {
                return this.codRegioneField;
            }
            set {
                this.codRegioneField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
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

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2117.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://lottoricevuta.xsd.nre.mirsac.sanita.finanze.it")]
    public partial class LottoRicevutaNRE {
        
        private string codRegioneField;
        
        private string codRagLottoField;
        
        private string identificativoLottoField;
        
        private string codLottoField;
        
        private string cFMedicoField;
        
        private string codEsitoField;
        
        private string esitoField;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CodRegione {
            get {
                return this.codRegioneField;
            }
            set {
                this.codRegioneField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CodRagLotto {
            get {
                return this.codRagLottoField;
            }
            set {
                this.codRagLottoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string IdentificativoLotto {
            get {
                return this.identificativoLottoField;
            }
            set {
                this.identificativoLottoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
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
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CodEsito {
            get {
                return this.codEsitoField;
            }
            set {
                this.codEsitoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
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
