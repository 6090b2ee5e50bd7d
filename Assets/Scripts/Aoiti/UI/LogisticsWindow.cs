/*
 * Shows one LogisticsInfoUI row per town owned by a faction, cloning the reference row under its
 * parent when more rows are needed. Rows are reused by index: the first ownedTowns.Count rows are
 * updated with a town, and the rest are hidden rather than destroyed. OnGUI repeats this for the
 * local player every time it is called.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using Aoiti.Enumerables;
using Aoiti.Maps;
using Aoiti.Industry;
using Aoiti.Strings;
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.Debugging;
using Aoiti.Tutorials;
using GameMaster;

namespace Aoiti.UI
{
    public class LogisticsWindow : UIWindow
    {
        [SerializeField]
        LogisticsInfoUI referenceUI;

        List<LogisticsInfoUI> logisticsInfoUIs = new List<LogisticsInfoUI>();

        public override void UpdateForFaction(Faction faction)
        {
            var ownedTowns = Town.allTowns.Values.Where(x => x != null && x.ownerFaction == faction).ToList();

            // The row pool only grows; for example, with 3 rows and 5 owned towns, two clones are
            // added.
            for (int i = logisticsInfoUIs.Count; i < ownedTowns.Count; i++)
                logisticsInfoUIs.Add(Instantiate(referenceUI.gameObject, referenceUI.transform.parent).GetComponent<LogisticsInfoUI>());

            for (int i = 0; i < ownedTowns.Count; i++)
                logisticsInfoUIs[i].ActivateAndUpdateForTown(ownedTowns[i]);

            // For example, with 5 rows and 2 owned towns, rows 2 to 4 are deactivated.
            for (int i = ownedTowns.Count; i < logisticsInfoUIs.Count; i++)
                logisticsInfoUIs[i].gameObject.SetActive(false);
        }

        void Start()
        {
        }

        void OnGUI()
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }
    }
}
