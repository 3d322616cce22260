using System;
using System.Collections.Generic;
using HarmonyLib;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// El hacha lanzada: un proyectil que vuela, se clava (en el suelo o en una criatura, a la que congela)
    /// y vuelve a la mano del jugador. Esto añade las tres fases, sus efectos y los golpes de vuelta.
    /// </summary>
    internal class LanzadaHrimnir : MonoBehaviour
    {
        internal const int Volando = 0;
        internal const int Clavada = 1;
        internal const int Volviendo = 2;

        private static readonly int ZdoEstado = "roa_hrimnir_estado".GetStableHashCode();

        private static readonly AccessTools.FieldRef<Projectile, bool> HaGolpeado =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> VelocidadProyectil =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");

        // El filo va hundido este tanto en lo que toca.
        private const float Hundir = 0.12f;

        private static int _mascaraSuelo;

        /// <summary>El lanzamiento vigente aquí. Si ya hay otro, el anterior se rinde.</summary>
        internal static LanzadaHrimnir Activa;

        /// <summary>El que lanzó.</summary>
        internal Player Jugador;
        private Projectile _proyectil;
        private ZNetView _nview;
        private Transform _giro;
        private float _giroVelocidad;
        private ItemDrop.ItemData _item;
        private int _etapa;
        private float _danio;
        private Vector3 _inicio;
        private float _desde;
        private bool _congeloYa;
        private bool _terminado;

        /// <summary>En qué fase está — se copia en el ZDO para que lo vean los demás clientes.</summary>
        internal int Estado { get; private set; }

        /// <summary>Si esta máquina es la que mueve el hacha.</summary>
        internal bool EsDueño => Jugador != null && _nview != null && _nview.IsValid() && _nview.IsOwner();

        /// <summary>
        /// The base spin speed is kept so Update can restore it after the Clavada phase zeroes it.
        /// </summary>
        private void Awake()
        {
            _proyectil = GetComponent<Projectile>();
            _nview = GetComponent<ZNetView>();
            _giro = transform.Find("RoA_giro");
            _giroVelocidad = _proyectil != null ? _proyectil.m_rotateVisual : 0f;
        }

        /// <summary>
        /// Only one throw is tracked in Activa. A previous one still alive ends without
        /// re-equipping, so only this one hands the item back.
        /// </summary>
        internal void Iniciar(Projectile proyectil, Player jugador, ItemDrop.ItemData item, int etapa)
        {
            Jugador = jugador;
            _item = item;
            _etapa = etapa;
            _danio = item.GetDamage().GetTotalDamage();
            _inicio = transform.position;
            _desde = Time.time;

            if (Activa != null && Activa != this)
            {
                Activa.Terminar(equipar: false);
            }
            Activa = this;

            PonerEstado(Volando);
            Registro.Depurar($"Hrímnir {etapa}: lanzada.");
        }

        /// <summary>Pone la fase (y la copia en el ZDO, que lo ven los demás).</summary>
        private void PonerEstado(int estado)
        {
            // _desde restarts at every phase change, so AutoVuelta counts from the moment it
            // sticks and VueltaTiempoMax from the moment it turns back.
            Estado = estado;
            _desde = Time.time;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                _nview.GetZDO().Set(ZdoEstado, estado);
            }
        }

        /// <summary>
        /// Lo que hace con una criatura con la que choca: la congela. Solo una vez por lanzamiento.
        /// </summary>
        internal void Congelar(Character victima)
        {
            // Only the first creature hit on a throw is frozen.
            if (_congeloYa)
            {
                return;
            }
            _congeloYa = true;

            // The last two arguments reach CongeladoSE.SetLevel as itemLevel and skillLevel,
            // carrying the stage and this throw's total damage rather than a real skill level.
            victima.GetSEMan().AddStatusEffect(Hrimnir.HashCongelado, resetTime: true, _etapa, _danio);

            Registro.Depurar($"Hrímnir {_etapa}: congela a {victima.m_name} " +
                             $"({ConfigReliquias.PorEtapa(Hrimnir.C.CongelarDuracion, _etapa, 0f):0.#} s" +
                             $"{(victima.IsBoss() ? ", jefe: solo ralentiza" : "")}).");
        }

        /// <summary>
        /// Se clava: el filo se posa en el punto de la colisión (en la piel, si es una criatura) y se queda
        /// ahí hasta que vuelva.
        /// </summary>
        /// <param name="punto">Dónde toca.</param>
        /// <param name="normal">Cara del collider — hacia fuera. (0,0,0) si no la hay.</param>
        /// <param name="victima">A quién ha tocado, si ha sido a alguien; si no, piedra o madera.</param>
        internal void Clavar(Vector3 punto, Vector3 normal, Character victima, string donde)
        {
            // Only a flying axe can stick; collisions while stuck or returning are ignored.
            if (Estado != Volando)
            {
                return;
            }

            HaGolpeado(_proyectil) = true; // que el motor no llame a su propio OnHit encima de este

            Vector3 direccion = VelocidadProyectil(_proyectil);
            Vector3 dir = direccion.sqrMagnitude > 0.01f ? direccion.normalized : transform.forward;

            // Contra una superficie: la dirección se inclina hacia dentro de la cara, para que entre de frente.
            if (normal.sqrMagnitude > 0.01f && victima == null)
            {
                // Subtracting the outward normal tilts the direction into the surface. For
                // example, flying level along +x onto flat ground (normal +y) gives (1,-1,0)
                // normalized, 45° downward.
                dir = (dir - normal.normalized).normalized;
            }

            // En la piel: el punto del golpe se posa sobre la malla de la criatura que de verdad se pinta,
            // en el lugar por el que habría entrado.
            _ancla = null;
            // On failure the axe anchors to the creature's own transform and keeps the raw contact
            // point.
            if (victima != null && PuntoEnLaPiel(victima, punto, dir, out Vector3 piel, out Transform hueso))
            {
                punto = piel;
                _ancla = hueso;
            }

            Posar(punto, dir);

            if (victima != null)
            {
                _clavadaEn = victima;
                _victima = victima;
                if (_ancla == null)
                {
                    _ancla = victima.transform;
                }
                // The pose is stored relative to the anchor so SeguirCriatura can replay it as the
                // bone animates.
                _relPos = _ancla.InverseTransformPoint(transform.position);
                _relRot = Quaternion.Inverse(_ancla.rotation) * transform.rotation;
                Registro.Depurar($"Hrímnir: en la piel de {victima.m_name}, hueso {_ancla.name}.");
            }

            PonerEstado(Clavada);

            // The spinning body goes back to identity, the pose BordeFilo measured the edge in.
            if (_giro != null)
            {
                _giro.localRotation = Quaternion.identity;
            }
            Registro.Depurar($"Hrímnir: clavada en {donde}.");
        }

        /// <summary>La criatura en la que está clavada, mientras siga ahí.</summary>
        private Character _clavadaEn;

        /// <summary>La criatura en la que se clavó.</summary>
        private Character _victima;

        /// <summary>Hueso al que va pegada en la criatura.</summary>
        private Transform _ancla;
        private Vector3 _relPos;
        private Quaternion _relRot;
        private readonly HashSet<Character> _golpeadosVuelta = new HashSet<Character>();

        private static Mesh _horneada;

        /// <summary>
        /// Busca el punto de la piel de la criatura en la línea del golpe, sobre la malla que se pinta y con
        /// la pose que tiene ahora, y el hueso más cercano a ese punto.
        /// <para/>
        /// Si ninguna malla cruza la línea, se usa el vértice más cercano a ella, siempre que no quede a más
        /// de 1,5 m.
        /// </summary>
        private static bool PuntoEnLaPiel(Character victima, Vector3 golpe, Vector3 dir, out Vector3 piel, out Transform hueso)
        {
            piel = golpe;
            hueso = null;
            try
            {
                // One shared mesh is reused for every bake, so no mesh is allocated per hit.
                if (_horneada == null)
                {
                    _horneada = new Mesh { name = "RoA_HrimnirPiel" };
                }

                // The ray starts 1.5 m behind the contact, so vertices slightly before the
                // reported point still count as in front; adelante is measured from there.
                Vector3 origen = golpe - dir * 1.5f;
                float mejorAdelante = float.MaxValue;
                float mejorCerca = float.MaxValue;
                Vector3 puntoCerca = golpe;
                SkinnedMeshRenderer sobre = null;
                SkinnedMeshRenderer cerca = null;

                foreach (SkinnedMeshRenderer malla in victima.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!malla.enabled || malla.sharedMesh == null || !malla.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Los vértices en mundo, con la pose que tiene puesta ahora mismo.
                    malla.BakeMesh(_horneada, useScale: true);
                    Transform t = malla.transform;
                    // BakeMesh with useScale already puts the renderer's scale into the vertices,
                    // so this matrix applies only position and rotation.
                    Matrix4x4 aMundo = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
                    Vector3[] vertices = _horneada.vertices;

                    for (int i = 0; i < vertices.Length; i++)
                    {
                        Vector3 p = aMundo.MultiplyPoint3x4(vertices[i]);
                        Vector3 hasta = p - origen;
                        float adelante = Vector3.Dot(hasta, dir);
                        if (adelante < 0f)
                        {
                            continue; // por detrás del punto de entrada
                        }
                        Vector3 enLaLinea = hasta - dir * adelante;
                        float lejos = enLaLinea.magnitude;

                        // Lo primero que se cruza a menos de 25 cm de la trayectoria; y aparte, el vértice
                        // más cercano a la línea, por si no hay ninguno.
                        if (lejos <= 0.25f && adelante < mejorAdelante)
                        {
                            mejorAdelante = adelante;
                            piel = p;
                            sobre = malla;
                        }
                        if (lejos < mejorCerca)
                        {
                            mejorCerca = lejos;
                            puntoCerca = p;
                            cerca = malla;
                        }
                    }
                }

                if (sobre == null)
                {
                    // Ninguna malla cruza la línea: el vértice más cercano, si no está demasiado lejos.
                    if (cerca == null || mejorCerca > 1.5f)
                    {
                        piel = golpe;
                        return false;
                    }
                    piel = puntoCerca;
                    sobre = cerca;
                }

                float mejor = float.MaxValue;
                // Picks the bone nearest the chosen skin point by squared distance; null entries
                // are skipped.
                foreach (Transform hb in sobre.bones)
                {
                    if (hb == null)
                    {
                        continue;
                    }
                    float d = (hb.position - piel).sqrMagnitude;
                    if (d < mejor)
                    {
                        mejor = d;
                        hueso = hb;
                    }
                }
                if (hueso == null)
                {
                    hueso = sobre.rootBone != null ? sobre.rootBone : sobre.transform;
                }
                return true;
            }
            catch (Exception e)
            {
                Registro.Aviso($"Hrímnir: no se pudo buscar la piel de {victima.m_name}: {e.Message}");
                piel = golpe;
                hueso = null;
                return false;
            }
        }

        /// <summary>
        /// Pone el hacha clavada: mirando en la dirección del filo, con la inclinación configurada, y
        /// desplazada para que la punta quede en el punto, hundida un poco.
        /// </summary>
        private void Posar(Vector3 punto, Vector3 filo)
        {
            // El «arriba» del hacha: la vertical proyectada sobre el plano del filo; si el filo va vertical,
            // otro eje.
            Vector3 arriba = Vector3.ProjectOnPlane(Vector3.up, filo);
            // The projection is nearly zero when the blade points straight up or down; the axe's
            // current back, then world forward, then supply the up axis.
            if (arriba.sqrMagnitude < 0.01f)
            {
                arriba = Vector3.ProjectOnPlane(-transform.forward, filo);
            }
            if (arriba.sqrMagnitude < 0.01f)
            {
                arriba = Vector3.ProjectOnPlane(Vector3.forward, filo);
            }

            // The configured tilt is a pitch about the blade's local x axis, applied after aiming.
            Quaternion orientacion = Quaternion.LookRotation(filo, arriba.normalized)
                                     * Quaternion.Euler(Hrimnir.C.ClavadaInclinacion.Value, 0f, 0f);

            // La punta: el desplazamiento del cuerpo que gira más lo que el filo adelanta desde su eje.
            float desplazamiento = _giro != null ? _giro.localPosition.z : 0f;
            transform.rotation = orientacion;
            // The tip ends Hundir past the contact point along the blade. For example, with a body
            // offset of 0.1 and an edge of 0.3, the origin sits 0.28 m before the point and the
            // tip 0.12 m beyond it.
            transform.position = punto + (orientacion * Vector3.forward) * Hundir
                                       - orientacion * new Vector3(0f, 0f, desplazamiento + BordeFilo());
        }

        private float _bordeFilo = -1f;

        /// <summary>
        /// Hasta dónde llega el filo desde su eje de giro: el punto más adelantado de la malla, que es la
        /// punta.
        /// </summary>
        private float BordeFilo()
        {
            if (_bordeFilo >= 0f)
            {
                return _bordeFilo;
            }
            // Cached before measuring, so a missing body or a rejected measure leaves 0.3 for
            // good.
            _bordeFilo = 0.3f; // lo que sale si la malla no se lee
            if (_giro == null)
            {
                return _bordeFilo;
            }
            float mejor = float.MinValue;

            // La orilla se mide con el cuerpo sin girar, que es como queda clavada.
            Quaternion real = _giro.localRotation;
            // The body spins while flying, and measuring at its current angle would give a
            // different reach.
            _giro.localRotation = Quaternion.identity;
            foreach (MeshFilter pieza in _giro.GetComponentsInChildren<MeshFilter>(true))
            {
                if (pieza.sharedMesh == null)
                {
                    continue;
                }
                Bounds caja = pieza.sharedMesh.bounds;
                // The eight corners of the mesh bounds: bit 0 picks the x side, bit 1 the y side,
                // bit 2 the z side.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 vertice = caja.center + Vector3.Scale(caja.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // En coordenadas del cuerpo que gira: lo que adelanta en z es hasta dónde asoma.
                    float delante = _giro.InverseTransformPoint(pieza.transform.TransformPoint(vertice)).z;
                    mejor = Mathf.Max(mejor, delante);
                }
            }
            _giro.localRotation = real;
            // Measures at or below zero, or 3 m and above, are discarded.
            if (mejor > 0f && mejor < 3f)
            {
                _bordeFilo = mejor;
            }
            return _bordeFilo;
        }

        /// <summary>
        /// Clavada en una criatura, el hacha sigue al hueso. Si la criatura muere o desaparece, cae al suelo
        /// o, si no lo hay, vuelve.
        /// </summary>
        private void SeguirCriatura()
        {
            if (_clavadaEn == null)
            {
                return;
            }
            // The axe stays in Clavada after release, so the AutoVuelta and distance checks still
            // bring it back.
            if (_clavadaEn.IsDead() || !_clavadaEn.gameObject.activeInHierarchy)
            {
                _clavadaEn = null;
                if (_mascaraSuelo == 0)
                {
                    _mascaraSuelo = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
                }
                // Cast from 0.5 m above, so a position slightly under the ground still finds it,
                // up to 20 m down.
                if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit suelo, 20f, _mascaraSuelo))
                {
                    // Cae al suelo con el filo hacia abajo y un poco hacia donde miraba.
                    Vector3 cuesta = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                    // Two parts down to one part horizontal gives about 63° below the horizontal.
                    Vector3 filo0 = (Vector3.down * 2f + (cuesta.sqrMagnitude > 0.01f
                        ? cuesta.normalized : Vector3.forward)).normalized;
                    Posar(suelo.point, filo0);
                }
                else
                {
                    Volver("criatura desaparecida");
                }
                return;
            }
            // The bone may have been destroyed while the creature lives.
            if (_ancla == null)
            {
                _ancla = _clavadaEn.transform;
            }
            transform.position = _ancla.TransformPoint(_relPos);
            // Y el giro, para que el filo se quede como se clavó.
            transform.rotation = _ancla.rotation * _relRot;
        }

        internal void Volver(string motivo)
        {
            // Ignored once returning or ended, so repeated calls restart nothing.
            if (Estado == Volviendo || _terminado)
            {
                return;
            }
            HaGolpeado(_proyectil) = true;
            _clavadaEn = null;
            // Each return starts with an empty hit list, so every enemy can be struck once per
            // return.
            _golpeadosVuelta.Clear();
            if (_victima != null)
            {
                _golpeadosVuelta.Add(_victima); // al que se le clavó no se le vuelve a dar al volver
            }
            PonerEstado(Volviendo);
            // The motive is compared as literal text, and only "llamada" plays the gesture.
            if (motivo == "llamada" && Hrimnir.C.GestoLlamada.Value)
            {
                GestoLlamada.Empezar(Jugador, transform.position);
            }
            Registro.Depurar($"Hrímnir: vuelve a la mano ({motivo}).");
        }

        /// <summary>La última fase de la que se han lanzado los efectos, y desde cuándo.</summary>
        private int _estadoVisto = -1;
        private float _estadoVistoDesde;

        /// <summary>El zumbido mientras vuela.</summary>
        private GameObject _sonidoGiro;

        /// <summary>El sonido del regreso, que sube de tono y de volumen mientras vuelve.</summary>
        private GameObject _sonidoVuelta;

        private const float WhooshDuracion = 1.5f;
        private const float WhooshPitchLento = 0.7f;
        private const float WhooshPitchRapido = 1.5f;
        private const float WhooshVolLento = 0.4f;
        private const float WhooshVolRapido = 1.2f;

        private void Efectos(int estado)
        {
            // One-shot effects fire only on a phase change. _estadoVisto starts at -1, so a client
            // that first sees the axe already stuck or returning still plays that effect once.
            if (estado != _estadoVisto)
            {
                if (estado == Clavada)
                {
                    Fx.Local("Hrimnir_Impacto", transform.position, Quaternion.identity, null, 1f, "Hrimnir");
                }
                if (estado == Volviendo)
                {
                    // El efecto de la llamada al dar media vuelta.
                    Fx.Local("Hrimnir_Llamar", transform.position, Quaternion.identity, null, 1f, "Hrimnir");
                }
                _estadoVisto = estado;
                _estadoVistoDesde = Time.time;
            }

            // El zumbido va colgado del hacha mientras vuela y se corta al pararse.
            if (estado == Volando && _sonidoGiro == null)
            {
                _sonidoGiro = Fx.Persistente("Hrimnir_Zumbido", transform);
            }
            else if (estado != Volando && _sonidoGiro != null)
            {
                UnityEngine.Object.Destroy(_sonidoGiro);
                _sonidoGiro = null;
            }

            // El sonido del regreso, mientras el hacha vuelve.
            if (estado == Volviendo && _sonidoVuelta == null)
            {
                _sonidoVuelta = Fx.Persistente("Hrimnir_Vuelta", transform);
            }
            else if (estado != Volviendo && _sonidoVuelta != null)
            {
                UnityEngine.Object.Destroy(_sonidoVuelta);
                _sonidoVuelta = null;
            }
            if (_sonidoVuelta != null)
            {
                // Sube de tono y de volumen durante los primeros instantes de la vuelta.
                float t = Mathf.Clamp01((Time.time - _estadoVistoDesde) / WhooshDuracion);
                foreach (ZSFX z in _sonidoVuelta.GetComponentsInChildren<ZSFX>())
                {
                    z.SetPitchModifier(Mathf.Lerp(WhooshPitchLento, WhooshPitchRapido, t));
                    z.SetVolumeModifier(Mathf.Lerp(WhooshVolLento, WhooshVolRapido, t));
                }
            }
        }

        private void Update()
        {
            if (_proyectil == null || _nview == null || !_nview.IsValid())
            {
                return;
            }
            // The owner with a known player uses its own phase; every other machine follows the
            // ZDO, defaulting to Volando.
            int estado = _nview.IsOwner() && Jugador != null
                ? Estado
                : _nview.GetZDO().GetInt(ZdoEstado, Volando);

            Efectos(estado);

            if (estado == Clavada)
            {
                _proyectil.m_rotateVisual = 0f;
                if (_giro != null)
                {
                    _giro.localRotation = Quaternion.identity;
                }
            }
            else
            {
                _proyectil.m_rotateVisual = _giroVelocidad;
            }
        }

        // Solo la mueve el dueño, al paso de la física.
        private void FixedUpdate()
        {
            // The axe moves on one machine only; the others just show effects in Update.
            if (_terminado || !EsDueño)
            {
                return;
            }
            _proyectil.m_ttl = 60f; // que el juego no la destruya por su cuenta mientras dura

            if (Jugador.IsDead())
            {
                Terminar(equipar: true);
                return;
            }

            var c = Hrimnir.C;
            float deJugador = Vector3.Distance(transform.position, Jugador.transform.position);

            switch (Estado)
            {
                case Volando:
                    // Measured from the launch point, not from the player.
                    if (Vector3.Distance(transform.position, _inicio) > c.DistanciaLlamada.Value)
                    {
                        Volver("distancia máxima");
                    }
                    break;

                case Clavada:
                    SeguirCriatura();
                    // Time is checked first, so when both apply the logged motive is "tiempo".
                    if (Time.time - _desde > c.AutoVuelta.Value)
                    {
                        Volver("tiempo");
                    }
                    else if (deJugador > c.DistanciaLlamada.Value)
                    {
                        // El jugador se ha alejado demasiado: vuelve sola.
                        Volver("jugador lejos");
                    }
                    break;

                case Volviendo:
                    MoverDeVuelta(c);
                    break;
            }
        }

        /// <summary>
        /// Vuelve en línea recta a la mano derecha del jugador y, al llegar (o pasado el tiempo máximo),
        /// termina.
        /// </summary>
        private void MoverDeVuelta(ConfigReliquias.ConfigArma c)
        {
            VisEquipment visual = Jugador.GetComponent<VisEquipment>();
            Vector3 punto = visual != null && visual.m_rightHand != null
                ? visual.m_rightHand.position
                : Jugador.GetCenterPoint();

            Vector3 antes = transform.position;
            float paso = c.VueltaVelocidad.Value * Time.fixedDeltaTime;
            // A step longer than 1.2 m widens the arrival radius to one step, so fast returns
            // still finish. For example, speed 60 and a 0.02 s step give 1.2 m.
            if (Vector3.Distance(antes, punto) <= Mathf.Max(1.2f, paso) || Time.time - _desde > c.VueltaTiempoMax.Value)
            {
                // Ya está (o no merece la pena pelear con el salto final): a la mano, y se acabó.
                Terminar(equipar: true);
                return;
            }

            // En línea recta hacia la mano, movida aquí y no por el vuelo del proyectil.
            Vector3 siguiente = Vector3.MoveTowards(antes, punto, paso);
            transform.position = siguiente;

            // With no movement, LookRotation would get a zero vector.
            if (siguiente != antes)
            {
                transform.rotation = Quaternion.LookRotation(siguiente - antes);
            }

            GestoLlamada.Apuntar(Jugador, siguiente);

            // Y por el camino golpea a los enemigos que cruza, una vez a cada uno.
            GolpesDeVuelta(c, antes, siguiente);
        }

        private void GolpesDeVuelta(ConfigReliquias.ConfigArma c, Vector3 desde, Vector3 hasta)
        {
            // A factor of zero or less turns off return hits.
            if (c.VueltaDano.Value <= 0f)
            {
                return;
            }
            Vector3 paso = hasta - desde;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == Jugador || ch.IsDead() || _golpeadosVuelta.Contains(ch) || !BaseAI.IsEnemy(Jugador, ch))
                {
                    continue;
                }

                // Cada criatura cuenta como un cilindro vertical de su radio y su altura.
                Vector3 centro = ch.transform.position;
                // Each creature is a cylinder from the feet up, at least 0.5 m tall and 0.3 m in
                // radius, widened by VueltaRadio. For example, radius 0.2 and VueltaRadio 0.5 give
                // a hit within 0.8 m horizontally.
                float largo = Mathf.Max(0.5f, ch.GetHeight());
                float lejos = c.VueltaRadio.Value + Mathf.Max(0.3f, ch.GetRadius());

                // El punto del tramo más cercano en horizontal, y que quede a su altura.
                float fraccion = 0f;
                Vector3 plano = new Vector3(paso.x, 0f, paso.z);
                if (plano.sqrMagnitude > 1e-6f)
                {
                    // Fraction along the step of the point nearest the centre in the horizontal
                    // plane, clamped to the step's ends. A step with no horizontal length uses its
                    // start.
                    fraccion = Mathf.Clamp01(Vector3.Dot(new Vector3(centro.x - desde.x, 0f, centro.z - desde.z), plano)
                                              / plano.sqrMagnitude);
                }
                Vector3 cercano = desde + paso * fraccion;
                // The height band reaches VueltaRadio below the feet and above the head.
                if (new Vector2(cercano.x - centro.x, cercano.z - centro.z).magnitude > lejos
                    || cercano.y < centro.y - c.VueltaRadio.Value
                    || cercano.y > centro.y + largo + c.VueltaRadio.Value)
                {
                    continue;
                }

                // Marked before dealing damage, so the creature is struck at most once on this
                // return.
                _golpeadosVuelta.Add(ch);

                HitData golpe = new HitData();
                golpe.m_damage = _item.GetDamage();
                golpe.m_damage.Modify(c.VueltaDano.Value);
                golpe.m_point = ch.GetCenterPoint();
                golpe.m_dir = paso.sqrMagnitude > 1e-6f ? paso.normalized : transform.forward;
                golpe.m_pushForce = _proyectil.m_attackForce * 0.5f;
                golpe.m_ranged = true; // cuenta como ataque a distancia
                golpe.m_skill = _item.m_shared.m_skillType;
                golpe.m_hitType = HitData.HitType.PlayerHit;
                golpe.SetAttacker(Jugador);
                ch.Damage(golpe);

                _proyectil.m_hitEffects.Create(golpe.m_point, Quaternion.identity);
                Registro.Depurar($"Hrímnir: golpe de vuelta a {ch.m_name}.");
            }
        }

        internal void Terminar(bool equipar)
        {
            // Set before Devolver and the destroy, so OnDestroy, which checks the same flag, hands
            // nothing back a second time.
            if (_terminado)
            {
                return;
            }
            _terminado = true;

            if (Activa == this)
            {
                Activa = null;
            }

            Devolver(equipar);

            // Only the owner removes the network object.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void Devolver(bool equipar)
        {
            // Si esta arma ya no está en vuelo, no hay nada que devolver.
            if (_item == null || Hrimnir.EnVuelo != _item)
            {
                return;
            }
            Hrimnir.EnVuelo = null;
            Hrimnir.EmpezarRecarga();
            GestoLlamada.Terminar(Jugador);

            // Re-equips only a living player who still carries the item; otherwise only the
            // cooldown starts.
            if (equipar && Jugador != null && !Jugador.IsDead()
                && Jugador.GetInventory().ContainsItem(_item))
            {
                Jugador.EquipItem(_item);
                VisEquipment visual = Jugador.GetComponent<VisEquipment>();
                Fx.Todos("Hrimnir_Atrapar",
                        visual != null && visual.m_rightHand != null ? visual.m_rightHand.position : Jugador.GetCenterPoint(),
                        Quaternion.identity, Jugador.GetComponent<ZNetView>(), 1f, "Hrimnir");
                Registro.Depurar("Hrímnir: vuelve a la mano.");
            }
        }

        // Si se destruye por otra vía (al descargar el mundo, por ejemplo): que el arma vuelva a la mano
        // igualmente y empiece la recarga.
        private void OnDestroy()
        {
            // Other clients never set Jugador, so only the thrower's machine returns the item
            // here.
            if (_terminado || Jugador == null)
            {
                return;
            }
            _terminado = true;
            if (Activa == this)
            {
                Activa = null;
            }
            Devolver(equipar: true);
        }
    }
}
