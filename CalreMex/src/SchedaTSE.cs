/*
 * Holds one record as a flat set of text values and maps it to and from an XML document through
 * XmlSerializer. Each private field backs exactly one public property, and each property carries
 * an XmlElement attribute that fixes its child element name. The serializer therefore reads and
 * writes the record as a single SchedaTSE root with one child element per property. No member
 * validates, converts or links values: every value is a string that starts as null and changes
 * only through a setter or through deserialization. A caller either builds an instance, fills its
 * properties and serializes it, or deserializes a document and reads the properties back.
 */
using System.Xml;
using System.Xml.Serialization;

namespace CalreMex
{
    /// <summary>
    /// XmlRoot names the root SchedaTSE with an empty namespace, so deserialization expects exactly
    /// that root name with no namespace URI. A root with another name, or one in a namespace, makes
    /// Deserialize throw InvalidOperationException instead of returning a partly filled object. The
    /// class declares no constructor, so XmlSerializer creates instances through the public
    /// parameterless constructor the compiler supplies. Adding a constructor with parameters
    /// without also keeping a parameterless one would make building the serializer fail.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("SchedaTSE", Namespace="")]
    public class SchedaTSE
    {
        /// <summary>
        /// Every backing field is a string left at its default of null. The only code here that
        /// touches a field is its matching property, so a field stays null until its setter runs or
        /// the serializer finds the matching element in the input.
        /// </summary>
        private string _cod_fiscale_assistito;
        private string _fam_riferimento;
        private string _fam_riferimento_tel;
        private string _resp_gen;
        private string _cont_osp_terr;
        private string _segnalato_da;
        private string _attivazione_rinnovo;
        private string _tipo;
        private string _situazione_invariata;
        private string _pat_prev;
        private string _pat_conco;
        private string _autonomia;
        private string _mobilita;
        private string _cognitivi;
        private string _comportamento;
        private string _supportosociale;
        private string _frag_fam;
        private string _rischio_infettivo;
        private string _ecg;
        private string _rischio_sang;
        private string _telemetria;
        private string _drenaggio;
        private string _ter_sottocut;
        private string _ossigeno_terapia;
        private string _catetere;
        private string _ventiloterapia;
        private string _trasfusioni;
        private string _tracheotomia;
        private string _dolore;
        private string _alim_assistita;
        private string _sonno_veglia;
        private string _alim_enterale;
        private string _educ_terap;
        private string _alim_parenterale;
        private string _lesioni_cute;
        private string _stomia;
        private string _ulcere12g;
        private string _elim_urinaria;
        private string _ulcere34g;
        private string _prelievi_venosi;
        private string _cure_pall;
        private string _care_giver;
        private string _neurologico;
        private string _ortopedico;
        private string _mantenimento;
        private string _supervisione;
        private string _ass_iadl;
        private string _ass_adl;
        /// <summary>
        /// Like every other field, this one and the next are plain strings with no parsing, and
        /// nothing relates the two values to each other. Any ordering or range rule between them
        /// has to be enforced by whoever sets them.
        /// </summary>
        private string _data_inizio_accessi;
        private string _data_fine_accessi;
        private string _accessi_periodicita;
        private string _medico_segn;
        /// <summary>
        /// _infermiere is separate from the _pai_infermiere_ group further down; no code here fills
        /// one from the other.
        /// </summary>
        private string _infermiere;
        private string _oper_sociosan;
        private string _fisioterapista;
        private string _medico_comunita;
        private string _ass_sociale;
        private string _medico_pal;
        private string _medico_spec;
        private string _rete_nutriz_clinica;
        private string _rete_resp;
        private string _rete_cure_pal;
        private string _ass_farm_dom;
        private string _data_scheda;
        private string _obiettivi_clin_ass;
        private string _obiettivi_altro_testo;
        private string _data_attivazione;
        private string _data_verifica;
        private string _esito_obiettivo;
        private string _data_chiusura;
        private string _motivo_chiusura;
        private string _chiusura_altro_testo;
        /// <summary>
        /// From here the fields come in groups of three that share a prefix and end in _cognome,
        /// _nome and _data. Each member of a group is stored on its own, so an instance can hold
        /// one or two of the three while the rest stay null. The serializer then writes only the
        /// non-null ones.
        /// </summary>
        private string _pai_mmg_pls_cognome;
        private string _pai_mmg_pls_nome;
        private string _pai_mmg_pls_data;
        private string _pai_infermiere_cognome;
        private string _pai_infermiere_nome;
        private string _pai_infermiere_data;
        private string _pai_fisioterapista_cognome;
        private string _pai_fisioterapista_nome;
        private string _pai_fisioterapista_data;
        private string _pai_medico_log_cognome;
        private string _pai_medico_log_nome;
        private string _pai_medico_log_data;
        private string _pai_medico_pal_cognome;
        private string _pai_medico_pal_nome;
        private string _pai_medico_pal_data;
        private string _pai_medico_spec_cognome;
        private string _pai_medico_spec_nome;
        private string _pai_medico_spec_data;
        private string _pai_oper_sociosan_cognome;
        private string _pai_oper_sociosan_nome;
        private string _pai_oper_sociosan_data;
        private string _pai_medico_comunita_cognome;
        private string _pai_medico_comunita_nome;
        private string _pai_medico_comunita_data;
        private string _pai_ass_sociale_cognome;
        private string _pai_ass_sociale_nome;
        private string _pai_ass_sociale_data;
        private string _pai_infspec_cognome;
        private string _pai_infspec_nome;
        private string _pai_infspec_data;
        /// <summary>
        /// These three fields are separate from _rete_nutriz_clinica, _rete_resp and _rete_cure_pal
        /// declared earlier. No code copies between the two sets, so setting one leaves its
        /// counterpart unchanged.
        /// </summary>
        private string _pai_rete_nutriz_clinica;
        private string _pai_rete_resp;
        private string _pai_rete_cure_pal;
        private string _pai_care_manager;
        /// <summary>
        /// The _tel values are held as text, so a value such as "0123456" keeps its leading zero,
        /// and any plus sign or spaces stay exactly as written. Stored as an int, "0123456" would
        /// become 123456.
        /// </summary>
        private string _pai_care_manager_tel;
        private string _pai_note;
        private string _consenso_cure;
        /// <summary>
        /// Backs UCPDOM, the one property whose C# name differs from its XML element name.
        /// </summary>
        private string _ucpdom;

        /// <summary>
        /// The explicit element name fixes the XML tag independently of the property name, so
        /// renaming a property in C# keeps the XML format, while editing this string changes it. No
        /// IsNullable is set, so a null value makes the serializer omit the element on write, while
        /// an empty string writes an empty element. On read, an empty element yields "" and a
        /// missing one leaves null, so consumers can see two different kinds of absent value.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("cod_fiscale_assistito")]
        public string cod_fiscale_assistito { get { return _cod_fiscale_assistito; } set { _cod_fiscale_assistito = value; } }

        /// <summary>
        /// On read, child elements may come in any order. An element whose name no property
        /// declares is skipped through the serializer's UnknownElement event rather than causing an
        /// error, so a misspelled tag silently leaves its property null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("fam_riferimento")]
        public string fam_riferimento { get { return _fam_riferimento; } set { _fam_riferimento = value; } }

        /// <summary>
        /// Whatever text the setter receives is stored as is: there is no trimming, no check for
        /// digits, and null is accepted.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("fam_riferimento_tel")]
        public string fam_riferimento_tel { get { return _fam_riferimento_tel; } set { _fam_riferimento_tel = value; } }

        [System.Xml.Serialization.XmlElementAttribute("resp_gen")]
        public string resp_gen { get { return _resp_gen; } set { _resp_gen = value; } }

        [System.Xml.Serialization.XmlElementAttribute("cont_osp_terr")]
        public string cont_osp_terr { get { return _cont_osp_terr; } set { _cont_osp_terr = value; } }

        [System.Xml.Serialization.XmlElementAttribute("segnalato_da")]
        public string segnalato_da { get { return _segnalato_da; } set { _segnalato_da = value; } }

        [System.Xml.Serialization.XmlElementAttribute("attivazione_rinnovo")]
        public string attivazione_rinnovo { get { return _attivazione_rinnovo; } set { _attivazione_rinnovo = value; } }

        /// <summary>
        /// Any string, including an empty one, is accepted, and this class holds no list of allowed
        /// values. An unexpected value read from XML passes through unchanged and only surfaces
        /// where other code compares it.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("tipo")]
        public string tipo { get { return _tipo; } set { _tipo = value; } }

        /// <summary>
        /// Held as text rather than bool, so "true", "True" and "1" are three distinct stored
        /// values. A caller that compares against one literal with ordinal equality will not match
        /// the other two.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("situazione_invariata")]
        public string situazione_invariata { get { return _situazione_invariata; } set { _situazione_invariata = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pat_prev")]
        public string pat_prev { get { return _pat_prev; } set { _pat_prev = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pat_conco")]
        public string pat_conco { get { return _pat_conco; } set { _pat_conco = value; } }

        [System.Xml.Serialization.XmlElementAttribute("autonomia")]
        public string autonomia { get { return _autonomia; } set { _autonomia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("mobilita")]
        public string mobilita { get { return _mobilita; } set { _mobilita = value; } }

        [System.Xml.Serialization.XmlElementAttribute("cognitivi")]
        public string cognitivi { get { return _cognitivi; } set { _cognitivi = value; } }

        [System.Xml.Serialization.XmlElementAttribute("comportamento")]
        public string comportamento { get { return _comportamento; } set { _comportamento = value; } }

        [System.Xml.Serialization.XmlElementAttribute("supportosociale")]
        public string supportosociale { get { return _supportosociale; } set { _supportosociale = value; } }

        [System.Xml.Serialization.XmlElementAttribute("frag_fam")]
        public string frag_fam { get { return _frag_fam; } set { _frag_fam = value; } }

        [System.Xml.Serialization.XmlElementAttribute("rischio_infettivo")]
        public string rischio_infettivo { get { return _rischio_infettivo; } set { _rischio_infettivo = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ecg")]
        public string ecg { get { return _ecg; } set { _ecg = value; } }

        [System.Xml.Serialization.XmlElementAttribute("rischio_sang")]
        public string rischio_sang { get { return _rischio_sang; } set { _rischio_sang = value; } }

        [System.Xml.Serialization.XmlElementAttribute("telemetria")]
        public string telemetria { get { return _telemetria; } set { _telemetria = value; } }

        [System.Xml.Serialization.XmlElementAttribute("drenaggio")]
        public string drenaggio { get { return _drenaggio; } set { _drenaggio = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ter_sottocut")]
        public string ter_sottocut { get { return _ter_sottocut; } set { _ter_sottocut = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ossigeno_terapia")]
        public string ossigeno_terapia { get { return _ossigeno_terapia; } set { _ossigeno_terapia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("catetere")]
        public string catetere { get { return _catetere; } set { _catetere = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ventiloterapia")]
        public string ventiloterapia { get { return _ventiloterapia; } set { _ventiloterapia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("trasfusioni")]
        public string trasfusioni { get { return _trasfusioni; } set { _trasfusioni = value; } }

        [System.Xml.Serialization.XmlElementAttribute("tracheotomia")]
        public string tracheotomia { get { return _tracheotomia; } set { _tracheotomia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("dolore")]
        public string dolore { get { return _dolore; } set { _dolore = value; } }

        [System.Xml.Serialization.XmlElementAttribute("alim_assistita")]
        public string alim_assistita { get { return _alim_assistita; } set { _alim_assistita = value; } }

        [System.Xml.Serialization.XmlElementAttribute("sonno_veglia")]
        public string sonno_veglia { get { return _sonno_veglia; } set { _sonno_veglia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("alim_enterale")]
        public string alim_enterale { get { return _alim_enterale; } set { _alim_enterale = value; } }

        [System.Xml.Serialization.XmlElementAttribute("educ_terap")]
        public string educ_terap { get { return _educ_terap; } set { _educ_terap = value; } }

        [System.Xml.Serialization.XmlElementAttribute("alim_parenterale")]
        public string alim_parenterale { get { return _alim_parenterale; } set { _alim_parenterale = value; } }

        [System.Xml.Serialization.XmlElementAttribute("lesioni_cute")]
        public string lesioni_cute { get { return _lesioni_cute; } set { _lesioni_cute = value; } }

        [System.Xml.Serialization.XmlElementAttribute("stomia")]
        public string stomia { get { return _stomia; } set { _stomia = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ulcere12g")]
        public string ulcere12g { get { return _ulcere12g; } set { _ulcere12g = value; } }

        [System.Xml.Serialization.XmlElementAttribute("elim_urinaria")]
        public string elim_urinaria { get { return _elim_urinaria; } set { _elim_urinaria = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ulcere34g")]
        public string ulcere34g { get { return _ulcere34g; } set { _ulcere34g = value; } }

        [System.Xml.Serialization.XmlElementAttribute("prelievi_venosi")]
        public string prelievi_venosi { get { return _prelievi_venosi; } set { _prelievi_venosi = value; } }

        [System.Xml.Serialization.XmlElementAttribute("cure_pall")]
        public string cure_pall { get { return _cure_pall; } set { _cure_pall = value; } }

        [System.Xml.Serialization.XmlElementAttribute("care_giver")]
        public string care_giver { get { return _care_giver; } set { _care_giver = value; } }

        [System.Xml.Serialization.XmlElementAttribute("neurologico")]
        public string neurologico { get { return _neurologico; } set { _neurologico = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ortopedico")]
        public string ortopedico { get { return _ortopedico; } set { _ortopedico = value; } }

        [System.Xml.Serialization.XmlElementAttribute("mantenimento")]
        public string mantenimento { get { return _mantenimento; } set { _mantenimento = value; } }

        [System.Xml.Serialization.XmlElementAttribute("supervisione")]
        public string supervisione { get { return _supervisione; } set { _supervisione = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ass_iadl")]
        public string ass_iadl { get { return _ass_iadl; } set { _ass_iadl = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ass_adl")]
        public string ass_adl { get { return _ass_adl; } set { _ass_adl = value; } }

        /// <summary>
        /// No conversion happens on read, so text in any format, or text that cannot be parsed at
        /// all, deserializes without error. A parse failure can only appear later, in code that
        /// interprets this string.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("data_inizio_accessi")]
        public string data_inizio_accessi { get { return _data_inizio_accessi; } set { _data_inizio_accessi = value; } }

        [System.Xml.Serialization.XmlElementAttribute("data_fine_accessi")]
        public string data_fine_accessi { get { return _data_fine_accessi; } set { _data_fine_accessi = value; } }

        /// <summary>
        /// The value is text, so a caller that needs arithmetic must parse it first. "7" and "07"
        /// stay different strings even though both parse to 7.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("accessi_periodicita")]
        public string accessi_periodicita { get { return _accessi_periodicita; } set { _accessi_periodicita = value; } }

        [System.Xml.Serialization.XmlElementAttribute("medico_segn")]
        public string medico_segn { get { return _medico_segn; } set { _medico_segn = value; } }

        [System.Xml.Serialization.XmlElementAttribute("infermiere")]
        public string infermiere { get { return _infermiere; } set { _infermiere = value; } }

        [System.Xml.Serialization.XmlElementAttribute("oper_sociosan")]
        public string oper_sociosan { get { return _oper_sociosan; } set { _oper_sociosan = value; } }

        [System.Xml.Serialization.XmlElementAttribute("fisioterapista")]
        public string fisioterapista { get { return _fisioterapista; } set { _fisioterapista = value; } }

        [System.Xml.Serialization.XmlElementAttribute("medico_comunita")]
        public string medico_comunita { get { return _medico_comunita; } set { _medico_comunita = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ass_sociale")]
        public string ass_sociale { get { return _ass_sociale; } set { _ass_sociale = value; } }

        [System.Xml.Serialization.XmlElementAttribute("medico_pal")]
        public string medico_pal { get { return _medico_pal; } set { _medico_pal = value; } }

        [System.Xml.Serialization.XmlElementAttribute("medico_spec")]
        public string medico_spec { get { return _medico_spec; } set { _medico_spec = value; } }

        /// <summary>
        /// These three properties map to elements distinct from pai_rete_nutriz_clinica,
        /// pai_rete_resp and pai_rete_cure_pal. A document can carry either set, both sets or
        /// neither, and each is bound on its own.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("rete_nutriz_clinica")]
        public string rete_nutriz_clinica { get { return _rete_nutriz_clinica; } set { _rete_nutriz_clinica = value; } }

        [System.Xml.Serialization.XmlElementAttribute("rete_resp")]
        public string rete_resp { get { return _rete_resp; } set { _rete_resp = value; } }

        [System.Xml.Serialization.XmlElementAttribute("rete_cure_pal")]
        public string rete_cure_pal { get { return _rete_cure_pal; } set { _rete_cure_pal = value; } }

        [System.Xml.Serialization.XmlElementAttribute("ass_farm_dom")]
        public string ass_farm_dom { get { return _ass_farm_dom; } set { _ass_farm_dom = value; } }

        /// <summary>
        /// data_scheda, like data_attivazione, data_verifica and data_chiusura below, is compared
        /// character by character if a caller sorts or compares the raw strings. For example, "10"
        /// orders before "9" because '1' precedes '9'.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("data_scheda")]
        public string data_scheda { get { return _data_scheda; } set { _data_scheda = value; } }

        [System.Xml.Serialization.XmlElementAttribute("obiettivi_clin_ass")]
        public string obiettivi_clin_ass { get { return _obiettivi_clin_ass; } set { _obiettivi_clin_ass = value; } }

        /// <summary>
        /// obiettivi_altro_testo and chiusura_altro_testo are not tied here to obiettivi_clin_ass
        /// or motivo_chiusura. Either member of each pair can be set, serialized or left null
        /// without the other.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("obiettivi_altro_testo")]
        public string obiettivi_altro_testo { get { return _obiettivi_altro_testo; } set { _obiettivi_altro_testo = value; } }

        [System.Xml.Serialization.XmlElementAttribute("data_attivazione")]
        public string data_attivazione { get { return _data_attivazione; } set { _data_attivazione = value; } }

        [System.Xml.Serialization.XmlElementAttribute("data_verifica")]
        public string data_verifica { get { return _data_verifica; } set { _data_verifica = value; } }

        [System.Xml.Serialization.XmlElementAttribute("esito_obiettivo")]
        public string esito_obiettivo { get { return _esito_obiettivo; } set { _esito_obiettivo = value; } }

        [System.Xml.Serialization.XmlElementAttribute("data_chiusura")]
        public string data_chiusura { get { return _data_chiusura; } set { _data_chiusura = value; } }

        [System.Xml.Serialization.XmlElementAttribute("motivo_chiusura")]
        public string motivo_chiusura { get { return _motivo_chiusura; } set { _motivo_chiusura = value; } }

        [System.Xml.Serialization.XmlElementAttribute("chiusura_altro_testo")]
        public string chiusura_altro_testo { get { return _chiusura_altro_testo; } set { _chiusura_altro_testo = value; } }

        /// <summary>
        /// For the serializer, each _cognome/_nome/_data triple is three unrelated properties.
        /// Setting only pai_mmg_pls_cognome, for example, produces that single element and no empty
        /// siblings.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("pai_mmg_pls_cognome")]
        public string pai_mmg_pls_cognome { get { return _pai_mmg_pls_cognome; } set { _pai_mmg_pls_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_mmg_pls_nome")]
        public string pai_mmg_pls_nome { get { return _pai_mmg_pls_nome; } set { _pai_mmg_pls_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_mmg_pls_data")]
        public string pai_mmg_pls_data { get { return _pai_mmg_pls_data; } set { _pai_mmg_pls_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infermiere_cognome")]
        public string pai_infermiere_cognome { get { return _pai_infermiere_cognome; } set { _pai_infermiere_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infermiere_nome")]
        public string pai_infermiere_nome { get { return _pai_infermiere_nome; } set { _pai_infermiere_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infermiere_data")]
        public string pai_infermiere_data { get { return _pai_infermiere_data; } set { _pai_infermiere_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_fisioterapista_cognome")]
        public string pai_fisioterapista_cognome { get { return _pai_fisioterapista_cognome; } set { _pai_fisioterapista_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_fisioterapista_nome")]
        public string pai_fisioterapista_nome { get { return _pai_fisioterapista_nome; } set { _pai_fisioterapista_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_fisioterapista_data")]
        public string pai_fisioterapista_data { get { return _pai_fisioterapista_data; } set { _pai_fisioterapista_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_log_cognome")]
        public string pai_medico_log_cognome { get { return _pai_medico_log_cognome; } set { _pai_medico_log_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_log_nome")]
        public string pai_medico_log_nome { get { return _pai_medico_log_nome; } set { _pai_medico_log_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_log_data")]
        public string pai_medico_log_data { get { return _pai_medico_log_data; } set { _pai_medico_log_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_pal_cognome")]
        public string pai_medico_pal_cognome { get { return _pai_medico_pal_cognome; } set { _pai_medico_pal_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_pal_nome")]
        public string pai_medico_pal_nome { get { return _pai_medico_pal_nome; } set { _pai_medico_pal_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_pal_data")]
        public string pai_medico_pal_data { get { return _pai_medico_pal_data; } set { _pai_medico_pal_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_spec_cognome")]
        public string pai_medico_spec_cognome { get { return _pai_medico_spec_cognome; } set { _pai_medico_spec_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_spec_nome")]
        public string pai_medico_spec_nome { get { return _pai_medico_spec_nome; } set { _pai_medico_spec_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_spec_data")]
        public string pai_medico_spec_data { get { return _pai_medico_spec_data; } set { _pai_medico_spec_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_oper_sociosan_cognome")]
        public string pai_oper_sociosan_cognome { get { return _pai_oper_sociosan_cognome; } set { _pai_oper_sociosan_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_oper_sociosan_nome")]
        public string pai_oper_sociosan_nome { get { return _pai_oper_sociosan_nome; } set { _pai_oper_sociosan_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_oper_sociosan_data")]
        public string pai_oper_sociosan_data { get { return _pai_oper_sociosan_data; } set { _pai_oper_sociosan_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_comunita_cognome")]
        public string pai_medico_comunita_cognome { get { return _pai_medico_comunita_cognome; } set { _pai_medico_comunita_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_comunita_nome")]
        public string pai_medico_comunita_nome { get { return _pai_medico_comunita_nome; } set { _pai_medico_comunita_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_medico_comunita_data")]
        public string pai_medico_comunita_data { get { return _pai_medico_comunita_data; } set { _pai_medico_comunita_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_ass_sociale_cognome")]
        public string pai_ass_sociale_cognome { get { return _pai_ass_sociale_cognome; } set { _pai_ass_sociale_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_ass_sociale_nome")]
        public string pai_ass_sociale_nome { get { return _pai_ass_sociale_nome; } set { _pai_ass_sociale_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_ass_sociale_data")]
        public string pai_ass_sociale_data { get { return _pai_ass_sociale_data; } set { _pai_ass_sociale_data = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infspec_cognome")]
        public string pai_infspec_cognome { get { return _pai_infspec_cognome; } set { _pai_infspec_cognome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infspec_nome")]
        public string pai_infspec_nome { get { return _pai_infspec_nome; } set { _pai_infspec_nome = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_infspec_data")]
        public string pai_infspec_data { get { return _pai_infspec_data; } set { _pai_infspec_data = value; } }

        /// <summary>
        /// This property shares its suffix with rete_nutriz_clinica above, yet it maps to a
        /// different element. Input that carries only one of the two leaves the other null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("pai_rete_nutriz_clinica")]
        public string pai_rete_nutriz_clinica { get { return _pai_rete_nutriz_clinica; } set { _pai_rete_nutriz_clinica = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_rete_resp")]
        public string pai_rete_resp { get { return _pai_rete_resp; } set { _pai_rete_resp = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_rete_cure_pal")]
        public string pai_rete_cure_pal { get { return _pai_rete_cure_pal; } set { _pai_rete_cure_pal = value; } }

        /// <summary>
        /// pai_care_manager is a single text value, without the _cognome/_nome/_data split used by
        /// the groups above, so it reads and writes as one element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("pai_care_manager")]
        public string pai_care_manager { get { return _pai_care_manager; } set { _pai_care_manager = value; } }

        [System.Xml.Serialization.XmlElementAttribute("pai_care_manager_tel")]
        public string pai_care_manager_tel { get { return _pai_care_manager_tel; } set { _pai_care_manager_tel = value; } }

        /// <summary>
        /// Free text round-trips through XML escaping: on write, the serializer turns characters
        /// such as &amp; and &lt; into entities, and on read it turns them back. A note like "a
        /// &lt; b &amp; c" therefore comes back unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("pai_note")]
        public string pai_note { get { return _pai_note; } set { _pai_note = value; } }

        /// <summary>
        /// The value is written as the element's text exactly as stored. When it is null, the
        /// element is absent from the output, so a reader of that XML cannot tell it apart from a
        /// value that was never assigned.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("consenso_cure")]
        public string consenso_cure { get { return _consenso_cure; } set { _consenso_cure = value; } }

        /// <summary>
        /// The XML element is lowercase ucpdom, while the C# property is UCPDOM. Any code that maps
        /// by property name sees the uppercase form. XML element names are case-sensitive, so input
        /// carrying an uppercase UCPDOM element is not bound here and this property stays null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("ucpdom")]
        public string UCPDOM { get { return _ucpdom; } set { _ucpdom = value; } }
    }
}
