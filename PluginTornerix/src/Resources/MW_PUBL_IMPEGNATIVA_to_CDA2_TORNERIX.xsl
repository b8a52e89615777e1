<?xml version="1.0" encoding="utf-8"?>
<!-- The host's prescription export (Publ_Impegnativa, as CreaCda completes it) to an HL7 CDA2
     ClinicalDocument. CreaCda then sets the ids, the legal authenticator and the contract code. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns="urn:hl7-org:v3">
  <xsl:output method="xml" encoding="utf-8" indent="yes"/>

  <xsl:template match="/Publ_Impegnativa">
    <xsl:variable name="imp" select="Elenco_impegnative/IMPEGNATIVA"/>
    <xsl:variable name="paziente" select="Elenco_pazienti/PAZIENTE/PERSONA"/>
    <xsl:variable name="inviante" select="Intestazione/MEDICO_INVIANTE/MMG"/>
    <ClinicalDocument>
      <typeId root="2.16.840.1.113883.1.3" extension="POCD_HD000040"/>
      <id root="2.16.840.1.113883.2.9.2.90.4.4" extension=""/>
      <code code="57833-6" codeSystem="2.16.840.1.113883.6.1" codeSystemName="LOINC" displayName="Prescrizione"/>
      <effectiveTime value="{translate($imp/data_compilazione, '-', '')}"/>
      <confidentialityCode code="N" codeSystem="2.16.840.1.113883.5.25"/>
      <setId root="2.16.840.1.113883.2.9.2.90.4.4" extension=""/>
      <versionNumber value="1"/>
      <recordTarget>
        <patientRole>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{$paziente/codice_fiscale}"/>
        </patientRole>
      </recordTarget>
      <author>
        <time value="{translate($imp/data_compilazione, '-', '')}"/>
        <assignedAuthor>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{$inviante/PERSONA/codice_fiscale}"/>
          <code code="{$inviante/codice_regionale_mmg}"/>
          <assignedPerson>
            <name><family><xsl:value-of select="$inviante/PERSONA/cognome"/></family><given><xsl:value-of select="$inviante/PERSONA/nome_persona"/></given></name>
          </assignedPerson>
        </assignedAuthor>
      </author>
      <legalAuthenticator>
        <signatureCode code="S"/>
        <assignedEntity>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{Intestazione/MEDICO_TITOLARE/MMG/PERSONA/codice_fiscale}"/>
        </assignedEntity>
      </legalAuthenticator>
      <inFulfillmentOf>
        <order>
          <id root="2.16.840.1.113883.2.9.4.3.8" extension="{$imp/@id_aggiuntivo}"/>
        </order>
      </inFulfillmentOf>
    </ClinicalDocument>
  </xsl:template>
</xsl:stylesheet>
