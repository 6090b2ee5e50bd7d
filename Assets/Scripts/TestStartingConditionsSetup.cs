using Aoiti.Parties;
using System.Linq;
using UnityEngine;

public class TestStartingConditionsSetup : MonoBehaviour
{
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        //Add peasant to towns with no population
        foreach (var town in Aoiti.Maps.Town.allTowns.Values)
        {
            if(town != null && town.population == 0)
            {
                for (int i = 0; i < Random.Range(1, 5); i++) 
                    Recruit.NewRecruit(town.ownerFaction.socialClasses.First(), town, false);
            }
                
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
