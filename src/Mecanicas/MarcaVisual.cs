/*
 * Every quarter second, keeps a local hunter's mark effect above each living non-player character
 * within 60 units of the local player whose Ýdalir mark value is positive. It creates the effect
 * when a character meets all of these and destroys it when one stops holding. The prefab is loaded
 * from the bundle at most once. With no local player or no prefab, every mark is destroyed. After
 * each pass, entries whose character or mark has been destroyed are dropped.
 */
using System.Collections.Generic;
using RelicsOfAsgard.Armas;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas;

/// <summary>Pinta la marca de caza de Ýdalir sobre los seres que la llevan encima.</summary>
internal class MarcaVisual : MonoBehaviour
{
    private const float Intervalo = 0.25f;
    private const float Distancia = 60f;

    /// <summary>Cuánto se levanta sobre el cogote del ser.</summary>
    private const float Altura = 0.45f;

    private static GameObject _prefab;
    private static bool _buscado;

    private readonly Dictionary<Character, GameObject> _marcas = new Dictionary<Character, GameObject>();
    private readonly List<Character> _quitar = new List<Character>();
    private float _siguiente;

    private static GameObject Prefab
    {
        get
        {
            // _buscado is set before the lookup, so a missing asset is searched for and warned
            // about only once, and every later call returns null.
            if (_buscado) return _prefab;
            _buscado = true;
            AssetBundle b = Modelos.Bundle;
            _prefab = b != null ? b.LoadAsset<GameObject>("Ydalir_VFX_HuntersMark") : null;
            if (_prefab == null)
                Registro.Aviso("No hay efecto de marca de caza en el bundle; la marca de Ýdalir no se verá.");
            return _prefab;
        }
    }

    private void Update()
    {
        if (Time.time < _siguiente) return;
        _siguiente = Time.time + Intervalo;

        Player jugador = Player.m_localPlayer;
        if (jugador == null || Prefab == null) { Limpiar(); return; }

        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer()) continue;

            bool marcado = !c.IsDead()
                && Vector3.Distance(c.transform.position, jugador.transform.position) < Distancia
                && Ydalir.MarcaDe(c) > 0f;

            // TryGetValue leaves marca null for unknown characters. Unity's == also treats a
            // destroyed mark as null, so such a mark is created again.
            _marcas.TryGetValue(c, out GameObject marca);
            if (marcado && marca == null)
            {
                // Como hija: la marca sigue el paso del ser.
                marca = Object.Instantiate(Prefab, c.transform, false);
                marca.name = "RoA_MarcaCaza";
                _marcas[c] = marca;
            }
            else if (!marcado && marca != null)
            {
                Object.Destroy(marca);
                _marcas.Remove(c);
            }

            // The world position is set to Altura above the top point on every pass, overriding
            // the local placement from instantiation.
            if (marca != null)
                marca.transform.position = c.GetTopPoint() + Vector3.up * Altura;
        }

        // Dead entries are first gathered in _quitar, because removing from _marcas while
        // enumerating it would throw.
        foreach (KeyValuePair<Character, GameObject> par in _marcas)
            if (par.Key == null || par.Value == null) _quitar.Add(par.Key);
        foreach (Character c in _quitar)
        {
            if (_marcas.TryGetValue(c, out GameObject marca) && marca != null) Object.Destroy(marca);
            _marcas.Remove(c);
        }
        _quitar.Clear();
    }

    private void Limpiar()
    {
        foreach (GameObject marca in _marcas.Values)
            if (marca != null) Object.Destroy(marca);
        _marcas.Clear();
    }
}
