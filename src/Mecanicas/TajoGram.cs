using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas;

/// <summary>
/// El barrido visible del primer ataque de Gram. Se reproduce en todos los clientes a partir
/// de los parámetros sincronizados en el ZDO.
/// </summary>
internal class TajoGram : MonoBehaviour
{
    /// <summary>
    /// Nombre del prefab del tajo.
    /// </summary>
    public const string NombrePrefab = "RoA_FX_GramTajo";

    /// <summary>Shader del bundle de las reliquias.</summary>
    private const string NombreShader = "Relics of Asgard/Gram Ancestral";

    /// <summary>
    /// Claves del ZDO con los parámetros del tajo.
    /// </summary>
    private static readonly int ZdoAngulo = "roa_tajo_angulo".GetStableHashCode();
    private static readonly int ZdoRadio  = "roa_tajo_radio".GetStableHashCode();
    private static readonly int ZdoFuerza = "roa_tajo_fuerza".GetStableHashCode();

    private static readonly int PropColor      = Shader.PropertyToID("_Color");
    private static readonly int PropIntensidad = Shader.PropertyToID("_Intensity");

    /// <summary>Un único material compartido por todos los tajos: nunca se toca el del bundle.</summary>
    private static Material _material;
    /// <summary>
    /// Shader failure is cached, so the search and the warning happen once.
    /// </summary>
    private static bool _sinShader;

    private ZNetView _nview;
    private MeshRenderer _render;
    private MeshFilter _filtro;
    private MaterialPropertyBlock _bloque;
    private Mesh _malla;
    private Color[] _colores;

    /// <summary>
    /// A negative age means the slash has not started. Empezar runs only once per instance, whether
    /// it is called from Crear or from Start.
    /// </summary>
    private float _edad = -1f;
    private float _fuerza = 1f;
    private float _radio = 1f;

    internal static void Inicializar()
    {
        // El prefab se crea cuando están los de vanilla: un objeto de red no persistente con
        // MeshFilter, MeshRenderer y este componente.
        PrefabManager.OnVanillaPrefabsAvailable += CrearPrefab;
    }

    private static void CrearPrefab()
    {
        // Unsubscribing here means the prefab is registered only once.
        PrefabManager.OnVanillaPrefabsAvailable -= CrearPrefab;
        try
        {
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(NombrePrefab, false);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null) nv = go.AddComponent<ZNetView>();
            // A non-persistent ZDO is not saved with the world.
            nv.m_persistent = false;

            MeshFilter filtro = go.GetComponent<MeshFilter>();
            // Each instance gets its own mesh in Empezar, so the prefab carries none.
            if (filtro == null) go.AddComponent<MeshFilter>();
            else filtro.sharedMesh = null;

            MeshRenderer render = go.GetComponent<MeshRenderer>();
            if (render == null) render = go.AddComponent<MeshRenderer>();
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;

            go.AddComponent<TajoGram>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
        }
        catch (System.Exception ex)
        {
            Registro.Error($"No se pudo crear el efecto del tajo de Gram: {ex}");
        }
    }

    /// <summary>
    /// Instancia el tajo sincronizado sobre el jugador, apuntando hacia donde mira.
    /// </summary>
    internal static void Crear(Player jugador, float angulo, float radio, float fuerza)
    {
        GameObject prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(NombrePrefab)
            : null;
        if (prefab == null) return;

        Configuracion.ConfigReliquias.ConfigArma config = Configuracion.ConfigReliquias.Armas["Gram"];
        Transform yo = jugador.transform;
        // A la altura configurada, mirando en horizontal y con la inclinación configurada.
        Vector3 posicion = yo.position + Vector3.up * config.TajoAltura.Value;
        // Forward is flattened onto the ground plane so looking up or down does not tilt the arc.
        // Inclination then rolls the arc around that heading.
        Quaternion rotacion = Quaternion.LookRotation(
            Vector3.ProjectOnPlane(yo.forward, Vector3.up).normalized, Vector3.up)
            * Quaternion.Euler(0f, 0f, config.TajoInclinacion.Value);
        // The extra radius is added before it is written to the ZDO, so other clients receive the
        // final radius.
        radio += config.TajoRadioExtra.Value;

        GameObject go = Object.Instantiate(prefab, posicion, rotacion);
        // Los parámetros van en el ZDO para que los demás clientes reproduzcan el mismo tajo.
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            zdo.Set(ZdoAngulo, angulo);
            zdo.Set(ZdoRadio,  radio);
            zdo.Set(ZdoFuerza, fuerza);
        }
        // This runs before the instance's Start, so the local slash does not read its parameters
        // back from the ZDO.
        go.GetComponent<TajoGram>()?.Empezar(angulo, radio, fuerza);
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _render = GetComponent<MeshRenderer>();
        _filtro = GetComponent<MeshFilter>();
        _bloque = new MaterialPropertyBlock();
        // The renderer stays hidden until a mesh and material are in place.
        _render.enabled = false;
    }

    private void Start()
    {
        // En los demás clientes el tajo arranca con los valores del ZDO.
        if (_edad < 0f && _nview != null && _nview.IsValid())
        {
            ZDO zdo = _nview.GetZDO();
            // If a key is missing, the defaults are 80°, radius 2.5 and full strength.
            Empezar(zdo.GetFloat(ZdoAngulo, 80f), zdo.GetFloat(ZdoRadio, 2.5f), zdo.GetFloat(ZdoFuerza, 1f));
        }
    }

    private void Empezar(float angulo, float radio, float fuerza)
    {
        if (_edad >= 0f) return;
        _edad = 0f;
        _fuerza = Mathf.Clamp01(fuerza);
        _radio = radio;

        Material material = Material();
        // Without a material the age still counts up, so the owner still removes the object once
        // the duration ends.
        if (material == null) return;

        _malla = MallaTajo.Crear(angulo);
        _colores = new Color[_malla.vertexCount];
        _filtro.sharedMesh = _malla;
        // La escala del mundo la aporta el transform, no el tamaño de la malla; así el mismo
        // prefab sirve para un tajo de 2.5 metros o de 4.
        transform.localScale = Vector3.one * _radio;

        _render.sharedMaterial = material;
        _render.enabled = true;
        Actualizar();
    }

    private void OnDestroy()
    {
        // The mesh was created for this instance and is not freed along with the GameObject.
        if (_malla != null) Destroy(_malla);
    }

    private void Update()
    {
        if (_edad < 0f) return;
        _edad += Time.deltaTime;
        Actualizar();
    }

    private void Actualizar()
    {
        Configuracion.ConfigReliquias.ConfigArma config = Configuracion.ConfigReliquias.Armas["Gram"];
        // The 0.05 s floor keeps the division finite when the configured duration is zero.
        float duracion = Mathf.Max(0.05f, config.TajoDuracion.Value);
        float t = Mathf.Clamp01(_edad / duracion);

        if (t >= 1f)
        {
            _render.enabled = false;
            // Sólo el dueño de la instancia la retira de la red.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
            return;
        }

        if (_malla != null)
            MallaTajo.Colorear(_malla, _colores, t, config.TajoBarrido.Value, config.TajoDerechaAIzquierda.Value);

        // El color configurado, con más alfa cuanto más fuerte el golpe; el brillo lo da
        // _Intensity.
        float intensidad = Mathf.Lerp(0.55f, 1f, _fuerza);
        Color tinte = new Color(
            config.TajoColor.Value.r,
            config.TajoColor.Value.g,
            config.TajoColor.Value.b,
            intensidad);
        // The property block sets per-renderer values without changing the shared material used by
        // every slash.
        _render.GetPropertyBlock(_bloque);
        _bloque.SetColor(PropColor, tinte);
        _bloque.SetFloat(PropIntensidad, config.TajoIntensidad.Value);
        _render.SetPropertyBlock(_bloque);
    }

    private static Material Material()
    {
        if (_material != null || _sinShader) return _material;

        Shader shader = Shader.Find(NombreShader);
        if (shader == null)
        {
            // Si el shader no está cargado, se busca en los materiales de los prefabs de Gram.
            for (int etapa = 1; etapa <= Armas.DefinicionArma.NumEtapas && shader == null; etapa++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab($"RoA_Gram_{etapa}");
                if (prefab == null) continue;
                foreach (Renderer render in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in render.sharedMaterials)
                        if (material != null && material.shader != null && material.shader.name == NombreShader)
                        { shader = material.shader; break; }
                    if (shader != null) break;
                }
            }
        }
        if (shader == null)
        {
            _sinShader = true;
            Registro.Aviso($"No encuentro el shader '{NombreShader}'; el tajo de Gram no se verá.");
            return null;
        }

        _material = new Material(shader)
        {
            name = "RoA_GramTajo",
            // Por encima de la cola transparente (3000).
            renderQueue = 3100
        };
        _material.SetFloat("_Trail", 1f);
        _material.SetFloat("_Aura", 1f);
        _material.SetFloat("_Pulse", 0f);
        _material.SetFloat("_MotionMode", 0f);
        return _material;
    }
}
