using System.Collections.Generic;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas;

/// <summary>
/// Pinta el sangrado de Geri y Freki sobre los seres que lo llevan: gotas del color del arma, más
/// cuantas más cargas. Las cargas se leen del ZDO, así que se ve en todos los clientes.
/// </summary>
internal class SangradoVisual : MonoBehaviour
{
    private const float Intervalo = 0.25f;
    /// <summary>
    /// Only creatures within 60 m of the local player show the bleed.
    /// </summary>
    private const float Distancia = 60f;

    /// <summary>Gotas por segundo de cada carga.</summary>
    private const float GotasPorCarga = 8f;

    private readonly Dictionary<Character, ParticleSystem> _sangrados = new Dictionary<Character, ParticleSystem>();
    private readonly List<Character> _quitar = new List<Character>();
    private float _siguiente;

    private void Update()
    {
        if (Time.time < _siguiente) return;
        _siguiente = Time.time + Intervalo;

        Player jugador = Player.m_localPlayer;
        if (jugador == null) { Limpiar(); return; }

        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer()) continue;

            int cargas = !c.IsDead() && Vector3.Distance(c.transform.position, jugador.transform.position) < Distancia
                ? Cargas(c) : 0;

            _sangrados.TryGetValue(c, out ParticleSystem gotas);
            if (cargas > 0 && gotas == null)
            {
                gotas = Fx.Superficie(Piel(c), Fx.ColorArma("GeriFreki"), 0f, 0.5f, 0.05f, 0.8f, "RoA_Sangrado");
                if (gotas == null) continue;
                _sangrados[c] = gotas;
            }
            else if (cargas == 0 && gotas != null)
            {
                Apagar(gotas);
                _sangrados.Remove(c);
                continue;
            }

            // Más cargas, más gotas.
            if (gotas != null)
            {
                ParticleSystem.EmissionModule emision = gotas.emission;
                emision.rateOverTime = cargas * GotasPorCarga;
            }
        }

        // This drops creatures that were destroyed and bleeds that were lost during the pass.
        foreach (KeyValuePair<Character, ParticleSystem> par in _sangrados)
            if (par.Key == null || par.Value == null) _quitar.Add(par.Key);
        foreach (Character c in _quitar)
        {
            if (_sangrados.TryGetValue(c, out ParticleSystem gotas)) Apagar(gotas);
            _sangrados.Remove(c);
        }
        _quitar.Clear();
    }

    /// <summary>Cargas de sangrado que publica el dueño de la criatura; 0 sin ZDO.</summary>
    private static int Cargas(Character c)
    {
        ZNetView nview = c.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(GeriFreki.Sangrado.ZdoCargas, 0) : 0;
    }

    /// <summary>La malla mayor del cuerpo, de donde brotan las gotas.</summary>
    private static Renderer Piel(Character c)
    {
        Renderer mejor = null;
        foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
        {
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
            if (mejor == null || r.bounds.size.sqrMagnitude > mejor.bounds.size.sqrMagnitude) mejor = r;
        }
        return mejor;
    }

    /// <summary>Las gotas dejan de brotar y las que ya caen se acaban solas.</summary>
    private static void Apagar(ParticleSystem gotas)
    {
        if (gotas == null) return;
        gotas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        Object.Destroy(gotas.gameObject, 1.2f);
    }

    private void Limpiar()
    {
        foreach (ParticleSystem gotas in _sangrados.Values) Apagar(gotas);
        _sangrados.Clear();
    }
}
