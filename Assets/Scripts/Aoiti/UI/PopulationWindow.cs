/*
 * Shows, for the local player's faction, one row per recruit type the faction counts among its
 * social classes, plus three labor totals. Start clones a template row once for each recruit type
 * in the game and destroys the template. After that, every frame UpdateForFaction sets row
 * visibility and numbers from the faction's capital and recruitment queue.
 */
using System.Collections.Generic;
using Aoiti.Parties;
using Aoiti.UI;
using PrivaDex;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using Aoiti.Factions;
using System.Linq;

namespace Aoiti.UI
{
    public class PopulationWindow : UIWindow
    {
        [SerializeField]
        RecruitTypeInCapitalInfoUI referenceRecruitTypeInCapitalInfoUIitem;
        RecruitTypeInCapitalInfoUI[] recruitTypeInCapitalInfoUIitems;
        [SerializeField]
        TextMeshProUGUI unemployedLaborText;
        [SerializeField]
        TextMeshProUGUI employedLaborText;
        [SerializeField]
        TextMeshProUGUI trainedLaborText;

        void Start()
        {
            SetupRecruitTypesInCapitalUIitems();
        }

        /// <summary>
        /// Clones share the template's parent, so they lay out beside it; recruitType is assigned
        /// before each clone's own Start runs and reads it.
        /// </summary>
        void SetupRecruitTypesInCapitalUIitems()
        {
            var rtciuiiList = new List<RecruitTypeInCapitalInfoUI>();
            foreach (var recruitType in GameManager.main.All.RecruitTypes)
            {
                var newitem = Instantiate(referenceRecruitTypeInCapitalInfoUIitem.gameObject,
                    referenceRecruitTypeInCapitalInfoUIitem.transform.parent);
                var rtciui = newitem.GetComponent<RecruitTypeInCapitalInfoUI>();
                rtciui.recruitType = recruitType;

                rtciuiiList.Add(rtciui);
            }
            // Removes the template row, which has no recruit type; the clones already exist as
            // separate objects.
            Destroy(referenceRecruitTypeInCapitalInfoUIitem.gameObject);
            recruitTypeInCapitalInfoUIitems = rtciuiiList.ToArray();
        }

        void Update()
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }

        public override void UpdateForFaction(Faction faction)
        {
            // Copied into a set so each row's membership test is a single lookup; duplicate
            // classes collapse.
            var socialClasses = new HashSet<RecruitType>();
            foreach (var sclass in faction.socialClasses)
            {
                socialClasses.Add(sclass);
            }

            foreach (var rtciui in recruitTypeInCapitalInfoUIitems)
            {
                if (socialClasses.Contains(rtciui.recruitType))
                {
                    rtciui.gameObject.SetActive(true);
                    // Passes the recruits of this type in the capital, then the queued outputs and
                    // queued inputs of the type, which the row turns into a net change.
                    rtciui.SetText(
                        faction.CapitalTown.allRecruits.Count(x => x.type == rtciui.recruitType),
                        faction.CountOutputsInRecruitmentQueue(rtciui.recruitType),
                        faction.CountInputsInRecruitmentQueue(rtciui.recruitType)
                    );
                }
                else
                {
                    rtciui.gameObject.SetActive(false);
                }
            }

            unemployedLaborText.text = faction.availableLabor.ToString();
            employedLaborText.text = faction.GetLaborInProductionQueue().ToString();
            trainedLaborText.text = faction.GetLaborInRecruitmentQueue().ToString();
        }
    }
}
