using UnityEngine;
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Efectos;
namespace RelicsOfAsgard.Mecanicas;

/// <summary>
/// Gesto de llamada: mientras dura la llamada del hacha, el brazo derecho del jugador se alza
/// apuntando hacia ella; al terminar se mantiene un momento y luego baja.
/// </summary>
class GestoLlamada : MonoBehaviour
{
    /// <summary>
    /// Rates are in weight per second. At 10 the arm reaches full raise in 0.1 s, and at 5 it drops
    /// back in 0.2 s.
    /// </summary>
    const float Subida = 10f;
    const float Bajada = 5f;
    const float Elevacion = 0.45f;

    /// <summary>
    /// The gesture state lives in the player's ZDO, so every client can animate remote players too.
    /// </summary>
    static readonly int ZdoLlamando = "roa_gesto_llamada".GetStableHashCode();
    static readonly int ZdoHacia = "roa_gesto_hacia".GetStableHashCode();
    static bool _informado;

    class Brazo
    {
        public Transform Hombro;
        public Transform Codo;
        public Transform Mano;

        public float Peso;

        public float Soltar;

        /// <summary>Último sitio hacia el que apunta el brazo.</summary>
        public Vector3 Hacia;
    }

    readonly Dictionary<Player, Brazo> _brazos = new Dictionary<Player, Brazo>();

    /// <summary>Empieza la llamada: el brazo apunta hacia el hacha.</summary>
    internal static void Empezar(Player jugador, Vector3 hacha)
    {
        // Only the owner writes. Zdo returns null for anyone else.
        ZDO zdo = Zdo(jugador);

        if (zdo == null)
        {
            return;
        }
        zdo.Set(ZdoLlamando, true);
        zdo.Set(ZdoHacia, hacha);
    }

    /// <summary>Mientras dura la llamada, el brazo sigue al hacha.</summary>
    internal static void Apuntar(Player jugador, Vector3 hacha)
    {
        ZDO zdo = Zdo(jugador);

        // Aiming is ignored unless Empezar has set the flag first.
        if (zdo == null || !zdo.GetBool(ZdoLlamando, false))
        {
            return;
        }
        zdo.Set(ZdoHacia, hacha);
    }

    /// <summary>La llamada ha terminado: el brazo baja.</summary>
    internal static void Terminar(Player jugador)
    {
        ZDO zdo = Zdo(jugador);

        if (zdo != null && zdo.GetBool(ZdoLlamando, false))
        {
            zdo.Set(ZdoLlamando, false);
        }
    }

    static ZDO Zdo(Player jugador)
    {
        ZNetView nview = jugador != null ? jugador.GetComponent<ZNetView>() : null;

        return nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;

        // El brazo de tercera lo mueve solo el animador del personaje, así que esto va detrás de él.
        foreach (Player jugador in Player.GetAllPlayers())
        {
            if (jugador == null)
            {
                continue;
            }
            ZNetView nview = jugador.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid())
            {
                continue;
            }
            ZDO zdo = nview.GetZDO();
            // Reading from the ZDO lets local and remote players share one path.
            bool llamando = zdo.GetBool(ZdoLlamando, false);

            // También los brazos que aún están bajando.
            _brazos.TryGetValue(jugador, out Brazo b);

            if (!llamando && b == null)
            {
                continue;
            }

            if (b == null)
            {
                b = Buscar(jugador);

                if (b == null)
                {
                    continue;
                }
                _brazos[jugador] = b;
            }

            if (llamando)
            {
                // The previous target is kept if the key has not been written.
                b.Hacia = zdo.GetVec3(ZdoHacia, b.Hacia);
                // Tras la llamada el brazo sigue arriba este tiempo antes de bajar.
                b.Soltar = Hrimnir.C.GestoDuracion.Value;
                b.Peso = Mathf.MoveTowards(b.Peso, 1f, Subida * dt);
            }
            else if (b.Soltar > 0f)
            {
                b.Soltar -= dt;
            }
            else
            {
                b.Peso = Mathf.MoveTowards(b.Peso, 0f, Bajada * dt);
            }

            if (b.Peso <= 0f && !llamando)
            {
                // Removal waits until after the loop.
                _quitar.Add(jugador);
            }
            else
            {
                Girar(b);
            }
        }

        foreach (Player j in _quitar)
        {
            _brazos.Remove(j);
        }
        _quitar.Clear();

        // Los que se van sin pasar por la línea de arriba (muerte, descarga de zona).
        foreach (KeyValuePair<Player, Brazo> par in _brazos)
        {
            // A destroyed Player compares equal to null in Unity, so the stale entries are caught
            // here.
            if (par.Key == null)
            {
                _quitar.Add(par.Key);
            }
        }
        foreach (Player j in _quitar)
        {
            _brazos.Remove(j);
        }
        _quitar.Clear();
    }

    readonly List<Player> _quitar = new List<Player>();

    static void Girar(Brazo b)
    {
        if (b.Hombro == null || b.Codo == null || b.Mano == null)
        {
            return;
        }

        float w = Mathf.SmoothStep(0f, 1f, b.Peso);
        Vector3 hombro = b.Hombro.position;
        Vector3 dir = b.Hacia - hombro;

        // Con el objetivo encima del hombro no hay a dónde apuntar.
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }
        // For a level target, a lift of 0.45 points the arm about 24° upward.
        Vector3 buscado = (dir.normalized + Vector3.up * Elevacion).normalized;

        // Primero el hombro y luego el codo, cada uno girando lo que arrastra.
        Vector3 eje = b.Codo.position - hombro;
        b.Hombro.rotation = Quaternion.Slerp(
            Quaternion.identity,
            Quaternion.FromToRotation(eje, buscado),
            w) * b.Hombro.rotation;

        // The elbow axis is measured after the shoulder has turned, because the shoulder carries
        // the elbow and hand.
        eje = b.Mano.position - b.Codo.position;
        b.Codo.rotation = Quaternion.Slerp(
            Quaternion.identity,
            Quaternion.FromToRotation(eje, buscado),
            w * 0.9f) * b.Codo.rotation;
    }

    static Brazo Buscar(Player jugador)
    {
        VisEquipment vis = jugador.GetComponent<VisEquipment>();
        // The grip's parent is taken as the hand, its parent as the elbow and the next as the
        // shoulder. If any link is missing, no arm is built.
        Transform agarre = vis?.m_rightHand;
        Transform mano = agarre != null ? agarre.parent : null;
        Transform codo = mano != null ? mano.parent : null;
        Transform hombro = codo != null ? codo.parent : null;

        if (hombro == null)
        {
            return null;
        }

        // The bone names are logged only once per session.
        if (!_informado)
        {
            _informado = true;
            Registro.Depurar($"Gesto de llamada: huesos {hombro.name} → {codo.name} → {mano.name} (agarre {agarre.name}).");
        }

        return new Brazo
        {
            Hombro = hombro,
            Codo = codo,
            Mano = mano,
            Hacia = jugador.transform.position + jugador.transform.forward * 5f
        };
    }
}
