// The PrivaDex translations: two locales in LocalizationSettings (English and Spanish, as the settings find them by
// their culture) and the default LocalizationLibrary with a dictionary for each, holding the texts that the shown
// windows use (the main menu, the load/save window and its questions, the autosave notice, the statistics window).
using System.Collections.Generic;
using System.Reflection;
using PrivaDex;

namespace GameHost
{
    public static partial class Content
    {
        public static LocalizationLibrary translations;

        /// <summary>Each text (the key, in English) and its Spanish translation.</summary>
        static readonly string[,] s_Translations =
        {
            { "New World", "Nuevo Mundo" },
            { "New game", "Nueva partida" },
            { "Tutorial", "Tutorial" },
            { "Quit", "Salir" },
            { "Mute", "Silenciar" },
            { "save", "guardar" },
            { "load", "cargar" },
            { "Save", "Guardar" },
            { "Load", "Cargar" },
            { "Delete", "Borrar" },
            { "Cancel", "Cancelar" },
            { "OK", "Aceptar" },
            { "Yes", "Sí" },
            { "No", "No" },
            { "Saving...", "Guardando..." },
            { "Saved", "Guardado" },
            { "Failed!", "¡Error!" },
            { "Autosaving...", "Guardado automático..." },
            { "Are you sure?", "¿Seguro?" },
            { "This will overwrite an older save.\nAre you sure?", "Esto sobrescribirá una partida anterior.\n¿Seguro?" },
            { "Waiting for player turn...", "Esperando el turno del jugador..." },
            { "The version does not match. Savefile version: {0}.\nDo you want to continue?", "La versión no coincide. Versión de la partida: {0}.\n¿Quieres continuar?" },
            { "This will erase current progress. Are you sure?", "Esto borrará la partida en curso. ¿Seguro?" },
            { "Wealth", "Riqueza" },
            { "TradeIncome", "Ingresos del comercio" },
            { "TaxIncome", "Impuestos" },
            { "MilitaryStrength", "Fuerza militar" },
            { "MilitaryCount", "Soldados" },
            { "AgentCount", "Agentes" },
            { "PopCount", "Población" },
            { "Score", "Puntuación" },
            { "TownCount", "Ciudades" },
            { "DamageInflictedAndReceived", "Daño causado y sufrido" },
        };

        [Part(1)]
        static void BuildLocalization()
        {
            localization.AddLocaleInfo("English");
            localization.AddLocaleInfo("Spanish");
            var english = new LocalizationDictionary("English", new string[0]);
            var spanish = new LocalizationDictionary("Spanish", new string[0]);
            for (int i = 0; i < s_Translations.GetLength(0); i++)
            {
                english[s_Translations[i, 0]] = s_Translations[i, 0];
                spanish[s_Translations[i, 0]] = s_Translations[i, 1];
            }
            translations = Asset<LocalizationLibrary>("Translations", l =>
            {
                l.SuppressWarnings = true; // the game's other texts have no translation yet
                l.SetDictionaries(new List<LocalizationDictionary> { english, spanish });
            });
            localization.defaultLibrary = translations;
            // as Unity loads the settings asset: enabled with its locales in, so that the saved locale preference applies
            typeof(LocalizationSettings).GetMethod("OnDisable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(localization, null);
            typeof(LocalizationSettings).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(localization, null);
        }
    }
}
