/*
 * Keeps two birds circling high above the player. Inicializar binds the settings and must run
 * first, because Crear, Molde and LateUpdate read them. Crear checks the toggles and asks Molde
 * for a stripped template, which is built once per process and cached in static fields. It then
 * clones the template twice under a new root and places the birds at once. From then on LateUpdate
 * moves the root to the player every frame and computes each bird's orbit from its own _parametros
 * entry. It destroys the whole object when the player transform is gone.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Gungnir V: dos cuervos dan vueltas sin parar a gran altura sobre el jugador. Son copias de un
    /// pájaro del juego, sin lógica ni colisiones, que baten las alas; con opacidad configurable
    /// (por debajo de 1 se vuelven fantasmas translúcidos y azulados).
    /// </summary>
    internal class CuervosFantasma : MonoBehaviour
    {
        /// <summary>
        /// These static entries stay null until Inicializar runs.
        /// </summary>
        public static ConfigEntry<string> Modelo;
        public static ConfigEntry<float> Radio;
        public static ConfigEntry<float> Altura;
        public static ConfigEntry<float> Velocidad;
        public static ConfigEntry<float> Opacidad;
        public static ConfigEntry<bool> Activados;

        /// <summary>
        /// Parámetros del vuelo de cada cuervo, para que los dos no describan el mismo círculo.
        /// </summary>
        private struct Vuelo
        {
            /// <summary>
            /// Fase is in degrees and added to the angle before conversion to radians. Ritmo
            /// multiplies Velocidad, and its sign sets both the turning direction and the bank.
            /// Escala multiplies Radio, Altura is added to the configured height, and Semilla
            /// shifts the noise and sine phases.
            /// </summary>
            public float Fase;
            public float Ritmo;
            public float Escala;
            public float Altura;
            public float Semilla;
        }

        /// <summary>
        /// Indexed by bird number, so it must hold at least as many entries as the birds Crear
        /// makes (two). The second bird starts 140° ahead, turns the other way at 0.73 of the
        /// speed, and flies 1.55 times wider and 10 m higher.
        /// </summary>
        private readonly Vuelo[] _parametros = new[]
        {
            new Vuelo { Fase = 0, Ritmo = 1f, Escala = 1f, Altura = 0, Semilla = 3.1f },
            new Vuelo { Fase = 140, Ritmo = -0.73f, Escala = 1.55f, Altura = 10, Semilla = 17.7f }
        };

        /// <summary>
        /// Once _buscado is true, Molde returns _molde without searching again. A failed search
        /// therefore stays failed, and later changes to Modelo or Opacidad do not rebuild the
        /// template.
        /// </summary>
        private static GameObject _molde;
        private static bool _buscado;

        private Transform _raiz;
        private Transform _jugador;
        private readonly List<Transform> _cuervos = new List<Transform>();
        /// <summary>
        /// Random starting angle per instance, shared by both birds, so separate instances do not
        /// line up.
        /// </summary>
        private float _fase;

        internal static void Inicializar(ConfigFile config)
        {
            Modelo = config.Bind("14 - Efectos", "Gungnir_ModeloCuervo", "Crow, Raven",
                "Gungnir V: pájaro del juego que se copia para los cuervos fantasma (el primero que exista).");
            Radio = config.Bind("14 - Efectos", "Gungnir_CuervosRadio", 9f, "Gungnir V: radio (m) del círculo de los cuervos.");
            Altura = config.Bind("14 - Efectos", "Gungnir_CuervosAltura", 40f, "Gungnir V: altura (m) de los cuervos sobre los pies del jugador.");
            Velocidad = config.Bind("14 - Efectos", "Gungnir_CuervosVelocidad", 14f, "Gungnir V: velocidad de giro (grados por segundo).");
            Activados = config.Bind("14 - Efectos", "Gungnir_Cuervos", true,
                "Gungnir V: dos cuervos vuelan en círculo muy alto sobre el jugador.");
            // Range 0.05 to 1; Molde only makes the template translucent when the value is below
            // 0.99.
            Opacidad = config.Bind("14 - Efectos", "Gungnir_CuervosOpacidad", 1f,
                new ConfigDescription("Gungnir V: opacidad de los cuervos (1 = sólidos, con su aspecto del juego; menos = fantasma translúcido).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
        }

        /// <summary>Crea los dos cuervos bajo un objeto propio.</summary>
        public static CuervosFantasma Crear(Transform jugador)
        {
            // Molde is evaluated last, so the template is only built once both toggles allow it.
            // Callers must expect a null result.
            if (Fx.Activados == null || !Fx.Activados.Value || !Activados.Value || Molde() == null)
            {
                return null;
            }

            GameObject raiz = new GameObject("RoA_CuervosFantasma");
            CuervosFantasma cuervos = raiz.AddComponent<CuervosFantasma>();
            cuervos._jugador = jugador;
            cuervos._raiz = raiz.transform;
            cuervos._fase = Random.value * 360f;
            for (int i = 0; i < 2; i++)
            {
                GameObject pajaro = Instantiate(_molde, raiz.transform, false);
                pajaro.name = "Cuervo" + (i + 1);
                // Forces the copy active whatever the template's own active flag is.
                pajaro.SetActive(true);
                // Que se vea batir las alas sean cuales sean sus parámetros.
                foreach (Animator animador in pajaro.GetComponentsInChildren<Animator>(true))
                {
                    // AlwaysAnimate keeps the wings beating even when the birds are off screen.
                    animador.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    foreach (AnimatorControllerParameter parametro in animador.parameters)
                    {
                        // "flying" is only set on controllers that declare it as a Bool parameter.
                        if (parametro.type == AnimatorControllerParameterType.Bool && parametro.name == "flying")
                        {
                            animador.SetBool("flying", true);
                        }
                    }

                    // Speeds of 1.3 and 1.5 keep the two wingbeats out of step.
                    animador.speed = 1.3f + 0.2f * i;
                }

                cuervos._cuervos.Add(pajaro.transform);
            }

            // Places the birds right away instead of leaving them at the root's starting position
            // until the next frame.
            cuervos.LateUpdate();
            return cuervos;
        }

        private void LateUpdate()
        {
            // Unity's null check is also true for a destroyed transform, so losing the player
            // removes the root and both birds.
            if (_jugador == null)
            {
                Destroy(gameObject);
                return;
            }

            // The root follows the player's position only; the player's rotation is ignored.
            _raiz.position = _jugador.position;
            float tiempo = Time.time;
            for (int i = 0; i < _cuervos.Count; i++)
            {
                Transform cuervo = _cuervos[i];
                if (cuervo == null)
                {
                    continue;
                }

                Vuelo v = _parametros[i];
                // El centro también deambula despacio: así el círculo no se repite igual.
                Vector3 centro = _raiz.position + new Vector3(Mathf.PerlinNoise(v.Semilla, tiempo * 0.03f) - 0.5f, 0f,
                    Mathf.PerlinNoise(tiempo * 0.03f, v.Semilla) - 0.5f) * Radio.Value * 2f;
                // Example for the second bird with Velocidad 14: the angle moves by 14 × -0.73 ≈
                // -10.2° per second, starting from 140° plus _fase.
                float giro = (v.Fase + _fase + tiempo * Velocidad.Value * v.Ritmo) * Mathf.Deg2Rad;
                // The radius swings ±25%. With Radio 9 the first bird stays between 6.75 and 11.25
                // m, and the second between about 10.5 and 17.4 m.
                float radio = Radio.Value * v.Escala * (1f + 0.25f * Mathf.Sin(tiempo * 0.21f + v.Semilla));
                Vector3 horizontal = new Vector3(Mathf.Cos(giro), 0f, Mathf.Sin(giro));
                // With Altura 40 the first bird bobs between 37 and 43 m and the second between 47
                // and 53 m above the player's position.
                float alto = Altura.Value + v.Altura + 3f * Mathf.Sin(tiempo * 0.17f + v.Semilla);
                Vector3 posicion = centro + horizontal * radio + Vector3.up * alto;
                // Taken from the previous position before overwriting it, so it gives this frame's
                // direction of travel.
                Vector3 avance = posicion - cuervo.position;
                cuervo.position = posicion;
                // Skips turning when the bird has barely moved, which avoids passing a near-zero
                // vector to LookRotation.
                if (avance.sqrMagnitude > 1e-6f)
                {
                    // De frente a la marcha, un poco ladeado para que se lea como planeo.
                    cuervo.rotation = Quaternion.LookRotation(avance.normalized, Vector3.up)
                        * Quaternion.Euler(0f, 0f, 15f * -Mathf.Sign(v.Ritmo));
                }
            }
        }

        /// <summary>
        /// El pájaro del juego que se copia para los cuervos: el primero que exista de la lista,
        /// sin scripts, colisiones, físicas, sonidos, partículas ni luces. Si no hay ninguno, o no
        /// tiene malla visible, no hay cuervos.
        /// </summary>
        private static GameObject Molde()
        {
            // Returns the cached result, including a null from an earlier failure.
            if (_buscado)
            {
                return _molde;
            }

            _buscado = true;
            GameObject original = null;
            // Candidates are tried in list order, trimmed, and the first for which Fx.Prefab
            // returns non-null wins. The default tries "Crow" before "Raven".
            foreach (string id in Modelo.Value.Split(','))
            {
                original = Fx.Prefab(id.Trim());
                if (original != null)
                {
                    break;
                }
            }

            if (original == null)
            {
                Registro.Aviso("Gungnir: no encuentro ningún pájaro para los cuervos fantasma (" + Modelo.Value + ").");
                return null;
            }

            // The inactive parent keeps the template inactive in the hierarchy, so the Awake of
            // its scripts does not run before they are stripped. DontDestroyOnLoad keeps it across
            // scene loads.
            GameObject oculto = new GameObject("RoA_MoldeCuervo");
            oculto.SetActive(false);
            DontDestroyOnLoad(oculto);
            _molde = Instantiate(original, oculto.transform, false);
            _molde.name = "CuervoFantasma";
            _molde.transform.localPosition = Vector3.zero;
            _molde.transform.localRotation = Quaternion.identity;
            // Four passes, each over the scripts still present, so a script that stays after one
            // pass can go in a later one.
            for (int pasada = 0; pasada < 4; pasada++)
            {
                MonoBehaviour[] scripts = _molde.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    DestroyImmediate(scripts[i]);
                }
            }

            foreach (Collider colisionador in _molde.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(colisionador);
            }

            foreach (Rigidbody fisicas in _molde.GetComponentsInChildren<Rigidbody>(true))
            {
                DestroyImmediate(fisicas);
            }

            foreach (AudioSource sonido in _molde.GetComponentsInChildren<AudioSource>(true))
            {
                DestroyImmediate(sonido);
            }

            // Particle objects are removed whole, renderers included, so they cannot pass the
            // visible-mesh check below. A system under another particle object went with it.
            foreach (ParticleSystem particulas in _molde.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particulas != null)
                {
                    DestroyImmediate(particulas.gameObject);
                }
            }

            foreach (Light luz in _molde.GetComponentsInChildren<Light>(true))
            {
                DestroyImmediate(luz);
            }

            // Checked after stripping, because whole particle objects have just been removed.
            if (_molde.GetComponentInChildren<Renderer>(true) == null)
            {
                Registro.Aviso("Gungnir: '" + original.name + "' no tiene malla visible; sin cuervos fantasma.");
                _molde = null;
                return null;
            }

            // A value of exactly 1 keeps the game's own materials.
            if (Opacidad.Value < 0.99f)
            {
                Fantasma(_molde);
            }

            Registro.Depurar("Gungnir: cuervos fantasma copiados de '" + original.name + "'.");
            return _molde;
        }

        /// <summary>
        /// Cambia cada material por uno translúcido y azulado con la opacidad configurada, y quita
        /// las sombras.
        /// </summary>
        private static void Fantasma(GameObject go)
        {
            // If neither shader exists, the materials are left as they are and the template is
            // still used.
            Shader transparente = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (transparente == null)
            {
                return;
            }

            Color azulado = new Color(0.45f, 0.55f, 0.8f, Opacidad.Value);
            foreach (Renderer malla in go.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited and then assigned back, since editing it alone does not
                // change the renderer.
                Material[] materiales = malla.sharedMaterials;
                for (int i = 0; i < materiales.Length; i++)
                {
                    if (materiales[i] == null)
                    {
                        continue;
                    }

                    // Builds a new material per slot and carries over the texture when the source
                    // has _MainTex.
                    Material material = new Material(transparente) { name = "RoA_Fantasma" };
                    if (materiales[i].HasProperty("_MainTex"))
                    {
                        material.mainTexture = materiales[i].mainTexture;
                    }

                    if (material.HasProperty("_TintColor"))
                    {
                        // Halving the color halves its alpha too, so an opacity of 0.5 gives a
                        // tint alpha of 0.25.
                        material.SetColor("_TintColor", azulado * 0.5f);
                    }

                    material.color = azulado;
                    materiales[i] = material;
                }

                malla.sharedMaterials = materiales;
                malla.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
    }
}
