using System;
using System.Collections.Generic;
using Jotunn.Managers;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas;

/// <summary>Representación de la congelación del aliento helado.</summary>
/// <remarks>
/// Vive en cada cliente. Mientras la criatura esté congelada según <c>CongeladoSE</c>, su
/// animador queda parado, se tiñe de azul, lleva escarcha en la piel y muestra los efectos
/// configurados; al descongelarse vuelve a andar y se muestran los efectos de descongelación.
/// </remarks>
internal class CongelacionVisual : MonoBehaviour
{
    /// <summary>
    /// Newly frozen creatures are looked for every 0.2 s. The animator hold and the thaw check
    /// below run every frame.
    /// </summary>
    private const float Intervalo = 0.2f;

    private static readonly int PropColor = Shader.PropertyToID("_Color");
    private static readonly int PropEmision = Shader.PropertyToID("_EmissionColor");

    /// <summary>Prefabs de efectos ya buscados por nombre; guarda también los que no se
    /// encontraron, para avisar una sola vez.</summary>
    private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

    private class Estado
    {
        public Animator Animador;
        public bool Teñido;
        public readonly List<GameObject> Efectos = new List<GameObject>();
        public readonly List<ParticleSystem> Escarcha = new List<ParticleSystem>();
    }

    /// <summary>
    /// Each frozen creature owns the tint, effects and frost systems made for it. Quitar releases
    /// all of them.
    /// </summary>
    private readonly Dictionary<Character, Estado> _parados = new Dictionary<Character, Estado>();
    /// <summary>
    /// Removals are gathered here because the dictionary cannot change while it is being
    /// enumerated.
    /// </summary>
    private readonly List<Character> _quitar = new List<Character>();
    private float _siguiente;

    private static Material _materialEscarcha;
    private static bool _sinMaterial;

    private void Update()
    {
        if (Time.time >= _siguiente && Player.m_localPlayer != null)
        {
            _siguiente = Time.time + Intervalo;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players never get the frozen look. Creatures already tracked are skipped so
                // their effects are not created twice.
                if (c == null || c.IsPlayer() || _parados.ContainsKey(c)) continue;
                if (CongeladoSE.Congelado(c))
                    _parados[c] = Congelar(c);
            }
        }

        if (_parados.Count == 0) return;

        foreach (KeyValuePair<Character, Estado> par in _parados)
        {
            Character c = par.Key;
            Estado estado = par.Value;

            // A destroyed Character compares equal to null. Quitar still cleans up the effects it
            // owns and skips the parts that need the creature.
            if (c == null || c.IsDead() || !CongeladoSE.Congelado(c))
            {
                Quitar(c, estado);
                _quitar.Add(c);
                continue;
            }

            // El animador se para cada fotograma, para que el ser siga quieto de verdad.
            if (estado.Animador != null) estado.Animador.speed = 0f;
        }

        foreach (Character c in _quitar) _parados.Remove(c);
        _quitar.Clear();
    }

    private static Estado Congelar(Character c)
    {
        Estado estado = new Estado { Animador = c.GetComponentInChildren<Animator>() };
        ConfigReliquias.ConfigArma config = Hrimnir.C;

        try
        {
            // Se tiñe con el MaterialMan, nunca en el material compartido; el tinte se
            // devuelve al descongelar.
            Color tinte = config.TinteCongelado.Value;
            // The tint's alpha is its strength, and alpha 0 turns tinting off. For example, tint
            // (0, 0.5, 1, 0.4) gives colour (0.6, 0.8, 1) and emission (0, 0.05, 0.1).
            if (tinte.a > 0f && MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(c.gameObject, PropColor,
                    Color.Lerp(Color.white, new Color(tinte.r, tinte.g, tinte.b, 1f), tinte.a));
                MaterialMan.instance.SetValue(c.gameObject, PropEmision,
                    new Color(tinte.r, tinte.g, tinte.b, 1f) * (0.25f * tinte.a));
                // Only a creature that was actually tinted has its values reset on thaw.
                estado.Teñido = true;
            }
        }
        catch (Exception ex)
        {
            // If tinting fails, the frost and the effects are still applied.
            Registro.Aviso($"Hrímnir: no se pudo teñir a {c.m_name}: {ex.Message}");
        }

        // La escarcha usa el material de partículas del prefab configurado y nace sobre cada
        // malla de la piel de la criatura.
        Material material = MaterialEscarcha();
        if (material != null && config.EscarchaParticulas.Value > 0f)
        {
            foreach (SkinnedMeshRenderer smr in c.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // The skinned-mesh shape needs a mesh, and hidden parts would only spawn frost
                // nobody sees.
                if (!smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
                ParticleSystem ps = Particulas(smr, material, config.EscarchaParticulas.Value);
                if (ps != null) estado.Escarcha.Add(ps);
            }
        }

        foreach (GameObject prefab in Prefabs(config.EfectoCongelado.Value))
        {
            // For example, a radius of 1 gives scale 2, always clamped to 0.6..3. The result is
            // divided by the parent's scale because the effect is its child, so a creature at
            // scale 2 still shows 2 in world size.
            GameObject efecto = UnityEngine.Object.Instantiate(prefab, c.GetCenterPoint(),
                Quaternion.identity, c.transform);
            // Los efectos se escalan con el tamaño de la criatura, con un suelo para las
            // pequeñas y un techo para las grandes.
            efecto.transform.localScale = Vector3.one
                * Mathf.Clamp(c.GetRadius() / 0.5f, 0.6f, 3f) / Mathf.Max(0.01f, c.transform.lossyScale.x);
            estado.Efectos.Add(efecto);
        }

        return estado;
    }

    private static void Quitar(Character c, Estado estado)
    {
        // The speed is set back to 1 whatever it was before freezing.
        if (estado.Animador != null) estado.Animador.speed = 1f;
        foreach (GameObject efecto in estado.Efectos)
            if (efecto != null) UnityEngine.Object.Destroy(efecto);

        // Las partículas dejan de emitir y se acaban solas, en vez de desaparecer de golpe.
        foreach (ParticleSystem ps in estado.Escarcha)
        {
            if (ps == null) continue;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // 2 s is longer than the 1.3 s top particle lifetime, so the frost already on the skin
            // finishes fading.
            UnityEngine.Object.Destroy(ps.gameObject, 2f);
        }

        // Without the creature there is nothing to reset and no point for the thaw burst.
        if (c == null) return;
        if (estado.Teñido && MaterialMan.instance != null)
        {
            MaterialMan.instance.ResetValue(c.gameObject, PropColor);
            MaterialMan.instance.ResetValue(c.gameObject, PropEmision);
        }
        Descongelar(c);
    }

    /// <summary>
    /// Partículas de escarcha fría clavadas a la malla de la piel del criatura.
    /// </summary>
    private static ParticleSystem Particulas(SkinnedMeshRenderer smr, Material material, float densidad)
    {
        GameObject go = new GameObject("RoA_Escarcha");
        go.transform.SetParent(smr.transform, false);

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // The new system may already be playing, and its duration can only be changed while it is
        // stopped.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.duration = 1f;
        main.loop = true;
        // Largas, lentas y frías: la escarcha se queda sobre la piel en vez de desfilar.
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Blancas con un punto de azul.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.88f, 1f, 0.9f), new Color(1f, 1f, 1f, 1f));
        // Mundo: cada partícula se queda donde nació.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // This small negative gravity makes the flakes drift slowly upward.
        main.gravityModifier = -0.01f;
        main.maxParticles = 800;

        ParticleSystem.EmissionModule emission = ps.emission;
        // Proporcional a la superficie de la caja envolvente de la malla, con un mínimo y un máximo.
        Vector3 tam = smr.bounds.size;
        float area = 2f * (tam.x * tam.y + tam.y * tam.z + tam.x * tam.z);
        // For example, bounds of 1 × 2 × 0.5 give an area of 7, which at density 1 emits 84 per
        // second. At the 400 ceiling and 1.3 s lifetime, at most about 520 particles are alive,
        // under the 800 cap.
        emission.rateOverTime = Mathf.Clamp(area * 12f * densidad, 15f, 400f);

        // Nace sobre la malla deformada de la piel.
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
        shape.skinnedMeshRenderer = smr;

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient desvanecer = new Gradient();
        desvanecer.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        col.color = desvanecer;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;

        ps.Play();
        return ps;
    }

    private static Material MaterialEscarcha()
    {
        // Failure is cached as well, so the lookup and the warning happen once. Later changes to
        // the material name are not picked up.
        if (_materialEscarcha != null || _sinMaterial) return _materialEscarcha;

        string nombre = Hrimnir.C.MaterialEscarcha.Value?.Trim();
        GameObject origen = string.IsNullOrEmpty(nombre) ? null : PrefabManager.Cache.GetPrefab<GameObject>(nombre);
        if (origen != null)
        {
            foreach (ParticleSystemRenderer r in origen.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial != null) { _materialEscarcha = r.sharedMaterial; break; }
            }
        }
        if (_materialEscarcha == null)
        {
            _sinMaterial = true;
            Registro.Aviso($"Hrímnir: no encuentro un material de partículas en '{nombre}'; sin escarcha en la piel.");
        }
        else Registro.Depurar($"Hrímnir: escarcha con el material '{_materialEscarcha.name}' de {nombre}.");
        return _materialEscarcha;
    }

    private static void Descongelar(Character c)
    {
        Vector3 centro = c.GetCenterPoint();
        foreach (GameObject prefab in Prefabs(Hrimnir.C.EfectoDescongelar.Value))
        {
            GameObject golpe = UnityEngine.Object.Instantiate(prefab, centro, Quaternion.identity);
            // The burst is not parented, so its scale is not divided by the creature's scale and
            // it stays where the thaw happened.
            golpe.transform.localScale = Vector3.one * Mathf.Clamp(c.GetRadius() / 0.5f, 0.6f, 3f);
        }
    }

    /// <summary>
    /// Los prefabs de una lista de efectos separada por comas, sin los que no se encuentran.
    /// </summary>
    /// <remarks>
    /// Se buscan en la caché de prefabs y el resultado de cada nombre se guarda, también
    /// cuando falta o no se puede usar.
    /// </remarks>
    internal static IEnumerable<GameObject> Prefabs(string lista)
    {
        // A null, empty or whitespace list yields no prefabs.
        if (string.IsNullOrWhiteSpace(lista)) yield break;

        foreach (string pieza in lista.Split(','))
        {
            string nombre = pieza.Trim();
            if (nombre.Length == 0) continue;

            // Missing and networked names are cached as null. This warns only once, but a prefab
            // that appears later under that name is never used.
            if (!_cache.TryGetValue(nombre, out GameObject prefab))
            {
                prefab = PrefabManager.Cache.GetPrefab<GameObject>(nombre);
                if (prefab == null)
                    Registro.Aviso($"Hrímnir: no encuentro el efecto '{nombre}'.");
                else if (prefab.GetComponent<ZNetView>() != null)
                {
                    // Los objetos de red no se instancian: estos efectos son sólo locales.
                    Registro.Aviso($"Hrímnir: el efecto '{nombre}' es un objeto de red; no se usa.");
                    prefab = null;
                }
                _cache[nombre] = prefab;
            }
            if (prefab != null) yield return prefab;
        }
    }
}
