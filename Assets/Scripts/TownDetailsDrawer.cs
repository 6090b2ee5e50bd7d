/*
 * Draws a town's buildings, town centre and a wandering citizen from the state of the Town
 * component on the same object. Each LateUpdate while on screen, SetupBuildings fills the
 * serialized building renderer slots in a fixed order and disables the rest. SetShade tints every
 * renderer and stores the shade, which then picks the daytime or nighttime sprite sets.
 * CitizenStep walks the citizen sprite between enabled slots with LeanTween. The town is fetched
 * in Start, so SetupBuildings depends on Start having run first.
 */
using UnityEngine;
using Aoiti.Animations;
using System.Collections.Generic;
using Aoiti.Traits;
using System.Linq;
using Aoiti.Maps;

public class TownDetailsDrawer : MonoBehaviour, IObjectShadeSetter
{
    [Header("shade offset for color tint under shadow")]
    [Range(-1f, 1f)]
    [SerializeField] private float shadeModifier;
    /// <summary>
    /// Assigned in Start from the same GameObject.
    /// </summary>
    private Town town;

    [Header("town visualization")]
    [SerializeField] private List<SpriteRenderer> buildings;
    [SerializeField] private SpriteRenderer towncenter;
    [SerializeField] private TownDetailsCollection townDetailsCollection;

    [SerializeField] private SpriteRenderer citizen;
    [SerializeField] private float citizen_move_delay = 1;
    [SerializeField] private float citizen_move_duration = 2;
    [SerializeField] private float citizen_move_wobble = 0.02f;
    [SerializeField] private float citizen_move_speed_noise = 1;
    [SerializeField] private float season_period_duration = 120;

    /// <summary>
    /// Destination of the last walk; a repeat pick of the same building is skipped.
    /// </summary>
    private Vector3 current_citizen_target;
    private Color citizen_color;
    private float town_shade;

    /// <summary>
    /// Shades above this value use daytime sprites; shades at or below it use nighttime sprites.
    /// </summary>
    private const float HOSUE_LIGHTS_SHADE_LIMIT = 0.9f;

    private void Start()
    {
        town = GetComponent<Town>();
    }

    public void SetShade(float shadeIntensity)
    {
        shadeIntensity += shadeModifier;
        // The same value is used as the gray tint and kept in town_shade for the day or night
        // choice.
        shadeIntensity = 1f - shadeIntensity.Remap(0f, 1f, 0f, 0.5f);
        town_shade = shadeIntensity;

        Color shadeColor = new Color(shadeIntensity, shadeIntensity, shadeIntensity, 1f);
        foreach (var building in buildings)
        {
            building.color = shadeColor;
        }
        towncenter.color = shadeColor;
        citizen.color = shadeColor;
    }

    private void LateUpdate()
    {
        // Off-screen towns skip the sprite rebuild and the citizen step entirely.
        if (!MapExtentions.WorldToRelativePositionOnScreen(transform.position).IsInView())
            return;

        SetupBuildings(out var townPop);
        if (townPop > 0)
        {
            citizen.enabled = true;
            CitizenStep();
        }
        else
        {
            citizen.enabled = false;
        }
    }
    /// <summary>
    /// Inspector button entry point that discards the population count.
    /// </summary>
    [EasyButtons.Button]
    public void SetupBuildings() => SetupBuildings(out var _);

    /// <summary>
    /// Slots fill in priority order: government building, grand buildings, recruit sprites, ruin,
    /// then trade route. index is the next free slot, and count stops writing past the list.
    /// </summary>
    private void SetupBuildings(out int townPop)
    {
        townPop = 0;
        int index = 0;
        int count = buildings.Count;

        string period = town_shade > HOSUE_LIGHTS_SHADE_LIMIT ? "daytime" : "nighttime";


        if (town.isCapital)
        {
            Vector3Int townPos = town.locatedCell;

            SpriteAnim anim = townDetailsCollection.governmentSprites[period];
            // The frame comes from the cell coordinates, so a given cell always shows the same
            // variant. For example, cell (3,-4) gives |-12| = 12, and with 5 frames that selects
            // frame 2.
            buildings[index].sprite = anim.frames[Mathf.Abs(townPos.x * townPos.y) % anim.frames.Length].sprite;
            buildings[index].enabled = true;
            index++;
        }

        foreach (var b in town.buildings)
        {
            if (count == index) break;
            // Only buildings that have a grand sprite entry take a slot, and they always show
            // frame 0.
            if (townDetailsCollection.grandBuilidngSprites.TryGetValue(b, out SpriteCollection spriteCollection))
            {
                Vector3Int townPos = town.locatedCell;

                SpriteAnim anim = spriteCollection[period];

                buildings[index].sprite = anim.frames[0].sprite;
                buildings[index].enabled = true;
                index++;
            }
        }

        foreach (var recruit in town.allRecruits)
        {
            // Recruits reached after the slots are full are not counted in townPop.
            if (count == index) break;

            if (recruit.type.isTownPop)
            {
                townPop++;

                // The outer key is a category trait and the inner map goes from trait to sprites.
                // Each matching inner trait places a sprite. A match on the base citizen trait
                // keeps scanning, while any other match ends both loops.
                foreach (var otherTraitKVP in townDetailsCollection.townPopSprites)
                {
                    if (recruit.HasTrait(otherTraitKVP.Key))
                    {
                        bool breakLoop = false;
                        foreach (var traitKVP in otherTraitKVP.Value)
                        {
                            if (count > index && recruit.HasTrait(traitKVP.Key))
                            {
                                // The frame is picked by scaling seeds[0] by the frame count. For
                                // example, a seed of 0.6 with 4 frames floors to frame 2.
                                buildings[index].sprite = traitKVP.Value[period].frames[Mathf.FloorToInt(recruit.seeds[0] * traitKVP.Value[period].frames.Length)].sprite;
                                buildings[index].enabled = true;
                                index++;
                                if (traitKVP.Key != GameManager.main.All.BaseCitizenTrait)
                                {
                                    breakLoop = true;
                                    break;
                                }
                            }
                        }

                        if (breakLoop)
                            break;
                    }
                }
            }
            else
            {
                foreach (var otherTraitKVP in townDetailsCollection.unitBuildingSprites)
                {
                    if (recruit.HasTrait(otherTraitKVP.Key))
                    {
                        bool breakLoop = false;
                        foreach (var traitKVP in otherTraitKVP.Value)
                        {
                            if (recruit.HasTrait(traitKVP.Key))
                            {
                                buildings[index].sprite = traitKVP.Value[period].frames[Mathf.FloorToInt(recruit.seeds[0] * traitKVP.Value[period].frames.Length)].sprite;
                                buildings[index].enabled = true;
                                index++;
                                if (traitKVP.Key != GameManager.main.All.BaseCitizenTrait)
                                {
                                    breakLoop = true;
                                    break;
                                }
                            }
                        }

                        if (breakLoop)
                            break;
                    }
                }
            }
        }


        // A town with no counted pops shows a ruin, if a slot is still free.
        if (townPop == 0 && count > index)
        {
            SpriteAnim anim = townDetailsCollection.ruinBuildingSprites[period];
            Vector3Int townPos = town.locatedCell;
            buildings[index].sprite = anim.frames[Mathf.Abs(townPos.x * townPos.y) % anim.frames.Length].sprite;
            buildings[index].enabled = true;
            index++;
        }

        // The centre sprite is indexed directly by the population count.
        towncenter.sprite = townDetailsCollection.cityCenterSprites[townPop];


        if (count > index && town.chainedTradeRouteMerchants.Any())
        {
            buildings[index].sprite = townDetailsCollection.tradeRouteBuildingSprites[period].frames[0].sprite;
            buildings[index].enabled = true;
            index++;
        }

        // Leftover slots are disabled so that sprites from an earlier, fuller pass do not stay
        // visible.
        for(int i = index;i < count; i++)
        {
            buildings[i].enabled = false;
        }
    }

    public void CitizenStep()
    {
        // Only one walk runs at a time, and a new one is chosen on a later frame.
        if (LeanTween.isTweening(citizen.gameObject))
            return;

        // This needs at least the second slot enabled, meaning two or more buildings are shown.
        if (!buildings[1].enabled)
            return;

        // If the random pick equals the current target, nothing starts this frame.
        Vector3 newTarget = buildings.Where(x => x.enabled).GetRandomItem().transform.position;

        if (current_citizen_target == newTarget)
            return;

        current_citizen_target = newTarget;

        citizen_color = Random.ColorHSV(0f, 1f, .7f, 1f, 1f, 1f, 1f, 1f);

        float offsetSeedX = Random.Range(0f, 1000f);
        float offsetSeedY = Random.Range(0f, 1000f);

        float tweenStartTime = Time.time;

        citizen.enabled = true;

        citizen.transform
            .LeanMove(newTarget, citizen_move_duration)
            .setOnUpdate((Vector3 pos) =>
            {
                // Progress is measured from the call time rather than from the end of the delay.
                float completeRatio = Mathf.Clamp01((Time.time - tweenStartTime) / citizen_move_duration);

                float inverseRatio = 1 - completeRatio;

                float xOffset = Mathf.PerlinNoise(Time.time * citizen_move_speed_noise + offsetSeedX, 0f) * 2f - 1f;
                float yOffset = Mathf.PerlinNoise(Time.time * citizen_move_speed_noise + offsetSeedY, 0f) * 2f - 1f;

                // The factor r(1-r) is zero at both ends and 0.25 at the midpoint. With a wobble
                // of 0.02, each axis drifts at most 0.005 from the straight path.
                Vector3 offset = new Vector3(xOffset, yOffset, 0) * citizen_move_wobble * inverseRatio * (1f - inverseRatio);

                citizen.transform.position = pos + offset;
            })
            .setOnComplete(() =>
            {
                // The citizen is hidden between walks.
                citizen.enabled = false;
                 
            }).setDelay(citizen_move_delay);
    }

    /// <summary>
    /// Returns the mean of the vectors, or zero for a null or empty list. For example, (0,0,0) and
    /// (2,4,0) average to (1,2,0).
    /// </summary>
    private Vector3 GetAverage(List<Vector3> vectors)
    {
        if(vectors == null || vectors.Count == 0)
        {
            return Vector3.zero;
        }

        Vector3 vectorSum = Vector3.zero;
        foreach (var item in vectors)
        {
            vectorSum += item;
        }

        float amount = vectors.Count;

        return vectorSum / amount;

    }
}
