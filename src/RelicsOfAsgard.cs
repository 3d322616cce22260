using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using RelicsOfAsgard.Lugares;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard
{
	/// <summary>
	/// The dependency attribute makes BepInEx load Jotunn before this plugin, since Awake calls its
	/// managers straight away. Every client must have the mod, and its minor version must match.
	/// </summary>
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	[BepInDependency(Jotunn.Main.ModGuid)]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
	internal class Plugin : BaseUnityPlugin
	{
		/// <summary>Identificador único del mod. No debe cambiar entre versiones.</summary>
		public const string PluginGUID = "relicsofasgard.valheim";
		public const string PluginName = "Relics of Asgard";
		public const string PluginVersion = "1.0.0";

		/// <summary>Instancia del plugin, para los parches que necesiten acceder a él.</summary>
		public static Plugin Instance { get; private set; }

		private readonly Harmony _harmony = new Harmony(PluginGUID);

		private static void InformarAnimaciones()
		{
			// The handler unsubscribes before the debug check, so it runs once whether or not the
			// report is written.
			PrefabManager.OnVanillaPrefabsAvailable -= InformarAnimaciones;
			if (!ConfigReliquias.ModoDepuracion.Value)
			{
				return;
			}

			try
			{
				Registro.Info("Animaciones (Gram): " + Mecanicas.Gram.InformeAnimaciones());
			}
			catch (Exception e)
			{
				Registro.Error("Informe de animaciones: " + e);
			}
		}

		/// <summary>
		/// Creación del plugin: registra la configuración, las traducciones y los parches.
		/// </summary>
		private void Awake()
		{
			Instance = this;
			// Configuration is bound before anything else reads it. The later steps, including
			// Registro.Depurar, read ConfigReliquias values.
			ConfigReliquias.Inicializar(Config);
			Fx.Inicializar(Config);
			Traducciones.Cargar();
			Armas.RegistroArmas.Inicializar();

			// Comandos de consola para probar las mecánicas sin esforzarse demasiado.
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoInfo());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoEquilibrio());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoMarca());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoSangrado());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoEfecto());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoGram());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoLugares());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoEspalda());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoFx());
			CommandManager.Instance.AddConsoleCommand(new Comandos.ComandoDps());

			// Patches are applied only after configuration and the weapon registry exist, because
			// the prefixes read both.
			_harmony.PatchAll();
			TajoGram.Inicializar();
			Hrimnir.Inicializar();
			LugarReliquia.Inicializar();
			VegvisirReliquias.Inicializar();
			// Para leer las animaciones reales del personaje hay que esperar a que estén disponibles los prefabs del juego.
			PrefabManager.OnVanillaPrefabsAvailable += InformarAnimaciones;

			// Cada componente gestiona su propio efecto visual.
			gameObject.AddComponent<MarcaVisual>();
			gameObject.AddComponent<CongelacionVisual>();
			gameObject.AddComponent<GestoLlamada>();
			gameObject.AddComponent<SangradoVisual>();

			Registro.Info($"{PluginName} {PluginVersion} cargado correctamente.");
		}

		private void OnDestroy()
		{
			// Removes only the patches registered under this plugin's GUID and leaves other mods'
			// patches in place.
			_harmony.UnpatchSelf();
		}
	}

	/// <summary>
	/// Punto de registro de los mensajes del mod. Todos los mensajes llevan el
	/// prefijo del plugin gracias a <see cref="Jotunn.Logger"/>.
	/// </summary>
	internal static class Registro
	{
		public static void Info(string msg) => Jotunn.Logger.LogInfo(msg);
		public static void Aviso(string msg) => Jotunn.Logger.LogWarning(msg);
		public static void Error(string msg) => Jotunn.Logger.LogError(msg);

		/// <summary>Mensaje que solo aparece si el modo de depuración está activo.</summary>
		public static void Depurar(string msg)
		{
			// The null check lets Depurar be called before ConfigReliquias.Inicializar has run.
			// Until then nothing is logged.
			if (ConfigReliquias.ModoDepuracion != null && ConfigReliquias.ModoDepuracion.Value)
			{
				Jotunn.Logger.LogInfo("[Depuración] " + msg);
			}
		}
	}

	/// <summary>
	/// Hace llegar el texto de cada objeto al idioma del juego.
	/// </summary>
	internal static class Traducciones
	{
		/// <summary>
		/// Carpeta lógica dentro de los recursos embebidos. Los nombres de recurso de .NET
		/// usan puntos como separador, con lo que quedan con la forma
		/// RelicsOfAsgard.Traducciones.es.json.
		/// </summary>
		private const string Prefijo = "RelicsOfAsgard.Traducciones.";

		/// <summary>
		/// Carga todas las traducciones embebidas en el ensamblado. El nombre del recurso
		/// indica el idioma: es.json, en.json, pt-BR.json...
		/// </summary>
		public static void Cargar()
		{
			Assembly ensamblado = Assembly.GetExecutingAssembly();
			CustomLocalization traduccion = LocalizationManager.Instance.GetLocalization();
			string[] recursos = ensamblado.GetManifestResourceNames();

			foreach (string recurso in recursos)
			{
				// Any embedded resource outside the prefix, or not ending in .json, is ignored.
				if (!recurso.StartsWith(Prefijo) || !recurso.EndsWith(".json"))
				{
					continue;
				}

				// Strips the prefix and the 5 characters of ".json", so
				// "RelicsOfAsgard.Traducciones.pt-BR.json" yields "pt-BR".
				string idioma = recurso.Substring(Prefijo.Length, recurso.Length - Prefijo.Length - ".json".Length);

				using (Stream fuente = ensamblado.GetManifestResourceStream(recurso))
				using (StreamReader lector = new StreamReader(fuente))
				{
					traduccion.AddJsonFile(idioma, lector.ReadToEnd());
				}

				Registro.Depurar("Traducciones cargadas: " + idioma);
			}
		}
	}

}
