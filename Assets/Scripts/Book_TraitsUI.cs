/*
 * Shows an icon for each of the recruit's traits that is also in traitsToShow, in allTraits order
 * and with duplicates dropped by Intersect. Images are cloned from the template on demand and
 * reused, and leftover ones are hidden.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.Traits;
using Aoiti.Parties;

public class Book_TraitsUI : MonoBehaviour
{
    public Image reference;
    public List<Image> images;

    public List<Trait> traitsToShow;

    public void UpdateFor (Recruit recruit)
    {
        int index = 0;
        foreach (Trait t in recruit.allTraits.Intersect(traitsToShow))
        {
            // When the traits outnumber the existing images, one more is cloned.
            if (images.Count - 1 < index)
            {
                images.Add(Instantiate(reference.gameObject, reference.transform.parent).GetComponent<Image>());
            }
            images[index].sprite = t.sprite16;
            images[index].gameObject.SetActive(true);
            index++;
        }
        for (; index < images.Count; index++)
        {
            images[index].gameObject.SetActive(false);
        }
    }
}
