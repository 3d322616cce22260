using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;

namespace RelicsOfAsgard.Lugares
{
    /// <summary>
    /// Coloca el lugar de cada reliquia en los mundos YA empezados.
    /// En zonas sin explorar solo se registra (ZoneSystem.RegisterLocation) y aparece al explorarlas;
    /// en zonas ya generadas se registra y se spawnea a mano, quitando antes la vegetación de la huella.
    /// Se coloca a una distancia del inicio entre la mínima y la máxima configuradas. Requiere el servidor.
    /// </summary>
    internal static class LugaresMundoExistente
    {
        private static readonly MethodInfo MGetLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(string) });
        private static readonly MethodInfo MRegisterLocation = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo MIsZoneGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");
        private static readonly MethodInfo MRemoveUnplaced = AccessTools.Method(typeof(ZoneSystem), "RemoveUnplacedLocations");
        private static readonly MethodInfo MSpawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static readonly FieldInfo FGenerando = AccessTools.Field(typeof(ZoneSystem), "m_generateLocationsCoroutine");
        private static readonly FieldInfo FPorSector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

        private static readonly int TerrenoModificado = "_TerrainCompiler".GetStableHashCode();
        private static readonly int Tumba = "Player_tombstone".GetStableHashCode();

        private const float RadioLugar = 9f;                  // mitad de la huella 18x18 del lugar
        private const float SeparacionOtrasLocalizaciones = 45f;
        private const float PendienteMaxima = 3f;             // m: terreno plano donde se levanta el lugar
        private const float AlturaMinima = 2f;                // m sobre el mar
        private const float AlturaMaxima = 60f;               // m sobre el mar (no en cumbres)
        private const int Intentos = 6000;                    // muestreos por cada reliquia
        private const int CandidatosBuenos = 25;              // evalúa hasta N candidatos válidos y se queda con el de MENOS árboles en su entorno

        private static bool _hecho;                           // una sola vez por mundo

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class ZoneSystem_Start
        {
            private static void Postfix(ZoneSystem __instance)
            {
                // The static flag outlives a world, so it is reset each time ZoneSystem starts.
                _hecho = false;                               // un mundo nuevo = una nueva pasada
                __instance.StartCoroutine(Esperar());
            }
        }

        /// <summary>Espera a que el mundo se genere del todo antes de decidir dónde colocar los lugares.</summary>
        private static IEnumerator Esperar()
        {
            // Polls every 2 s until location generation has finished and its coroutine field is
            // cleared.
            while (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null
                || !ZoneSystem.instance.LocationsGenerated
                || FGenerando?.GetValue(ZoneSystem.instance) != null)
                yield return new WaitForSeconds(2f);

            yield return new WaitForSeconds(5f);              // a los ZDO cargados les da tiempo a entrar por sector

            // The server check comes after the wait because ZNet may not exist when the coroutine
            // starts.
            if (!ZNet.instance.IsServer() || !ConfigReliquias.LugarMundosEmpezados.Value)
                yield break;

            Revisar(forzar: false);
        }

        /// <summary>
        /// Comprueba cada reliquia y, si hace falta, coloca su lugar. Devuelve líneas para la consola.
        /// forzar = repetir aunque ya se haya revisado en esta sesión.
        /// </summary>
        internal static List<string> Revisar(bool forzar)
        {
            List<string> lineas = new List<string>();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
            {
                lineas.Add("Solo el servidor (o el anfitrión) coloca los lugares.");
                return lineas;
            }
            // The flag is set before any work, so a run that errors still counts as done. Only
            // forzar repeats it within the session.
            if (_hecho && !forzar)
                return lineas;
            _hecho = true;

            // MRemoveUnplaced and FGenerando are left out of this check; their uses are
            // null-conditional, so they are optional.
            if (MGetLocation == null || MRegisterLocation == null || MIsZoneGenerated == null || MSpawnLocation == null || FPorSector == null)
            {
                Registro.Error("Lugares: esta versión de Valheim no tiene lo necesario para colocar lugares en mundos ya empezados.");
                lineas.Add("Error: versión de Valheim no compatible.");
                return lineas;
            }

            foreach (DefinicionArma arma in DefinicionArma.Todas)
            {
                // Each relic has its own try, so one failure is logged and the rest are still
                // checked.
                try { lineas.Add(RevisarArma(arma.Id)); }
                catch (Exception e) { Registro.Error($"Lugares: no se pudo revisar el lugar de {arma.Id}: {e}"); lineas.Add($"{arma.Id}: error (mira el log)."); }
            }
            return lineas;
        }

        private static string RevisarArma(string arma)
        {
            ZoneSystem zs = ZoneSystem.instance;
            string nombre = LugarReliquia.NombreUbicacion(arma);

            if (!(MGetLocation.Invoke(zs, new object[] { nombre }) is ZoneSystem.ZoneLocation zloc))
                return $"{arma}: el lugar no está registrado (¿falta el bundle?).";

            List<ZoneSystem.LocationInstance> instancias = zs.GetLocationList().Where(l => l.m_location != null && l.m_location.m_prefabName == nombre).ToList();
            if (instancias.Any(l => l.m_placed))
                return $"{arma}: ya está en el mundo.";
            // If any instance is in an unexplored zone it is left untouched, because it appears
            // when that zone is generated.
            if (instancias.Any(l => !Generada(ZoneSystem.GetZone(l.m_position))))
                return $"{arma}: registrado en una zona sin explorar; aparecerá al llegar allí.";
            // An instance waiting in an explored zone is removed so that a fresh spot is chosen
            // and spawned by hand below.
            if (instancias.Count > 0)                          // pendiente en una zona ya generada: Valheim no lo coloca; lo quitamos y lo ponemos a mano
            {
                MRemoveUnplaced?.Invoke(zs, new object[] { zloc });
                Registro.Info($"Lugares: el lugar de {arma} estaba pendiente en una zona ya explorada; se coloca de nuevo.");
            }

            if (!BuscarSitio(arma, out Vector3 pos, out int arboles))
            {
                Registro.Aviso($"Lugares: no encuentro sitio para el lugar de {arma} entre {ConfigReliquias.LugarDistanciaMinima.Value:0} y "
                             + $"{ConfigReliquias.LugarDistanciaMaxima.Value:0} m del inicio. Prueba a subir DistanciaMaxima en la sección 13 del .cfg.");
                return $"{arma}: no hay sitio libre (sube DistanciaMaxima).";
            }

            Vector2s zona = ZoneSystem.GetZone(pos);
            if (!Generada(zona))                                // zona no explorada: nombre + ubicación, aparece al explorar
            {
                MRegisterLocation.Invoke(zs, new object[] { zloc, pos, false });
                Registro.Info($"Lugares: lugar de {arma} registrado en ({pos.x:0}, {pos.z:0}), a {Plano(pos).magnitude:0} m del inicio (zona sin explorar).");
                return $"{arma}: registrado en ({pos.x:0}, {pos.z:0}); aparecerá al explorar esa zona.";
            }

            // Clearing must come before the spawn so the footprint is empty when the site's
            // objects appear. The radius is RadioLugar + 1 = 10 m, the same radius used when
            // candidates were scored.
            int quitados = QuitarVegetacion(pos, RadioLugar + 1f);          // lo que estorbe se quita ANTES de ponerlo (la huella tiene que estar limpia)
            // Registering with true marks the instance as placed, so a later check reports it as
            // already in the world instead of placing it again.
            MRegisterLocation.Invoke(zs, new object[] { zloc, pos, true }); // lo apunta como puesto en este mundo
            // Range(0, 16) on ints excludes 16, so the yaw is one of 16 steps from 0 to 337.5
            // degrees.
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
            // The generation seed depends on the world seed and the zone. With seed 1000 and zone
            // (2, -1) it is 1000 + 8542 - 9187 = 355. In the default unchecked context, int
            // overflow wraps instead of throwing.
            int gen = WorldGenerator.instance.GetSeed() + zona.x * 4271 + zona.y * 9187;
            MSpawnLocation.Invoke(zs, new object[] { zloc, gen, pos, rot, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            Registro.Info($"Lugares: lugar de {arma} colocado en ({pos.x:0}, {pos.z:0}), a {Plano(pos).magnitude:0} m del inicio "
                        + $"(mundo ya empezado; {quitados} árboles/rocas quitados).");
            return $"{arma}: colocado en ({pos.x:0}, {pos.z:0}), a {Plano(pos).magnitude:0} m del inicio.";
        }

        private static bool Generada(Vector2s zona) => (bool)MIsZoneGenerated.Invoke(ZoneSystem.instance, new object[] { zona });

        /// <summary>El vector en el plano (sin la altura).</summary>
        private static Vector3 Plano(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Busca, a distancia 'min'..'max' del inicio, un sitio plano y mediano (ni mar ni cumbre),
        /// y se queda con el de menos árboles en su entorno.
        /// Evalúa hasta CandidatosBuenos candidatos válidos; muestreo determinista del seed.
        /// </summary>
        private static bool BuscarSitio(string arma, out Vector3 mejor, out int mejorArboles)
        {
            mejor = Vector3.zero;
            mejorArboles = int.MaxValue;
            float min = ConfigReliquias.LugarDistanciaMinima.Value;
            // Forces the ring to be at least 50 m wide so it never inverts or collapses. With min
            // 1500 and a configured max of 1000, max becomes 1550.
            float max = Mathf.Max(min + 50f, ConfigReliquias.LugarDistanciaMaxima.Value);

            Dictionary<int, List<ZDO>> cache = new Dictionary<int, List<ZDO>>();   // zonas solapadas por los muestreos se reconstruyen UNA vez
            int encontrados = 0;
            // The seed comes from the world seed and the relic id, so each relic always tries the
            // same sequence of points in a given world and two relics try different ones.
            System.Random rng = new System.Random(WorldGenerator.instance.GetSeed() ^ arma.GetStableHashCode());
            for (int i = 0; i < Intentos && encontrados < CandidatosBuenos; i++)
            {
                float angulo = (float)(rng.NextDouble() * Math.PI * 2.0);
                // Taking the square root of a value lerped between the squared radii spreads
                // samples evenly over the ring's area instead of crowding them near the inner
                // edge. With min 1000, max 2000 and a draw of 0.5 this gives sqrt(2,500,000) ≈
                // 1581 m rather than 1500 m.
                float d = Mathf.Sqrt(Mathf.Lerp(min * min, max * max, (float)rng.NextDouble()));   // uniforme en área, no apiñado en el borde
                Vector3 p = new Vector3(Mathf.Cos(angulo) * d, 0f, Mathf.Sin(angulo) * d);
                if (!Valido(arma, ref p, cache))
                    continue;
                encontrados++;
                int t = ContarVegetacion(p, RadioLugar + 1f, cache);
                // The strict comparison keeps the earliest candidate on ties. If nothing is valid,
                // mejorArboles stays int.MaxValue and the method returns false.
                if (t < mejorArboles) { mejorArboles = t; mejor = p; }
            }
            return encontrados > 0;
        }

        private static bool Valido(string arma, ref Vector3 p, Dictionary<int, List<ZDO>> cache)
        {
            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;

            if (zs.ZoneHasLocation(p))                          // ya hay algo (cualquier localización) en esa zona
                return false;

            // la huella del lugar y su entorno tienen que caer en la Pradera, casi planos y por encima del mar.
            Vector3 zona = ZoneSystem.GetZonePos(ZoneSystem.GetZone(p));
            // The point must lie within 23 m of its zone's centre on both axes, otherwise the site
            // is rejected.
            if (Mathf.Abs(p.x - zona.x) > 23f || Mathf.Abs(p.z - zona.z) > 23f)   // que la huella no salga de su zona
                return false;
            float mar = zs.m_waterLevel;
            float minY = float.MaxValue, maxY = float.MinValue;
            // Samples 17 points: the centre plus rings of 8 at 5.4 m and 10.8 m. Every point must
            // be Meadows and within the height band, and the height spread across all of them must
            // stay within PendienteMaxima.
            foreach (float radio in new float[] { 0f, RadioLugar * 0.6f, RadioLugar * 1.2f })
            {
                int muestras = radio == 0f ? 1 : 8;
                for (int i = 0; i < muestras; i++)
                {
                    float a = i * (float)Math.PI * 2f / muestras;
                    float x = p.x + Mathf.Cos(a) * radio;
                    float z = p.z + Mathf.Sin(a) * radio;
                    if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows)   // la huella y su entorno nunca se salen de la Pradera
                        return false;
                    float y = wg.GetHeight(x, z);
                    if (y - mar < AlturaMinima || y - mar > AlturaMaxima)
                        return false;
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }
            }
            if (maxY - minY > PendienteMaxima)
                return false;
            // Only a spot that passes gets its ground height. Because p is passed by ref, the
            // caller receives the point with y set.
            p.y = wg.GetHeight(p.x, p.z);

            float separacion = ConfigReliquias.LugarSeparacion.Value;
            foreach (ZoneSystem.LocationInstance otra in zs.GetLocationList())   // repartido por el mundo, pero NUNCA uno encima de otro
            {
                if (otra.m_location == null) continue;
                // Another relic's site only needs the configured separation. Any other location
                // needs 45 m plus its own exterior radius.
                float sep = otra.m_location.m_prefabName != null && otra.m_location.m_prefabName.StartsWith("RoA_Lugar_")
                    ? separacion                                                 // el lugar de otra reliquia: distancia configurable
                    : SeparacionOtrasLocalizaciones + otra.m_location.m_exteriorRadius;   // el resto: la huella de ESA y la nuestra no pueden solaparse
                if (Vector3.Distance(Plano(otra.m_position), Plano(p)) < sep)
                    return false;
            }

            // solo donde el jugador no ha construido nada.
            float dc = ConfigReliquias.LugarDistanciaConstrucciones.Value;
            // Objects are gathered out to dc + 32 because terrain modifications reject the spot
            // anywhere in that wider radius, while other objects only count inside dc. With dc 50,
            // shaped ground within 82 m rejects the spot but a building must be within 50 m.
            foreach (ZDO z in Cercanos(p, dc + 32f, cache))
            {
                float d = Vector3.Distance(Plano(z.GetPosition()), Plano(p));
                if (z.GetPrefab() == TerrenoModificado)         // terreno moldeado por un jugador: sí cuenta
                {
                    if (d < dc + 32f)
                        return false;
                    continue;
                }
                if (d >= dc)                            // fuera del radio del lugar: no cuenta
                    continue;
                // A non-zero creator id marks an object placed by a player.
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0L)   // construido por un jugador (hogar o estructura)
                    return false;
                if (z.GetPrefab() == Tumba)                   // donde ha muerto un jugador, se respeta
                    return false;
            }
            return true;
        }

        /// <summary>
        /// ZDOs alrededor de 'p', recolectados por sectores (y los portales de esos sectores).
        /// Lee m_objectsBySector por reflection (no es API pública).
        /// </summary>
        private static IEnumerable<ZDO> Cercanos(Vector3 p, float radio, Dictionary<int, List<ZDO>> cache)
        {
            List<ZDO>[] porSector = FPorSector.GetValue(ZDOMan.instance) as List<ZDO>[];
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portales = ZDOMan.instance.GetPortals();
            Vector2s z0 = ZoneSystem.GetZone(p - new Vector3(radio, 0f, radio));
            Vector2s z1 = ZoneSystem.GetZone(p + new Vector3(radio, 0f, radio));
            for (int x = z0.x; x <= z1.x; x++)
                for (int y = z0.y; y <= z1.y; y++)
                {
                    ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(x, y);
                    int clave = sector.Sector;
                    if (!cache.TryGetValue(clave, out List<ZDO> lista))      // cada zona se reconstruye UNA vez
                    {
                        lista = new List<ZDO>();
                        // The index is checked against the array length, so a sector outside the
                        // array adds nothing instead of throwing.
                        if (porSector != null && clave < porSector.Length && porSector[clave] != null)
                            lista.AddRange(porSector[clave]);
                        if (portales != null && portales.TryGetValue(sector, out List<ZDO> port))
                            lista.AddRange(port);
                        cache[clave] = lista;
                    }
                    foreach (ZDO z in lista)
                        if (z != null)
                            yield return z;
                }
        }

        /// <summary>Árbol, roca o planta del mundo, nunca una pieza construida ni un ser vivo.</summary>
        private static bool EsVegetacion(ZDO zdo)
        {
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                return false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null)
                return false;
            // Exclusions are tested first, so a prefab that is also a Piece, Character or ItemDrop
            // never counts as vegetation even if it has a Destructible.
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Piece>() != null)
                return false;
            return prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null
                || prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null
                || prefab.GetComponent<Destructible>() != null                        // arbustos y troncos caídos
                || prefab.GetComponent<Pickable>() != null;                           // grandes setas, flores, frutos
        }

        private static int ContarVegetacion(Vector3 p, float radio, Dictionary<int, List<ZDO>> cache) =>
            Cercanos(p, radio, cache).Count(z => Vector3.Distance(Plano(z.GetPosition()), Plano(p)) < radio && EsVegetacion(z));

        /// <summary>Quita toda la vegetación dentro del radio.</summary>
        private static int QuitarVegetacion(Vector3 p, float radio)
        {
            // The full list is built before anything is destroyed, so the returned count is the
            // number of objects that were matched.
            List<ZDO> arboles = Cercanos(p, radio, new Dictionary<int, List<ZDO>>())
                .Where(z => Vector3.Distance(Plano(z.GetPosition()), Plano(p)) < radio && EsVegetacion(z)).ToList();
            foreach (ZDO zdo in arboles)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                // A loaded instance is destroyed through its view after taking ownership.
                // Otherwise the bare ZDO is taken over with this session's id and destroyed
                // directly.
                if (view != null && view.IsValid())
                {
                    if (!view.IsOwner()) view.ClaimOwnership();
                    view.Destroy();
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());     // sin la propiedad no se borra
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            return arboles.Count;
        }

        /// <summary>
        /// El comando de consola puede QUITAR el lugar ya colocado de una reliquia. Devuelve línea para la consola.
        /// Destruye también los objetos del lugar (su objeto de red y su LocationProxy).
        /// </summary>
        internal static string Quitar(string arma)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || zs == null)
                return "Solo el servidor (o el anfitrión).";

            string nombre = LugarReliquia.NombreUbicacion(arma);
            // The matches are copied to a list because entries are removed from
            // m_locationInstances inside the loop.
            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> puestas = zs.m_locationInstances
                .Where(kv => kv.Value.m_location != null && kv.Value.m_location.m_prefabName == nombre).ToList();
            if (puestas.Count == 0)
                return $"{arma}: no hay lugar en este mundo.";

            int borrados = 0;
            int hashLugar = LugarReliquia.NombreRed(arma).GetStableHashCode();
            int hashProxy = "LocationProxy".GetStableHashCode();
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in puestas)
            {
                zs.m_locationInstances.Remove(kv.Key);                            // ya no existe en este mundo
                // Removes every cached entry that refers to the same ZoneLocation, not just this
                // instance.
                foreach (List<ZoneSystem.LocationInstance> lista in zs.m_locationIDCache.Values.Concat(zs.m_locationGroupCache.Values).Concat(zs.m_locationMaxGroupCache.Values))
                    lista.RemoveAll(l => l.m_location == kv.Value.m_location);

                // los ZDO del lugar (su objeto de red y, si estaba en la zona cargada, su LocationProxy)
                List<ZDO> viejos = Cercanos(kv.Value.m_position, RadioLugar + 11f, new Dictionary<int, List<ZDO>>())
                    .Where(z => (z.GetPrefab() == hashLugar || z.GetPrefab() == hashProxy) && Vector3.Distance(Plano(z.GetPosition()), Plano(kv.Value.m_position)) <= 3f).ToList();
                foreach (ZDO zdo in viejos)
                {
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                    ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                    if (view != null && view.IsValid())
                    {
                        if (!view.IsOwner()) view.ClaimOwnership();
                        view.Destroy();
                    }
                    else
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());              // sin la propiedad no se borra
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    borrados++;
                }
            }

            // Clears the flag so the next non-forced check can place the site again.
            _hecho = false;                                      // el próximo 'colocar' puede re-colocarlo
            return $"{arma}: lugar quitado del mundo ({borrados} objetos). Usa 'roa_lugares colocar' para que lo vuelva a poner.";
        }
    }
}
