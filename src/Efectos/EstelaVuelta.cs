using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Gungnir: las estelas de vuelta del proyectil (FX_RecallTrail*) solo se encienden mientras
    /// vuelve (marca en el ZDO). Además se pone la estela dorada del arma y las plumas del vuelo,
    /// que dejan de salir en cuanto empieza a volver.
    /// </summary>
    internal class EstelaVuelta : MonoBehaviour
    {
        /// <summary>
        /// Marca en el ZDO del proyectil que está volviendo.
        /// </summary>
        internal static readonly int ZdoVuelve = "roa_gungnir_vuelve".GetStableHashCode();

        private GameObject _dorada;
        private GameObject _plumas;
        private bool _plumasPuestas;
        private ZNetView _nview;
        private GameObject[] _estelas;
        /// <summary>
        /// Starts as true so that the Poner(false) in Awake really switches the recall trails off
        /// at spawn; otherwise the early return would skip it.
        /// </summary>
        private bool _encendida = true;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            System.Collections.Generic.List<GameObject> estelas = new System.Collections.Generic.List<GameObject>();
            foreach (Transform hijo in GetComponentsInChildren<Transform>(true))
            {
                // Solo las estelas de vuelta (FX_RecallTrail*), no el resto del prefab.
                if (hijo.name.StartsWith("FX_RecallTrail"))
                {
                    estelas.Add(hijo.gameObject);
                }
            }
            _estelas = estelas.ToArray();
            Poner(false);
        }

        private void Start()
        {
            if (Fx.Activados.Value && Fx.EstelaGungnirAncho.Value > 0f)
            {
                _dorada = Fx.Estela(transform, Fx.ColorArma("Gungnir"), Fx.EstelaGungnirAncho.Value, 0.5f, 2f);
            }

            _plumas = Fx.Persistente(CatalogoEfectos.GungnirVuelo, transform, "Gungnir");
            // This flag is only true when the feathers exist, so Update never touches a null
            // object.
            _plumasPuestas = _plumas != null;
        }

        private void Update()
        {
            // The flag is read from the ZDO each frame, so every client follows the projectile's
            // return. An invalid view counts as not returning.
            bool vuelve = _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(ZdoVuelve, false);
            // With effects turned off, the recall trails stay dark even while the spear returns.
            Poner(vuelve && Fx.Activados.Value);
            if (vuelve && _plumasPuestas)
            {
                // The feathers stop once and are never restarted. StopEmitting lets feathers
                // already in the air fade out instead of vanishing.
                _plumasPuestas = false;
                foreach (ParticleSystem particulas in _plumas.GetComponentsInChildren<ParticleSystem>())
                {
                    particulas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private void Poner(bool encendida)
        {
            // Makes this a no-op when nothing changes, so Update can call it every frame without
            // restarting particle systems.
            if (encendida == _encendida)
            {
                return;
            }

            _encendida = encendida;
            foreach (GameObject estela in _estelas)
            {
                if (estela == null)
                {
                    continue;
                }

                estela.SetActive(encendida);
                foreach (TrailRenderer cinta in estela.GetComponentsInChildren<TrailRenderer>(true))
                {
                    // Clearing drops the old points, so no streak is drawn from where the trail
                    // last emitted.
                    cinta.Clear();
                    cinta.emitting = encendida;
                }

                foreach (ParticleSystem particulas in estela.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (encendida)
                    {
                        particulas.Play();
                    }
                    else
                    {
                        particulas.Stop();
                    }
                }
            }
        }
    }
}
