using System;
using System.Collections.Generic;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Sonidos propios del mod, sintetizados por programa (sin archivos de audio): un acorde grave,
    /// un susurro, un tono que se repite sin cortes y un cuerno de caza. Cada uno es un prefab oculto
    /// con AudioSource y ZSFX, que se destruye al acabar de sonar. En el catálogo de efectos llevan
    /// detrás, tras '|', el sonido del juego que se usa si faltan.
    /// </summary>
    internal static class SonidosPropios
    {
        private const int Frecuencia = 44100;

        private static readonly string[] Nombres = { "RoA_sfx_acorde", "RoA_sfx_susurro", "RoA_sfx_tono", "RoA_sfx_cuerno" };
        /// <summary>
        /// Seconds per sound. The tone lasts a whole number of cycles of each of its frequencies,
        /// so it loops without a click.
        /// </summary>
        private static readonly float[] Duraciones = { 2.5f, 1.6f, 1f, 1.8f };

        /// <summary>Los prefabs, hechos la primera vez que se piden.</summary>
        private static Dictionary<string, GameObject> _prefabs;

        internal static IEnumerable<string> Disponibles() => Construir().Keys;

        /// <summary>El prefab de un sonido propio; null para cualquier otro nombre.</summary>
        internal static GameObject Prefab(string nombre)
        {
            if (Array.IndexOf(Nombres, nombre) < 0) return null;
            return Construir().TryGetValue(nombre, out GameObject prefab) ? prefab : null;
        }

        private static Dictionary<string, GameObject> Construir()
        {
            if (_prefabs != null) return _prefabs;
            _prefabs = new Dictionary<string, GameObject>();

            // The container is inactive, so the prefabs under it never wake up or play.
            GameObject contenedor = new GameObject("RoA_SonidosPropios");
            contenedor.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(contenedor);

            for (int i = 0; i < Nombres.Length; i++)
            {
                float[] muestras = Sintetizar(i, (int)(Duraciones[i] * Frecuencia));
                AudioClip clip = AudioClip.Create(Nombres[i], muestras.Length, 1, Frecuencia, false);
                clip.SetData(muestras, 0);

                GameObject prefab = new GameObject(Nombres[i]);
                prefab.transform.SetParent(contenedor.transform, false);
                AudioSource fuente = prefab.AddComponent<AudioSource>();
                fuente.playOnAwake = false;
                fuente.spatialBlend = 1f;
                ZSFX sonido = prefab.AddComponent<ZSFX>();
                sonido.m_playOnAwake = true;
                sonido.m_audioClips = new[] { clip };
                sonido.m_minPitch = sonido.m_maxPitch = 1f;
                sonido.m_minVol = sonido.m_maxVol = 1f;
                // Se destruye al acabar de sonar; Fx.Persistente quita esta caducidad para repetirlo en bucle.
                TimedDestruction fin = prefab.AddComponent<TimedDestruction>();
                fin.m_timeout = Duraciones[i] + 0.2f;
                fin.m_triggerOnAwake = true;
                _prefabs[Nombres[i]] = prefab;
            }
            Registro.Depurar("Sonidos propios preparados: " + string.Join(", ", _prefabs.Keys));
            return _prefabs;
        }

        private static float[] Sintetizar(int sonido, int n)
        {
            float[] m = new float[n];
            float total = (float)n / Frecuencia;
            System.Random azar = new System.Random(7);
            float lento = 0f, rapido = 0f, fase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Frecuencia;
                switch (sonido)
                {
                    case 0:
                        // Acorde grave de la mayor: entra suave y se apaga despacio.
                        float caida = (1f - Mathf.Exp(-t * 30f)) * Mathf.Exp(-t * 1.4f);
                        m[i] = 0.2f * caida * (Seno(110f, t) + Seno(164.81f, t) + Seno(220f, t) + 0.7f * Seno(277.18f, t) + 0.3f * Seno(440f, t));
                        break;
                    case 1:
                        // Susurro: ruido sin graves ni agudos (la diferencia de dos filtros) que sube y
                        // baja como un aliento, con unas sílabas.
                        float ruido = (float)azar.NextDouble() * 2f - 1f;
                        lento += (ruido - lento) * 0.02f;
                        rapido += (ruido - rapido) * 0.3f;
                        float aliento = Mathf.Sin(Mathf.PI * t / total);
                        m[i] = 0.8f * (rapido - lento) * aliento * aliento * (0.6f + 0.4f * Seno(3.3f, t));
                        break;
                    case 2:
                        // Tono: siempre igual de fuerte, para que el bucle no se note.
                        m[i] = 0.3f * (Seno(220f, t) + 0.3f * Seno(440f, t) + 0.12f * Seno(660f, t));
                        break;
                    default:
                        // Cuerno: la nota sube un poco al soplar, con armónicos y un leve vibrato.
                        float f = 196f * (1f - 0.06f * Mathf.Exp(-t * 25f)) * (1f + 0.004f * Seno(5f, t));
                        fase += 2f * Mathf.PI * f / Frecuencia;
                        if (fase > 2f * Mathf.PI) fase -= 2f * Mathf.PI;
                        float onda = 0f;
                        for (int h = 1; h <= 6; h++) onda += Mathf.Sin(fase * h) / h;
                        m[i] = 0.25f * onda * Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((total - t) / 0.4f);
                        break;
                }
            }
            return m;
        }

        private static float Seno(float frecuencia, float t) => Mathf.Sin(2f * Mathf.PI * frecuencia * t);
    }
}
