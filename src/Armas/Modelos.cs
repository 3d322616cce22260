using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Armas
{
    /// <summary>
    /// Modelos 3D propios de las armas, empaquetados en un único bundle <c>relicsofasgard</c> incrustado en la DLL.
    /// <para>
    /// Sustituyen al aspecto del arma clonada de Valheim: se ocultan sus renderizadores (salvo partículas y
    /// estelas) y se coloca el modelo propio bajo <c>attach/</c> y <c>attach_back/</c>.
    /// </para>
    /// </summary>
    internal static class Modelos
    {
        /// <summary>
        /// Prefabs de referencia de cuyo <c>attach</c> se toman la orientación y el centro del arma cuando el arma
        /// clonada usa malla con huesos o no tiene un <c>attach</c> medible.
        /// </summary>
        private static readonly string[] ReferenciasDaga = { "KnifeBlackMetal", "KnifeSilver", "KnifeCopper" };

        private const string ArchivoBundle = "relicsofasgard";

        /// <summary>
        /// Ruta del bundle incrustado en la DLL. Si hay un archivo <c>relicsofasgard</c> junto a la DLL, se usa ese.
        /// </summary>
        private const string Recurso = "RelicsOfAsgard.Recursos.Bundles.relicsofasgard";

        private static AssetBundle _bundle;

        /// <summary>Flujo sobre el recurso de la DLL, abierto una sola vez y vivo mientras dure la partida.</summary>
        private static Stream _flujo;

        private static bool _intentado;

        /// <summary>Ajustes propios de cada modelo, leídos una vez de la configuración (sección "12 - Modelos").</summary>
        private static readonly Dictionary<string, AjusteModelo> _ajustes = new Dictionary<string, AjusteModelo>();

        /// <summary>Materiales ya ajustados, para no ajustarlos dos veces.</summary>
        private static readonly HashSet<Material> _ajustados = new HashSet<Material>();

        /// <summary>
        /// Mallas de guarda ya deformadas, por malla, apertura y matriz local: la misma malla con el mismo ajuste
        /// se reutiliza en lugar de volver a calcularse.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _guardas = new Dictionary<string, Mesh>();

        /// <summary>
        /// Bundle de modelos. Se busca primero junto a la DLL y, si no está, se carga la copia que va
        /// <b>dentro</b> de la DLL.
        /// </summary>
        public static AssetBundle Bundle
        {
            get
            {
                // The flag is set before any load attempt. A failed load is never retried, and
                // every later call returns null.
                if (_intentado) return _bundle;
                _intentado = true;

                // If the directory cannot be resolved, the file name is checked relative to the
                // working directory.
                string ruta = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", ArchivoBundle);
                if (File.Exists(ruta))
                {
                    _bundle = AssetBundle.LoadFromFile(ruta);
                    if (_bundle != null)
                    {
                        Registro.Info($"Bundle de modelos cargado desde {ArchivoBundle} ({_bundle.GetAllAssetNames().Length} recursos).");
                        return _bundle;
                    }
                    Registro.Error($"No se pudo cargar el bundle de modelos '{ruta}'.");
                }

                // The stream is kept in a field and not disposed while the bundle lives, because a
                // bundle loaded from a stream reads from it.
                _flujo = Assembly.GetExecutingAssembly().GetManifestResourceStream(Recurso);
                if (_flujo == null)
                {
                    Registro.Error("Falta el archivo de modelos 'relicsofasgard' junto a RelicsOfAsgard.dll: las armas usan su aspecto provisional. Reinstala el mod.");
                    return null;
                }

                _bundle = AssetBundle.LoadFromStream(_flujo);
                // The stream is released only when loading fails.
                if (_bundle == null) { _flujo.Dispose(); _flujo = null; }
                if (_bundle == null) Registro.Error("No se pudo cargar el bundle de modelos.");
                else Registro.Info($"Bundle de modelos cargado desde la DLL ({_bundle.GetAllAssetNames().Length} recursos).");
                return _bundle;
            }
        }

        /// <summary>Escala, giro y colocación del modelo en la mano y en la espalda, editables sin recompilar.</summary>
        internal class AjusteModelo
        {
            public ConfigEntry<string> Rotacion, Posicion, RotacionIzquierda, Giro, GiroEspalda, PosicionEspalda,
                                       EscalaPorEtapa, GiroLanzada, Guarda;
            public ConfigEntry<bool> CentrarEspalda;
            /// <summary>
            /// Forma example: Grosor 0.9, Ancho 0.6, Largo 1.2 gives (0.54, 1.2, 0.9).
            /// </summary>
            public ConfigEntry<float> Escala, Largo, Grosor, Ancho, FactorMetalico, FactorBrillo, FactorEmision, RunasII;

            /// <summary>
            /// Las tres dimensiones del modelo, listas para aplicar: grosor por ancho en X, el largo en Y (a lo
            /// largo del mango) y el grosor en Z.
            /// </summary>
            public Vector3 Forma => new Vector3(Grosor.Value * (Ancho != null ? Ancho.Value : 1f), Largo.Value, Grosor.Value);

            /// <summary>Materiales (inicio del nombre) que se encienden solo en la etapa II, p.ej. las runas azules.</summary>
            public string[] MaterialesRunasII = System.Array.Empty<string>();
        }

        /// <summary>
        /// Ajustes del modelo del arma, en la sección "12 - Modelos" de la configuración.
        /// <list type="bullet">
        /// <item><c>_Rotacion</c>: rotación del modelo en la mano, en grados "x, y, z". Vacío = automática
        /// (a partir del <c>attach</c> del arma clonada).</item>
        /// <item><c>_Escala</c>: escala del modelo.</item>
        /// <item><c>_Posicion</c>: desplazamiento del modelo respecto al punto de agarre, en metros ("x, y, z").
        /// Para el modelo de la espalda hay otro aparte.</item>
        /// <item><c>_Largo</c> / <c>_Grosor</c> / <c>_Ancho</c>: multiplicadores de las dimensiones del modelo.</item>
        /// <item><c>_FactorMetalico</c> / <c>_FactorBrillo</c>: multiplican el metal y la lisura de los materiales.</item>
        /// <item><c>_FactorEmision</c>: multiplica el brillo de runas, filos y auras.</item>
        /// </list>
        /// La orientación automática alinea el eje largo de la malla del juego con el del modelo propio y, encima,
        /// aplica el <c>_Giro</c>; <c>_Rotacion</c>, si se rellena, sustituye a todo lo anterior.
        /// </summary>
        public static AjusteModelo Ajuste(DefinicionArma arma)
        {
            // Settings are cached per Id. Later calls return the same entries, so config is bound
            // only once per weapon.
            if (_ajustes.TryGetValue(arma.Id, out var guardado)) return guardado;

            var f = Plugin.Instance.Config;

            float emisionPorDefecto = arma.Id == "Hrimnir" ? 1f : 0.6f;

            // Giro extra sobre la orientación automática: algunos modelos nacen al revés. Con "0, 180, 0" se gira
            // sobre el mango y con "0, 0, 180" se le da la vuelta de punta a pomo.
            string giroOrigen = arma.Id == "Gungnir" ? "0, 0, 180" : arma.Id == "Ydalir" ? "0, 180, 0" : "0, 0, 0";
            float largo = 1f, grosor = 1f;
            float escala = arma.Id == "Hrimnir" ? 0.72f : 1f;

            // El ancho se multiplica con el grosor.
            float ancho = arma.Id == "Tyrfing" ? 0.6f : 1f;

            guardado = new AjusteModelo
            {
                Rotacion = f.Bind("12 - Modelos", arma.Id + "_Rotacion", "",
                    "Rotación del modelo en la mano, en grados \"x, y, z\". Vacío = automática (según el arma del juego clonada). Requiere reiniciar."),
                Posicion = f.Bind("12 - Modelos", arma.Id + "_Posicion", "0, 0, 0",
                    "Desplazamiento del modelo respecto al punto de agarre, en metros \"x, y, z\" (en el espacio de la mano). " +
                    "Sirve para subir o bajar el agarre. Requiere reiniciar."),
                Escala = f.Bind("12 - Modelos", arma.Id + "_Escala", escala,
                    new ConfigDescription("Escala del modelo (los FBX ya vienen a su tamaño). Requiere reiniciar.",
                        new AcceptableValueRange<float>(0.1f, 5f))),
                Giro = f.Bind("12 - Modelos", arma.Id + "_Giro", giroOrigen,
                    "Giro extra del modelo sobre la orientación automática, en grados \"x, y, z\" del propio modelo " +
                    "(Y = mango). \"0, 0, 180\" le da la vuelta de punta a pomo; \"0, 180, 0\" lo gira sobre el mango " +
                    "(arco: la cuerda al otro lado). Requiere reiniciar."),
                GiroEspalda = f.Bind("12 - Modelos", arma.Id + "_GiroEspalda", giroOrigen,
                    "Como el giro, pero para el arma colgada en la espalda. Requiere reiniciar."),
                PosicionEspalda = f.Bind("12 - Modelos", arma.Id + "_PosicionEspalda", arma.Id == "Ydalir" ? "-0.25, 0, 0" : "0, 0, 0",
                    "Desplazamiento del arma colgada en la espalda, en metros \"x, y, z\" (para acercarla o alejarla del cuerpo). Requiere reiniciar."),
                CentrarEspalda = f.Bind("12 - Modelos", arma.Id + "_CentrarEspalda", arma.Id == "Ydalir",
                    "En la espalda, pone el centro del modelo donde estaría el centro del arma del juego (que va pegada " +
                    "al cuerpo). Útil cuando el agarre del modelo queda lejos de su centro, como en el arco. Requiere reiniciar."),
                EscalaPorEtapa = f.Bind("12 - Modelos", arma.Id + "_EscalaPorEtapa", "1, 1, 1, 1, 1",
                    "Escala extra de cada etapa, de la I a la V, separadas por comas (se multiplica por la escala general). Requiere reiniciar."),
                Largo = f.Bind("12 - Modelos", arma.Id + "_Largo", largo,
                    new ConfigDescription("Multiplica el largo del modelo (a lo largo del mango) sin cambiar su grosor. Requiere reiniciar.",
                        new AcceptableValueRange<float>(0.5f, 2f))),
                Ancho = f.Bind("12 - Modelos", arma.Id + "_Ancho", ancho,
                    new ConfigDescription("Multiplica el ancho del modelo visto de frente (la hoja y la guarda), sin cambiar " +
                        "su grosor ni su largo. Se multiplica con el grosor. Requiere reiniciar.",
                        new AcceptableValueRange<float>(0.3f, 2f))),
                Guarda = f.Bind("12 - Modelos", arma.Id + "_Guarda", arma.Id == "Tyrfing" ? "0.8, 1" : "1, 1",
                    "Solo la guarda (piezas \"Guard_\" del modelo): \"ancho, grosor\". Ancho = lo que sobresale a los " +
                    "lados; grosor = de cara a cara. Se multiplica con el grosor general. Requiere reiniciar."),
                Grosor = f.Bind("12 - Modelos", arma.Id + "_Grosor", grosor,
                    new ConfigDescription("Multiplica el grosor y el ancho del modelo (el mango en la mano) sin cambiar su largo. Requiere reiniciar.",
                        new AcceptableValueRange<float>(0.3f, 2f))),
                FactorMetalico = f.Bind("12 - Modelos", arma.Id + "_FactorMetalico", 1f,
                    new ConfigDescription("Multiplica lo metálico de los materiales (menos = el metal refleja menos el cielo y se ve más oscuro). Requiere reiniciar.",
                        new AcceptableValueRange<float>(0f, 2f))),
                FactorBrillo = f.Bind("12 - Modelos", arma.Id + "_FactorBrillo", 0.8f,
                    new ConfigDescription("Multiplica la lisura de los materiales (menos = reflejos más suaves; si el metal sale blanco o quemado, bájalo). Requiere reiniciar.",
                        new AcceptableValueRange<float>(0f, 2f))),
                FactorEmision = f.Bind("12 - Modelos", arma.Id + "_FactorEmision", emisionPorDefecto,
                    new ConfigDescription("Multiplica el brillo de runas, filos encendidos y auras (si salen quemados o demasiado blancos, bájalo). Requiere reiniciar.",
                        new AcceptableValueRange<float>(0f, 5f)))
            };

            // Materiales de runas que se encienden en la etapa II.
            var materialesRunasII = arma.Id == "Gram" ? new[] { "Ember_Dormant" }
                : arma.Id == "GeriFreki" ? new[] { "Cinder_Dormant", "Mist_Dormant" }
                : arma.Id == "Ydalir" ? new[] { "Sky_Ember" }
                : null;
            // RunasII stays null for other weapons, and AjustarMateriales then skips the rune
            // factor.
            if (materialesRunasII != null)
            {
                guardado.MaterialesRunasII = materialesRunasII;
                guardado.RunasII = f.Bind("12 - Modelos", arma.Id + "_RunasEtapaII", arma.Id == "Ydalir" ? 2.5f : 4f,
                    new ConfigDescription("Multiplica el brillo de las runas de la etapa II (1 = como viene en el modelo, casi apagado). Requiere reiniciar.",
                        new AcceptableValueRange<float>(0f, 10f)));
            }

            // La daga de la mano izquierda puede llevar su propia rotación (en grados "x, y, z", como Rotacion).
            if (arma.Id == "GeriFreki")
            {
                // This stays null for other weapons. Colocar then reuses the hand rotation.
                guardado.RotacionIzquierda = f.Bind("12 - Modelos", arma.Id + "_RotacionIzquierda", "",
                    "Rotación de Freki (la daga de la mano izquierda) respecto a la mano, en grados \"x, y, z\". " +
                    "Vacío = automática (Geri reflejada como en un espejo). Requiere reiniciar.");
            }

            // Giro con el que vuela el arma lanzada, por encima del que la orienta con la punta hacia delante.
            if (arma.Id == "Gungnir" || arma.Id == "Hrimnir")
            {
                // This stays null for other weapons, and both projectile paths check for that.
                guardado.GiroLanzada = f.Bind("12 - Modelos", arma.Id + "_GiroLanzada", "0, 0, 0",
                    "Giro extra del arma cuando vuela lanzada, en grados \"x, y, z\" (\"180, 0, 0\" le da la vuelta " +
                    "si vuela de culo). Requiere reiniciar.");
            }

            _ajustes[arma.Id] = guardado;
            return guardado;
        }

        /// <summary>
        /// Pone el modelo propio del arma en el arma clonada, bajo sus <c>attach/</c> y <c>attach_back/</c>, y
        /// oculta la malla del juego. Devuelve si el arma quedó con modelo propio.
        /// </summary>
        public static bool Aplicar(GameObject prefab, ItemDrop.ItemData.SharedData shared, DefinicionArma arma, int etapa)
        {
            AssetBundle bundle = Bundle;
            if (bundle == null) return false;

            // Example: Id "Gram", stage 2 gives "RoA_Gram_E2", and its icon is
            // "RoA_Gram_E2_Icono".
            string nombre = $"RoA_{arma.Id}_E{etapa}";
            GameObject modelo = bundle.LoadAsset<GameObject>(nombre);
            if (modelo == null) return false;

            AjusteModelo ajuste = Ajuste(arma);
            // This changes the bundle asset's shared materials, so every instance made below uses
            // the adjusted values.
            AjustarMateriales(modelo, ajuste, nombre);

            Transform raiz = prefab.transform;
            Registro.Depurar($"{nombre}: estructura del arma clonada '{arma.Clon}': {Estructura(raiz)}");
            Transform attach = raiz.Find("attach");

            // Transform del que se mide la orientación: el propio attach, salvo que no se pueda medir.
            Transform referencia = attach;

            Transform skin = raiz.Find("attach_skin");
            // A skinned mesh, a missing attach, or an attach with no measurable mesh all switch
            // measuring to a reference prefab.
            if (skin != null || attach == null || !LimitesLocales(attach, out _))
            {
                // Con malla con huesos o sin attach medible, la orientación y el centro se miden en un prefab de
                // referencia.
                if (skin != null)
                {
                    // The object is removed immediately so that the Find and
                    // GetComponentsInChildren calls below no longer see it.
                    UnityEngine.Object.DestroyImmediate(skin.gameObject);
                }
                if (attach == null)
                {
                    // The new attach sits at the root with an identity local transform.
                    attach = new GameObject("attach").transform;
                    attach.SetParent(raiz, false);
                }
                // This may be null when no reference can be measured. OrientacionAutomatica then
                // only straightens the model.
                referencia = ReferenciaDaga();
                Registro.Depurar($"{nombre}: orientación tomada de {(referencia != null ? referencia.root.name : "ninguna")} (el clon usa malla con huesos o no tiene 'attach').");
            }

            // El modelo del juego se oculta del todo; las partículas y la estela, si las trae el clon, se dejan.
            foreach (Renderer r in raiz.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                r.enabled = false;
            }

            // This must run after the hiding loop. The model's renderers are created here and
            // would otherwise be disabled as well.
            Colocar(attach, referencia, modelo, ajuste, arma, nombre, etapa);

            Transform back = raiz.Find("attach_back");
            Transform referenciaEspalda = back;
            // A back container is made only when back settings differ from the hand's. Spaces are
            // stripped, so "0, 0, 0" and "0,0,0" both count as no offset.
            if (back == null && (ajuste.CentrarEspalda.Value || ajuste.GiroEspalda.Value != ajuste.Giro.Value ||
                                 ajuste.PosicionEspalda.Value.Replace(" ", "") != "0,0,0"))
            {
                // El clon no tiene 'attach_back' y el arma de la espalda se ajusta aparte: se le da uno, desactivado.
                back = new GameObject("attach_back").transform;
                back.SetParent(raiz, false);
                back.localPosition = attach.localPosition;
                back.localRotation = attach.localRotation;
                back.localScale = attach.localScale;
                // It takes attach's index, so it sits directly before attach.
                back.SetSiblingIndex(attach.GetSiblingIndex());
                back.gameObject.SetActive(false);
                // The new container has no mesh to measure, so it borrows the hand's reference.
                referenciaEspalda = referencia;
                Registro.Depurar($"{nombre}: 'attach_back' propio para la espalda.");
            }
            if (back != null)
            {
                Colocar(back, referenciaEspalda, modelo, ajuste, arma, nombre, etapa);
            }

            // Con la malla del juego oculta, el colisionador se ajusta al tamaño del modelo propio en la mano.
            CambiarCollider(raiz, attach, modelo, ajuste.Forma);

            // Icono del inventario propio, si el bundle lo trae.
            Sprite icono = bundle.LoadAsset<Sprite>(nombre + "_Icono");
            // All of the clone's icons are replaced by this single one.
            if (icono != null) shared.m_icons = new[] { icono };
            else Registro.Aviso($"{nombre}: el bundle no tiene icono; se mantiene el del arma clonada.");

            Registro.Depurar($"{nombre}: modelo propio aplicado.");
            return true;
        }

        /// <summary>
        /// Proyectil propio del arma: una copia del proyectil del juego con su malla oculta y el modelo propio en
        /// su lugar, con la punta hacia delante. Si <paramref name="giraGrados"/> no es 0, el modelo gira alrededor
        /// del eje de vuelo. <c>null</c> si no hay bundle o el modelo propio no está.
        /// </summary>
        public static GameObject ProyectilPropio(GameObject proyectilJuego, DefinicionArma arma, int etapa, float giraGrados = 0f)
        {
            AssetBundle bundle = Bundle;
            if (bundle == null || proyectilJuego == null) return null;

            string nombre = $"RoA_{arma.Id}_E{etapa}";
            GameObject modelo = bundle.LoadAsset<GameObject>(nombre);
            if (modelo == null) return null;

            // Se copia primero y se monta todo en la copia: el prefab del juego no se toca.
            GameObject instanciado = PrefabManager.Instance.CreateClonedPrefab(
                $"RoA_{arma.Id}_Lanzada_{etapa}", proyectilJuego);
            Transform raiz = instanciado.transform;

            // Se mide la malla del juego antes de ocultarla, para llevar la punta del modelo a su punta.
            bool conMalla = LimitesLocales(raiz, out Bounds puntaJuego);

            foreach (Renderer r in raiz.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                r.enabled = false;
            }

            AjusteModelo ajuste = Ajuste(arma);

            // El eje largo del modelo es su punta: se gira para apuntar a +Z.
            Bounds limites = LimitesModelo(modelo);
            // The longest axis of the model is taken as the flight axis. For size (0.1, 1.2, 0.1)
            // and centre (0, 0.5, 0), this gives axis 1, toward (0, 1, 0), and +Y is turned to +Z.
            int eje = 0;
            for (int i = 1; i < 3; i++)
                if (limites.size[i] > limites.size[eje]) eje = i;
            Vector3 hacia = Vector3.zero;
            hacia[eje] = Signo(limites.center[eje], limites.size[eje], 0.05f);
            Quaternion orientarPunta = Quaternion.FromToRotation(hacia, Vector3.forward);
            // Right-multiplying applies the extra rotation in the model's own axes, after the tip
            // is aimed.
            if (ajuste.GiroLanzada != null && TryLeer(ajuste.GiroLanzada.Value, out Vector3 giroLanzada))
                orientarPunta = orientarPunta * Quaternion.Euler(giroLanzada);
            float porEtapa = ValorDeEtapa(ajuste.EscalaPorEtapa.Value, etapa);
            // A stage factor of 0 (missing, unreadable or negative) counts as 1. With Escala 0.72
            // and a stage factor of 1.2, the scale is 0.864.
            float escala = ajuste.Escala.Value * (porEtapa > 0f ? porEtapa : 1f);

            // Dando vueltas, el modelo cuelga de un contenedor propio que el proyectil hace girar.
            Transform giradora = raiz;
            if (giraGrados != 0f)
            {
                // While spinning, the tip-forward orientation above is discarded. The model's
                // frame is undone so that the blade axis lies along +Z and the handle along +Y,
                // and a -90° yaw follows. The extra flying rotation is reapplied because the first
                // application was overwritten.
                orientarPunta = Quaternion.Euler(0f, -90f, 0f) * Quaternion.Inverse(Marco(limites, out _));
                if (ajuste.GiroLanzada != null && TryLeer(ajuste.GiroLanzada.Value, out Vector3 giroExtra))
                    orientarPunta = orientarPunta * Quaternion.Euler(giroExtra);

                giradora = new GameObject("RoA_giro").transform;
                giradora.SetParent(raiz, false);
                // The spin centre is moved to the middle of the game mesh along z.
                if (conMalla) giradora.localPosition = new Vector3(0f, 0f, puntaJuego.center.z);

                Projectile proyectil = instanciado.GetComponent<Projectile>();
                if (proyectil != null)
                {
                    proyectil.m_visual = giradora.gameObject;
                    proyectil.m_rotateVisual = giraGrados;
                    // Only the first rotation field gets the spin. The other two are zeroed.
                    proyectil.m_rotateVisualY = proyectil.m_rotateVisualZ = 0f;
                }
            }

            GameObject dentro = UnityEngine.Object.Instantiate(modelo, giradora, false);
            dentro.name = "RoA_modelo";
            dentro.transform.localRotation = orientarPunta;
            dentro.transform.localScale = Vector3.one * escala;
            AplicarForma(dentro.transform, ajuste);

            // Alineado con la punta de la malla del juego cuando se ve, o en el origen si no; dando vueltas,
            // centrado en el eje de giro.
            float medida = (hacia[eje] > 0f ? limites.max[eje] : -limites.min[eje]) * escala * ajuste.Largo.Value;
            float delante = conMalla ? puntaJuego.max.z : 0f;
            // When spinning, the scaled, rotated centre is negated so the model's middle rests on
            // the spin axis.
            dentro.transform.localPosition = giraGrados != 0f
                ? -(orientarPunta * Vector3.Scale(limites.center, ajuste.Forma) * escala)
                : new Vector3(0f, 0f, delante - medida);

            // Los colisionadores del modelo sobran: el proyectil usa los suyos.
            foreach (Collider colisionador in dentro.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(colisionador);

            // Las estelas que trae el modelo se encienden.
            int estelas = 0;
            foreach (TrailRenderer estela in dentro.GetComponentsInChildren<TrailRenderer>(true))
            {
                estela.emitting = true;
                // Objects that ship inactive are switched on too, or their trails would not show.
                estela.gameObject.SetActive(true);
                estelas++;
            }

            if (arma.Id == "Gungnir")
                instanciado.AddComponent<RelicsOfAsgard.Efectos.EstelaVuelta>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(instanciado, true));
            Registro.Depurar($"{nombre}: proyectil propio ({proyectilJuego.name}; punta {hacia} → +Z, malla del juego hasta z={delante:0.00}, {estelas} estela(s)).");
            return instanciado;
        }

        /// <summary>
        /// Referencia cuyo <c>attach</c> y malla se miden cuando el arma clonada no tiene ninguno medible. Se
        /// prueban en orden y se devuelve la primera que se pueda medir.
        /// </summary>
        private static Transform ReferenciaDaga()
        {
            // Order matters: the first prefab with a measurable attach wins.
            foreach (string nombre in ReferenciasDaga)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(nombre);
                Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
                if (attach != null && LimitesLocales(attach, out _)) return attach;
            }
            return null;
        }

        // ---------- Materiales del modelo ----------

        /// <summary>
        /// Ajusta cada material del modelo una sola vez: en los shaders con <c>_Intensity</c> multiplica la
        /// intensidad por la emisión; en el resto, multiplica lo metálico, la lisura y, si está activa, la emisión.
        /// Las runas de la etapa II llevan además su propio factor.
        /// </summary>
        private static void AjustarMateriales(GameObject modelo, AjusteModelo ajuste, string nombre)
        {
            foreach (Renderer rendererModelo in modelo.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in rendererModelo.sharedMaterials)
                {
                    // Add returns false for a material already seen. A material shared by several
                    // models or stages is scaled only once, with the factors of the first weapon
                    // that reaches it.
                    if (material == null || !_ajustados.Add(material)) continue;

                    // An unsupported shader is only logged, and its material is still adjusted.
                    if (material.shader == null || !material.shader.isSupported)
                    {
                        Registro.Error($"{nombre}: el shader '{material.shader?.name}' del material '{material.name}' no funciona en este equipo.");
                    }

                    // Un brillo más para el material de runas de la etapa II (si la hay) que para el resto.
                    float factorRunas = 1f;
                    if (ajuste.RunasII != null)
                    {
                        foreach (string materialRunas in ajuste.MaterialesRunasII)
                        {
                            // This is a prefix match, so names that begin with the configured text
                            // also match.
                            if (material.name.StartsWith(materialRunas))
                            {
                                factorRunas = ajuste.RunasII.Value;
                                Registro.Depurar($"{nombre}: runas de la etapa II ('{material.name}') ×{factorRunas}.");
                                break;
                            }
                        }
                    }

                    // These shaders only get the emission factor. Metallic and smoothness are left
                    // as they are.
                    if (material.HasProperty("_Intensity"))
                    {
                        material.SetFloat("_Intensity", material.GetFloat("_Intensity") * ajuste.FactorEmision.Value * factorRunas);
                    }
                    else
                    {
                        if (material.HasProperty("_Metallic"))
                            material.SetFloat("_Metallic", Mathf.Clamp01(material.GetFloat("_Metallic") * ajuste.FactorMetalico.Value));
                        if (material.HasProperty("_Glossiness"))
                            material.SetFloat("_Glossiness", Mathf.Clamp01(material.GetFloat("_Glossiness") * ajuste.FactorBrillo.Value));
                        // Emission is scaled only when the emission keyword is on.
                        if (material.HasProperty("_EmissionColor") && material.IsKeywordEnabled("_EMISSION"))
                            material.SetColor("_EmissionColor", material.GetColor("_EmissionColor") * ajuste.FactorEmision.Value * factorRunas);
                    }
                }
            }
        }

        // ---------- Forma del modelo ----------

        /// <summary>
        /// Aplica la forma (largo, ancho y grosor) a las piezas "modelo" y "modelo_izq" de una instancia del modelo
        /// y, si la guarda tiene un ajuste propio, deforma sus mallas ("Guard...") en el espacio de la pieza.
        /// </summary>
        internal static void AplicarForma(Transform inst, AjusteModelo ajuste)
        {
            foreach (string pieza in new[] { "modelo", "modelo_izq" })
            {
                Transform t = inst.Find(pieza);
                // This multiplies the instance's existing scale. Each call gets a fresh instance,
                // so factors do not pile up. For Tyrfing's defaults, Grosor 1 and Ancho 0.6 give
                // (0.6, 1, 1).
                if (t != null) t.localScale = Vector3.Scale(t.localScale, ajuste.Forma);
            }

            if (ajuste.Guarda == null || !TryLeer2(ajuste.Guarda.Value, out float anchoGuarda, out float grosorGuarda)) return;
            // A neutral "1, 1" guard needs no mesh work.
            if (Mathf.Approximately(anchoGuarda, 1f) && Mathf.Approximately(grosorGuarda, 1f)) return;

            foreach (string pieza in new[] { "modelo", "modelo_izq" })
            {
                Transform t = inst.Find(pieza);
                if (t == null) continue;

                foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    if (!mf.name.StartsWith("Guard", StringComparison.OrdinalIgnoreCase) &&
                        !mf.sharedMesh.name.StartsWith("Guard", StringComparison.OrdinalIgnoreCase)) continue;

                    Matrix4x4 aPieza = t.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    // The key includes the mesh instance ID, so meshes with equal names are kept
                    // apart.
                    string clave = $"{mf.sharedMesh.GetInstanceID()}|{anchoGuarda}|{grosorGuarda}|{aPieza}";
                    if (!_guardas.TryGetValue(clave, out Mesh malla))
                    {
                        if (!mf.sharedMesh.isReadable)
                        {
                            Registro.Aviso($"{mf.name}: la malla no se puede leer; la guarda queda igual.");
                            // This returns rather than continuing. The remaining guard meshes,
                            // including those of the other piece, are then left unchanged as well.
                            return;
                        }

                        // Se escala en el espacio de la pieza y se devuelve al de la malla.
                        Matrix4x4 deformar = aPieza.inverse * Matrix4x4.Scale(new Vector3(anchoGuarda, 1f, grosorGuarda)) * aPieza;
                        // The work is done on a copy so the bundle's mesh is not changed. The copy
                        // is cached under the key, so a repeated request reuses it.
                        malla = UnityEngine.Object.Instantiate(mf.sharedMesh);
                        malla.name = mf.sharedMesh.name + "_fina";
                        Vector3[] vertices = malla.vertices;
                        for (int i = 0; i < vertices.Length; i++)
                            vertices[i] = deformar.MultiplyPoint3x4(vertices[i]);
                        malla.vertices = vertices;
                        // Normals are recomputed because the non-uniform scale changes them.
                        // Bounds are recomputed because mesh.bounds feeds the measurements in
                        // Limites.
                        malla.RecalculateNormals();
                        malla.RecalculateBounds();
                        _guardas[clave] = malla;
                    }
                    mf.sharedMesh = malla;
                }
            }
        }

        /// <summary>Dos números separados por coma ("ancho, grosor", con punto decimal).</summary>
        private static bool TryLeer2(string texto, out float ancho, out float grosor)
        {
            ancho = grosor = 1f;
            string[] partes = texto.Split(',');
            // Exactly two parts are required. Otherwise the guard is left as it is.
            return partes.Length == 2 &&
                   float.TryParse(partes[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ancho) &&
                   float.TryParse(partes[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out grosor);
        }

        // ---------- Colocación en las armas ----------

        /// <summary>
        /// Instancia el modelo bajo el contenedor del arma con su orientación, posición y escala.
        /// </summary>
        /// <param name="referencia">
        /// Transform del que se toman la orientación y el centro: el propio attach del arma si es medible, o el del
        /// prefab de referencia.
        /// </param>
        private static void Colocar(Transform contenedor, Transform referencia, GameObject modelo, AjusteModelo ajuste, DefinicionArma arma, string nombre, int etapa)
        {
            // En la espalda hay sus propios ajustes.
            bool espalda = contenedor.name == "attach_back";

            Quaternion rotacion;
            // A manual rotation replaces the automatic one and both Giro settings. The same value
            // is used in the hand and on the back.
            if (TryLeer(ajuste.Rotacion.Value, out Vector3 rotacionManual))
            {
                rotacion = Quaternion.Euler(rotacionManual);
            }
            else
            {
                rotacion = OrientacionAutomatica(referencia, modelo, out string explicacion);
                ConfigEntry<string> giro = espalda ? ajuste.GiroEspalda : ajuste.Giro;
                if (TryLeer(giro.Value, out Vector3 giroExtra)) rotacion *= Quaternion.Euler(giroExtra);
                Registro.Depurar($"{nombre} en '{contenedor.name}': {explicacion}, giro {giro.Value} → rotación {rotacion.eulerAngles}");
            }

            GameObject dentro = UnityEngine.Object.Instantiate(modelo, contenedor, false);
            dentro.name = "RoA_modelo";
            dentro.transform.localRotation = rotacion;
            // Posicion applies to both containers. The back gets its own extra offset afterwards.
            dentro.transform.localPosition = TryLeer(ajuste.Posicion.Value, out Vector3 posicion) ? posicion : Vector3.zero;
            float porEtapa = ValorDeEtapa(ajuste.EscalaPorEtapa.Value, etapa);
            float escala = ajuste.Escala.Value * (porEtapa > 0f ? porEtapa : 1f);
            dentro.transform.localScale = Vector3.one * escala;
            // Espalda: se sitúa el centro del modelo donde estaría el centro del arma del juego.
            if (espalda && ajuste.CentrarEspalda.Value && referencia != null &&
                LimitesLocales(referencia, out Bounds espaldaJuego))
            {
                // This is the model's centre after shape, scale and rotation, in container space.
                // The clone's hidden mesh is still measured because enabled state is not checked,
                // and the model just placed is skipped because it is named RoA_modelo.
                Vector3 alojado = rotacion * (Vector3.Scale(LimitesModelo(modelo).center, ajuste.Forma) * escala);
                dentro.transform.localPosition += espaldaJuego.center - alojado;
                Registro.Depurar($"{nombre} en la espalda: centrado en {espaldaJuego.center} (desplazamiento {espaldaJuego.center - alojado}).");
            }
            // The back offset is added after centring, so it shifts the centred position.
            if (espalda && TryLeer(ajuste.PosicionEspalda.Value, out Vector3 deEspalda)) dentro.transform.localPosition += deEspalda;

            AplicarForma(dentro.transform, ajuste);

            // Los colisionadores del modelo no se usan; el modelo lleva los datos que necesitan sus efectos.
            foreach (Collider c in dentro.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            RelicsOfAsgard.Mecanicas.EfectosLegendaria efectos = dentro.AddComponent<RelicsOfAsgard.Mecanicas.EfectosLegendaria>();
            efectos.Arma = arma.Id;
            efectos.Etapa = etapa;
            Vector3 giroIzquierda = Vector3.zero;
            efectos.RotacionIzquierdaFija = ajuste.RotacionIzquierda != null &&
                                            TryLeer(ajuste.RotacionIzquierda.Value, out giroIzquierda);
            // Without a fixed left-hand rotation, the hand's rotation is passed on.
            efectos.RotacionIzquierda = efectos.RotacionIzquierdaFija ? Quaternion.Euler(giroIzquierda) : rotacion;
        }

        /// <summary>
        /// Stages are 1-based. An out-of-range index, an unreadable entry or a negative value gives
        /// 0, which callers read as 1. For "1, 1, 1.3", stage 3 gives 1.3 and stage 4 gives 0.
        /// </summary>
        private static float ValorDeEtapa(string lista, int etapa)
        {
            string[] partes = (lista ?? "").Split(',');
            return etapa >= 1 && etapa <= partes.Length &&
                   float.TryParse(partes[etapa - 1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? Mathf.Max(0f, v) : 0f;
        }

        /// <summary>
        /// Alinea el marco del modelo (mango en su eje más largo, hoja en el siguiente) con el de la malla del
        /// juego. Sin malla del juego que medir, solo se endereza el modelo.
        /// </summary>
        private static Quaternion OrientacionAutomatica(Transform referencia, GameObject modelo, out string explicacion)
        {
            Bounds local = LimitesModelo(modelo);
            Quaternion origen = Marco(local, out string texto);

            if (referencia == null || !LimitesLocales(referencia, out Bounds juego))
            {
                explicacion = "sin malla del juego para orientar; modelo " + texto;
                // With nothing to match, only the model's frame is undone, which puts its handle
                // along +Y.
                return Quaternion.Inverse(origen);
            }
            Quaternion destino = Marco(juego, out string textoJuego);
            explicacion = $"juego {textoJuego}; modelo {texto}";
            // This maps the model's own frame onto the frame of the game mesh: first the model's
            // frame is undone, then the game frame is applied.
            return destino * Quaternion.Inverse(origen);
        }

        /// <summary>Marco de orientación de una caja: mango a lo largo del eje largo, hoja en el siguiente por dimensión.</summary>
        private static Quaternion Marco(Bounds b, out string texto)
        {
            int mango = 0;
            // The handle is on the longest axis and the blade on the larger of the other two. Ties
            // keep the lower index.
            for (int i = 1; i < 3; i++) if (b.size[i] > b.size[mango]) mango = i;
            int hoja = -1;
            for (int i = 0; i < 3; i++) if (i != mango && (hoja < 0 || b.size[i] > b.size[hoja])) hoja = i;

            Vector3 m = Vector3.zero, h = Vector3.zero;
            // The handle uses a 5% margin and the blade 15%. For size 1.0 and centre -0.03, the
            // result is +1 because -0.03 is not below -0.05.
            m[mango] = Signo(b.center[mango], b.size[mango], 0.05f);
            h[hoja] = Signo(b.center[hoja], b.size[hoja], 0.15f);

            texto = $"tamaño {b.size} centro {b.center}: mango {m}, hoja {h}";
            // The returned rotation takes +X to the blade direction, +Y to the handle and +Z to
            // their cross product. Its inverse therefore brings a mesh's handle to +Y.
            return Quaternion.LookRotation(Vector3.Cross(h, m), m);
        }

        /// <summary>
        /// Sentido (±1) de un eje según dónde queda el centro de la caja. El margen evita que una malla casi
        /// centrada dé un resultado al azar.
        /// </summary>
        private static float Signo(float centro, float tamano, float margen) => centro < -margen * tamano ? -1f : 1f;

        /// <summary>
        /// Límites de la malla del modelo, en el espacio del propio modelo y sin efectos. Sin malla, un palo
        /// estrecho de un metro.
        /// </summary>
        private static Bounds LimitesModelo(GameObject modelo)
        {
            Transform malla = modelo.transform.Find("modelo") ?? modelo.transform;
            return Limites(modelo.transform, malla, true, out Bounds res)
                ? res
                : new Bounds(Vector3.up * 0.5f, new Vector3(0.1f, 1f, 0.1f));
        }

        /// <summary>Límites de la malla del arma clonada en el espacio de su attach.</summary>
        private static bool LimitesLocales(Transform contenedor, out Bounds res)
            => Limites(contenedor, contenedor, false, out res);

        /// <summary>Límites de las mallas de <paramref name="desde"/> vistas desde <paramref name="espacio"/>.</summary>
        private static bool Limites(Transform espacio, Transform desde, bool sinEfectos, out Bounds res)
        {
            res = default;
            bool alguno = false;
            Matrix4x4 alEspacio = espacio.worldToLocalMatrix;

            var mallas = new List<(Transform trans, Mesh malla)>();
            // A MeshFilter counts only with a Renderer on the same object. Disabled renderers
            // still count.
            foreach (MeshFilter mf in desde.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.GetComponent<Renderer>() != null)
                    mallas.Add((mf.transform, mf.sharedMesh));
            foreach (SkinnedMeshRenderer sm in desde.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sm.sharedMesh != null) mallas.Add((sm.transform, sm.sharedMesh));

            foreach (var (trans, mesh) in mallas)
            {
                // The weapon's own model and anything under a particle system are never measured.
                if (DentroDeModelo(trans) || trans.GetComponentInParent<ParticleSystem>() != null) continue;
                if (sinEfectos && EsEfecto(trans)) continue;

                Matrix4x4 m = alEspacio * trans.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // The eight corners of each mesh box are moved into the target space. Bit 0 picks
                // x, bit 1 y and bit 2 z, so i=5 gives (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 esquina = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(esquina);
                    // The first corner seeds the box, so the origin is not included unless a mesh
                    // reaches it.
                    if (!alguno) { res = new Bounds(p, Vector3.zero); alguno = true; }
                    else res.Encapsulate(p);
                }
            }
            return alguno;
        }

        /// <summary>Si el transform está dentro del modelo propio (no debe contarse como parte del arma).</summary>
        private static bool DentroDeModelo(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name == "RoA_modelo") return true;
            return false;
        }

        /// <summary>
        /// Si el transform es (o cuelga de) un efecto del modelo —partículas, estelas, auras...— y no parte del arma.
        /// </summary>
        public static bool EsEfecto(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                string n = t.name;
                // The prefixes are matched at the start of the name, and "Spirit" and "Aura"
                // anywhere in it. All matching is case-sensitive.
                if (n.StartsWith("FX_") || n.StartsWith("VFX_") || n.StartsWith("Charge_") || n.StartsWith("Release_") ||
                    n.StartsWith("State") || n.Contains("Spirit") || n.Contains("Aura")) return true;
            }
            return false;
        }

        /// <summary>
        /// Sustituye los colisionadores del arma clonada (salvo los de sus attach) por una caja del tamaño del
        /// <see cref="BoxCollider"/> del modelo en la mano, escalada con la forma.
        /// </summary>
        private static void CambiarCollider(Transform raiz, Transform attach, GameObject modelo, Vector3 forma)
        {
            BoxCollider deModelo = modelo.GetComponent<BoxCollider>();
            Transform modeloMano = attach.Find("RoA_modelo");
            // Without a BoxCollider on the model root or a placed hand model, the clone keeps its
            // own colliders.
            if (deModelo == null || modeloMano == null) return;

            Transform back = raiz.Find("attach_back");
            foreach (Collider c in raiz.GetComponentsInChildren<Collider>(true))
            {
                Transform t = c.transform;
                // Colliders under attach and attach_back survive. The model's own colliders were
                // already removed in Colocar.
                if (t == attach || t.IsChildOf(attach) || (back != null && t.IsChildOf(back))) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }

            // La caja del modelo se lleva del espacio del modelo instanciado al de la raíz.
            Matrix4x4 desdeModeloMano = raiz.worldToLocalMatrix *
                                      modeloMano.localToWorldMatrix * Matrix4x4.Scale(forma);
            // This is seeded with the box centre so the root origin is not pulled in.
            Bounds b = new Bounds(desdeModeloMano.MultiplyPoint3x4(deModelo.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 esquina = deModelo.center + Vector3.Scale(deModelo.size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(desdeModeloMano.MultiplyPoint3x4(esquina));
            }

            BoxCollider colisionador = raiz.gameObject.AddComponent<BoxCollider>();
            colisionador.center = b.center;
            colisionador.size = b.size;
        }

        /// <summary>Nombre de los hijos directos, con el número de mallas de cada uno: para el log de depuración.</summary>
        private static string Estructura(Transform raiz)
        {
            var sb = new System.Text.StringBuilder();
            foreach (Transform hijo in raiz)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(hijo.name);
                // This count includes particle and trail renderers.
                int mallas = hijo.GetComponentsInChildren<Renderer>(true).Length;
                if (mallas > 0) sb.Append($" ({mallas} mallas)");
            }
            return sb.ToString();
        }

        /// <summary>Tres números separados por comas ("x, y, z", con punto decimal) en un <see cref="Vector3"/>.</summary>
        public static bool TryLeer(string texto, out Vector3 v)
        {
            v = Vector3.zero;
            // Empty text returns false, which is what makes an empty Rotacion mean automatic.
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string[] partes = texto.Split(',');
            if (partes.Length != 3) return false;

            for (int i = 0; i < 3; i++)
                if (!float.TryParse(partes[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) return false;
                else v[i] = n;
            return true;
        }
    }
}
