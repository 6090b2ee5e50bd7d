/*
 * Holds the widgets of one faction's row in the diplomacy panel. Start shows the faction's flag
 * and maps each child toggle of the diplomatic and trade groups to a relation value by its
 * position; DiplomacyWindow reads these maps to bind listeners and set toggle states.
 */
using Aoiti.Diplomacy;
using Aoiti.Factions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class DiplomacyUI : MonoBehaviour
    {
        public Faction faction;
        public Image factionImage;

        public Image EmbassyCheckImage;
        public Image EmbassyCrossImage;

        public Image ActiveDiplomaticRelationImage;
        public ToggleGroup diplomaticGroup;
        public Dictionary<Toggle, DiplomaticRelation> diplomaticToggles;


        public Image TradeConsulateCheckImage;
        public Image TradeConsulateCrossImage;

        public ToggleGroup tradeGroup;
        public Dictionary<Toggle, TradeRelation> tradeToggles;

        public Image OpponentTradePolicyImage;

        void SetTradeRelation()
        {
        }

        void Start()
        {
            // Without a faction the method stops here, and both toggle maps stay null.
            if (faction == null) return;

            factionImage.sprite = faction.diplomacyFlagSprite;

            diplomaticToggles = new Dictionary<Toggle, DiplomaticRelation>();
            tradeToggles = new Dictionary<Toggle, TradeRelation>();

            // Child order decides what each toggle means: the first diplomatic toggle stands for
            // AtWar and the first trade toggle for Boycott, and so on. The groups therefore need
            // at least four and five toggles.
            var diplomaticToggleArray = diplomaticGroup.GetComponentsInChildren<Toggle>().ToArray();
            var tradeToggleArray = tradeGroup.GetComponentsInChildren<Toggle>().ToArray();

            diplomaticToggles[diplomaticToggleArray[0]] = DiplomaticRelation.AtWar;
            diplomaticToggles[diplomaticToggleArray[1]] = DiplomaticRelation.AtPeace;
            diplomaticToggles[diplomaticToggleArray[2]] = DiplomaticRelation.DefensivePact;
            diplomaticToggles[diplomaticToggleArray[3]] = DiplomaticRelation.Alliance;

            tradeToggles[tradeToggleArray[0]] = TradeRelation.Boycott;
            tradeToggles[tradeToggleArray[1]] = TradeRelation.HeavilyRegulated;
            tradeToggles[tradeToggleArray[2]] = TradeRelation.Regulated;
            tradeToggles[tradeToggleArray[3]] = TradeRelation.Unregulated;
            tradeToggles[tradeToggleArray[4]] = TradeRelation.Subsidized;
        }
    }
}
