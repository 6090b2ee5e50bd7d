/*
 * Keeps a pool of toggle items in step with the local player's capital-town recruits that can be
 * assembled, and rebuilds it every frame. UpdateSelected reads the toggles to set the counter text
 * and to enable or disable the two buttons. Assemble and RetireAll act on the toggled recruits and
 * then clear every toggle. Items are reused by position from frame to frame, and the pool only
 * grows.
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
    public class AssemblePartyWindow : UIWindow
    {
        [SerializeField]
        RecruitInfoUI referenceRecruitInfoUIitem;
        [SerializeField]
        List<RecruitInfoUI> recruitInfoItems;
        [SerializeField]
        TextMeshProUGUI selectedCountText;
        /// <summary>
        /// Used only in the counter text; nothing in this class stops more toggles than this from
        /// being on.
        /// </summary>
        const int MAXSELECTION = 3;
        [SerializeField]
        Button assembleButton;
        [SerializeField]
        Button retireButton;
        List<Recruit> selectedRecruits = new List<Recruit>();

        void Awake()
        {
        }

        void Start()
        {
        }

        void Update()
        {
            // Refreshes every frame, so recruits gained or lost in the capital appear without any
            // separate notification.
            UpdateForFaction(GameManager.main.localPlayer);
        }

        public override void UpdateForFaction(Faction faction)
        {
            int recruitInfoUIIndex = 0;
            foreach (var recruit in faction.CapitalTown.allRecruits)
            {
                if (!recruit.type.isAssemblable) continue;

                if (recruitInfoItems.Count <= recruitInfoUIIndex)
                {
                    // Grows the pool by cloning the template under the same parent. The clone is
                    // activated explicitly because the template is deactivated at the end of the
                    // first pass.
                    var newItem= Instantiate(referenceRecruitInfoUIitem.gameObject, referenceRecruitInfoUIitem.transform.parent);
                    newItem.SetActive(true);
                    recruitInfoItems.Add(newItem.GetComponent<RecruitInfoUI>());
                }
                recruitInfoItems[recruitInfoUIIndex].SetRecruit(recruit);

                recruitInfoUIIndex++;
            }
            // Items past the last assemblable recruit are hidden rather than destroyed, so the
            // pool can be reused if the count grows again.
            for (; recruitInfoUIIndex < recruitInfoItems.Count(); recruitInfoUIIndex++)
            {
                recruitInfoItems[recruitInfoUIIndex].Hide();
            }
            referenceRecruitInfoUIitem.gameObject.SetActive(false);
        }

        public void UpdateSelected()
        {
            selectedRecruits.Clear();
            foreach (var item in recruitInfoItems)
            {
                if (item.toggle.isOn == false) continue;
                selectedRecruits.Add(item.recruit);
            }

            selectedCountText.text = $"{selectedRecruits.Count}/{MAXSELECTION}";
            // Retiring needs at least one selected recruit; whether assembling is allowed is
            // decided separately by IsAssemblable.
            retireButton.interactable = selectedRecruits.Count > 0;
            if (selectedRecruits.IsAssemblable(GameManager.main.localPlayer))
            {
                assembleButton.interactable = true;
            }
            else
            {
                assembleButton.interactable = false;
            }
        }

        public void UnselectAll()
        {
            foreach (var item in recruitInfoItems)
            {
                item.toggle.isOn = false;
            }
        }

        public void Assemble()
        {
            recruitInfoItems.Where(x => x.toggle.isOn)
                .Select(x => x.recruit)
                .AssemblePartyIfPossible(GameManager.main.localPlayer);
            UnselectAll();
        }

        public async void RetireAll()
        {
            // Index 0 is the first option, "yes". Cancel or any other result leaves the recruits
            // untouched.
            var choice = await UIManager.main.modalWindow.ShowModal("Are you sure to retire selected units?", new string[] { "yes", "cancel" });
            if (choice != 0) return;

            foreach (var recruit in recruitInfoItems.Where(x => x.toggle.isOn).Select(x => x.recruit))
            {
                recruit.ReturnToLaborer();
            }
            UnselectAll();
        }
    }
}
