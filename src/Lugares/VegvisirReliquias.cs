using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Lugares
{
    /// <summary>
    /// El monumento del mito: una copia dorada de la roca vegvísir del altar
    /// del inicio, clavada como placa en un roble copiado de vanilla que se
    /// planta fuera del corro de piedras. Al leerla se descubre en el mapa el
    /// lugar más cercano de cada reliquia, con una marca por arma.
    /// Todo se hace sobre el prefab del inicio vanilla en cuanto Jotunn avisa
    /// de que las localizaciones están disponibles; si el inicio no trae su
    /// Vegvísir, se planta una roca suelta copiada de otra localización.
    /// </summary>
    internal class VegvisirReliquias : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up by name through ZoneManager. Every change below is made on this location's
        /// prefab asset, so each instance spawned from it afterwards carries the waystone.
        /// </summary>
        private const string Inicio = "StartTemple";

        /// <summary>
        /// Hacia el centro del altar, en el espacio del marco del árbol. Con
        /// ella orienta Clavar la placa.
        /// </summary>
        public Vector3 HaciaCentro;

        /// <summary>
        /// La normal de la cara en la que se lee, en el espacio local de la
        /// placa. La calcula Colocar y la usa Clavar para girar la placa hacia
        /// el centro.
        /// </summary>
        public Vector3 NormalPlaca;

        internal static void Inicializar()
        {
            // Colocar unsubscribes itself first thing, so one subscription plants at most once.
            ZoneManager.OnVanillaLocationsAvailable += Colocar;
        }

        private static void Colocar()
        {
            // The handler is removed before any work. A second firing of the event finds nothing
            // subscribed, and the name check below guards the prefab itself.
            ZoneManager.OnVanillaLocationsAvailable -= Colocar;
            try
            {
                var zona = ZoneManager.Instance.GetZoneLocation(Inicio);
                if (zona == null)
                {
                    Registro.Aviso("Vegvísir: no encuentro la localización del inicio.");
                    return;
                }

                zona.m_prefab.Load();
                var inicio = zona.m_prefab.Asset;
                if (inicio == null)
                {
                    Registro.Aviso("Vegvísir: no se pudo cargar el prefab del inicio.");
                    return;
                }

                // Both branches name their object RoA_Vegvisir. Finding it means the prefab is
                // already done, and a second tree or rock would be stacked on it.
                if (inicio.transform.Find("RoA_Vegvisir") != null)
                {
                    return;
                }

                var raiz = inicio.transform;

                // Del espacio local del piso a la raiz del prefab.
                Matrix4x4 EnRaiz(Transform t)
                {
                    // Composing through world space gives root-relative coordinates whatever the
                    // root's own position, rotation or scale.
                    return raiz.worldToLocalMatrix * t.localToWorldMatrix;
                }

                // Si el inicio no trae su Vegvísir, se copia una roca de otra
                // parte y se planta suelta en un sitio libre.
                var original = inicio.GetComponentsInChildren<Vegvisir>(true).FirstOrDefault();
                // The search includes inactive children. Only when none exists does the loose rock
                // take the place of the tree and plate.
                if (original == null)
                {
                    GameObject copiaRoca = CopiarPiedra(inicio, out var origenRoca);
                    if (copiaRoca == null)
                    {
                        Registro.Aviso("Vegvísir: no encuentro la piedra Vegvísir del juego.");
                        return;
                    }

                    // This asks for at least 1.2 m between the rock and any piece. SitioLibre may
                    // return less if no ring offers it.
                    var libre = SitioLibre(raiz, 1.2f, out var holguraRoca);

                    copiaRoca.name = "RoA_Vegvisir";
                    copiaRoca.transform.SetParent(raiz, false);
                    copiaRoca.transform.localPosition = libre;
                    // HaciaCentro stays zero here, so Clavar exits at once and the loose rock
                    // keeps this position.
                    copiaRoca.AddComponent<VegvisirReliquias>();
                    Registro.Depurar($"Vegvísir: copia suelta de '{origenRoca}' en ({libre.x:0.0}, " +
                        $"{libre.z:0.0}) (holgura {holguraRoca:0.0} m).");
                    return;
                }

                // El centro del altar: hacia donde ha de mirar la placa.
                Matrix4x4 gVegv = EnRaiz(original.transform);
                // The original Vegvisir's root-space position serves as the altar centre for both
                // the facing direction and the ring.
                Vector3 centro = gVegv.GetPosition();

                // La pieza alta del altar más cercana al Vegvísir (la roca
                // queda fuera): de ella sale la dirección hacia el centro.
                Transform piezaCercana = null;
                Bounds mejor = default;
                float distMejor = float.MaxValue;
                foreach (var mf in inicio.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null || mf.transform.IsChildOf(original.transform))
                    {
                        continue;
                    }
                    Bounds ge = LimitesEnRaiz(EnRaiz(mf.transform), mf.sharedMesh.bounds);
                    // A tall piece is at least 1.2 m high with a half-width of at most 6 m on x
                    // and z, which skips flat slabs and ground meshes. The circle scan below uses
                    // the same filter, so keep the two in step.
                    if (ge.size.y < 1.2f || ge.extents.x > 6f || ge.extents.z > 6f)
                    {
                        continue;
                    }
                    float d = ge.SqrDistance(centro);
                    if (d < distMejor)
                    {
                        distMejor = d;
                        piezaCercana = mf.transform;
                        mejor = ge;
                    }
                }
                // This is a horizontal vector from that piece's centre to the Vegvisir: the way
                // the stone faces the centre in its own site.
                Vector3 hacia = piezaCercana != null
                    ? new Vector3(centro.x - mejor.center.x, 0f, centro.z - mejor.center.z)
                    : Vector3.forward;
                // Below 1 cm (0.0001 squared) the direction is meaningless, so +z is used.
                if (hacia.sqrMagnitude < 0.0001f)
                {
                    hacia = Vector3.forward;
                }

                // El hueco libre del corro de piedras: se mira en planta, con
                // las piezas altas del altar como piedras del corro. Se elige
                // el rumbo más alejado de todas ellas, de modo que el roble
                // queda fuera del corro y no cae sobre ninguna.
                var fijas = new List<Vector3>();
                // Four metres is the least ring radius, even with no stones or only small ones.
                float radioCorro = 4f;
                foreach (var mf in inicio.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null || mf.transform.IsChildOf(original.transform))
                    {
                        continue;
                    }
                    Bounds ge = LimitesEnRaiz(EnRaiz(mf.transform), mf.sharedMesh.bounds);
                    if (ge.size.y < 1.2f || ge.extents.x > 6f || ge.extents.z > 6f)
                    {
                        continue;
                    }
                    var plano = new Vector3(ge.center.x, 0f, ge.center.z);
                    // Pieces within 1 m of the root centre in plan are dropped. Their Atan2
                    // bearing would be unstable and would close off a random direction.
                    if (plano.magnitude < 1f)
                    {
                        continue;
                    }
                    fijas.Add(plano);
                    // The ring reaches the outer edge of the farthest stone. For example, a stone
                    // centred 5 m out with a 0.8 m half-width gives 5.8 m.
                    radioCorro = Mathf.Max(radioCorro, plano.magnitude + Mathf.Max(ge.extents.x, ge.extents.z));
                }
                const float rumboPaso = 5f;
                float rumboElegido = 0f, holgura = -1f;
                // This checks 72 bearings, 5° apart. Atan2(x, z) measures from +z towards +x, the
                // same convention as Euler(0, deg, 0) * forward below. A stone at (3, 0, 3) sits
                // at 45°.
                for (int i = 0; i < (int)(360f / rumboPaso); i++)
                {
                    float grados = i * rumboPaso;
                    float margen = fijas.Count == 0
                        ? 180f
                        : fijas.Min(c => Mathf.Abs(Mathf.DeltaAngle(grados, Mathf.Atan2(c.x, c.z) * Mathf.Rad2Deg)));
                    // The strict comparison keeps the first of equal gaps. With no stones every
                    // margin is 180°, so the bearing is 0°.
                    if (margen > holgura)
                    {
                        holgura = margen;
                        rumboElegido = grados;
                    }
                }

                Vector3 direccion = Quaternion.Euler(0f, rumboElegido, 0f) * Vector3.forward;

                // Cuatro metros y medio más allá del anillo del corro, un poco
                // hundido en el suelo.
                Vector3 destino = direccion * (radioCorro + 4.5f) + Vector3.down * 0.4f;

                var marco = new GameObject("RoA_Vegvisir");

                // El árbol: el Oak1 de vanilla, copiado sin sus scripts.
                var arbol = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Oak1") : null;
                // ZNetScene may not exist yet when locations become available. Jotunn's prefab
                // cache is the second source.
                if (arbol == null)
                {
                    arbol = PrefabManager.Cache.GetPrefab<GameObject>("Oak1");
                }
                // This 0.6 m trunk half-width stands when there is no tree or no capsule collider.
                float mitadTronco = 0.6f;
                string nombreArbol = "ninguno";
                if (arbol != null)
                {
                    // The tree keeps its own colours; only the plate is gilded.
                    var copia = Copiar(arbol, dorar: false);
                    // El radio del tronco sale del CapsuleCollider más fino de
                    // la copia, con su escala.
                    copia.transform.SetParent(marco.transform, false);
                    copia.transform.localPosition = Vector3.zero;
                    // The tree's yaw follows the bearing, and the product only varies the look. A
                    // bearing of 90° gives 333°.
                    copia.transform.localRotation = Quaternion.Euler(0f, rumboElegido * 3.7f, 0f);
                    // The thinnest capsule is taken as the trunk. Marco is still unparented at
                    // unit scale here, so lossyScale is the tree's own scale.
                    var tronco = copia.GetComponentsInChildren<CapsuleCollider>(true)
                        .OrderBy(c => c.radius).FirstOrDefault();
                    if (tronco != null)
                    {
                        mitadTronco = tronco.radius * Mathf.Max(tronco.transform.lossyScale.x,
                            tronco.transform.lossyScale.z);
                    }
                    nombreArbol = arbol.name;
                }
                var placaCopia = Copiar(original.gameObject, dorar: true);
                placaCopia.name = "Placa";

                // La placa queda pegada a la cara del tronco que mira al altar
                // y mirando de frente a quien llega.
                Matrix4x4 gPlaca = EnRaiz(original.transform);
                placaCopia.transform.SetParent(marco.transform, false);
                // The plate sits on the altar-facing side, half a trunk plus 8 cm out and 1.9 m
                // up. With a 0.6 m trunk that is 0.68 m from the axis. Clavar later refines this.
                placaCopia.transform.localPosition =
                    -direccion * (mitadTronco + 0.08f) + Vector3.up * 1.9f;
                // This turns the stone's original root-space rotation by the turn from its old
                // heading to the centre onto the new one. The face that looked at the altar before
                // still does.
                placaCopia.transform.localRotation =
                    Quaternion.FromToRotation(hacia.normalized, -direccion) * gPlaca.rotation;
                // The root-space scale is reused as a local scale. It holds only while marco stays
                // at unit scale.
                placaCopia.transform.localScale = gPlaca.lossyScale;

                marco.transform.SetParent(raiz, false);
                // With a 5.8 m ring, the tree stands 10.3 m from the root centre, 0.4 m down.
                marco.transform.localPosition = destino;

                // Public fields are serialized by Unity, so every instance cloned from the prefab
                // brings these values to Clavar.
                var reliquias = marco.AddComponent<VegvisirReliquias>();
                reliquias.HaciaCentro = -direccion;
                // The heading is expressed in the plate's own frame and then snapped to its
                // thinnest axis. Clavar can then turn that face towards the centre whatever the
                // plate's final rotation.
                reliquias.NormalPlaca = CaraDeLaPlaca(original.transform,
                    Quaternion.Inverse(gPlaca.rotation) * hacia.normalized);

                Registro.Depurar($"Vegvísir: placa '{original.name}' en un '{nombreArbol}' (tronco " +
                    $"{mitadTronco:0.00} m) a {destino.magnitude:0.0} m del centro, " +
                    $"rumbo {rumboElegido:0}° (hueco de {holgura:0}° entre {fijas.Count} piedras; " +
                    $"anillo {radioCorro:0.0} m).");
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and kept from reaching the ZoneManager event.
                Registro.Error("Vegvísir: no se pudo colocar en el inicio: " + ex);
            }
        }

        /// <summary>
        /// La roca suelta: la copia de un Vegvísir del inicio si existe; si
        /// no, la de cualquier localización vanilla que se llame Vegvisir*,
        /// cargada y liberada al terminar. El nombre del prefab de origen sale
        /// por parte.
        /// </summary>
        private static GameObject CopiarPiedra(GameObject inicio, out string origen)
        {
            var dentro = inicio.GetComponentsInChildren<Vegvisir>(true)
                .FirstOrDefault(v => v.GetComponent<VegvisirReliquias>() == null);
            if (dentro != null)
            {
                origen = Inicio + "/" + dentro.name;
                return Copiar(dentro.gameObject);
            }

            // The prefix match ignores case.
            var candidatas = ZoneSystem.instance.m_locations
                .Where(l => l != null && !string.IsNullOrEmpty(l.m_prefabName) &&
                    l.m_prefabName.StartsWith("Vegvisir", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var zona in candidatas)
            {
                zona.m_prefab.Load();
                // Both continue and return pass through finally, so every location loaded here is
                // released. The copy is made before that, so the release does not take it away.
                try
                {
                    var roca = zona.m_prefab.Asset != null
                        ? zona.m_prefab.Asset.GetComponentInChildren<Vegvisir>(true) : null;
                    if (roca == null)
                    {
                        continue;
                    }
                    origen = zona.m_prefabName + "/" + roca.name;
                    return Copiar(roca.gameObject);
                }
                finally
                {
                    zona.m_prefab.Release();
                }
            }
            // No source was found. The caller tests the returned null, not this name.
            origen = "";
            return null;
        }

        /// <summary>
        /// Un clon del objeto vanilla sin sus scripts y fuera de cualquier
        /// padre. Con dorar, además, teñido de oro.
        /// </summary>
        private static GameObject Copiar(GameObject original, bool dorar = true)
        {
            var guarda = new GameObject("RoA_tmp");
            guarda.SetActive(false);
            // The parent is inactive, so the clone is inactive in the hierarchy. The vanilla
            // scripts' Awake and OnEnable never run before they are stripped.
            var copia = Object.Instantiate(original, guarda.transform, false);

            // Varias pasadas y en orden inverso: un script que otro requiere
            // no se deja destruir hasta que ese otro ha desaparecido.
            for (int pasada = 0; pasada < 4; pasada++)
            {
                // After the fourth pass any remaining scripts stay on the copy. Only a surviving
                // ZNetView is reported.
                var scripts = copia.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0)
                {
                    break;
                }
                foreach (var script in scripts.Reverse())
                {
                    DestroyImmediate(script);
                }
            }
            if (copia.GetComponentsInChildren<ZNetView>(true).Length > 0)
            {
                Registro.Aviso("Vegvísir: la copia de " + original.name + " conserva componentes de red.");
            }

            // The copy leaves the inactive holder only once the scripts are gone.
            copia.transform.SetParent(null, false);
            Object.DestroyImmediate(guarda);
            if (dorar)
            {
                Dorar(copia);
            }
            return copia;
        }

        /// <summary>
        /// Tiñe de oro las luces, las partículas y los materiales emisivos de
        /// la copia. Los materiales se duplican, así que el original queda
        /// intacto.
        /// </summary>
        private static void Dorar(GameObject go)
        {
            var oro = new Color(1f, 0.72f, 0.25f);

            Color ConBrillo(Color s)
            {
                // The gold tint keeps the source's brightest channel. For example, (0.2, 0.5, 0.9)
                // gives (0.9, 0.648, 0.225), and alpha is unchanged.
                float t = Mathf.Max(s.r, s.g, s.b);
                return new Color(oro.r * t, oro.g * t, oro.b * t, s.a);
            }

            foreach (var luz in go.GetComponentsInChildren<Light>(true))
            {
                luz.color = oro;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // This becomes a constant colour whatever mode the start colour used.
                main.startColor = new ParticleSystem.MinMaxGradient(ConBrillo(main.startColor.color));
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool cambio = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null)
                    {
                        continue;
                    }
                    // Emisivo de veras o partícula con color.
                    bool emite = m.HasProperty("_EmissionColor") && m.GetColor("_EmissionColor").maxColorComponent > 0.05f;
                    bool polvo = r is ParticleSystemRenderer && m.HasProperty("_Color");
                    if (!emite && !polvo)
                    {
                        continue;
                    }
                    m = new Material(m);
                    if (emite)
                    {
                        m.SetColor("_EmissionColor", ConBrillo(m.GetColor("_EmissionColor")));
                    }
                    if (polvo)
                    {
                        m.SetColor("_Color", ConBrillo(m.GetColor("_Color")));
                    }
                    mats[i] = m;
                    cambio = true;
                }
                if (cambio)
                {
                    // The array read from sharedMaterials is a copy. The edits take effect only
                    // through this assignment.
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Un sitio libre alrededor del centro del inicio: en anillos de 3 a
        /// 14 m, el punto más alejado de las piezas del prefab, parando en el
        /// primer anillo que deja al menos el mínimo. Devuelve también la
        /// holgura hasta la pieza más cercana, para depurar.
        /// </summary>
        private static Vector3 SitioLibre(Transform raiz, float minimo, out float holgura)
        {
            var fijas = new List<(Vector2 c, float radio)>();
            foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
            {
                // The obstacles are meshes, colliders and any transform whose name contains
                // "spawn", in any case. Everything else is left out.
                if (t == raiz)
                {
                    continue;
                }
                var mf = t.GetComponent<MeshFilter>();
                if (mf == null && t.GetComponent<Collider>() == null &&
                    t.name.IndexOf("spawn", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                var plano = raiz.InverseTransformPoint(t.position);
                // Collider-only pieces and spawn points count as 0.5 m discs.
                float radio = 0.5f;
                if (mf != null && mf.sharedMesh != null)
                {
                    // Se mide desde el centro de la malla, que puede quedar
                    // lejos del transform; las piezas enormes no cuentan.
                    var inflado = Vector3.Scale(mf.sharedMesh.bounds.extents, t.lossyScale);
                    plano = raiz.InverseTransformPoint(t.TransformPoint(mf.sharedMesh.bounds.center));
                    // Abs covers mirrored (negative) scale.
                    radio = Mathf.Max(Mathf.Abs(inflado.x), Mathf.Abs(inflado.z));
                    if (radio > 12f)
                    {
                        continue;
                    }
                }
                fijas.Add((new Vector2(plano.x, plano.z), radio));
            }

            var mejor = new Vector3(0f, 0f, 5f);
            holgura = -99f;
            // The rings run from 3 to 14 m in 0.5 m steps, with 32 points each (11.25°). The best
            // point is kept across rings. If no ring reaches the minimum, the best over all rings
            // is returned, possibly overlapping a piece (negative clearance).
            for (float dist = 3f; dist <= 14f; dist += 0.5f)
            {
                for (int i = 0; i < 32; i++)
                {
                    float a = i * Mathf.PI * 2f / 32f;
                    var cand = new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * dist;
                    // Clearance is the distance to a piece's centre minus its radius.
                    float margen = fijas.Count == 0
                        ? 99f
                        : fijas.Min(o => Vector2.Distance(cand, o.c) - o.radio);
                    if (margen > holgura)
                    {
                        holgura = margen;
                        mejor = new Vector3(cand.x, 0f, cand.y);
                    }
                }
                if (holgura >= minimo)
                {
                    break;
                }
            }
            return mejor;
        }

        /// <summary>
        /// Las ocho esquinas de una caja local llevadas por la matriz y
        /// encapsuladas: sirve cualquiera que sea la escala y la rotación del
        /// objeto del que venga la caja.
        /// </summary>
        private static Bounds LimitesEnRaiz(Matrix4x4 m, Bounds local)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // The bits of i pick the sign per axis. For example, i = 5 gives (+, −, +).
                b.Encapsulate(m.MultiplyPoint3x4(
                    local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            }
            return b;
        }

        private void Start()
        {
            // This runs on every spawned instance, the loose rock included.
            StartCoroutine(Clavar());
        }

        /// <summary>
        /// Ajusta la placa al tronco cuando el terreno ya está cargado: espera
        /// a poder medir el suelo, lanza un rayo desde fuera hacia el árbol
        /// para dar con su cara, gira la placa con la normal precalculada
        /// hacia el centro y la apoya en el punto de impacto con la base un
        /// poco enterrada. Sin impacto, la deja a un metro del centro.
        /// </summary>
        private IEnumerator Clavar()
        {
            var placa = transform.Find("Placa");
            if (placa == null || HaciaCentro == Vector3.zero)
            {
                yield break;
            }

            // HaciaCentro is in marco's frame; this turns it to world space.
            var hacia = transform.TransformDirection(HaciaCentro).normalized;

            float suelo = 0f;
            bool hay = false;
            // The ground is probed up to 40 times, 0.25 s apart: about 10 s before giving up.
            for (int intento = 0; intento < 40 && !hay; intento++)
            {
                hay = ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(transform.position + hacia * 1.5f, out suelo);
                if (!hay)
                {
                    yield return new WaitForSeconds(0.25f);
                }
            }
            if (!hay)
            {
                Registro.Aviso("Vegvísir: el terreno no se ha cargado; la placa queda donde estaba.");
                yield break;
            }
            float sueloMedido = suelo;
            // El suelo no puede quedar por encima de la base del marco.
            suelo = Mathf.Min(suelo, transform.position.y + 0.4f);

            // Solo cuentan los colliders del árbol: ni los de la placa ni los
            // de bloqueo de vista.
            int vista = LayerMask.NameToLayer("viewblock");
            // This brings the freshly spawned tree's colliders to their transforms before the ray
            // is cast.
            Physics.SyncTransforms();
            // The ray starts 6 m out on the altar side, 1 m above the ground, and runs back 8 m.
            // It crosses the trunk axis and ends 2 m past it.
            var impactos = Physics.RaycastAll(
                    new Vector3(transform.position.x, suelo + 1f, transform.position.z) + hacia * 6f,
                    -hacia, 8f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != null && h.collider.transform.IsChildOf(transform)
                    && !h.collider.transform.IsChildOf(placa) && h.collider.gameObject.layer != vista
                    && h.collider.name.IndexOf("viewblock", System.StringComparison.OrdinalIgnoreCase) < 0)
                .OrderBy(h => h.distance).ToList();
            // With no hit, the plate goes 1 m from the centre towards the altar, 1 m above the
            // ground.
            Vector3 apoyo = impactos.Count > 0 ? impactos[0].point :
                new Vector3(transform.position.x, suelo + 1f, transform.position.z) + hacia * 1f;

            var ejeFrente = placa.rotation * NormalPlaca;
            ejeFrente.y = 0f;
            // A face normal that is nearly vertical has no usable heading, so the rotation is left
            // alone.
            if (ejeFrente.sqrMagnitude > 0.0001f)
            {
                placa.rotation = Quaternion.FromToRotation(ejeFrente.normalized, hacia) * placa.rotation;
            }
            placa.position = apoyo;

            var renderers = placa.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (renderers.Length > 0)
            {
                Bounds comb = renderers[0].bounds;
                foreach (var r in renderers)
                {
                    comb.Encapsulate(r.bounds);
                }
                // This is the combined box's half-depth along the heading. For example, hacia
                // (0.6, 0, 0.8) with extents (0.5, 1, 0.1) gives 0.38.
                float mitadPlaca = Mathf.Abs(comb.extents.x * hacia.x) + Mathf.Abs(comb.extents.z * hacia.z);
                // Pegada al tronco, con la base 25 cm bajo el suelo.
                var delante = new Vector3(apoyo.x, suelo - 0.25f + comb.extents.y, apoyo.z)
                    + hacia * (mitadPlaca * 0.1f);
                // The box bottom goes 0.25 m under the ground. Its centre lands on the hit point,
                // pushed a tenth of the half-depth towards the altar.
                placa.position += delante - comb.center;
            }

            Registro.Depurar($"Vegvísir: placa en el suelo ({suelo:0.00}; terreno medido {sueloMedido:0.00}) junto al tronco " +
                (impactos.Count > 0 ? $"({impactos[0].collider.name}, a {impactos[0].distance:0.00} m del rayo)." : "(sin colisión del tronco; a 1 m del centro)."));
        }

        /// <summary>
        /// La normal de la cara de la pieza: el eje local en el que sus mallas
        /// son más finas, con el sentido de la aproximada. Sin mallas, la
        /// aproximada.
        /// </summary>
        private static Vector3 CaraDeLaPlaca(Transform placa, Vector3 aproximada)
        {
            Bounds limites = default;
            bool hay = false;
            foreach (var mf in placa.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                var b = LimitesEnRaiz(
                    placa.worldToLocalMatrix * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds);
                if (!hay)
                {
                    limites = b;
                    hay = true;
                }
                else
                {
                    limites.Encapsulate(b);
                }
            }
            if (!hay)
            {
                return aproximada;
            }
            var e = limites.extents;
            // This picks the thinnest local axis. Ties prefer x, then y.
            var a = e.x <= e.y && e.x <= e.z ? Vector3.right
                : e.y <= e.z ? Vector3.up : Vector3.forward;
            // A perpendicular approximation gives the positive axis.
            return Vector3.Dot(a, aproximada) >= 0f ? a : -a;
        }

        public string GetHoverName()
        {
            return "$roa_vegvisir_nombre";
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "$roa_vegvisir_nombre\n[<color=yellow><b>$KEY_Use</b></color>] $roa_vegvisir_leer");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key does not repeat the reading.
            if (hold || Game.instance == null)
            {
                return false;
            }
            // Discovery and pins are made only for the local player.
            if (!(user is Player jugador) || jugador != Player.m_localPlayer)
            {
                return false;
            }

            // Cada reliquia se descubre en el mapa: el lugar más cercano a
            // esta piedra, con una marca que lleva su nombre.
            foreach (var arma in DefinicionArma.Todas)
            {
                // For example, Id "Abc" looks up "$roa_pin_abc".
                var pin = Localization.instance.Localize("$roa_pin_" + arma.Id.ToLowerInvariant());
                // The closest location is measured from this stone, not from the player.
                Game.instance.DiscoverClosestLocation(LugarReliquia.NombreUbicacion(arma.Id),
                    transform.position, pin, 9, false, false);
            }

            TextViewer.instance?.ShowText(TextViewer.Style.Rune, "$roa_vegvisir_titulo",
                "$roa_vegvisir_lore", true);
            jugador.Message(MessageHud.MessageType.TopLeft, "$roa_vegvisir_marcadas");
            return true;
        }
    }
}
