/*
 * Builds one row per game production by cloning a template row, then refreshes every row each
 * frame for the local player. A row is shown only if the faction can use that production, and its
 * texts get the faction's queued count and the local player's available labor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using TMPro;

namespace Aoiti.UI
{
    using Factions;
    using Industry;
    public class IndustryWindow : UIWindow
    {
        public ProductionInfoUI referenceProductionUI;
        public ProductionInfoUI[] productionUIitems;
        private void Start()
        {
            SetupProductionUIitems();
        }

        private void SetupProductionUIitems()
        {
            List<ProductionInfoUI> productionUIitems = new List<ProductionInfoUI>();
            foreach (Production p in GameManager.main.All.Productions)
            {
                productionUIitems.Add(Instantiate(referenceProductionUI.gameObject, referenceProductionUI.transform.parent).GetComponent<ProductionInfoUI>());
                productionUIitems.Last().Setup(p);
            }
            // The template is destroyed after cloning so it does not stay as an extra row; the
            // clones keep its parent.
            Destroy(referenceProductionUI.gameObject);
            this.productionUIitems = productionUIitems.ToArray();
        }

        private void Update()
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }

        public override void UpdateForFaction(Faction faction)
        {
            // Labor always comes from the local player, not from the faction passed in.
            int AL = GameManager.main.localPlayer.availableLabor;
            foreach (ProductionInfoUI pUI in productionUIitems)
            {
                if (faction.availableProductions.Contains(pUI.production)) { pUI.gameObject.SetActive(true); }
                else { pUI.gameObject.SetActive(false); }

                int i = faction.CountInProductionQueue(pUI.production);
                pUI.SetTexts(i, AL);
            }
        }
    }
}
