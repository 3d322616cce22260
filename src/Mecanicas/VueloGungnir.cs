using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RelicsOfAsgard.Configuracion;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// El vuelo de Gungnir lanzada.
    /// Atraviesa enemigos y puede torcer su trayectoria hacia uno cercano.
    /// 
    /// Vuelve a la mano al pasar del último enemigo que puede atravesar o al alejarse demasiado.
    /// </summary>
    internal class VueloGungnir : MonoBehaviour
    {
        /// <summary>La lanzada que está volando en este instante, si la hay.</summary>
        internal static VueloGungnir Activo;

        /// <summary>
        /// Writes go straight into the projectile's private m_vel, which is how both the return and
        /// the homing change its direction.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocidad =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");

        /// <summary>Quién la lanzó.</summary>
        internal Player Jugador;

        /// <summary>Si ya está de regreso a la mano.</summary>
        internal bool Volviendo;

        /// <summary>Quiénes ya recibieron el golpe, para no volver a buscarlos.</summary>
        internal readonly HashSet<Character> Golpeados = new HashSet<Character>();

        private Projectile _proyectil;
        private ZNetView _nview;
        private ItemDrop.ItemData _item;
        private int _etapa;

        /// <summary>Cuántos enemigos puede atravesar de frente antes de decidir volver.</summary>
        private int _atravesar;

        /// <summary>Cuántos ha golpeado ya en esta lanzada.</summary>
        private int _enemigos;

        /// <summary>De dónde salió, para no alejarse más de la distancia máxima.</summary>
        private Vector3 _inicio;

        /// <summary>Cuándo empezó el regreso, por si no acaba nunca de llegar a la mano.</summary>
        private float _inicioVuelta;

        /// <summary>Enemigo hacia el que esta dando vuelta por iniciativa propia, si hay alguno al alcance de la busqueda; null mientras sigue recto.</summary>
        private Character _objetivo;

        /// <summary>
        /// Set only by Terminar or OnDestroy, so the end-of-flight work (clearing Activo, the
        /// cooldown, the re-equip) runs once.
        /// </summary>
        private bool _terminado;

        internal void Iniciar(Projectile proyectil, Player jugador, ItemDrop.ItemData item, int etapa)
        {
            _proyectil = proyectil;
            _nview = GetComponent<ZNetView>();
            Jugador = jugador;
            _item = item;
            _etapa = etapa;
            // This counts enemies passed straight through, and the return starts on the hit after
            // that. With 2 it comes back on the third enemy, matching the _atravesar + 1 in the
            // log.
            _atravesar = Gungnir.AtravesarEtapa(etapa);
            _inicio = transform.position;

            // No pueden volar varias lanzadas a la vez.
            if (Activo != null && Activo != this) Activo.Terminar(false);
            Activo = this;

            Efectos.Fx.Todos("Gungnir_Lanzar", jugador.GetCenterPoint() + jugador.transform.forward * 0.8f, Quaternion.identity, null, 1f, "Gungnir");
            Registro.Depurar(string.Format("Gungnir {0}: lanzada (atraviesa {1}).", etapa, _atravesar));
        }

        /// <summary>Llamado por el parche de Hit cuando alcanza a alguien. Decide si sigue de largo o vuelve a la mano.</summary>
        internal void Golpe(Character victima)
        {
            // Allies are recorded too, so the search never aims at them. Only enemies count toward
            // the return.
            Golpeados.Add(victima);
            if (!BaseAI.IsEnemy(Jugador, victima)) return;

            _enemigos++;
            Efectos.Fx.Todos("Gungnir_Atravesar", victima.GetCenterPoint(), transform.rotation, null, 1f, "Gungnir");
            Registro.Depurar(string.Format("Gungnir: golpea a {0} ({1}/{2}).", victima.m_name, _enemigos, _atravesar + 1));

            // The comparison is strict: with _atravesar at 0 the first enemy already sends it
            // back.
            if (_enemigos > _atravesar) Volver("último enemigo");
        }

        /// <summary>Le da la vuelta y lo manda de regreso a la mano.</summary>
        internal void Volver(string motivo)
        {
            // Repeated calls, such as a hit and the distance limit in the same step, keep the
            // first _inicioVuelta, so the VueltaTiempoMax timeout never restarts.
            if (Volviendo) return;
            Volviendo = true;
            _inicioVuelta = Time.time;

            _objetivo = null; // el regreso va a la mano, no a perseguir

            // La flecha trae su propia gravedad y resistencia, diseñadas para una trayectoria de arco; mientras vuela de regreso hay que quitarselas o terminaria cayendo.
            _proyectil.m_gravity = 0f;
            _proyectil.m_drag = 0f;

            // Sólo el dueño escribe el indicador de vuelta en el ZDO.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set(Efectos.EstelaVuelta.ZdoVuelve, true);

            Registro.Depurar("Gungnir: vuelve a la mano (" + motivo + ").");
        }

        private void FixedUpdate()
        {
            // Only the ZDO owner steers and ends the flight. Other instances do nothing here.
            if (_terminado || _proyectil == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            // Mientras siga en vuelo, que no caduque por tiempo.
            _proyectil.m_ttl = 60f;

            if (Jugador == null || Jugador.IsDead())
            {
                // If the thrower is dead, Terminar still checks IsDead before equipping, so it
                // only clears the flight and starts the cooldown.
                Terminar(true);
                return;
            }

            ConfigReliquias.ConfigArma c = Gungnir.C;

            // Demasiado lejos: vuelve aunque no haya golpeado a nadie; si no, puede torcer hacia un enemigo al alcance.
            if (!Volviendo)
            {
                // Measured as a straight line from the launch point, so curving toward a target
                // does not use up the range.
                if (Vector3.Distance(transform.position, _inicio) > c.DistanciaMaxima.Value)
                    Volver("distancia máxima");
                else
                    Buscar(c, Time.fixedDeltaTime);
            }

            // Volver may have just been called above, so the return starts in this same step.
            if (!Volviendo) return;

            Transform mano = Jugador.GetComponent<VisEquipment>()?.m_rightHand;
            // Falls back to the body centre when there is no VisEquipment or right hand.
            Vector3 destino = mano != null ? mano.position : Jugador.GetCenterPoint();
            Vector3 hacia = destino - transform.position;

            float paso = c.VueltaVelocidad.Value * Time.fixedDeltaTime;

            // Llegó a la mano (o casi), o tarda demasiado en llegar: se da por recuperada.
            if (hacia.magnitude <= Mathf.Max(1.2f, paso) || Time.time - _inicioVuelta > c.VueltaTiempoMax.Value)
            {
                Terminar(true);
                return;
            }

            // The speed is fixed rather than accelerated, and the direction is re-aimed at the
            // moving hand every step.
            Velocidad(_proyectil) = hacia.normalized * c.VueltaVelocidad.Value;
        }

        /// <summary>Gira la trayectoria, a razón de giro por segundo, hacia el enemigo más cercano dentro de busquedaRadio y delante del arma (busquedaAngulo); pierde el objetivo si muere, ya fue golpeado o se sale del ángulo —busquedaAngulo * 1.5— y entonces escoge otro al instante.</summary>
        private void Buscar(ConfigReliquias.ConfigArma c, float dt)
        {
            // A radius or turn rate of zero turns homing off.
            if (c.BusquedaRadio.Value <= 0f || c.BusquedaGiro.Value <= 0f) return;

            Vector3 vel = Velocidad(_proyectil);
            float rapidez = vel.magnitude;
            if (rapidez < 1f) return; // ya está cayendo; no hay trayectoria que torcer

            Vector3 actual = transform.position;

            // Dropping a target at 1.5 times the pick-up angle gives hysteresis. With 30°, a foe
            // is picked within 30° but only dropped past 45°, so the target does not flicker at
            // the edge.
            if (_objetivo != null && (_objetivo.IsDead() || Golpeados.Contains(_objetivo)
                || Vector3.Angle(vel, _objetivo.GetCenterPoint() - actual) > c.BusquedaAngulo.Value * 1.5f))
                _objetivo = null;

            if (_objetivo == null)
            {
                // Starting at the radius means only foes inside it qualify, and each closer one
                // narrows the limit, so the loop ends with the nearest.
                float mejor = c.BusquedaRadio.Value;
                foreach (Character otro in Character.GetAllCharacters())
                {
                    if (otro == null || otro == Jugador || otro.IsDead() || Golpeados.Contains(otro)
                        || !BaseAI.IsEnemy(Jugador, otro)) continue;

                    Vector3 hacia = otro.GetCenterPoint() - actual;
                    float distancia = hacia.magnitude;
                    if (distancia > mejor || Vector3.Angle(vel, hacia) > c.BusquedaAngulo.Value) continue;

                    mejor = distancia;
                    _objetivo = otro;
                }
                if (_objetivo != null) Registro.Depurar(string.Format("Gungnir: busca a {0} ({1:0.0} m).", _objetivo.m_name, mejor));
            }

            if (_objetivo == null) return;

            Vector3 deseada = (_objetivo.GetCenterPoint() - actual).normalized * rapidez;
            // The turn limit is degrees per second times Deg2Rad times dt, with zero magnitude
            // change. At 90°/s and 0.02 s it turns at most 1.8° per step and keeps its speed.
            Velocidad(_proyectil) = Vector3.RotateTowards(vel, deseada, c.BusquedaGiro.Value * Mathf.Deg2Rad * dt, 0f);
        }

        /// <summary>Fin del vuelo. Con equipar=true la devuelve a la mano; con false deja en paz el arma del jugador.</summary>
        internal void Terminar(bool equipar)
        {
            if (_terminado) return;
            _terminado = true;

            // Activo is cleared only if it is still this flight, so a newer throw is not orphaned.
            if (Activo == this) Activo = null;

            // Shared in-flight state is touched only while it still refers to this flight's item.
            if (ReferenceEquals(Gungnir.EnVuelo, _item))
            {
                Gungnir.EnVuelo = null;
                Gungnir.EmpezarRecarga();

                // If the item left the inventory during the flight, it is not equipped.
                if (equipar && Jugador != null && !Jugador.IsDead() && Jugador.GetInventory().ContainsItem(_item))
                {
                    Jugador.EquipItem(_item, true);
                    VisEquipment ve = Jugador.GetComponent<VisEquipment>();
                    Efectos.Fx.Todos("Gungnir_Atrapar", ve != null && ve.m_rightHand != null ? ve.m_rightHand.position : Jugador.GetCenterPoint(), Quaternion.identity, Jugador.GetComponent<ZNetView>(), 1f, "Gungnir");
                    Registro.Depurar("Gungnir: vuelve a la mano.");
                }
            }

            // Only the owner destroys the network object. The OnDestroy that follows sees
            // _terminado and does nothing.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Si se destruyó por otra razón, el arma no se queda colgada en el aire.
            if (!_terminado)
            {
                // Same cleanup as Terminar, but with no catch effect and no destroy, since the
                // object is already going away.
                _terminado = true;
                if (Activo == this) Activo = null;
                if (ReferenceEquals(Gungnir.EnVuelo, _item))
                {
                    Gungnir.EnVuelo = null;
                    Gungnir.EmpezarRecarga();
                    if (Jugador != null && !Jugador.IsDead() && Jugador.GetInventory().ContainsItem(_item))
                        Jugador.EquipItem(_item, true);
                }
            }
        }
    }
}
