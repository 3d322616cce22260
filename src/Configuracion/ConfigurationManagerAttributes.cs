namespace RelicsOfAsgard.Configuracion
{
    /// <summary>
    /// Atributos de una entrada de configuración que leen el Configuration Manager y la
    /// sincronización de Jotunn.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Solo un administrador puede cambiarla; el servidor impone su valor.</summary>
        public bool? IsAdminOnly;
    }
}
