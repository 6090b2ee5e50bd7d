/*
 * Lists every recruitment defined in the game as a row, shows only those the local player's
 * faction has available, and writes each row's count of queued entries. Start builds the rows from
 * a template once, and Update refreshes them from the faction every frame.
 */
using System;
using System.Collections.Generic;
using Aoiti.Industry;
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
    public class RecruitmentWindow : UIWindow
    {
        public RecruitmentInfoUI referenceRecruitmentUI;
        public RecruitmentInfoUI[] recruitmentUIitems;
        void Start()
        {
            SetupRecruitmentUIitems();
        }

        void SetupRecruitmentUIitems()
        {
            var recruitmentUIvList = new List<RecruitmentInfoUI>();
            foreach (var recruitment in GameManager.main.All.Recruitments)
            {
                var newRecruitmentUI = Instantiate(referenceRecruitmentUI.gameObject, referenceRecruitmentUI.transform.parent);
                var recruitmentUI = newRecruitmentUI.GetComponent<RecruitmentInfoUI>();
                recruitmentUI.recruitment = recruitment;

                recruitmentUIvList.Add(recruitmentUI);
            }
            // Removes the template after cloning; any rows assigned in the inspector are replaced
            // by the cloned array below.
            Destroy(referenceRecruitmentUI.gameObject);
            recruitmentUIitems = recruitmentUIvList.ToArray();
        }

        void Update()
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }

        public override void UpdateForFaction(Faction faction)
        {
            foreach (var recruitmentUI in recruitmentUIitems)
            {
                if (faction.availableRecruitments.Contains(recruitmentUI.recruitment))
                {
                    recruitmentUI.gameObject.SetActive(true);
                }
                else
                {
                    recruitmentUI.gameObject.SetActive(false);
                }

                // Counts are written even for hidden rows, so a row shows a current number as soon
                // as it becomes available.
                int counter = faction.CountInRecruitmentQueue(recruitmentUI.recruitment);
                recruitmentUI.SetTexts(counter);
            }
        }
    }
}
