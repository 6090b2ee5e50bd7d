/*
 * Clones a template DiplomacyUI row for every faction listed in GameManager and refreshes the rows
 * every frame from the local player's point of view. Rows whose faction is absent from the
 * viewer's relations are hidden. The rest get fresh toggle listeners that turn clicks into trade
 * or diplomatic proposals. Their embassy, consulate and toggle states are then synced with
 * SetIsOnWithoutNotify, so the sync itself sends no proposals.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using UnityEngine;
using UnityEngine.Events;

namespace Aoiti.UI
{
    public class DiplomacyWindow : UIWindow
    {
        /// <summary>
        /// Template row; clones are parented beside it, and it is hidden once cloning is done.
        /// </summary>
        [SerializeField] private DiplomacyUI referenceUIitem;
        private Dictionary<Faction, DiplomacyUI> allDiplomacyUIitems;

        void Start()
        {
            SetupDiplomacyUIitems();
        }

        void SetupDiplomacyUIitems()
        {
            Dictionary<Faction, DiplomacyUI> factionUIDictionary = new Dictionary<Faction, DiplomacyUI>();

            for (int i = 0; i < GameManager.main.allFactions.Count; i++)
            {
                DiplomacyUI cloneUIitem = Instantiate(referenceUIitem.gameObject, referenceUIitem.transform.parent).GetComponent<DiplomacyUI>();
                cloneUIitem.faction = GameManager.main.allFactions[i];

                // Add throws if allFactions lists the same faction twice.
                factionUIDictionary.Add(GameManager.main.allFactions[i], cloneUIitem);
            }
            referenceUIitem.gameObject.SetActive(false);

            allDiplomacyUIitems = factionUIDictionary;
        }

        void Update()
        {
            // Runs every frame, so listeners are rebuilt and toggle states rewritten on each
            // frame.
            UpdateForLocalPlayer();
        }

        public void UpdateForLocalPlayer()
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }

        public override void UpdateForFaction(Faction faction)
        {
            foreach (DiplomacyUI duii in allDiplomacyUIitems.Values)
            {
                if (faction.relations.ContainsKey(duii.faction))
                {
                    duii.gameObject.SetActive(true);

                    ResetToggleActions(faction, duii);

                    UpdateDiplomaticUI(faction, duii);

                    UpdateTradeUI(faction, duii);
                }
                else
                {
                    duii.gameObject.SetActive(false);
                }
            }
        }

        private static void ResetToggleActions(Faction faction, DiplomacyUI duii)
        {
            //Set up the listeners
            foreach (var TD in duii.tradeToggles)
            {
                // Clearing first keeps the per-frame rebinding from stacking listeners; the new
                // lambda captures the current viewer faction.
                TD.Key.onValueChanged.RemoveAllListeners();
                TD.Key.onValueChanged.AddListener(
                x =>
                    {
                        TradeProposal tp = new TradeProposal(faction, duii.faction, TD.Value);
                        // The trade change is accepted at once, whether the toggle went on or off.
                        tp.Accept();
                    }
                    );
            }
            foreach (var TD in duii.diplomaticToggles)
            {
                TD.Key.onValueChanged.RemoveAllListeners();
                TD.Key.onValueChanged.AddListener(
                    x =>
                    {
                        DiplomaticProposal dp = new DiplomaticProposal(faction, duii.faction, TD.Value, false);
                        // Turning a toggle on asks for confirmation when the other side would
                        // accept outright, and otherwise sends the proposal; turning it off
                        // withdraws the proposal.
                        if (x)
                        {
                            if (dp.isSpontaneouslyAccepted)
                            {
                                UIManager.ModalWindow("Are you sure?", "Yes", () => dp.Accept(), "No", null);
                            }
                            else
                            {
                                dp.Send();
                            }
                        }
                        else
                        {
                            dp.RemoveProposal();
                        }
                    });
            }
        }

        private static void UpdateDiplomaticUI(Faction faction, DiplomacyUI duii)
        {
            //Embassies
            duii.EmbassyCheckImage.enabled = faction.relations[duii.faction].HasEmbassy;
            duii.EmbassyCrossImage.enabled = !duii.EmbassyCheckImage.enabled;

            //Diplomacy
            var r = faction.relations[duii.faction].diplomatic;
            // The toggle for the current relation is never shown as on; instead this marker image
            // is moved onto it.
            duii.ActiveDiplomaticRelationImage.enabled = false;
            foreach (var TD in duii.diplomaticToggles)
            {
                DiplomaticProposal dp = new DiplomaticProposal(faction, duii.faction, duii.diplomaticToggles[TD.Key], false);
                TD.Key.interactable = dp.isAcceptable;
                // On means a matching proposal from the viewer is waiting in the other faction's
                // relation toward the viewer.
                TD.Key.SetIsOnWithoutNotify(duii.faction.relations.Contains(faction) && duii.faction.relations[faction].awaitingProposals.Contains(dp));

                if (duii.diplomaticToggles[TD.Key] == r)
                {
                    TD.Key.SetIsOnWithoutNotify(false);
                    duii.ActiveDiplomaticRelationImage.transform.position = TD.Key.transform.position;
                    duii.ActiveDiplomaticRelationImage.enabled = true;
                }
            }
        }
        private static void UpdateTradeUI(Faction faction, DiplomacyUI duii)
        {
            //Trade consulates
            duii.TradeConsulateCheckImage.enabled = faction.relations[duii.faction].HasTradeConsulate;
            duii.TradeConsulateCrossImage.enabled = !duii.TradeConsulateCheckImage.enabled;

            //Trade
            if (duii.faction.relations.Contains(faction))
            {
                // The opponent's trade policy is shown with the sprite of the trade toggle for
                // that value; First throws if no toggle maps to it.
                duii.OpponentTradePolicyImage.sprite = duii.tradeToggles.First(x => x.Value == duii.faction.relations[faction].trade).Key.image.sprite;
            }
            foreach (var TD in duii.tradeToggles)
            {
                // Only changes the viewer could propose are clickable.
                TD.Key.interactable = (new TradeProposal(faction, duii.faction, duii.tradeToggles[TD.Key])).isAcceptable;
                TD.Key.SetIsOnWithoutNotify(faction.relations[duii.faction].trade == duii.tradeToggles[TD.Key]);
            }
        }


    }
}
