using System;

namespace RelicsOfAsgard.Armas
{
    /// <summary>
    /// Identifica las armas legendarias por su nombre de item. Convención: el nombre es
    /// "$roa_{id}_{etapa}".
    /// </summary>
    internal static class Legendaria
    {
        /// <summary>Indica si el arma es una de las legendarias y, en su caso, su etapa.</summary>
        public static bool Identificar(ItemDrop.ItemData item, out DefinicionArma arma, out int etapa)
        {
            arma = null;
            etapa = 0;
            string nombre = item?.m_shared?.m_name;
            // Ordinal prefix match. An item with no name or another prefix is not legendary.
            if (nombre == null || !nombre.StartsWith(Prefijo, StringComparison.Ordinal)) return false;

            int barra = nombre.LastIndexOf('_');
            // The id ends at the last underscore, so it may itself contain underscores. barra <=
            // Prefijo.Length rejects an empty id, and a non-numeric tail fails the parse. The
            // stage is not checked against NumEtapas.
            if (barra <= Prefijo.Length || !int.TryParse(nombre.Substring(barra + 1), out etapa)) return false;

            string id = nombre.Substring(Prefijo.Length, barra - Prefijo.Length);
            // Case-insensitive, because the tokens use the lower-case id.
            arma = DefinicionArma.Todas.Find(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
            return arma != null;
        }

        private const string Prefijo = "$roa_";

        /// <summary>Etapa del item si es el arma legendaria indicada; 0 en otro caso.</summary>
        public static int EtapaDe(ItemDrop.ItemData item, string idArma)
        {
            // This id comparison is case-sensitive.
            if (!Identificar(item, out DefinicionArma arma, out int etapa) || arma.Id != idArma) return 0;
            return etapa;
        }

        /// <summary>
        /// Etapa (1-5) del arma que el jugador lleva en la mano indicada, según el hash del prefab
        /// guardado en su ZDO; 0 si no lleva esa arma.
        /// </summary>
        public static int EtapaEquipada(Player jugador, string idArma, int zdoMano)
        {
            ZNetView nv = jugador != null ? jugador.GetComponent<ZNetView>() : null;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            DefinicionArma arma = DefinicionArma.Buscar(idArma);
            if (zdo == null || arma == null) return 0;

            // The hand key holds the stable hash of the prefab name, and a missing key reads as 0.
            int h = zdo.GetInt(zdoMano, 0);
            for (int e = 1; e <= DefinicionArma.NumEtapas; e++)
                if (arma.Prefab(e).GetStableHashCode() == h) return e;
            return 0;
        }

    }
}
