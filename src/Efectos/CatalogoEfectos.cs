/*
 * Holds the string keys for every effect event of the legendary weapons. Definir then registers
 * what each key is made of. It first sets a color string per weapon name through
 * Fx.DefinirColorArma. It then makes one Fx.Definir call per event, passing a comma-separated list
 * of prefab names, a third argument that is either "arma" or empty, and a description. Other code
 * names events only through these constants; EstelaVuelta, for instance, passes GungnirVuelo to
 * Fx.Persistente.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Catálogo central de efectos del mod: para cada evento, la lista de FXs y sonidos vanilla que
    /// lo componen. Cada entrada admite la forma "prefab*volumen" (p. ej. "sfx_rune_stone_dig*0.7"),
    /// igual que los tonos de las notas. Para retocar un efecto basta con cambiar aquí la lista del
    /// evento: el nombre en código no cambia y el de configuración se crea desde este mismo texto.
    /// </summary>
    internal static class CatalogoEfectos
    {
        /// <summary>
        /// The string value is the key that Definir registers and that callers such as
        /// Fx.Persistente receive, so changing a value changes the key while renaming the C#
        /// constant does not.
        /// </summary>
        public const string GungnirLanzar = "Gungnir_Lanzar";
        public const string GungnirVuelo = "Gungnir_Vuelo";
        public const string GungnirAtravesar = "Gungnir_Atravesar";
        public const string GungnirAtrapar = "Gungnir_Atrapar";
        /// <summary>
        /// The C# name and the string differ here (Giro against "Hrimnir_Zumbido"); only the string
        /// is passed on.
        /// </summary>
        public const string HrimnirGiro = "Hrimnir_Zumbido";
        public const string HrimnirImpacto = "Hrimnir_Impacto";
        public const string HrimnirLlamar = "Hrimnir_Llamar";
        public const string HrimnirVuelta = "Hrimnir_Vuelta";
        public const string HrimnirAtrapar = "Hrimnir_Atrapar";
        public const string TyrfingGolpe = "Tyrfing_Golpe";
        public const string TyrfingCurar = "Tyrfing_Curar";
        public const string GramCargando = "Gram_Cargando";
        public const string GramCargaMaxima = "Gram_CargaMaxima";
        public const string GramParry = "Gram_Parry";
        public const string GramSoltar = "Gram_Soltar";
        public const string GramOnda = "Gram_Onda";
        public const string YdalirMarca = "Ydalir_Marca";
        public const string GeriFrekiFerocidad = "GeriFreki_Ferocidad";
        public const string Coger = "Comun_Coger";

        /// <summary>
        /// Entries may carry a "*factor" suffix such as "*0.6", and some join two names with "|";
        /// both forms are passed to Fx.Definir exactly as written.
        /// </summary>
        public static void Definir()
        {
            // Colors are written as three comma-separated components between 0 and 1, e.g. "1,
            // 0.78, 0.3" for Gungnir.
            Fx.DefinirColorArma("Gungnir", "1, 0.78, 0.3");
            Fx.DefinirColorArma("Hrimnir", "0.55, 0.85, 1");
            Fx.DefinirColorArma("Tyrfing", "0.85, 0.06, 0.08");
            Fx.DefinirColorArma("Gram", "1, 0.9, 0.62");
            Fx.DefinirColorArma("Ydalir", "0.35, 1, 0.45");
            Fx.DefinirColorArma("GeriFreki", "0.7, 0.04, 0.04");
            // TyrfingCuracion is an extra color key beside "Tyrfing"; no event constant above uses
            // that name.
            Fx.DefinirColorArma("TyrfingCuracion", "0.35, 1, 0.4");

            // Coger: al coger una legendaria de su lugar por primera vez, un espíritu aparece y
            // suenan un acorde grave y un susurro.
            Fx.Definir(Coger, "fx_summon_spirit_spawn, RoA_sfx_acorde|sfx_offering, RoA_sfx_susurro|sfx_ghost_idle*0.4",
                "arma", "Al coger una legendaria de su lugar por primera vez: acorde grave y susurro.");

            // Gungnir
            Fx.Definir(GungnirLanzar, "vfx_raven_feathers, sfx_raven_flap", "", "Gungnir: al lanzarla (plumas negras).");
            // EstelaVuelta starts this event on the spear in Start and stops its particle systems
            // from emitting once the ZDO return mark is set.
            Fx.Definir(GungnirVuelo, "vfx_raven_feathers", "", "Gungnir: plumas negras que va soltando mientras vuela hacia delante (en bucle).");
            Fx.Definir(GungnirAtravesar, "fx_lightningweapon_hit, sfx_metal_blocked*0.6", "arma", "Gungnir: al atravesar a un enemigo (destello y golpe seco).");
            // Only the middle entry carries a factor (0.5); the other two are plain names.
            Fx.Definir(GungnirAtrapar, "sfx_raven_kaw, sfx_frozenking_charge_whoosh*0.5, vfx_raven_feathers", "", "Gungnir: al volver a la mano (silbido de viento y graznido).");

            // Hrímnir
            Fx.Definir(HrimnirGiro, "sfx_frozenking_frozentwirl_wind*0.3", "", "Hrímnir: zumbido mientras vuela girando (en bucle).");
            // Among Hrímnir's events, the impact, call and catch pass "arma", while the two
            // looping ones (HrimnirGiro, HrimnirVuelta) leave it empty.
            Fx.Definir(HrimnirImpacto, "vfx_ice_hit, sfx_ice_hit", "arma", "Hrímnir: al impactar (crujido de hielo).");
            Fx.Definir(HrimnirLlamar, "sfx_dverger_ice_projectile_start, fx_fenring_frost_hand_aoestart", "arma", "Hrímnir: al llamarla.");
            Fx.Definir(HrimnirVuelta, "sfx_stafffrostorbs_shield_loop", "", "Hrímnir: zumbido que crece mientras vuelve (en bucle, sube de tono al acercarse).");
            Fx.Definir(HrimnirAtrapar, "sfx_metal_blocked, vfx_HitSparks", "arma", "Hrímnir: golpe metálico al atraparla.");

            // Tyrfing
            Fx.Definir(TyrfingGolpe, "RoA_sfx_susurro|sfx_ghost_idle*0.35", "", "Tyrfing: en cada golpe que cuesta vida (además de la niebla roja hacia la espada): susurro casi inaudible.");
            // Both Tyrfing events pass an empty third argument, unlike GungnirAtravesar or
            // HrimnirImpacto.
            Fx.Definir(TyrfingCurar, "sfx_weapons_blood_impact*0.6", "", "Tyrfing: al curarse al matar (además de las chispas rojas hacia el jugador).");

            // Gram
            Fx.Definir(GramCargando, "RoA_sfx_tono|sfx_StaffLightning_charge*0.5", "", "Gram: tono que sube mientras carga (en bucle; el tono depende de la carga).");
            // Every Gram event except GramCargando and GramSoltar passes "arma".
            Fx.Definir(GramCargaMaxima, "vfx_perfectblock, sfx_fader_bell*0.35", "arma", "Gram: destello y tintineo al llegar a la carga máxima.");
            Fx.Definir(GramParry, "vfx_HitSparks, fx_lightningweapon_hit, sfx_metal_blocked", "arma", "Gram: estallido de chispas y \"cling\" metálico al hacer parry perfecto.");
            Fx.Definir(GramSoltar, "sfx_gdking_stomp*0.7", "", "Gram: impacto grave al soltar el golpe cargado.");
            Fx.Definir(GramOnda, "vfx_troll_groundslam, fx_eikthyr_forwardshockwave", "arma", "Gram: anillo de polvo y onda de choque (etapas III+).");

            // Ýdalir
            Fx.Definir(YdalirMarca, "RoA_sfx_cuerno|sfx_offering*0.6", "", "Ýdalir: toque de cuerno de caza al marcar a un enemigo.");

            // Compañeros del colmillo
            Fx.Definir(GeriFrekiFerocidad, "sfx_wolf_alerted*1.25, sfx_fenring_alerted*1.25", "", "Geri y Freki: gruñido al llegar a la velocidad máxima.");
        }
    }
}
