namespace Millennium.Tornerix
{
    /// <summary>
    /// Query types of the 59bis flows; a member's name is the tipoquery sent, and the Modello
    /// members are the PPIP codes that the host records.
    /// </summary>
    public enum TornerixQueryTipologia
    {
        Prelievo,
        Ps,
        AmbRadiologica,
        AmbVisiva,
        Amb,
        Ricovero,
        Ppip,
        ModelloA,
        ModelloD,
        ModelloDA,
        ModelloI,
        ModelloIA,
        ModelloO,
        ModelloP,
        ModelloQ,
        ModelloIM,
        ModelloDM,
        ModelloPP,
        ModelloPQ
    }

    /// <summary>
    /// The PPIP models, named as they go into the tipoquery (Ppip_ModelloA_).
    /// </summary>
    public enum TornerixQueryTipologiaPPIP
    {
        ModelloA,
        ModelloD,
        ModelloDA,
        ModelloI,
        ModelloIA,
        ModelloO,
        ModelloP,
        ModelloQ,
        ModelloIM,
        ModelloDM,
        ModelloPP,
        ModelloPQ
    }
}
