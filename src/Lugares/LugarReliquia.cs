/*
 * Registers a networked place prefab and a unique Meadows location for each weapon definition,
 * then runs every spawned place in the world. CrearPrefabs builds a container holding a "lleno"
 * child and an initially hidden "vacio" child. CrearUbicaciones wraps that container in a Location
 * with a terrain modifier. At runtime, Update polls a shared ZDO flag every half second through
 * Actualizar, which switches which child is visible. Taking the weapon works as a round trip:
 * Interact on the local player sends RpcPedir to the ZDO owner, which sets the flag and replies
 * with RpcDar to the sender, and Reponer clears the flag again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using RelicsOfAsgard.Parches;
using UnityEngine;

namespace RelicsOfAsgard.Lugares
{
    /// <summary>
    /// Cada Reliquia tiene su sitio en el mundo: un lugar donde espera el arma sobre su pedestal.
    /// Se puede coger el arma o leer su historia.
    /// El lugar es un solo objeto con dos aspectos, el arma con su pedestal y el hueco, que se
    /// reparten en dos GameObject («lleno»/«vacio») dentro del mismo objeto: el contenedor
    /// recibe los RPC aunque un aspecto esté desactivado.
    /// </summary>
    internal class LugarReliquia : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// NombreRed prepends this prefix to the weapon id, so "GeriFreki" becomes
        /// "RoA_Reliquia_GeriFreki".
        /// </summary>
        private const string PrefijoRed = "RoA_Reliquia_";
        private const string RpcPedir = "RoA_PedirReliquia";
        private const string RpcDar = "RoA_DarReliquia";
        /// <summary>
        /// The keys are hashed with GetStableHashCode so every peer computes the same key.
        /// ZdoCogida is the flag that Cogida reads, and ZdoCogidaPor is only written, in RPC_Pedir.
        /// </summary>
        private static readonly int ZdoCogida = "roa_cogida".GetStableHashCode();
        private static readonly int ZdoCogidaPor = "roa_cogida_por".GetStableHashCode();
        /// <summary>
        /// Interact refuses to hand out the weapon until this global key is set.
        /// </summary>
        private const string ClaveEikthyr = "defeated_eikthyr";
        /// <summary>
        /// CrearPrefabs sets this on the prefab, so every spawned copy carries it; Definicion
        /// matches it against DefinicionArma.Id.
        /// </summary>
        public string Arma;                     // el id del arma

        private ZNetView _nview;
        private GameObject _lleno;              // el arma con su pedestal
        private GameObject _vacio;              // el hueco
        /// <summary>
        /// Null until the first Actualizar, which guarantees that call applies the visibility even
        /// when the flag is false.
        /// </summary>
        private bool? _estado;
        /// <summary>
        /// The earliest Time.time at which Update polls the ZDO again.
        /// </summary>
        private float _siguiente;
        private const float RadioExterior = 9f;

        // Efectos comunes (RoA_Efectos, dentro del «lleno»).
        private Light _luz;                     // luz de los efectos
        /// <summary>
        /// _luzBase is the light's authored intensity times the LugarLuz setting, and _fase offsets
        /// the sine so places do not pulse together.
        /// </summary>
        private float _luzBase;
        private float _fase;

        // Dos partes: el prefab (lo crea Jotunn) y la ubicación (se registra después).
        internal static string NombreRed(string arma) { return PrefijoRed + arma; }
        /// <summary>
        /// The location name is separate from the prefab name, so "GeriFreki" gives
        /// "RoA_Lugar_GeriFreki_Ubicacion".
        /// </summary>
        internal static string NombreUbicacion(string arma) { return "RoA_Lugar_" + arma + "_Ubicacion"; }

        // ----------------------------------------------------------------- creación

        internal static void Inicializar()
        {
            // Must run before these events fire. CrearUbicaciones looks prefabs up by NombreRed
            // and skips any weapon whose prefab was not added.
            PrefabManager.OnVanillaPrefabsAvailable += CrearPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += CrearUbicaciones;
        }

        private static void CrearPrefabs()
        {
            // Unsubscribing makes creation happen once even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= CrearPrefabs;
            AssetBundle bundle = Modelos.Bundle;
            // Without a bundle no prefab is added, so CrearUbicaciones later finds none and
            // registers no location.
            if (bundle == null) { Registro.Aviso("Lugares: no hay bundle de modelos; no se crean los lugares."); return; }

            foreach (DefinicionArma d in DefinicionArma.Todas)
            {
                // Each weapon gets its own try, so one failing weapon does not stop the others.
                try
                {
                    GameObject lleno = bundle.LoadAsset<GameObject>("RoA_Lugar_" + d.Id);
                    GameObject vacio = bundle.LoadAsset<GameObject>("RoA_Lugar_" + d.Id + "_Vacio");
                    // Both the full and the empty asset are required; if either is missing, that
                    // weapon gets no place at all.
                    if (lleno == null || vacio == null) { Registro.Aviso("Lugares: faltan los prefabs del lugar de " + d.Id + " en el bundle."); continue; }

                    // The true argument asks Jotunn to add the ZNetView that is read a few lines
                    // below.
                    GameObject cont = PrefabManager.Instance.CreateEmptyPrefab(NombreRed(d.Id), true);
                    // El contenedor no lleva colisiones propias: sólo cuentan las de sus aspectos.
                    foreach (Collider c in cont.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                    // El contenedor sólo recibe los RPC: que no tenga una malla propia.
                    var vistaContenedor = cont.GetComponent<MeshRenderer>();
                    if (vistaContenedor != null) UnityEngine.Object.DestroyImmediate(vistaContenedor);
                    var mallaContenedor = cont.GetComponent<MeshFilter>();
                    if (mallaContenedor != null) UnityEngine.Object.DestroyImmediate(mallaContenedor);
                    ZNetView nv = cont.GetComponent<ZNetView>();
                    // m_persistent keeps the ZDO, and with it the taken flag, across saves.
                    nv.m_persistent = true; nv.m_type = ZDO.ObjectType.Default;

                    // Los dos aspectos dentro del mismo objeto: es el contenedor el que recibe
                    // los RPC aunque un aspecto esté desactivado.
                    GameObject partLleno = UnityEngine.Object.Instantiate(lleno, cont.transform, false);
                    partLleno.name = "lleno";
                    GameObject partVacio = UnityEngine.Object.Instantiate(vacio, cont.transform, false);
                    partVacio.name = "vacio";
                    // The prefab starts in the full state; Awake's first Actualizar corrects it
                    // from the ZDO.
                    partVacio.SetActive(false);
                    cont.AddComponent<LugarReliquia>().Arma = d.Id;

                    PrefabManager.Instance.AddPrefab(new CustomPrefab(cont, false));
                    Registro.Depurar("Lugares: objeto " + cont.name + " creado (" + partLleno.GetComponentsInChildren<Collider>(true).Length + " colisiones).");
                }
                catch (Exception e) { Registro.Error("Lugares: no se pudo crear el lugar de " + d.Id + ": " + e); }
            }
        }

        /// <summary>
        /// Runs once, like CrearPrefabs, and registers one location per weapon whose prefab exists.
        /// </summary>
        private static void CrearUbicaciones()
        {
            ZoneManager.OnVanillaLocationsAvailable -= CrearUbicaciones;
            foreach (DefinicionArma d in DefinicionArma.Todas)
            {
                try
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(NombreRed(d.Id));
                    if (prefab == null) continue;

                    GameObject ubic = ZoneManager.Instance.CreateLocationContainer(NombreUbicacion(d.Id));
                    var loc = ubic.AddComponent<Location>();
                    // Kept equal to the ExteriorRadius in the config below and to the smoothing
                    // radius.
                    loc.m_exteriorRadius = RadioExterior;
                    loc.m_clearArea = true;           // despeja la vegetación del vanilla
                    loc.m_noBuild = false;
                    GameObject hijo = UnityEngine.Object.Instantiate(prefab, ubic.transform, false);
                    hijo.name = prefab.name;          // el nombre del prefab, sin «(Clone)»

                    // The modifier levels a 5 m circle, blends the terrain out to 9 m with
                    // smoothing power 3, and clears vegetation within 6 m.
                    GameObject ap = new GameObject("Aplanar");
                    ap.transform.SetParent(ubic.transform, false);
                    var mod = ap.AddComponent<TerrainModifier>();
                    mod.m_level = true; mod.m_levelRadius = 5f;     // al mismo nivel toda la zona peatonal
                    mod.m_square = false; mod.m_smooth = true; mod.m_smoothRadius = RadioExterior; mod.m_smoothPower = 3f;
                    mod.m_paintCleared = true; mod.m_paintType = TerrainModifier.PaintType.ClearVegetation;
                    mod.m_paintRadius = 6f;           // sólo dentro de la zona peatonal
                    mod.m_paintHeightCheck = false; mod.m_playerModifiction = false;

                    // The config asks for one unique, prioritised location per weapon in Meadows,
                    // 2–60 m above sea level, on ground varying at most 3 m. The distance from the
                    // world centre and the spacing between places in the "RoA_Lugares" group come
                    // from configuration.
                    var config = new LocationConfig
                    {
                        Biome = Heightmap.Biome.Meadows, Quantity = 1, Priotized = true, Unique = true,
                        ExteriorRadius = RadioExterior, ClearArea = true,
                        MinDistance = ConfigReliquias.LugarDistanciaMinima.Value, MaxDistance = ConfigReliquias.LugarDistanciaMaxima.Value,
                        MinAltitude = 2f, MaxAltitude = 60f, MaxTerrainDelta = 3f, RandomRotation = true,
                        Group = "RoA_Lugares", MinDistanceFromSimilar = ConfigReliquias.LugarSeparacion.Value
                    };
                    ZoneManager.Instance.AddCustomLocation(new CustomLocation(ubic, false, config));
                    Registro.Depurar(string.Format("Lugares: ubicación {0} registrada (Pradera, {1:0}–{2:0} m del centro).", ubic.name, config.MinDistance, config.MaxDistance));
                }
                catch (Exception e) { Registro.Error("Lugares: no se pudo registrar la ubicación de " + d.Id + ": " + e); }
            }
        }

        /// <summary>
        /// A linear search on each access; it returns null when no definition has this id, and
        /// every caller checks for that.
        /// </summary>
        private DefinicionArma Definicion
        {
            get { return DefinicionArma.Todas.FirstOrDefault(a => a.Id == Arma); }
        }

        /// <summary>
        /// Effects are prepared even when there is no ZDO. In that case no RPCs are registered, and
        /// Actualizar keeps returning early because the view is not valid.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _lleno = transform.Find("lleno")?.gameObject;
            _vacio = transform.Find("vacio")?.gameObject;
            PrepararEfectos();
            if (_nview == null || _nview.GetZDO() == null) return;

            // RpcPedir carries the requesting player's id as a long; RpcDar carries nothing.
            _nview.Register<long>(RpcPedir, RPC_Pedir);
            _nview.Register(RpcDar, RPC_Dar);
            Actualizar();
        }

        /// <summary>
        /// Reads false whenever the view is missing or not valid.
        /// </summary>
        private bool Cogida { get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(ZdoCogida); } }

        /// <summary>
        /// Worked example: a light of intensity 2 with LugarLuz 0.5 gets base 1, and LugarLuz 0
        /// disables the light. A column factor of 0 or less hides the column; otherwise its
        /// "_Intensidad" is multiplied by the factor.
        /// </summary>
        private void PrepararEfectos()
        {
            Transform efectos = _lleno != null ? _lleno.transform.Find("RoA_Efectos") : null;
            if (efectos == null) return;
            // When effects are turned off, _luz stays null, so Update never animates the light.
            if (!ConfigReliquias.LugarEfectos.Value) { efectos.gameObject.SetActive(false); return; }

            _luz = efectos.GetComponentInChildren<Light>(true);
            if (_luz != null)
            {
                _luzBase = _luz.intensity * ConfigReliquias.LugarLuz.Value;
                _luz.enabled = _luzBase > 0f;
                // Picks a phase between 0 and 10 radians.
                _fase = UnityEngine.Random.value * 10f;   // cada lugar bate por su cuenta
            }
            Renderer columna = efectos.Find("Columna")?.GetComponent<Renderer>();
            if (columna != null)
            {
                if (ConfigReliquias.LugarColumna.Value <= 0f) columna.enabled = false;
                else columna.material.SetFloat("_Intensidad",
                    columna.sharedMaterial.GetFloat("_Intensidad") * ConfigReliquias.LugarColumna.Value);
            }
        }

        /// <summary>
        /// The light swings between 0.6 and 1.0 times _luzBase, with a period of about 4.5 s
        /// (2π/1.4).
        /// </summary>
        private void Update()
        {
            // La luz «respira».
            if (_luz != null && _luz.enabled && _luz.gameObject.activeInHierarchy)
                _luz.intensity = _luzBase * (0.8f + 0.2f * Mathf.Sin(Time.time * 1.4f + _fase));

            // Throttles ZDO polling to once every 0.5 s, while the light still updates every
            // frame.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 0.5f;
            Actualizar();
        }

        /// <summary>
        /// Acts only when the flag has changed since the last call, so repeated polls cost one
        /// comparison.
        /// </summary>
        private void Actualizar()
        {
            if (_nview == null || !_nview.IsValid()) return;
            bool cogida = Cogida;
            if (_estado.HasValue && _estado.Value == cogida) return;
            _estado = cogida;
            if (_lleno != null) _lleno.SetActive(!cogida);
            if (_vacio != null) _vacio.SetActive(cogida);

            // Weapon copies are mounted once, the first time the full state is shown. They live
            // under _lleno, so hiding _lleno hides them too.
            if (!cogida && _armas.Count == 0) MontarArmas();
        }

        // Un modelo del arma encima de cada soporte del pedestal (copias quietas).
        private readonly List<GameObject> _armas = new List<GameObject>();

        /// <summary>
        /// Loads "RoA_&lt;Arma&gt;_E1" and places a copy, with zeroed local position and rotation,
        /// on every descendant of _lleno whose name starts with "Soporte_", including inactive
        /// ones.
        /// </summary>
        private void MontarArmas()
        {
            if (_lleno == null) return;
            AssetBundle bundle = Modelos.Bundle;
            GameObject modelo = bundle != null ? bundle.LoadAsset<GameObject>("RoA_" + Arma + "_E1") : null;
            if (modelo == null) { Registro.Aviso("Lugares: no encuentro el modelo RoA_" + Arma + "_E1."); return; }

            foreach (Transform soporte in _lleno.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Soporte_")).ToList())
            {
                GameObject copia = UnityEngine.Object.Instantiate(modelo, soporte, false);
                copia.transform.localPosition = Vector3.zero;
                copia.transform.localRotation = Quaternion.identity;
                // GeriFreki: en cada soporte queda sólo uno de sus dos modelos.
                if (Arma == "GeriFreki")
                {
                    // On "Soporte_Freki" the child "modelo_izq" is kept; on any other support
                    // "modelo" is kept. The other one is destroyed and the kept one is recentred.
                    string quedarse = soporte.name == "Soporte_Freki" ? "modelo_izq" : "modelo";
                    // Iterates over a snapshot list because children are destroyed inside the
                    // loop.
                    foreach (Transform hijo in copia.transform.Cast<Transform>().ToList())
                        if ((hijo.name == "modelo" || hijo.name == "modelo_izq") && hijo.name != quedarse)
                            UnityEngine.Object.Destroy(hijo.gameObject);
                        else if (hijo.name == quedarse) hijo.localPosition = Vector3.zero;
                }
                // La forma del ajuste del arma.
                DefinicionArma d = Definicion;
                // Applies the weapon's shape adjustment to the copy when its definition exists.
                if (d != null) Modelos.AplicarForma(copia.transform, Modelos.Ajuste(d));
                // Sin efectos visuales.
                foreach (Renderer r in copia.GetComponentsInChildren<Renderer>(true))
                    if (EsEfecto(r.transform)) r.enabled = false;
                // Recording each copy keeps _armas non-empty, so Actualizar never mounts a second
                // set.
                _armas.Add(copia);
            }
        }

        /// <summary>Bajo un «FX_…», «VFX_…», «Charge_…», «Release_…» o «State…», o bajo un objeto
        /// con «Spirit» o «Aura» en el nombre.</summary>
        private static bool EsEfecto(Transform t)
        {
            // Walks from the renderer's own transform up to the root, so a matching name on any
            // ancestor counts.
            for (; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("FX_") || n.StartsWith("VFX_") || n.StartsWith("Charge_")
                    || n.StartsWith("Release_") || n.StartsWith("State") || n.Contains("Spirit") || n.Contains("Aura"))
                    return true;
            }
            // Reached only after no transform in the chain matched.
            return false;
        }

        /// <summary>
        /// Returns an empty name when no definition matches Arma.
        /// </summary>
        public string GetHoverName()
        {
            return Definicion != null ? Definicion.TokenNombre(1) : "";
        }

        /// <summary>
        /// When taken, shows the "$roa_lugar_vacio" text formatted with the weapon name plus a read
        /// prompt on Use. Otherwise it shows the name, a take prompt on Use and a read prompt on
        /// AltPlace + Use.
        /// </summary>
        public string GetHoverText()
        {
            DefinicionArma d = Definicion;
            if (d == null || _nview == null || !_nview.IsValid()) return "";
            if (Cogida)
                return Localization.instance.Localize(string.Format(Localization.instance.Localize("$roa_lugar_vacio"), Localization.instance.Localize(d.TokenNombre(1)))
                    + "\n" + string.Format("[<color=yellow><b>{0}</b></color>] $roa_lugar_leer", "$KEY_Use"));
            return Localization.instance.Localize(d.TokenNombre(1) + "\n[<color=yellow><b>$KEY_Use</b></color>] $roa_lugar_coger\n"
                + string.Format("[<color=yellow><b>{0}</b></color>] $roa_lugar_leer", "$KEY_AltPlace + $KEY_Use"));
        }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Using an item on the place does nothing.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Checks run in this order: hold and an invalid view are ignored, only the local player
        /// may act, alt or an already taken weapon opens the lore, then the Eikthyr key, the item,
        /// the legendary rule and a free slot are checked. Refusals that show a message still
        /// return true.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _nview == null || !_nview.IsValid()) return false;
            var jugador = user as Player;
            if (jugador == null || jugador != Player.m_localPlayer) return false;

            if (alt || Cogida)              // alt, o ya cogida: leer su historia
            {
                string id = Arma.ToLowerInvariant();
                // The lore tokens use the lowercased id, so "GeriFreki" reads
                // "$roa_lore_gerifreki_titulo" and "$roa_lore_gerifreki".
                TextViewer.instance?.ShowText(TextViewer.Style.Rune, "$roa_lore_" + id + "_titulo", "$roa_lore_" + id, true);
                return true;
            }

            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(ClaveEikthyr))
            { jugador.Message(MessageHud.MessageType.Center, "$roa_msg_bloqueado_eikthyr"); return true; }

            ItemDrop.ItemData item = ItemDelArma();
            if (item == null) return false;
            if (ReglasLegendarias.Bloqueado(jugador.GetInventory(), item)) { ReglasLegendarias.Avisar(true); return true; }
            if (!jugador.GetInventory().HaveEmptySlot())
            { jugador.Message(MessageHud.MessageType.Center, "$inventory_full"); return true; }

            // The flag is not set here; the request goes to the ZDO owner, which decides.
            _nview.InvokeRPC(RpcPedir, jugador.GetPlayerID());
            return true;
        }

        /// <summary>
        /// The item data is used only for the checks in Interact; RPC_Dar looks the prefab up again
        /// itself.
        /// </summary>
        private ItemDrop.ItemData ItemDelArma()
        {
            DefinicionArma d = Definicion;
            var prefab = d != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab(1)) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        // ----------------------------------------------------------------- RPC

        private void RPC_Pedir(long remitente, long jugador)   // en el dueño de la ZDO
        {
            // A second request that arrives after the flag is set is dropped without a reply, so
            // only the first requester receives RpcDar.
            if (!_nview.IsOwner() || Cogida) return;           // ya se fue otro (carrera)
            ZDO zdo = _nview.GetZDO();
            zdo.Set(ZdoCogida, true);
            zdo.Set(ZdoCogidaPor, jugador);                    // quién se la llevó
            Actualizar();
            Registro.Depurar("Lugares: " + Arma + " concedida al jugador " + jugador + ".");
            // The reply goes only to the peer that sent the request.
            _nview.InvokeRPC(remitente, RpcDar);
        }

        /// <summary>
        /// Runs on the requesting client and gives the item to whoever is the local player there.
        /// </summary>
        private void RPC_Dar(long remitente)                   // en el jugador que la pidió
        {
            Player jugador = Player.m_localPlayer;
            DefinicionArma d = Definicion;
            if (jugador == null || d == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(d.Prefab(1));
            if (prefab == null) return;
            // If pickup fails, the item is spawned 1 m ahead of and 1 m above the player instead.
            if (jugador.PickupPrefab(prefab, 0, false) == null)
            {   // no cabe: a los pies
                GameObject suelo = UnityEngine.Object.Instantiate(prefab,
                    jugador.transform.position + jugador.transform.forward + Vector3.up, Quaternion.identity);
                Registro.Aviso("Lugares: " + d.Prefab(1) + " no cabía en el inventario; se deja a los pies del jugador (" + suelo.name + ").");
            }
            // The pickup effect plays 1.2 m above the place's origin.
            Fx.Todos("Comun_Coger", transform.position + Vector3.up * 1.2f, Quaternion.identity, null, 1f, d.Id);
            // $roa_msg_reliquia_encontrada («has encontrado X»).
            string nombre = Localization.instance.Localize(d.TokenNombre(1));
            jugador.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$roa_msg_reliquia_encontrada"), nombre));
            Registro.Info("Lugares: " + jugador.GetPlayerName() + " ha cogido " + d.Prefab(1) + ".");
        }

        /// <summary>Vuelve a poner el arma en su sitio.</summary>
        internal void Reponer()
        {
            // Claims ownership so this peer can write the flag. ZdoCogidaPor is left unchanged,
            // and Actualizar switches back to the full view right away.
            if (_nview == null || !_nview.IsValid()) return;
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(ZdoCogida, false);
            Actualizar();
        }
    }
}
