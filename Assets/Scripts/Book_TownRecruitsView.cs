/*
 * Lists every town of the local player in the recruits book and refreshes the list each frame. Row
 * UIs are cloned from a hidden reference row as more towns appear and are never destroyed. Rows
 * beyond the current town count are hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using UnityEngine;

using UnityEngine.UI;

public class Book_TownRecruitsView : MonoBehaviour, IBook_Content
{
    [SerializeField]
    private Book_TownRecruitsUI referenceUI;
    private List<Book_TownRecruitsUI> allTownUIs = new List<Book_TownRecruitsUI>();

    [SerializeField]
    private RectTransform highlight;
    public static Town selectedTown;


    // Start is called before the first frame update
    void Start()
    {
        referenceUI.gameObject.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }

    public void UpdateForFaction(Faction faction)
    {
        // Null entries in the town table are skipped; rows follow the table's value order.
        var allTowns = Town.allTowns.Values.Where(x => x != null && x.ownerFaction == faction).ToList();
        // Generate Town UIs
        {
            int bufferSize = allTownUIs.Count;
            int requiredSize = allTowns.Count;
            for (int i = bufferSize; i < requiredSize; i++)
            {
                // Clones of the inactive reference start inactive, which is why the update loop
                // activates each used row.
                allTownUIs.Add(Instantiate(referenceUI.gameObject, referenceUI.transform.parent).GetComponent<Book_TownRecruitsUI>());
            }
        }


        // Update Town UI
        {
            for (int i = 0; i < allTowns.Count; i++)
            {
                allTownUIs[i].SetupForTown(allTowns[i]);
                allTownUIs[i].gameObject.SetActive(true);
            }
            for (int i = allTowns.Count; i < allTownUIs.Count; i++)
            {
                allTownUIs[i].gameObject.SetActive(false);
            }
        }
    }
}
