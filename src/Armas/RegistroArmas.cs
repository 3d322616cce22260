using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Mecanicas;
using RelicsOfAsgard.Parches;
using UnityEngine;

namespace RelicsOfAsgard.Armas
{
    /// <summary>
    /// Registro de las legendarias: cada etapa de cada arma es un objeto propio, clonado del arma
    /// del juego, con los daños del equilibrio, su modelo y su receta.
    /// </summary>
    internal static class RegistroArmas
    {
        /// <summary>Arma del juego de la que Hrímnir toma el lanzamiento, que su hacha no tiene.</summary>
        private const string LanzaDelJuego = "SpearBronze";

        /// <summary>Legendarias registradas, por nombre de prefab ("RoA_Gram_3").</summary>
        private static readonly Dictionary<string, Registrada> _registradas = new Dictionary<string, Registrada>();

        private sealed class Registrada
        {
            public CustomItem Item;
            /// <summary>Daños del arma clonada: su composición reparte el daño calculado.</summary>
            public HitData.DamageTypes Composicion, PorNivel;
        }

        /// <summary>
        /// Las armas se crean cuando el juego tiene sus prefabs; las recetas se preparan cuando
        /// ObjectDB tiene sus objetos, y un cambio de la configuración vuelve a calcular los daños.
        /// </summary>
        public static void Inicializar()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Registrar;
            ItemManager.OnItemsRegistered += Preparar;
            ConfigReliquias.Cambio += Recalcular;
        }

        private static void Registrar()
        {
            // Jotunn keeps the items for every later world, so they are made only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Registrar;
            foreach (DefinicionArma arma in DefinicionArma.Todas)
            {
                try
                {
                    ResultadoEtapa[] danios = Equilibrio.Calcular(arma);
                    for (int etapa = 1; etapa <= DefinicionArma.NumEtapas; etapa++)
                        RegistrarEtapa(arma, etapa, danios[etapa]);
                }
                catch (Exception e)
                {
                    Registro.Error("No se pudo registrar " + arma.Id + ": " + e);
                }
            }
            Registro.Info($"Legendarias registradas: {_registradas.Count}.");
        }

        private static void RegistrarEtapa(DefinicionArma arma, int etapa, ResultadoEtapa danio)
        {
            ConfigReliquias.CostesEtapa costes = ConfigReliquias.Costes[etapa];
            ItemConfig config = new ItemConfig
            {
                Name = arma.TokenNombre(etapa),
                Description = arma.TokenDescripcion,
                CraftingStation = costes.Estacion.Value,
                MinStationLevel = costes.NivelEstacion.Value
            };
            foreach (KeyValuePair<string, int[]> material in TablaCostes(arma, etapa))
            {
                // The recipe patches swap in each level's own amount. The per-level amount only
                // keeps a material that level 1 does not use in the recipe.
                int[] n = material.Value;
                config.AddRequirement(new RequirementConfig(material.Key, n[1], Mathf.Max(n[2], Mathf.Max(n[3], n[4]))));
            }

            CustomItem item = new CustomItem(arma.Prefab(etapa), arma.Clon, config);
            if (!item.IsValid())
            {
                Registro.Error($"{arma.Prefab(etapa)}: no existe el arma del juego '{arma.Clon}'.");
                return;
            }

            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            Registrada registrada = new Registrada { Item = item, Composicion = s.m_damages, PorNivel = s.m_damagesPerLevel };
            Equilibrio.Aplicar(arma, danio, s, registrada.Composicion, registrada.PorNivel);
            s.m_skillType = arma.Habilidad;
            s.m_maxQuality = 4;
            Modelos.Aplicar(item.ItemPrefab, s, arma, etapa);

            if (arma.Id == "Gungnir" && s.m_secondaryAttack != null)
            {
                GameObject propio = Modelos.ProyectilPropio(s.m_secondaryAttack.m_attackProjectile, arma, etapa);
                if (propio != null) s.m_secondaryAttack.m_attackProjectile = propio;
            }
            if (arma.Id == "Hrimnir")
            {
                s.m_secondaryAttack = Lanzamiento(arma, etapa) ?? s.m_secondaryAttack;
            }

            ItemManager.Instance.AddItem(item);
            _registradas[arma.Prefab(etapa)] = registrada;
        }

        /// <summary>
        /// Ataque secundario de Hrímnir: el lanzamiento de la lanza del juego, con un proyectil
        /// propio que lleva <see cref="LanzadaHrimnir"/>. Null si esa lanza no se lanza.
        /// </summary>
        private static Attack Lanzamiento(DefinicionArma arma, int etapa)
        {
            ItemDrop.ItemData.SharedData lanza = Equilibrio.Shared(LanzaDelJuego);
            GameObject proyectil = lanza?.m_secondaryAttack?.m_attackProjectile;
            if (proyectil == null)
            {
                Registro.Aviso($"{arma.Prefab(etapa)}: '{LanzaDelJuego}' no tiene lanzamiento; Hrímnir no se podrá lanzar.");
                return null;
            }

            GameObject propio = Modelos.ProyectilPropio(proyectil, arma, etapa, ConfigReliquias.Armas[arma.Id].GiroVelocidad.Value);
            if (propio == null)
            {
                // Sin modelo propio vuela una copia del proyectil del juego; el original no se toca.
                propio = PrefabManager.Instance.CreateClonedPrefab($"RoA_{arma.Id}_Lanzada_{etapa}", proyectil);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(propio, true));
            }
            propio.AddComponent<LanzadaHrimnir>();

            Attack ataque = lanza.m_secondaryAttack.Clone();
            ataque.m_attackProjectile = propio;
            return ataque;
        }

        /// <summary>Con los objetos del juego ya en ObjectDB: las recetas por nivel y la comprobación del equilibrio.</summary>
        private static void Preparar()
        {
            ParchesRecetas.Reconstruir();
            Equilibrio.ComprobarTodas();
        }

        /// <summary>Vuelve a calcular los daños de las legendarias registradas y sus recetas.</summary>
        private static void Recalcular()
        {
            try
            {
                foreach (DefinicionArma arma in DefinicionArma.Todas)
                {
                    ResultadoEtapa[] danios = Equilibrio.Calcular(arma);
                    for (int etapa = 1; etapa <= DefinicionArma.NumEtapas; etapa++)
                        if (_registradas.TryGetValue(arma.Prefab(etapa), out Registrada r))
                            Equilibrio.Aplicar(arma, danios[etapa], r.Item.ItemDrop.m_itemData.m_shared, r.Composicion, r.PorNivel);
                }
                ParchesRecetas.Reconstruir();
            }
            catch (Exception e)
            {
                Registro.Error("No se pudieron recalcular las legendarias: " + e);
            }
        }

        /// <summary>Datos compartidos del objeto registrado de una etapa; false si esa etapa no está registrada.</summary>
        public static bool TryGetShared(DefinicionArma arma, int etapa, out ItemDrop.ItemData.SharedData shared)
        {
            shared = _registradas.TryGetValue(arma.Prefab(etapa), out Registrada r) ? r.Item.ItemDrop.m_itemData.m_shared : null;
            return shared != null;
        }

        /// <summary>Arma y etapa de un nombre de prefab "RoA_{Id}_{etapa}".</summary>
        public static bool Identificar(string prefab, out DefinicionArma arma, out int etapa)
        {
            foreach (DefinicionArma a in DefinicionArma.Todas)
                for (int e = 1; e <= DefinicionArma.NumEtapas; e++)
                    if (a.Prefab(e) == prefab)
                    {
                        arma = a;
                        etapa = e;
                        return true;
                    }
            arma = null;
            etapa = 0;
            return false;
        }

        /// <summary>
        /// Materiales de una etapa con su cantidad en cada nivel de calidad (1 a 4; el índice 0 no
        /// se usa). El nivel 1 es la evolución: la etapa anterior, el material temático y el coste
        /// de evolución. La etapa 1 no se fabrica, así que su nivel 1 no pide nada.
        /// </summary>
        public static Dictionary<string, int[]> TablaCostes(DefinicionArma arma, int etapa)
        {
            Dictionary<string, int[]> tabla = new Dictionary<string, int[]>();
            void Sumar(string material, int nivel, int cantidad)
            {
                material = material?.Trim();
                if (string.IsNullOrEmpty(material) || cantidad <= 0) return;
                if (!tabla.TryGetValue(material, out int[] porNivel)) tabla[material] = porNivel = new int[5];
                porNivel[nivel] += cantidad;
            }

            ConfigReliquias.CostesEtapa costes = ConfigReliquias.Costes[etapa];
            if (etapa > 1)
            {
                Sumar(arma.Prefab(etapa - 1), 1, 1);
                Sumar(ConfigReliquias.Armas[arma.Id].Tematico[etapa].Value, 1, costes.CantidadTematico.Value);
                foreach (KeyValuePair<string, int> coste in ConfigReliquias.LeerCoste(costes.Evolucion.Value))
                    Sumar(coste.Key, 1, coste.Value);
            }
            string[] niveles = { null, null, costes.Nivel2.Value, costes.Nivel3.Value, costes.Nivel4.Value };
            for (int nivel = 2; nivel <= 4; nivel++)
                foreach (KeyValuePair<string, int> coste in ConfigReliquias.LeerCoste(niveles[nivel]))
                    Sumar(coste.Key, nivel, coste.Value);
            return tabla;
        }

        /// <summary>Los tipos de daño que no son cero, con su valor ("cortante 32.5, hielo 4").</summary>
        public static string Describir(HitData.DamageTypes d)
        {
            List<string> partes = new List<string>();
            void Poner(string tipo, float valor)
            {
                if (valor != 0f) partes.Add(tipo + " " + valor.ToString("0.##", CultureInfo.InvariantCulture));
            }

            Poner("daño", d.m_damage);
            Poner("contundente", d.m_blunt);
            Poner("cortante", d.m_slash);
            Poner("perforante", d.m_pierce);
            Poner("fuego", d.m_fire);
            Poner("hielo", d.m_frost);
            Poner("rayo", d.m_lightning);
            Poner("veneno", d.m_poison);
            Poner("espíritu", d.m_spirit);
            Poner("talar", d.m_chop);
            Poner("picar", d.m_pickaxe);
            return partes.Count > 0 ? string.Join(", ", partes) : "—";
        }
    }
}
