// Small working replacement of the Jotunn library, part CustomLocalization: a mod's translations,
// by language and token, that LocalizationManager hands to the game's Localization.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>
    /// Keeps translations by language (case ignored) and token stripped of leading '$'; AddJsonFile
    /// reads a flat JSON object, keeping non-string values as raw JSON text, then has
    /// LocalizationManager write them into the game.
    /// </summary>
    public class CustomLocalization
    {
        /// <summary>Language → token (without '$') → text.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> _traducciones =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            _traducciones.TryGetValue(language, out var tabla) ? tabla : new Dictionary<string, string>();

        private void Agregar(string language, string token, string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token)) return;
            if (!_traducciones.TryGetValue(language, out var tabla))
                _traducciones[language] = tabla = new Dictionary<string, string>();
            tabla[token.TrimStart('$')] = translation ?? "";
        }

        /// <summary>Adds the translations of a flat JSON object {"token": "text", ...}.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            using (JsonDocument documento = JsonDocument.Parse(fileContent, new JsonDocumentOptions
                   { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                if (documento.RootElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException($"The {language} translations are not a JSON object.");
                foreach (JsonProperty p in documento.RootElement.EnumerateObject())
                {
                    string texto = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                    Agregar(language, p.Name, texto);
                }
            }
            LocalizationManager.Instance.Aplicar();
        }
    }
}
