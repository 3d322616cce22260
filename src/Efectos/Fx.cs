/*
 * Spawns the mod's visual-only effects and sounds. Each configurable event maps to a list of game
 * prefabs, and each prefab is turned into a recolored, volume-scaled, network-free copy that is
 * cached in a hidden container. Those copies are then cloned at a world position, attached
 * persistently to an object, or broadcast to every client through two routed RPCs. Inicializar
 * must run before Definir or DefinirColorArma, because both bind into the saved config file.
 * Resolved lists are rebuilt when ZNetScene wakes or a related setting changes. The same state
 * also drives particle trails that chase a player, particles spread over a mesh surface with
 * procedurally drawn textures, and two-layer ribbon trails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// Efectos y sonidos de las legendarias, solo visuales: se usan copias locales (sin
    /// componentes de red) de los prefabs del juego, configurables por evento.
    internal static class Fx
    {
        /// <summary>
        /// Assigned by Inicializar and used by Definir and DefinirColorArma to bind their entries,
        /// so both depend on Inicializar having run first.
        /// </summary>
        private static BepInEx.Configuration.ConfigFile _config;
        /// <summary>
        /// Master switch read by Local, Persistente, Superficie and Rastro. While it is still null,
        /// before Inicializar, those methods treat effects as off.
        /// </summary>
        public static ConfigEntry<bool> Activados;
        /// <summary>
        /// Multiplied into each prefab's own factor when Resolver builds a variant. No change
        /// handler clears the caches for it, so a new value is used only the next time a list is
        /// resolved again.
        /// </summary>
        public static ConfigEntry<float> Volumen;

        /// Material de partículas (humo suave) de donde se toma su imagen para las
        /// partículas sobre la superficie (vfx_Frost, por defecto).
        public static ConfigEntry<string> MaterialParticulas;
        public static ConfigEntry<float> EstelaFlechaAncho;
        public static ConfigEntry<float> EstelaGungnirAncho;
        public static ConfigEntry<float> GramOndaEscala;

        /// <summary>
        /// Parent of every cached variant. It is inactive and survives scene loads, so the copies
        /// inside it never run their components; only the active clones made from them do.
        /// </summary>
        private static GameObject _contenedor;
        /// <summary>
        /// The soft particle material found by MaterialSuave; _sinMaterial remembers a failed
        /// search so the lookup and its warning happen once.
        /// </summary>
        private static Material _materialParticulas;
        private static bool _sinMaterial;

        /// Eventos definidos, cada uno con sus entradas de configuración.
        internal class Evento
        {
            /// <summary>
            /// The event name, used as the config key and as the prefix of its keys in _resueltos.
            /// </summary>
            public string Clave;
            public ConfigEntry<string> Prefabs, Color;
        }
        /// <summary>
        /// Events match regardless of case, here and in the resolved-list cache.
        /// </summary>
        private static readonly Dictionary<string, Evento> _eventos = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Weapon name to its color entry, consulted when an event's Color text is "arma".
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> _coloresArma = new(StringComparer.OrdinalIgnoreCase);

        /// Prefabs ya resueltos por evento y arma, con el color y el volumen aplicados.
        private static readonly Dictionary<string, List<GameObject>> _resueltos = new(StringComparer.OrdinalIgnoreCase);

        /// Variantes del prefab con un color y/o volumen distintos, creadas una vez por
        /// combinación y escondidas en un contenedor.
        private static readonly Dictionary<string, GameObject> _variantes = new();
        /// <summary>
        /// Warnings already logged. Unknown events are stored with a leading "?" so they cannot
        /// collide with prefab names.
        /// </summary>
        private static readonly HashSet<string> _avisados = new();

        internal static IEnumerable<string> Claves => _eventos.Keys;

        /// <summary>
        /// Binds the global settings first, so _config is set before the later initialisers run;
        /// anything they bind through Definir or DefinirColorArma lands in the same file and
        /// section.
        /// </summary>
        public static void Inicializar(ConfigFile config)
        {
            _config = config;
            Activados = config.Bind("14 - Efectos", "Activados", true,
                "Efectos y sonidos de las legendarias (local). Desactívalo para quitarlos todos.");
            Volumen = config.Bind("14 - Efectos", "Volumen", 0.8f, new ConfigDescription(
                "Volumen de todos los sonidos de las legendarias (multiplica el del juego). Requiere reiniciar.",
                new AcceptableValueRange<float>(0f, 3f)));
            MaterialParticulas = config.Bind("14 - Efectos", "MaterialParticulas", "vfx_Frost",
                "Efecto del juego del que se toma el material (humo suave) para las nieblas, goteos y rastros propios del mod.");
            EstelaFlechaAncho = config.Bind("14 - Efectos", "Ydalir_EstelaAncho", 0.16f,
                "Ýdalir: ancho (m) de la estela verde de las flechas (0 = sin estela).");
            EstelaGungnirAncho = config.Bind("14 - Efectos", "Gungnir_EstelaAncho", 0.22f,
                "Gungnir: ancho (m) de la estela dorada de la lanza en vuelo (0 = solo la del modelo).");
            GramOndaEscala = config.Bind("14 - Efectos", "Gram_OndaEscala", 0.3f,
                "Gram: tamaño de los efectos de la onda de choque (rayos y polvo) respecto al original del juego.");
            CatalogoEfectos.Definir();
            CuervosFantasma.Inicializar(config);
            Goteo.Inicializar(config);
        }

        /// Color de un arma: los eventos con Color = "arma" usan este.
        internal static void DefinirColorArma(string arma, string color)
        {
            // The entry's key is "Color_" plus the weapon, and its default is the given "r, g, b"
            // text. TryColor parses the value later.
            _coloresArma[arma] = _config.Bind("14 - Efectos", "Color_" + arma, color,
                "Color de los efectos de " + arma +
                " (\"r, g, b\" de 0 a 1). Los eventos con Color = arma usan este.");
            // Las listas resueltas llevan el color aplicado: al cambiarlo se olvidan.
            _coloresArma[arma].SettingChanged += (_, __) => _resueltos.Clear();
        }

        /// Define un evento: qué prefabs hacer (con su volumen) y de qué color.
        internal static void Definir(string clave, string prefabs, string color, string descripcion)
        {
            // Binds two entries per event, the prefab list under the key itself and the color
            // under key + "_Color"; a null color is stored as the empty string, which means the
            // original colors.
            var evento = new Evento
            {
                Clave = clave,
                Prefabs = _config.Bind("14 - Efectos", clave, prefabs,
                    descripcion + " Prefabs separados por comas (\"nombre*0.5\" = mitad de volumen; \"a|b\" = a si existe, si no b)."),
                Color = _config.Bind("14 - Efectos", clave + "_Color", color ?? "",
                    "Color de las partes visuales: \"r, g, b\" (0–1), \"arma\" o vacío (el original).")
            };
            // Las listas se guardan por evento y arma (clave|arma): al cambiar el evento se olvidan todas.
            EventHandler olvidar = (_, __) => _resueltos.Keys.Where(k => k.StartsWith(clave + "|", StringComparison.OrdinalIgnoreCase)).ToList().ForEach(k => _resueltos.Remove(k));
            // Drops only the lists of this event. For an event "Hit", the keys "Hit|" and
            // "Hit|Gram" go, but "HitBig|" stays, because the match includes the separator. The
            // cached variants themselves are kept and reused.
            evento.Prefabs.SettingChanged += olvidar;
            evento.Color.SettingChanged += olvidar;
            // A later definition with the same name in any case replaces the earlier Evento in the
            // dictionary.
            _eventos[clave] = evento;
        }

        // ---- Disparo ----

        /// Efectos en un lugar del mundo, solo en esta máquina.
        public static List<GameObject> Local(string clave, Vector3 pos, Quaternion rot,
            Transform padre = null, float escala = 1f, string arma = null)
        {
            // The returned list holds the spawned clones. It is empty when effects are off, the
            // spot is culled, or the event resolves to nothing.
            var creados = new List<GameObject>();
            if (Activados == null || !Activados.Value) return creados;
            // Distance culling applies only to unparented effects more than DistanciaMaxima (90 m)
            // from the main camera. With no camera nothing is culled, and parented effects are
            // always spawned.
            var cam = Utils.GetMainCamera();
            if (padre == null && cam != null && Vector3.Distance(cam.transform.position, pos) > DistanciaMaxima)
                return creados;

            // Each resolved prefab is a copy sitting in the inactive container. Instantiating it
            // at a position makes a root-level clone that is active, so its particles, sounds and
            // timers start here.
            foreach (var prefab in Resolver(clave, arma))
            {
                // The try is per prefab, so one clone that fails to instantiate is logged and the
                // remaining prefabs of the event still spawn.
                try
                {
                    var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    // Restores the copy's name, dropping the suffix Instantiate appends.
                    go.name = prefab.name;
                    // Keeping world position makes the clone stay at pos and rot while following
                    // the parent from then on.
                    if (padre != null) go.transform.SetParent(padre, true);
                    if (Math.Abs(escala - 1f) > 0.001f)
                    {
                        // Multiplies the prefab's own scale rather than replacing it: a prefab at
                        // scale 2 with escala 0.5 ends at 1.
                        go.transform.localScale *= escala;
                        // Las partículas solo siguen la escala del transform si su
                        // ScalingMode es Hierarchy.
                        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    creados.Add(go);
                }
                catch (Exception e) { Registro.Aviso($"Efectos: no se pudo crear '{prefab.name}' ({clave}): {e.Message}"); }
            }
            return creados;
        }

        /// Efectos para todos los jugadores (RPC a todos); sin red, solo en local.
        public static void Todos(string clave, Vector3 pos, Quaternion rot, ZNetView padre = null,
            float escala = 1f, string arma = null)
        {
            // Without routed RPCs or a ZNet instance, for example in a menu or offline, the effect
            // is only played here, with the network view reduced to its transform.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                Local(clave, pos, rot, padre != null ? padre.transform : null, escala, arma);
                return;
            }
            var paquete = new ZPackage();
            // Field order must match the reads in RPC_Fx exactly.
            paquete.Write(clave);
            paquete.Write(pos);
            paquete.Write(rot);
            // A Transform cannot travel, so the parent goes as its ZDO id. A null or invalid view
            // is sent as ZDOID.None and receivers spawn the effect unparented.
            paquete.Write(padre != null && padre.IsValid() ? padre.GetZDO().m_uid : ZDOID.None);
            paquete.Write(escala);
            paquete.Write(arma ?? ""); // para cada cliente, su color de esa arma
            // Each peer that gets this package decodes it in RPC_Fx and spawns the effect locally,
            // resolving colors from its own configuration.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, paquete);
        }
        /// <summary>
        /// Must match the name registered in Game_Start.
        /// </summary>
        private const string Rpc = "RoA_Fx";

        /// <summary>
        /// A truncated or malformed package throws while reading; the exception is caught and
        /// logged, and nothing is spawned.
        /// </summary>
        private static void RPC_Fx(long remitente, ZPackage p)
        {
            try
            {
                var clave = p.ReadString();
                var pos = p.ReadVector3();
                var rot = p.ReadQuaternion();
                var padreZdo = p.ReadZDOID();
                var escala = p.ReadSingle();
                var arma = p.ReadString();
                Transform padre = null;
                // If the parent object is not loaded on this client, FindInstance finds nothing.
                // The effect then spawns unparented at pos and becomes subject to distance
                // culling.
                if (!padreZdo.IsNone() && ZNetScene.instance != null)
                {
                    var go = ZNetScene.instance.FindInstance(padreZdo);
                    if (go != null) padre = go.transform;
                }
                // The empty string becomes null again, so Resolver builds the same cache key
                // "clave|" as a local call without a weapon.
                Local(clave, pos, rot, padre, escala, arma.Length > 0 ? arma : null);
            }
            catch (Exception e) { Registro.Aviso($"Efectos: RPC incorrecto ({e.Message})."); }
        }

        // ---- Rastro ----

        /// El mismo rastro en todos los clientes, hacia el jugador (o su mano derecha).
        public static void RastroTodos(Vector3 desde, ZNetView jugador, bool aLaMano,
            Color color, int cantidad, float tamano, float duracion = 0.45f)
        {
            // The player's ZDO id is sent, so the view must be valid; otherwise nothing is shown
            // anywhere.
            if (jugador == null || !jugador.IsValid()) return;
            if (ZRoutedRpc.instance == null)
            {
                RastroA(desde, jugador.gameObject, aLaMano, color, cantidad, tamano, duracion);
                return;
            }
            var paquete = new ZPackage();
            paquete.Write(desde);
            paquete.Write(jugador.GetZDO().m_uid);
            paquete.Write(aLaMano);
            // The color travels as a Vector3, so alpha is dropped; receivers rebuild it with alpha
            // 1.
            paquete.Write(new Vector3(color.r, color.g, color.b));
            paquete.Write(cantidad);
            paquete.Write(tamano);
            paquete.Write(duracion);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRastro, paquete);
        }
        private const string RpcRastro = "RoA_FxRastro";

        /// <summary>
        /// Reads follow the write order in RastroTodos. The count is not checked here because
        /// Rastro rejects values of zero or less and caps the rest.
        /// </summary>
        private static void RPC_Rastro(long remitente, ZPackage p)
        {
            try
            {
                var desde = p.ReadVector3();
                var uid = p.ReadZDOID();
                var aLaMano = p.ReadBool();
                var c = p.ReadVector3();
                var cantidad = p.ReadInt();
                var tamano = p.ReadSingle();
                var duracion = p.ReadSingle();
                // Non-finite sizes or durations, or a negative duration, discard the whole trail.
                if (float.IsNaN(tamano) || float.IsInfinity(tamano) ||
                    float.IsNaN(duracion) || float.IsInfinity(duracion) || duracion < 0f)
                    return;
                // Clients that do not have the player loaded show nothing.
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
                if (go != null)
                    RastroA(desde, go, aLaMano, new Color(c.x, c.y, c.z, 1f), cantidad, tamano, duracion);
            }
            catch (Exception e) { Registro.Aviso($"Efectos: RPC de rastro incorrecto ({e.Message})."); }
        }

        /// <summary>
        /// The default target is the player's root raised 1.2 m. With aLaMano and a right hand
        /// bone, the target is the hand itself with no offset. The current position plus offset is
        /// passed as a fixed fallback in case the target transform disappears.
        /// </summary>
        private static void RastroA(Vector3 desde, GameObject jugador, bool aLaMano, Color color,
            int cantidad, float tamano, float duracion)
        {
            Transform destino = jugador.transform;
            var desplazamiento = new Vector3(0f, 1.2f, 0f);
            var equipo = jugador.GetComponent<VisEquipment>();
            if (aLaMano && equipo != null && equipo.m_rightHand != null)
            {
                destino = equipo.m_rightHand;
                desplazamiento = Vector3.zero;
            }
            Rastro(desde, destino, destino.position + desplazamiento, color, cantidad, tamano, duracion, desplazamiento);
        }

        /// Un efecto que se queda pegado a un objeto y se repite en bucle hasta que se
        /// destruye la raíz devuelta.
        /// <param name="local">Posición dentro del padre.</param>
        public static GameObject Persistente(string clave, Transform padre, string arma = null,
            Vector3? local = null)
        {
            // Returns null when effects are off, there is no parent, or the event resolves to
            // nothing. Otherwise the caller owns the returned root and stops the effect by
            // destroying it.
            if (padre == null || Activados == null || !Activados.Value) return null;

            var prefabs = Resolver(clave, arma).ToList();
            if (prefabs.Count == 0) return null;

            // Raíz propia: los hijos se colocan relativos a ella.
            var raiz = new GameObject("RoA_Fx_" + clave);
            // Parented without keeping world position, so the local position set next is measured
            // from the parent.
            raiz.transform.SetParent(padre, false);
            raiz.transform.localPosition = local ?? Vector3.zero;

            foreach (var prefab in prefabs)
            {
                // Clones go under the root with their prefab-relative transform, so every part of
                // the event shares the root's position.
                var go = UnityEngine.Object.Instantiate(prefab, raiz.transform, false);
                // Besides any timer the prefab had, this also removes the 6-second timer that
                // Variante adds to copies of network objects.
                go.name = prefab.name;
                // No caduca ni se para: se repite en bucle.
                foreach (var caducidad in go.GetComponentsInChildren<TimedDestruction>(true))
                    UnityEngine.Object.Destroy(caducidad);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = true;
                    // Removing the stop action prevents the system from destroying or disabling
                    // itself, and Play starts systems that do not play on awake.
                    main.stopAction = ParticleSystemStopAction.None;
                    ps.Play();
                }
                // Only the loop flag is set; this does not start any source playing.
                foreach (var audio in go.GetComponentsInChildren<AudioSource>(true))
                    audio.loop = true;
            }
            return raiz;
        }

        /// <summary>
        /// Parses the event's list and caches it per event and weapon. Example with Volumen 0.8:
        /// "a*0.5, b|c" gives Variante("a", color, 0.4). For "b|c", b is skipped if Prefab finds
        /// nothing, and c is then used at 0.8.
        /// </summary>
        private static List<GameObject> Resolver(string clave, string arma)
        {
            var llave = clave + "|" + arma; // la misma clave da color distinto si la pide otra arma
            if (_resueltos.TryGetValue(llave, out var ya)) return ya;
            ya = new List<GameObject>();
            if (!_eventos.TryGetValue(clave, out var evento))
            {
                // An unknown event warns once and returns an empty list that is not cached.
                if (_avisados.Add("?" + clave)) Registro.Aviso($"Efectos: evento desconocido '{clave}'.");
                return ya;
            }
            // Before ZNetScene exists nothing is cached, so a later call can still resolve.
            // ZNetScene_Awake clears and refills the lists anyway.
            if (ZNetScene.instance == null) return ya;

            var color = LeerColor(evento.Color.Value, arma);
            foreach (var entrada in evento.Prefabs.Value.Split(','))
            {
                var nombre = entrada.Trim();
                if (nombre.Length == 0) continue;
                var volumen = 1f;
                var asterisco = nombre.IndexOf('*');
                // The factor only counts when the asterisk is not the first character. If the
                // factor text does not parse, TryParse leaves volumen at 0 and the copy's sound
                // volumes are multiplied by zero.
                if (asterisco > 0) { float.TryParse(nombre.Substring(asterisco + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out volumen); nombre = nombre.Substring(0, asterisco).Trim(); }

                GameObject prefab = null;
                foreach (var alternativa in nombre.Split('|'))
                {
                    var n = alternativa.Trim();
                    if (n.Length == 0) continue;
                    // The last alternative is used even when its prefab is missing, so Variante
                    // logs the missing name. Earlier alternatives are silently skipped when
                    // absent.
                    var ultima = alternativa == nombre.Split('|').Last();
                    if (!ultima && Prefab(n) == null) continue; // no existe: se prueba la siguiente
                    prefab = Variante(n, color, volumen * Volumen.Value);
                    if (prefab != null) break;
                }
                if (prefab != null) ya.Add(prefab);
            }
            // Empty lists are cached too, so an event whose prefabs are all missing is not parsed
            // again until the cache is cleared.
            _resueltos[llave] = ya;
            return ya;
        }

        /// Copia (cacheada) del prefab con un color y un volumen distintos. Si es un objeto
        /// de red se le quitan la red y la sincronización y se le pone caducidad.
        private static GameObject Variante(string nombre, Color? color, float volumen)
        {
            // Key example: prefab "x" with no color and volume 0.4 becomes "x|-|0.4", and volume 1
            // becomes "x|-|1". Volumes that differ only past the third decimal share one copy.
            var llave = $"{nombre}|{(color.HasValue ? color.Value.ToString() : "-")}|{volumen:0.###}";
            if (_variantes.TryGetValue(llave, out var ya)) return ya;

            var original = Prefab(nombre);
            if (original == null)
            {
                if (_avisados.Add(nombre)) Registro.Aviso($"Efectos: no encuentro el prefab '{nombre}'.");
                // A missing prefab is cached as null, so later requests skip both the search and
                // the warning.
                _variantes[llave] = null;
                return null;
            }
            if (_contenedor == null)
            {
                _contenedor = new GameObject("RoA_Fx_Prefabs");
                // The container is deactivated before any copy goes in and survives scene loads,
                // keeping the cached copies alive together with the _variantes entries that point
                // to them.
                _contenedor.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_contenedor);
            }
            // Under the inactive container the copy's components do not wake here; they wake on
            // each active clone made by Local or Persistente.
            var copia = UnityEngine.Object.Instantiate(original, _contenedor.transform, false);
            copia.name = original.name;
            if (copia.GetComponent<ZNetView>() != null)
            {
                // Es un objeto de red: la copia local no lleva red ni sincronización.
                foreach (var sincronizacion in copia.GetComponentsInChildren<ZSyncTransform>(true))
                    UnityEngine.Object.DestroyImmediate(sincronizacion);
                foreach (var red in copia.GetComponentsInChildren<ZNetView>(true))
                    UnityEngine.Object.DestroyImmediate(red);
                // Sin red nada la borra: caduca sola a los pocos segundos.
                if (copia.GetComponent<TimedDestruction>() == null)
                {
                    // Without a ZNetView nothing else removes these clones, so each one gets a
                    // 6-second timeout unless the prefab root already had a timer.
                    var caducidad = copia.AddComponent<TimedDestruction>();
                    caducidad.m_timeout = 6f;
                    caducidad.m_triggerOnAwake = true;
                }
                Registro.Depurar($"Efectos: '{nombre}' era un objeto de red; se usa una copia local.");
            }
            // Tinted once on the cached copy, so every clone inherits the colors and its own
            // copies of the materials.
            if (color.HasValue) Recolorear(copia, color.Value);
            // Volumes within 0.001 of 1 are left alone. For example, min 0.8 and max 1 at volume
            // 0.4 become 0.32 and 0.4.
            if (Math.Abs(volumen - 1f) > 0.001f)
                foreach (var sonido in copia.GetComponentsInChildren<ZSFX>(true))
                {
                    sonido.m_minVol *= volumen;
                    sonido.m_maxVol *= volumen;
                }
            _variantes[llave] = copia;
            return copia;
        }

        /// <summary>
        /// The mod's own sounds take priority, then the game's registered prefabs, then Jotunn's
        /// prefab cache. Resolver uses this to test whether an alternative exists, and
        /// MaterialSuave uses it to find its source effect.
        /// </summary>
        internal static GameObject Prefab(string nombre)
        {
            // Primero los sonidos propios del mod.
            var propio = SonidosPropios.Prefab(nombre);
            if (propio != null) return propio;
            var delJuego = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nombre) : null;
            return delJuego != null ? delJuego : PrefabManager.Cache.GetPrefab<GameObject>(nombre);
        }

        // ---- Colores ----

        internal static Color ColorArma(string arma) =>
            arma != null && _coloresArma.TryGetValue(arma, out var c) && TryColor(c.Value, out var color)
                ? color
                : Color.white;

        /// Texto del cfg → color: "" (sin color), "arma" (el de su arma) o "r, g, b".
        private static Color? LeerColor(string texto, string arma)
        {
            // A null or blank text means the original colors. "arma" with no weapon also means the
            // original colors, while with a weapon it uses ColorArma, which falls back to white
            // when that weapon's entry is missing or does not parse.
            texto = texto?.Trim() ?? "";
            if (texto.Length == 0) return null;
            if (texto.Equals("arma", StringComparison.OrdinalIgnoreCase))
                return arma != null ? ColorArma(arma) : (Color?)null;
            // Text that does not parse silently falls back to the original colors.
            return TryColor(texto, out var color) ? color : (Color?)null;
        }

        /// <summary>
        /// Needs at least three comma-separated numbers with '.' as decimal point; extra pieces are
        /// ignored. "1, 0.5, 0, 0.3" gives (1, 0.5, 0) with alpha 1. Values are not clamped, so
        /// channels above 1 pass through.
        /// </summary>
        internal static bool TryColor(string texto, out Color c)
        {
            // On failure the out value is white.
            c = Color.white;
            var trozos = (texto ?? "").Split(',');
            if (trozos.Length < 3) return false;
            var v = new float[3];
            for (var i = 0; i < 3; i++)
                if (!float.TryParse(trozos[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            c = new Color(v[0], v[1], v[2], 1f);
            return true;
        }

        /// Tiñe un efecto conservando su claroscuro: brillan las partes brillantes.
        internal static void Recolorear(GameObject go, Color destino)
        {
            // Particle start colors are always tinted. Color over lifetime is tinted only when
            // that module is enabled, because its gradient multiplies the start color.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Tono(main.startColor, destino);
                var col = ps.colorOverLifetime;
                if (col.enabled) col.color = Tono(col.color, destino);
            }
            // Copia de cada material: no se tocan los compartidos del juego.
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Every non-null material slot is replaced by a new copy, even if it has none of
                // the color properties, so the game's shared materials are never changed. This
                // runs once per cached variant.
                var mats = renderer.sharedMaterials;
                var cambiado = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var material = new Material(mats[i]);
                    foreach (var prop in PropsColor)
                        if (material.HasProperty(prop))
                            material.SetColor(prop, Tono(material.GetColor(prop), destino));
                    mats[i] = material;
                    cambiado = true;
                }
                if (cambiado) renderer.sharedMaterials = mats;
                // Trail and line renderers color their ribbons through a gradient, so it is tinted
                // the same way.
                if (renderer is TrailRenderer trail) trail.colorGradient = Tono(trail.colorGradient, destino);
                if (renderer is LineRenderer line) line.colorGradient = Tono(line.colorGradient, destino);
            }
            // Lights take the target color exactly, without keeping their original brightness.
            foreach (var luz in go.GetComponentsInChildren<Light>(true)) luz.color = destino;
        }

        /// Mismo claroscuro, otro tono: el color se escala hasta la luminosidad original.
        internal static Color Tono(Color original, Color destino)
        {
            // Brightness is the largest channel. Original (0.2, 0.4, 0.8, 0.5) has brightness 0.8;
            // target (1, 0.5, 0) has brightness 1. The result is (0.8, 0.4, 0) with the original
            // alpha 0.5. A black target is floored at 0.0001 to avoid dividing by zero and still
            // yields black.
            var lumOriginal = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            var lumDestino = Mathf.Max(0.0001f, Mathf.Max(destino.r, Mathf.Max(destino.g, destino.b)));
            var c = destino * (lumOriginal / lumDestino);
            c.a = original.a;
            return c;
        }

        /// <summary>
        /// Only the properties a material actually has are tinted.
        /// </summary>
        private static readonly int[] PropsColor =
        {
            Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"),
            Shader.PropertyToID("_EmissionColor"), Shader.PropertyToID("_BaseColor")
        };

        /// <summary>
        /// Color keys are tinted; alpha keys and blend mode are copied, so fades are unchanged.
        /// </summary>
        private static Gradient Tono(Gradient g, Color destino)
        {
            if (g == null) return null;
            var claves = g.colorKeys.Select(k => new GradientColorKey(Tono(k.color, destino), k.time)).ToArray();
            var nuevo = new Gradient { mode = g.mode };
            nuevo.SetKeys(claves, g.alphaKeys);
            return nuevo;
        }

        /// <summary>
        /// Each gradient mode is rebuilt with its tinted parts. The remaining mode, random color,
        /// samples from a gradient, so that gradient is tinted and the mode is set back afterwards.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Tono(ParticleSystem.MinMaxGradient m, Color destino)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Tono(m.color, destino));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tono(m.colorMin, destino), Tono(m.colorMax, destino));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Tono(m.gradient, destino));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tono(m.gradientMin, destino), Tono(m.gradientMax, destino));
                default:
                    return new ParticleSystem.MinMaxGradient(Tono(m.gradient, destino)) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }

        // ---- Rastro de partículas ----

        private const float DistanciaMaxima = 90f;

        /// <summary>
        /// Takes the first particle renderer with a material in the configured effect. Success and
        /// failure are both remembered for the session, so later changes to MaterialParticulas are
        /// not picked up.
        /// </summary>
        internal static Material MaterialSuave()
        {
            if (_materialParticulas != null || _sinMaterial) return _materialParticulas;
            var efecto = Prefab(MaterialParticulas.Value?.Trim() ?? "");
            if (efecto != null)
                foreach (var renderizador in efecto.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (renderizador.sharedMaterial != null) { _materialParticulas = renderizador.sharedMaterial; break; }
            if (_materialParticulas == null)
            {
                _sinMaterial = true;
                Registro.Aviso($"Efectos: no encuentro un material de partículas en '{MaterialParticulas.Value}'.");
            }
            return _materialParticulas;
        }

        /// Materiales generados por programa para cada estilo, compartidos entre todos
        /// los efectos.
        private static readonly Dictionary<Estilo, Material> _formas = new();

        /// Partículas continuas sobre la superficie de una malla (la malla real o, si no
        /// se puede leer, su caja envolvente).
        internal static ParticleSystem Superficie(Renderer malla, Color color, float tasa,
            float gravedad, float tamano, float vida = 1f, string nombre = "RoA_Particulas",
            Estilo estilo = Estilo.Humo, bool estelas = false, float luzParticulas = 0f)
        {
            // Returns null when effects are off, there is no renderer, or no material could be
            // found.
            if (malla == null || Activados == null || !Activados.Value) return null;

            // Smoke uses the game's soft material; the other styles use the generated textures.
            var material = estilo == Estilo.Humo ? MaterialSuave() : MaterialForma(estilo);
            if (material == null) return null;
            var go = new GameObject(nombre);
            go.transform.SetParent(malla.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent leaves the new system playing, and its duration cannot be changed while
            // it plays, so it is stopped and cleared before the setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 1;
            main.loop = true;
            // With vida 1 particles live 0.6 to 1.2 s, and with tamano 0.1 they start between 0.06
            // and 0.13.
            main.startLifetime = new ParticleSystem.MinMaxCurve(vida * 0.6f, vida * 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(tamano * 0.6f, tamano * 1.3f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            main.startColor = color;
            // Particles are simulated in world space, so they stay where they were emitted while
            // the mesh moves. There are at most 300 at a time.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravedad;
            main.maxParticles = 300;
            // With Shape scaling the emission area follows the mesh's scale while particle sizes
            // stay as given.
            main.scalingMode = ParticleSystemScalingMode.Shape;

            var emission = ps.emission;
            emission.rateOverTime = tasa;

            var shape = ps.shape;
            shape.enabled = true;
            // A readable skinned mesh emits from its deformed surface. An unreadable one uses its
            // local bounds, which are measured from the root bone, so the emitter moves under that
            // bone. A plain mesh renderer emits from its mesh, and other renderer kinds keep the
            // system's default shape.
            if (malla is SkinnedMeshRenderer smr)
            {
                if (smr.sharedMesh != null && smr.sharedMesh.isReadable)
                {
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = smr;
                }
                else // sin malla legible: la caja del cuerpo
                {
                    var caja = smr.localBounds;
                    go.transform.SetParent(smr.rootBone != null ? smr.rootBone : smr.transform, false);
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.position = caja.center;
                    // Shrinking to 85% keeps particles inside the body: bounds of 1 × 2 × 0.5
                    // become 0.85 × 1.7 × 0.425.
                    shape.scale = caja.size * 0.85f;
                }
            }
            else if (malla is MeshRenderer mr)
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = mr;
            }

            // Aparecer y apagarse suavemente: sin esto cada partícula surge y desaparece
            // de golpe.
            var colorVida = ps.colorOverLifetime;
            // White color keys leave the start color's tint intact; alpha goes from 0 at birth to
            // full at 15% of life and back to 0 at death.
            colorVida.enabled = true;
            var alfa = new Gradient();
            alfa.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colorVida.color = alfa;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            // The material is assigned shared, not copied. Style motion and optional lights are
            // added before Play so the system starts fully configured.
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            Estilizar(ps, estilo, estelas);
            if (luzParticulas > 0f) LucesParticulas(ps, luzParticulas);
            ps.Play();
            return ps;
        }

        /// Las partículas también iluminan: el módulo de luces necesita una luz de
        /// plantilla, que se deja lejos de todo.
        private static Light _plantillaLuz;
        /// <summary>
        /// The template light is created once, 10000 m below the origin so it lights nothing
        /// itself, and persists across scenes. A quarter of the particles may carry a light, with
        /// at most 3: 40 particles give about 10 candidates but only 3 lights. Each light uses its
        /// particle's color, fades with its alpha and reaches a fixed 1.6 m.
        /// </summary>
        private static void LucesParticulas(ParticleSystem ps, float intensidad)
        {
            if (_plantillaLuz == null)
            {
                var caja = new GameObject("RoA_PlantillaLuzParticula");
                UnityEngine.Object.DontDestroyOnLoad(caja);
                caja.transform.position = new Vector3(0f, -10000f, 0f); // donde nadie mira
                _plantillaLuz = caja.AddComponent<Light>();
                _plantillaLuz.type = LightType.Point;
                _plantillaLuz.range = 1.6f;
                _plantillaLuz.intensity = 1f;
                _plantillaLuz.shadows = LightShadows.None;
            }
            var lucesModulo = ps.lights;
            lucesModulo.enabled = true;
            lucesModulo.light = _plantillaLuz;
            lucesModulo.ratio = 0.25f;      // una de cada cuatro, con un tope: no todos
            lucesModulo.maxLights = 3;
            lucesModulo.useParticleColor = true;
            lucesModulo.sizeAffectsRange = false;
            lucesModulo.alphaAffectsIntensity = true;
            lucesModulo.intensityMultiplier = intensidad;
            lucesModulo.rangeMultiplier = 1f;
        }

        /// El movimiento y la vida de cada estilo: la textura ya trae la forma, pero una
        /// chispa que se queda quieta o un copo que vuela igual que el humo es otra cosa.
        private static void Estilizar(ParticleSystem ps, Estilo estilo, bool estelas)
        {
            // Smoke keeps the plain setup from Superficie. The other styles get a size curve,
            // low-quality noise and, for some, spin.
            if (estilo == Estilo.Humo) return;
            var tam = ps.sizeOverLifetime;
            tam.enabled = true;
            var ruido = ps.noise;
            ruido.enabled = true;
            ruido.quality = ParticleSystemNoiseQuality.Low;
            var rota = ps.rotationOverLifetime;

            switch (estilo)
            {
                // The size dips to 0.45 at 40% of life and jumps back to full at 60%, which gives
                // the flicker, then shrinks to nothing. Sparks and embers keep rotation over
                // lifetime off.
                case Estilo.Chispa:
                    // Brotan a toda velocidad y desaparecen titilando de golpe.
                    tam.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.15f, 1f),
                            new Keyframe(0.4f, 0.45f), new Keyframe(0.6f, 1f), new Keyframe(1f, 0f)));
                    ruido.strength = 0.12f;
                    ruido.frequency = 1.2f;
                    break;

                // The spin is set in radians per second, so ±1.2 is roughly ±69° per second.
                // Leaves use ±3 and feathers ±2.
                case Estilo.Copo:
                    // Caen despacio con brisa y dando vueltas sobre su propio eje.
                    tam.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.7f)));
                    rota.enabled = true;
                    rota.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
                    ruido.strength = 0.25f;
                    ruido.frequency = 0.8f;
                    break;

                case Estilo.Hoja:
                    // Bajan planeando y giran de lado a lado con la brisa.
                    tam.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.9f)));
                    rota.enabled = true;
                    rota.z = new ParticleSystem.MinMaxCurve(-3.0f, 3.0f);
                    ruido.strength = 0.3f;
                    ruido.frequency = 1.6f;
                    ruido.scrollSpeed = 0.8f;
                    break;

                case Estilo.Pluma:
                    // Como la hoja, pero girando algo más despacio.
                    tam.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.9f)));
                    rota.enabled = true;
                    rota.z = new ParticleSystem.MinMaxCurve(-2.0f, 2.0f);
                    ruido.strength = 0.3f;
                    ruido.frequency = 1.6f;
                    ruido.scrollSpeed = 0.8f;
                    break;

                // Two brightness bumps, at 10% and 55% of life, then the size falls to zero.
                case Estilo.Ascua:
                    // Flotan y titilan un poco antes de extinguirse.
                    tam.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.1f, 1f), new Keyframe(0.35f, 0.75f),
                            new Keyframe(0.55f, 1f), new Keyframe(1f, 0f)));
                    ruido.strength = 0.08f;
                    ruido.frequency = 1.5f;
                    ruido.scrollSpeed = 0.5f;
                    break;
            }

            // Short 0.25 s trails that inherit the particle's color and taper from 0.6 to 0, drawn
            // with the shared additive trail material.
            if (estelas)
            {
                // Una estela corta detrás de cada partícula.
                var estelasModulo = ps.trails;
                estelasModulo.enabled = true;
                estelasModulo.lifetime = new ParticleSystem.MinMaxCurve(0.25f);
                estelasModulo.minVertexDistance = 0.01f;
                estelasModulo.inheritParticleColor = true;
                estelasModulo.dieWithParticles = true;
                estelasModulo.widthOverTrail = new ParticleSystem.MinMaxCurve(0.6f,
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
                ps.GetComponent<ParticleSystemRenderer>().trailMaterial = MaterialEstela();
            }
        }

        /// Materiales generados por programa (sin assets externos): cada imagen lleva la
        /// silueta en blanco; el color de la partícula le pone el matiz.
        private static Material MaterialForma(Estilo estilo)
        {
            // One material per style, cached. A destroyed material reads as null and is rebuilt.
            // Only Superficie calls this, and it sends smoke elsewhere, so the switch below has no
            // smoke case.
            if (_formas.TryGetValue(estilo, out var ya) && ya != null) return ya;

            var textura = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            textura.wrapMode = TextureWrapMode.Clamp;
            textura.name = "RoA_" + estilo;
            for (var j = 0; j < 64; j++)
                for (var i = 0; i < 64; i++)
                {
                    // Pixel centers are mapped to −1..1: pixel 0 maps to about −0.984 and pixel 63
                    // to about 0.984. r is the distance from the center.
                    var x = (i + 0.5f) / 64f * 2f - 1f; // -1..1
                    var y = (j + 0.5f) / 64f * 2f - 1f;
                    var r = Mathf.Sqrt(x * x + y * y);
                    float alfa = 0, brillo = 1;
                    switch (estilo)
                    {
                        case Estilo.Chispa: // núcleo + destello en cruz
                            // A sharp core plus a wider glow, plus two thin lines along the axes
                            // that fade toward the edges. At the center this sums to 2.35 and is
                            // clamped to 1.
                            alfa = Mathf.Exp(-r * r * 18f) + 0.35f * Mathf.Exp(-r * r * 4f)
                                 + 0.5f * Mathf.Exp(-x * x * 900f) * Mathf.Clamp01(1f - Mathf.Abs(y))
                                 + 0.5f * Mathf.Exp(-y * y * 900f) * Mathf.Clamp01(1f - Mathf.Abs(x));
                            break;
                        case Estilo.Copo: // estrella de seis puntas
                            var ang = Mathf.Atan2(y, x);
                            // |sin 3θ| is zero at 0°, 60°, 120° and so on, which gives six
                            // directions. Multiplied by r it approximates the distance to the
                            // nearest ray.
                            var recta = Mathf.Abs(Mathf.Sin(ang * 3)); // 0 sobre los tres ejes
                            // Main rays, cut off smoothly beyond about r = 0.95.
                            var raya = Mathf.Exp(-(recta * r) * (recta * r) * 400f) * Mathf.Clamp01((0.95f - r) * 6f);
                            // A second set of rays turned 0.6 rad and kept only between r 0.35 and
                            // 0.7, drawn at 80% and read as side branches.
                            var rayaB = Mathf.Exp(-Mathf.Pow(Mathf.Abs(Mathf.Sin(ang * 3 + 0.6f)) * r, 2) * 300f)
                              * Mathf.Clamp01((r - 0.35f) * 6f) * Mathf.Clamp01((0.7f - r) * 6f);
                            // A small bright dot fills the center where the rays meet.
                            alfa = Mathf.Max(raya, rayaB * 0.8f) + Mathf.Exp(-r * r * 60f);
                            break;
                        case Estilo.Hoja: // hoja ovalada en diagonal, con nervio central
                            // The axes are rotated 45°: f runs tip to tip and g runs across the
                            // leaf.
                            var f = (x + y) * 0.7071f;   // de punta a punta
                            var g = (y - x) * 0.7071f;   // través
                            // The half-width is 0.42 at the middle and narrows as 1 − f². At f =
                            // 0.92 it is about 0.064, and the leaf is cut there.
                            var ancho = 0.42f * (1f - f * f) - Mathf.Abs(g);
                            // Multiplying by 25 softens the edge over about 0.04 of width.
                            alfa = Mathf.Clamp01(ancho * 25f) * (Mathf.Abs(f) < 0.92f ? 1f : 0f);
                            var nervio = Mathf.Exp(-g * g * 2000f); // venilla central
                            // Brightness rises from 0.75 at the edge to 1 inside, and a thin
                            // central vein darkens it by up to 0.35.
                            brillo = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(ancho * 4f)) - nervio * 0.35f;
                            break;
                        case Estilo.Ascua: // mota redonda con corazón brillante
                            // At the center alpha is 1.5 and clamps to 1, leaving a solid core
                            // with a soft falloff.
                            alfa = Mathf.Exp(-r * r * 14f) * 1.2f + 0.3f * Mathf.Exp(-r * r * 3.5f);
                            brillo = 1;
                            break;
                        case Estilo.Pluma: // pluma en diagonal, con cañón y barbas como peine
                            var fp = (x + y) * 0.7071f;   // de punta a punta
                            var gp = (y - x) * 0.7071f;   // través
                            // The barbs widen from the base at fp = −0.75 following a square root.
                            // They taper to nothing between fp 0.55 and 0.95 and are cut at |fp|
                            // 0.92.
                            var barbas = Mathf.Clamp01((0.26f * Mathf.Sqrt(Mathf.Clamp01((fp + 0.75f) / 1.7f))
                                        * (1f - Mathf.Pow(Mathf.Clamp01((fp - 0.55f) / 0.4f), 2)) - Mathf.Abs(gp)) * 22f)
                                 * Mathf.Clamp01((0.92f - Mathf.Abs(fp)) * 8f)
                                 * (fp > -0.75f ? 1f : 0f);           // ...y no pasa de la punta
                            // The sine over the length gives the comb-like gaps between barbs,
                            // dimming them to as low as 65%.
                            barbas *= 0.65f + 0.35f * Mathf.Abs(Mathf.Sin((fp * 1.4f + Mathf.Abs(gp)) * 40f));
                            // The quill is a very thin line along gp = 0 running almost tip to
                            // tip.
                            var canon = Mathf.Exp(-gp * gp * 3000f) * Mathf.Clamp01((0.95f - Mathf.Abs(fp)) * 10f);
                            alfa = Mathf.Max(barbas * 0.95f, canon);
                            // Brightness increases toward the tip, and the quill gets an extra
                            // 0.25.
                            brillo = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01((fp + 0.9f) / 1.8f)) * (0.85f + 0.15f * barbas)
                                   + 0.25f * canon;     // el cañón, claro
                            break;
                    }
                    alfa = Mathf.Clamp01(alfa);
                    // The texture stores the silhouette in alpha with white or grey color, so the
                    // particle's color supplies the hue. Apply then builds mipmaps and uploads the
                    // texture.
                    textura.SetPixel(i, j, new Color(brillo, brillo, brillo, alfa));
                }
            textura.Apply(true);

            // Hoja y pluma se mezclan por transparencia; el resto es aditivo.
            Shader shader;
            // Additive blending only brightens, which suits glows. Leaves and feathers use alpha
            // blending so they cover what is behind them. If neither shader is found, a copy of
            // the soft material is used.
            if (estilo != Estilo.Hoja && estilo != Estilo.Pluma)
                shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive") ?? UnityEngine.Shader.Find("Sprites/Default");
            else
                shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Sprites/Default");
            var material = shader != null ? new Material(shader) : new Material(MaterialSuave());
            material.name = "RoA_" + estilo;
            material.mainTexture = textura;
            _formas[estilo] = material;
            return material;
        }

        /// Lleva cada partícula de un rastro desde donde nació hasta el objetivo (que
        /// puede moverse), con un poco de arco.
        private sealed class Persecucion : MonoBehaviour
        {
            private ParticleSystem _ps;
            private Transform _hacia;
            private Vector3 _destino, _desplazamiento;
            /// <summary>
            /// Sized once to maxParticles, which Rastro sets to the burst count.
            /// </summary>
            private ParticleSystem.Particle[] _p;
            /// <summary>
            /// Birth positions indexed like the particle buffer. They are recorded when the array
            /// is created, which happens on the first frame with particles, since the whole burst
            /// appears at time zero.
            /// </summary>
            private Vector3[] _origen;

            /// <summary>
            /// Must be called before the first LateUpdate; until it is, the component does nothing.
            /// </summary>
            public void Configurar(ParticleSystem ps, Transform hacia, Vector3 destino, Vector3 desplazamiento)
            {
                _ps = ps;
                _hacia = hacia;
                _destino = destino;
                _desplazamiento = desplazamiento;
            }

            private void LateUpdate()
            {
                if (_ps == null) return;
                if (_p == null) _p = new ParticleSystem.Particle[_ps.main.maxParticles];
                var n = _ps.GetParticles(_p);
                if (n == 0) return;
                if (_origen == null || _origen.Length < n)
                {
                    _origen = new Vector3[_p.Length];
                    for (var i = 0; i < n; i++) _origen[i] = _p[i].position;
                }
                // The target is followed live, plus the offset. If its transform is gone, the
                // fixed fallback destination is used.
                var meta = _hacia != null ? _hacia.position + _desplazamiento : _destino;
                for (var i = 0; i < n; i++)
                {
                    // Progress runs from 0 at birth to 1 at death and is eased with smoothstep.
                    // Progress 0.25 gives t ≈ 0.156 and 0.5 gives 0.5, so particles start and
                    // arrive slowly.
                    var avance = 1f - _p[i].remainingLifetime / Mathf.Max(0.01f, _p[i].startLifetime);
                    var t = avance * avance * (3f - 2f * avance);
                    var sitio = Vector3.Lerp(_origen[i], meta, t);
                    // The arc peaks at 0.25 m above the straight line at mid-flight and is zero at
                    // both ends.
                    sitio += Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.25f; // un poco de arco
                    _p[i].position = sitio;
                }
                // Writes back only the n live particles read this frame.
                _ps.SetParticles(_p, n);
            }
        }

        internal enum Estilo { Humo, Chispa, Copo, Hoja, Pluma, Ascua }

        /// <summary>
        /// A one-shot burst that Persecucion steers from desde toward the target. It returns
        /// without spawning when effects are off, the count is zero or less, no soft material
        /// exists, or the camera is more than 90 m from the start.
        /// </summary>
        internal static void Rastro(Vector3 desde, Transform hacia, Vector3 destino, Color color,
            int cantidad, float tamano, float duracion = 0.45f, Vector3 desplazamiento = default)
        {
            if (Activados == null || !Activados.Value) return;
            if (cantidad <= 0) return;
            // Burst counts are shorts, so anything above 32767 is capped.
            cantidad = Mathf.Min(cantidad, short.MaxValue); // la ráfaga cuenta en short
            var material = MaterialSuave();
            if (material == null) return;
            var cam = Utils.GetMainCamera();
            if (cam != null && Vector3.Distance(cam.transform.position, desde) > DistanciaMaxima) return;

            var go = new GameObject("RoA_Rastro");
            go.transform.position = desde;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = duracion;
            // Speed is zero because Persecucion sets every particle's position each frame.
            main.startSpeed = 0;
            main.startSize = new ParticleSystem.MinMaxCurve(tamano * 0.6f, tamano * 1.3f);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = cantidad;
            // When the burst has finished and its particles are gone, the whole object is
            // destroyed.
            main.stopAction = ParticleSystemStopAction.Destroy; // y se marchan al apagarse

            var emission = ps.emission;
            emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)cantidad) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.25f;

            // Cada partícula aparece y se apaga suavemente.
            var colorVida = ps.colorOverLifetime;
            colorVida.enabled = true;
            var alfa = new Gradient();
            alfa.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            colorVida.color = alfa;

            // Una estela por partícula, que se adelgaza hacia atrás.
            var estelasModulo = ps.trails;
            estelasModulo.enabled = true;
            estelasModulo.mode = ParticleSystemTrailMode.PerParticle;
            // The trail lasts at most 0.35 s. With the default duration of 0.45 it is 0.27 s.
            estelasModulo.lifetime = new ParticleSystem.MinMaxCurve(Mathf.Min(0.35f, duracion * 0.6f));
            estelasModulo.minVertexDistance = 0.02f;
            estelasModulo.inheritParticleColor = true;
            estelasModulo.dieWithParticles = true;
            estelasModulo.widthOverTrail = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f))); // adelgazan hacia la cola

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.trailMaterial = MaterialEstela();

            // Steering is added after setup. Play comes last so the burst fires with every module
            // configured.
            var persigue = go.AddComponent<Persecucion>();
            persigue.Configurar(ps, hacia, destino, desplazamiento);
            ps.Play();
        }

        /// Estela de movimiento en dos capas: un halo y, por dentro, un núcleo más fino y
        /// más claro; con una luz opcional.
        internal static GameObject Estela(Transform padre, Color color, float ancho, float tiempo, float luz)
        {
            // The ribbon sits at the parent's origin, and the caller owns it. The core is 60%
            // closer to white, 35% as wide, lasts 70% as long and is more opaque: ancho 0.22 gives
            // a 0.077 core.
            var cinta = new GameObject("RoA_Estela");
            cinta.transform.SetParent(padre, false);
            Capa(cinta, "Halo", color, ancho, tiempo, 0.55f);
            Capa(cinta, "Nucleo", Color.Lerp(color, Color.white, 0.6f), ancho * 0.35f, tiempo * 0.7f, 0.95f);
            if (luz > 0f)
            {
                var luzEstela = cinta.AddComponent<Light>();
                luzEstela.type = LightType.Point;
                luzEstela.color = color;
                luzEstela.range = 3.5f;
                luzEstela.intensity = luz;
                luzEstela.shadows = LightShadows.None;
            }
            return cinta;
        }

        private static void Capa(GameObject padre, string nombre, Color color, float ancho,
            float tiempo, float alfa)
        {
            // Each layer is its own child because a GameObject can hold only one TrailRenderer.
            var hijo = new GameObject(nombre);
            hijo.transform.SetParent(padre.transform, false);
            var cinta = hijo.AddComponent<TrailRenderer>();
            cinta.time = tiempo; // hay que meterse en movimiento para ver la cinta
            cinta.minVertexDistance = 0.05f;
            // Width tapers from ancho at the head to zero at the tail.
            cinta.widthCurve = new AnimationCurve(new Keyframe(0f, ancho), new Keyframe(1f, 0f));
            var degradado = new Gradient();
            degradado.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(alfa, 0f), new GradientAlphaKey(alfa * 0.5f, 0.4f), new GradientAlphaKey(0f, 1f) });
            cinta.colorGradient = degradado;
            cinta.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cinta.receiveShadows = false;
            cinta.sharedMaterial = MaterialEstela();
        }

        private static Material _materialEstela;
        /// Material aditivo compartido por las estelas.
        internal static Material MaterialEstela()
        {
            // Created lazily and shared by every trail. If no additive shader is found it falls
            // back to the soft material, which can itself be null.
            if (_materialEstela != null) return _materialEstela;
            var shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive") ?? UnityEngine.Shader.Find("Sprites/Default");
            _materialEstela = shader != null ? new Material(shader) { name = "RoA_Estela" } : MaterialSuave();
            return _materialEstela;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            /// <summary>
            /// Clears every resolved list and resolves each event once without a weapon, so
            /// missing-prefab warnings and variant copies happen at load rather than on first use.
            /// Weapon-colored lists are still built on demand, and cached variants from earlier
            /// loads are reused.
            /// </summary>
            private static void Postfix()
            {
                _resueltos.Clear();
                var total = 0;
                foreach (var clave in _eventos.Keys.ToList())
                    total += Resolver(clave, null).Count;
                Registro.Info($"Efectos: {_eventos.Count} eventos con {total} efectos y sonidos listos.");
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance?.Register<ZPackage>(Rpc, RPC_Fx);
                ZRoutedRpc.instance?.Register<ZPackage>(RpcRastro, RPC_Rastro);
            }
        }
    }
}
