namespace RelicsOfAsgard.Armas
{
    /// <summary>
    /// Tipos de arma del juego con los que se mide cada legendaria. Este orden es el del informe
    /// de equilibrio.
    /// </summary>
    internal enum TipoReferencia
    {
        Lanzas,
        Hachas,
        Espadas,
        Mandobles,
        Arcos,
        Dagas
    }
}
