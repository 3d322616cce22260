using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using HarmonyLib;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Componente que añade la FX de las armas legendarias según la etapa: goteo y luces,
    /// la carga y la cuerda de Ýdalir, la carga de Gram, los cuervos de Gungnir y la
    /// ferocidad de Geri y Freki.
    /// </summary>
    internal class EfectosLegendaria : MonoBehaviour
    {
        public string Arma;
        public int Etapa;
        public bool RotacionIzquierdaFija;

        /// <summary>Tensado forzado desde fuera; negativo si no se fuerza.</summary>
        public static float TensadoForzado = -1f;
        public static readonly int ZdoTensado = "roa_ydalir_tensado".GetStableHashCode();
        public static readonly int ZdoGramCargado = "roa_gram_cargado".GetStableHashCode();
        public static readonly int ZdoGramCarga = "roa_gram_carga".GetStableHashCode();
        public static readonly int ZdoFerocidad = "roa_gerifreki_ferocidad".GetStableHashCode();

        private static readonly int ParamCharged = Animator.StringToHash("Charged");
        private static readonly Regex PatronEstado = new Regex(@"^State(\d)");
        /// <summary>
        /// The charge overshoots near full draw and settles back. Draw 0.8 gives 1.05, 0.96 peaks
        /// at 2.1, and a full draw gives 1.6.
        /// </summary>
        private static readonly AnimationCurve CargaTensado = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.8f, 1.05f), new Keyframe(0.96f, 2.1f), new Keyframe(1f, 1.6f));
        private static readonly AnimationCurve DestelloDisparo = new AnimationCurve(
            new Keyframe(0f, 2.6f), new Keyframe(0.045f, 3.8f), new Keyframe(0.22f, 0f));
        private static readonly int PropCarga = Shader.PropertyToID("_ChargeGain");
        private static readonly int ParamFerocidad = Animator.StringToHash("Ferocity");
        private static readonly int PropIntensidad = Shader.PropertyToID("_Intensity");
        private const float CargaSeApaga = 0.14f;
        private const float CuerdaVuelve = 0.12f;

        private Animator _animador;
        private float _cargaAlSoltar;
        private Player _jugador;
        private ZNetView _nview;
        private Transform _izquierda;
        private float _tensadoAnterior;
        private readonly List<Animator> _animadoresFerocidad = new List<Animator>();
        private readonly List<Material> _matCarga = new List<Material>();
        private readonly List<Material> _matDisparo = new List<Material>();
        private readonly List<SkinnedMeshRenderer> _cuerdas = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// The far-past start time keeps the release flash off until the first shot.
        /// </summary>
        private float _disparo = -100f;
        private readonly List<(Renderer r, int desde)> _estados = new List<(Renderer r, int desde)>();
        private int _ferocidadAplicada = -1;
        private CuervosFantasma _cuervos;

        private readonly List<(Light luz, float intensidad, float fase)> _luces = new List<(Light luz, float intensidad, float fase)>();
        private GameObject _tonoGram;
        private const float DuracionDestello = 0.18f;
        private readonly List<(Material m, float intensidad, bool destello)> _matGram = new List<(Material m, float intensidad, bool destello)>();
        private readonly List<(Renderer r, bool destello)> _piezasGram = new List<(Renderer r, bool destello)>();
        private float _cargaGramAnterior;
        /// <summary>
        /// The far-past start time keeps the full-charge flash off until Gram first fills.
        /// </summary>
        private float _llenoDesde = -100f;

        private void Awake()
        {
            _animador = GetComponentInChildren<Animator>(true);
            // Animadores que llevan el parámetro "Ferocity".
            foreach (var a in GetComponentsInChildren<Animator>(true))
                if (a.runtimeAnimatorController != null && TieneParametro(a, "Ferocity"))
                    _animadoresFerocidad.Add(a);
            // Piezas "StateN": solo se muestran desde el nivel N.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var m = PatronEstado.Match(r.name);
                // The regex captures one digit, so "State3" gives 3 and "State12" gives 1. The
                // digit character minus '0' is its value.
                if (m.Success) _estados.Add((r, m.Groups[1].Value[0] - '0'));
            }
        }

        private void Start()
        {
            _jugador = GetComponentInParent<Player>();
            if (_jugador != null) _nview = _jugador.GetComponent<ZNetView>();

            // _ferocidadAplicada starts at -1, so this first call always applies. Only "StateN"
            // parts with N of 0 stay visible.
            AplicarFerocidad(0);

            if (Arma == "Ydalir" && _jugador != null) PrepararArco();
            if (Arma == "Gram" && _jugador != null) PrepararGram();

            Goteo();

            // Los cuervos rodean al jugador solo si no lleva Gungnir en la espalda.
            if (Arma == "Gungnir" && Etapa >= 5 && _jugador != null && !EnLaEspalda())
                _cuervos = CuervosFantasma.Crear(_jugador.transform);
        }

        /// <summary>Indica si el arma cuelga de la espalda del jugador.</summary>
        private bool EnLaEspalda()
        {
            // The search stops at the player, so attach points above the player are never checked.
            for (var t = transform.parent; t != null && t != _jugador.transform; t = t.parent)
                if (t.name.StartsWith("attach_back")) return true;
            return false;
        }

        /// <summary>
        /// Gotea el resplandor del arma: gotas que caen desde la pieza mayor de cada modelo, con
        /// la intensidad del equipo y una luz por pieza.
        /// </summary>
        private void Goteo()
        {
            var g = Efectos.Goteo.De(Arma);
            if (g == null) return;

            // Etapa IV va al factor configurado; Tyrfing queda siempre al 55%.
            float factor = Etapa >= 5 ? 1f
                : Arma == "Tyrfing" ? 0.55f
                : Efectos.Goteo.FactorEtapaIV.Value;
            float tasa = Etapa >= g.EtapaMinima ? g.Tasa.Value * factor : 0f;
            float luz = g.Luz != null ? g.Luz.Value *
                ConfigReliquias.PorEtapa(Efectos.Goteo.LuzPorEtapa, Etapa, 0f) : 0f;
            float escarcha = Arma == "Ydalir" && Etapa >= 5 ? Efectos.Goteo.YdalirEscarcha.Value : 0f;
            if (tasa <= 0f && luz <= 0f && escarcha <= 0f) return;

            var objetivos = new List<Transform>();
            var cuerpo = transform.Find("modelo");
            // Once moved to the other hand, "modelo_izq" is no longer a child of this object. Find
            // would miss it, so the stored reference is used instead.
            var izquierda = _izquierda != null ? _izquierda : transform.Find("modelo_izq");
            if (cuerpo != null) objetivos.Add(cuerpo);
            if (izquierda != null) objetivos.Add(izquierda);
            // If neither model child exists, the whole weapon is searched.
            if (objetivos.Count == 0) objetivos.Add(transform);

            foreach (var objetivo in objetivos)
            {
                Renderer mejor = null;
                float tamano = 0f;
                foreach (var r in objetivo.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                    if (r.name.StartsWith("FX_") || r.name.StartsWith("VFX_") || r.name.StartsWith("Charge_") ||
                        r.name.StartsWith("Release_") || r.name.StartsWith("State")) continue;
                    float s = r.bounds.size.sqrMagnitude;
                    // For Ýdalir, the skinned mesh or the stave is always preferred as the drip
                    // source over larger parts.
                    if (Arma == "Ydalir" && (r is SkinnedMeshRenderer || r.name.StartsWith("Yew_Stave"))) s += 1000f;
                    if (s > tamano) { tamano = s; mejor = r; }
                }
                if (mejor == null) continue;

                // The rate is split among the pieces, so two pieces together drip as much as one.
                if (tasa > 0f &&
                    Efectos.Fx.Superficie(mejor, g.Color(), tasa / objetivos.Count, g.Gravedad, g.Tamano, g.Vida, "RoA_Goteo", g.Estilo, g.Estelas,
                        g.LuzParticulas != null ? g.LuzParticulas.Value * (Etapa >= 5 ? 1f : 0.6f) : 0f) != null)
                    Registro.Depurar(string.Format("{0} (etapa {1}): goteo desde '{2}'.", Arma, Etapa, mejor.name));

                // Escarcha de Ýdalir: polvo de nieve azul fría.
                if (escarcha > 0f)
                    Efectos.Fx.Superficie(mejor, new Color(0.85f, 0.95f, 1f), escarcha, 0.02f, 0.035f, 1.2f,
                        "RoA_Escarcha", Efectos.Fx.Estilo.Chispa, false, 0f);

                // Cada pieza alumbra con su propia luz puntual, sin sombras, que parpadea suavemente.
                if (luz > 0f)
                {
                    var l = new GameObject("RoA_GoteoLuz").AddComponent<Light>();
                    l.transform.SetParent(mejor.transform, false);
                    l.transform.position = mejor.bounds.center;
                    l.type = LightType.Point;
                    l.color = g.ColorLuz;
                    l.range = 2.5f;
                    l.shadows = LightShadows.None;
                    // A random phase per light keeps the pieces from flickering in step.
                    _luces.Add((l, luz, UnityEngine.Random.value * 10f));
                }
            }
        }

        /// <summary>Cada luz parpadea suavemente desde su fase: un seno y ruido de Perlin.</summary>
        private void ParpadearLuces()
        {
            float t = Time.time;
            foreach (var (luz, intensidad, fase) in _luces)
                if (luz != null)
                    luz.intensity = intensidad * (0.8f + 0.12f * Mathf.Sin(t * 3.1f + fase) + 0.08f * Mathf.PerlinNoise(t * 4f, fase));
        }

        /// <summary>
        /// Gram trae en el prefab sus piezas de carga ("Charge_"). Se muestran o se apagan según
        /// la carga que diga el ZDO: "roa_gram_cargado" la deja llena y "roa_gram_carga" da el
        /// progreso.
        /// </summary>
        private void PrepararGram()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                bool destello = r.name.StartsWith("Charge_ReadyFlash");
                if (!r.name.StartsWith("Charge_") && !destello) continue;
                _piezasGram.Add((r, destello));
                // Reading Renderer.materials creates per-renderer material copies. OnDestroy
                // destroys them.
                foreach (var m in r.materials)
                    if (m != null && m.HasProperty(PropIntensidad))
                        _matGram.Add((m, m.GetFloat(PropIntensidad), destello));
            }
            // Las piezas las maneja la carga, así que los animadores se apagan.
            if (_piezasGram.Count > 0)
                foreach (var a in GetComponentsInChildren<Animator>(true)) a.enabled = false;
            Registro.Depurar(string.Format("Gram: {0} piezas de carga y {1} materiales.",
                _piezasGram.Count, _matGram.Count));
        }

        private void GramVisual(float carga)
        {
            // The flash starts only on the frame the charge first reaches full, and it lasts 0.18
            // s.
            if (carga >= 1f && _cargaGramAnterior < 1f) _llenoDesde = Time.time;
            bool destello = Time.time - _llenoDesde < DuracionDestello;

            foreach (var (r, flash) in _piezasGram)
                if (r != null) r.enabled = flash ? destello : carga > 0.02f;

            // Cargándose brilla poco y va subiendo; lleno, vuelve a su sitio y hace un flash.
            float intensidad = Mathf.Lerp(0.15f, 1f, carga);
            // Flash materials keep their base intensity. The others scale from 15% to 100% of the
            // intensity read in PrepararGram. For example, a charge of 0.5 gives 57.5%.
            foreach (var (m, valor, flash) in _matGram)
                if (m != null) m.SetFloat(PropIntensidad, flash ? valor : valor * intensidad);

            // El tono de carga del SFX sube con la carga.
            bool cargando = carga > 0.02f && carga < 1f;
            // The charging sound exists only while the charge is strictly between 0.02 and 1. It
            // is removed when the sword is full or empty.
            if (cargando && _tonoGram == null)
                _tonoGram = Efectos.Fx.Persistente("Gram_Cargando", transform);
            else if (!cargando && _tonoGram != null)
            {
                UnityEngine.Object.Destroy(_tonoGram); _tonoGram = null;
            }
            if (_tonoGram != null)
                foreach (var a in _tonoGram.GetComponentsInChildren<ZSFX>())
                    a.SetPitchModifier(Mathf.Lerp(0.75f, 1.5f, carga));

            _cargaGramAnterior = carga;
        }

        /// <summary>El arco de Ýdalir trae varios renderizadores sobre la misma malla: la cuerda,
        /// la aurora de la carga y la del disparo. Visible siempre; su magia la lleva el tensador.</summary>
        private void PrepararArco()
        {
            // The animators are turned off so they cannot overwrite the blend shape and
            // _ChargeGain values that ArcoVisual sets every frame.
            foreach (var a in GetComponentsInChildren<Animator>(true)) a.enabled = false;

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer sm && sm.sharedMesh != null && sm.sharedMesh.blendShapeCount > 0)
                    _cuerdas.Add(sm);
                bool carga = r.name.StartsWith("Charge_");
                bool disparo = r.name.StartsWith("Release_");
                if (!carga && !disparo) continue;
                foreach (var m in r.materials)
                    if (m != null && m.HasProperty(PropCarga))
                    {
                        // Charge and release start dark, so nothing shows before the first draw.
                        m.SetFloat(PropCarga, 0f);
                        (carga ? _matCarga : _matDisparo).Add(m);
                    }
            }
            Registro.Depurar(string.Format("Ýdalir: {0} materiales de carga, {1} de disparo y {2} cuerdas.",
                _matCarga.Count, _matDisparo.Count, _cuerdas.Count));
        }

        /// <summary>
        /// La carga sube con la curva del tensado, cae en seco al soltar y un destello de
        /// disparo se despliega y se apaga desde el momento del disparo.
        /// </summary>
        private void ArcoVisual(float tensado)
        {
            float t = Time.time - _disparo;
            // The release flash lasts until the curve's last key, 0.22 s after the shot.
            bool destello = t < DestelloDisparo.keys[DestelloDisparo.length - 1].time;

            float carga = CargaTensado.Evaluate(tensado);
            // After release, the charge falls linearly to zero over 0.14 s. For example, a
            // full-draw shot starts at 1.6 and reaches 0.8 at 0.07 s.
            if (tensado <= 0.001f && t < CargaSeApaga)
                carga = Mathf.Lerp(_cargaAlSoltar, 0f, t / CargaSeApaga);

            float aurora = destello ? DestelloDisparo.Evaluate(t) : 0f;

            // La cuerda la tiende el tensado; al soltar vuelve a su sitio en poco tiempo.
            float cuerda = tensado > 0.001f ? tensado * 100f
                : Mathf.Lerp(100f, 0f, t / CuerdaVuelve) * (_cargaAlSoltar > 0f ? 1f : 0f);

            foreach (var m in _matCarga) m.SetFloat(PropCarga, carga);
            foreach (var m in _matDisparo) m.SetFloat(PropCarga, aurora);
            foreach (var sm in _cuerdas)
                if (sm != null) sm.SetBlendShapeWeight(0, Mathf.Clamp(cuerda, 0f, 100f));
        }

        /// <summary>
        /// Rotación de la pieza de la otra mano de Geri y Freki cuando no se calcula como espejo
        /// o la configuración la fija.
        /// </summary>
        public Quaternion RotacionIzquierda = Quaternion.identity;

        /// <param name="cuerpo">El cuerpo con esqueleto del jugador dueño.</param>
        public void LlevarIzquierda(Transform mano, Transform manoGeri, SkinnedMeshRenderer cuerpo)
        {
            var izq = transform.Find("modelo_izq");
            var geri = transform.Find("modelo");
            if (izq == null || mano == null) return;

            // La corrección sale del espejo de Geri o se fija en la configuración.
            if (!RotacionIzquierdaFija && geri != null && manoGeri != null &&
                Espejo(mano, manoGeri, geri, cuerpo, out var corrector, out string como))
            {
                izq.SetParent(mano, false);
                // This takes the corrector apart into its pieces: column 3 is the position,
                // columns 2 and 1 give forward and up, and the column lengths give the scale. It
                // assumes the matrix has no shear.
                izq.localPosition = corrector.GetColumn(3);
                izq.localRotation = Quaternion.LookRotation(corrector.GetColumn(2), corrector.GetColumn(1));
                izq.localScale = new Vector3(((Vector3)corrector.GetColumn(0)).magnitude,
                    ((Vector3)corrector.GetColumn(1)).magnitude, ((Vector3)corrector.GetColumn(2)).magnitude);
            }
            else
            {
                // La escala se corrige contra el lossyScale de cada parte, no contra 1.
                var escalaGeri = (geri != null ? geri : izq).lossyScale;
                izq.SetParent(mano, false);
                izq.localPosition = Vector3.zero;
                izq.localRotation = RotacionIzquierda;
                var escalaMano = mano.lossyScale;
                // The result keeps Freki's world scale equal to Geri's. For example, a Geri world
                // scale of 1 under a hand with world scale 0.01 gives a local scale of 100.
                izq.localScale = new Vector3(escalaGeri.x / escalaMano.x,
                    escalaGeri.y / escalaMano.y, escalaGeri.z / escalaMano.z);
                como = "rotación de la configuración";
            }
            _izquierda = izq;
            Registro.Depurar(string.Format("Geri y Freki: Freki pasa a '{0}' ({1}): posición {2}, rotación {3}, escala en el mundo {4} (Geri {5}).",
                mano.name, como, izq.localPosition, izq.localRotation.eulerAngles, izq.lossyScale,
                geri != null ? geri.lossyScale : Vector3.zero));
        }

        /// <summary>
        /// Calcula la pose local de la pieza de la otra mano como espejo de Geri: toma el marco
        /// de cada mano (del esqueleto o, si no se puede, de la pose actual), refleja sobre el
        /// eje en que más se separan las manos y expresa el resultado en la mano de destino.
        /// Falla si el resultado invierte la orientación.
        /// </summary>
        private static bool Espejo(Transform mano, Transform manoGeri, Transform geri,
            SkinnedMeshRenderer cuerpo, out Matrix4x4 local, out string como)
        {
            local = Matrix4x4.identity;
            Matrix4x4 Mi, Md;
            if (MarcoBind(mano, cuerpo, out Mi) && MarcoBind(manoGeri, cuerpo, out Md))
            {
                como = "espejo de Geri en la pose del esqueleto";
            }
            else
            {
                var raiz = cuerpo != null ? cuerpo.transform : mano.root;
                Mi = raiz.worldToLocalMatrix * mano.localToWorldMatrix;
                Md = raiz.worldToLocalMatrix * manoGeri.localToWorldMatrix;
                como = "espejo de Geri en la pose actual";
            }

            var A = Mi.GetColumn(3);
            var B = Md.GetColumn(3);
            Vector3 v = A - B;
            int eje = 0;
            for (int i = 1; i < 3; i++)
                if (Mathf.Abs(v[i]) > Mathf.Abs(v[eje])) eje = i;
            // If the hands are practically at the same spot on every axis, there is no mirror
            // plane to reflect across.
            if (Mathf.Abs(v[eje]) < 1e-4f) return false;

            var E = Matrix4x4.identity;
            E[eje, eje] = -1f;
            // This reflects across the plane midway between the hands on that axis: x' = A + B -
            // x. For example, with A = 0.3 and B = -0.3 the plane sits at 0, so 0.3 maps to -0.3.
            E[eje, 3] = A[eje] + B[eje];
            var R = manoGeri.worldToLocalMatrix * geri.localToWorldMatrix;
            // Geri's pose is taken into its hand's frame (R), lifted to model space (Md), mirrored
            // (E), and brought into the target hand's frame (Mi.inverse). E alone flips
            // handedness, so the final Z flip cancels it and leaves a proper rotation.
            local = Mi.inverse * E * Md * R * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            // A negative determinant means the result is still a mirror image. LookRotation and
            // the per-column scale in LlevarIzquierda cannot express that, so the caller uses the
            // configured rotation instead.
            return local.determinant > 0f;
        }

        /// <summary>
        /// Marco de la articulación en el espacio del modelo, tomado del bindpose del primer
        /// hueso del esqueleto que la contiene o es ella misma.
        /// </summary>
        private static bool MarcoBind(Transform articulacion, SkinnedMeshRenderer cuerpo, out Matrix4x4 marco)
        {
            marco = Matrix4x4.identity;
            if (cuerpo == null || cuerpo.sharedMesh == null) return false;
            try
            {
                var huesos = cuerpo.bones;
                var poses = cuerpo.sharedMesh.bindposes;
                // Each bone pairs with the bindpose at the same index, so mismatched arrays cannot
                // be used.
                if (huesos == null || poses == null || poses.Length != huesos.Length) return false;
                for (var t = articulacion; t != null; t = t.parent)
                {
                    int i = Array.IndexOf(huesos, t);
                    if (i < 0) continue;
                    // The inverse bindpose gives the bone's frame in model space at bind time.
                    // Multiplying by the joint's offset from that bone gives the joint's own bind
                    // frame.
                    marco = poses[i].inverse * (t.worldToLocalMatrix * articulacion.localToWorldMatrix);
                    return true;
                }
            }
            catch (Exception e)
            {
                Registro.Depurar("Geri y Freki: no se pudo leer la pose del esqueleto (" + e.Message + ").");
            }
            return false;
        }

        private void OnDestroy()
        {
            if (_izquierda != null) UnityEngine.Object.Destroy(_izquierda.gameObject);
            // These are the material copies made by Renderer.materials in PrepararArco and
            // PrepararGram.
            foreach (var m in _matCarga) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (var m in _matDisparo) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (var (m, _, _) in _matGram) if (m != null) UnityEngine.Object.Destroy(m);
            if (_cuervos != null) UnityEngine.Object.Destroy(_cuervos.gameObject);
        }

        private void Update()
        {
            if (_luces.Count > 0) ParpadearLuces();
            // Lights flicker even without a network view. Everything below needs the owner's ZDO.
            if (_jugador == null || _nview == null || !_nview.IsValid()) return;
            var zdo = _nview.GetZDO();
            bool soy = _jugador == Player.m_localPlayer;
            switch (Arma)
            {
                case "Ydalir":
                {
                    float tensado;
                    if (soy)
                    {
                        // A forced draw value takes the place of the player's real draw.
                        tensado = TensadoForzado >= 0f ? Mathf.Clamp01(TensadoForzado) : Mathf.Clamp01(_jugador.GetAttackDrawPercentage());
                        float anterior = zdo.GetFloat(ZdoTensado);
                        // A change of 0.03 or less is not sent, which limits network writes. A
                        // drop to exactly zero is always sent, so other clients see the release
                        // and trigger the shot.
                        if (Mathf.Abs(tensado - anterior) > 0.03f || (tensado == 0f && anterior != 0f))
                            zdo.Set(ZdoTensado, tensado);
                    }
                    else
                    {
                        tensado = zdo.GetFloat(ZdoTensado);
                    }

                    // El tiro sale al soltar: la carga se congela y el destello arranca.
                    if (_tensadoAnterior >= 0.1f && tensado <= 0.001f)
                    {
                        _disparo = Time.time;
                        _cargaAlSoltar = CargaTensado.Evaluate(_tensadoAnterior);
                        Registro.Depurar(string.Format("Ýdalir: disparo (tensado {0:0.00}, carga {1:0.00}).",
                            _tensadoAnterior, _cargaAlSoltar));
                    }
                    else if (tensado > 0.001f) _cargaAlSoltar = 0f;

                    ArcoVisual(tensado);
                    _tensadoAnterior = tensado;
                    break;
                }
                case "Gram":
                {
                    // Con piezas de carga se muestran según la carga; si no, el animador
                    // recibe si está cargada.
                    bool cargado = zdo.GetBool(ZdoGramCargado);
                    if (_piezasGram.Count > 0)
                        GramVisual(cargado ? 1f : Mathf.Clamp01(zdo.GetFloat(ZdoGramCarga)));
                    else if (_animador != null)
                        _animador.SetBool(ParamCharged, cargado);
                    break;
                }
                case "GeriFreki":
                {
                    // El dueño calcula la ferocidad y la comparte; los demás la leen del ZDO.
                    int fer;
                    // Only the local owner writes the value. The other players only read it.
                    if (soy)
                    {
                        fer = GeriFreki.NivelFerocidad();
                        if (zdo.GetInt(ZdoFerocidad) != fer) zdo.Set(ZdoFerocidad, fer, false);
                    }
                    else fer = zdo.GetInt(ZdoFerocidad);
                    AplicarFerocidad(fer);
                    break;
                }
            }
        }

        private static bool TieneParametro(Animator a, string nombre)
        {
            try { foreach (var p in a.parameters) if (p.name == nombre) return true; }
            catch { }
            return false;
        }

        private void AplicarFerocidad(int nivel)
        {
            if (_animadoresFerocidad.Count > 0)
            {
                foreach (var a in _animadoresFerocidad)
                    if (a != null && a.isActiveAndEnabled && a.GetInteger(ParamFerocidad) != nivel)
                        a.SetInteger(ParamFerocidad, nivel);
                _ferocidadAplicada = nivel;
                return;
            }
            // Part visibility is updated only when the level changes and "StateN" parts exist.
            if (nivel == _ferocidadAplicada || _estados.Count == 0) return;
            _ferocidadAplicada = nivel;
            foreach (var (r, desde) in _estados)
                if (r != null) r.enabled = nivel >= desde;
        }
    }

    /// <summary>
    /// Tras colgar Geri y Freki en una mano, lleva la pieza de Freki a la otra mano.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class VisEquipment_AttachItem
    {
        private static void Postfix(VisEquipment __instance, GameObject __result, Transform joint)
        {
            if (__result == null || joint == null) return;
            var efectos = __result.GetComponentInChildren<EfectosLegendaria>(true);
            if (efectos == null || efectos.Arma != "GeriFreki") return;
            // Geri hung on the right hand sends Freki to the left, and the reverse. Any other
            // joint leaves Freki where it is.
            bool geriEnDerecha = joint == __instance.m_rightHand;
            var mano = geriEnDerecha ? __instance.m_leftHand : joint == __instance.m_leftHand ? __instance.m_rightHand : null;
            if (mano != null) efectos.LlevarIzquierda(mano, joint, __instance.m_bodyModel);
        }
    }
}
