/*
 * Supplies localised text by looking up each key in two tables loaded from resources, game first
 * and template second. The result is the text stored for a fixed language code. When neither table
 * has a translation, the key itself is returned.
 */
using NeonPlay;
using NeonPlay.Collections.Generic;
using NeonPlay.DataManagement;
using NeonPlay.Localisation;
using UnityEngine;

namespace Template
{
    public sealed class TemplateDataManager : BaseDataManager, ILocalisationConverter
    {
        private LocalisationDataStorage templateLocalisationData;
        private LocalisationDataStorage gameLocalisationData;

        protected override void OnInitialise()
        {
            base.OnInitialise();

            // Resources.Load returns null for a missing asset; the game table is null-checked
            // before use, but the template table is used as loaded.
            templateLocalisationData = Resources.Load<LocalisationDataStorage>("data_template_localisation");
            gameLocalisationData = Resources.Load<LocalisationDataStorage>("data_game_localisation");
        }

        public string LanguageCode
        {
            get
            {
                // The language code is fixed, so only "en-gb" entries are ever returned.
                return "en-gb";
            }
        }

        public string ConvertLocalisationText(string key)
        {
            Dictionary<string, string> localisationDictionary = null;

            // Game entries take precedence; the template table is consulted only when the game
            // table is absent or lacks the key.
            if (gameLocalisationData != null)
            {
                gameLocalisationData.Map.TryGetValue(key, out localisationDictionary);
            }

            if (localisationDictionary == null)
            {
                templateLocalisationData.Map.TryGetValue(key, out localisationDictionary);
            }

            string output;
            if (localisationDictionary != null && localisationDictionary.TryGetValue(LanguageCode, out output))
            {
                return output;
            }
            else
            {
                // A missing key, or an entry without an "en-gb" value, shows the key itself as the
                // text.
                return key;
            }
        }
    }
}
