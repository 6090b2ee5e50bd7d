// What the Book and the HUD windows show that is art or prefab: a named placeholder sprite for each recruit type,
// trait and building (the tooltips find an asset by its sprite), the level badges, the Book's page-flip animation,
// the town label in the Town prefab (TownInfoUI) and the unit bars in the Regiment prefab (RegimentInfoUI), the dialog
// window, the event report row and the legend entry that game code instantiates.
using Aoiti.Parties;
using Aoiti.UI;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Badge sprites keyed by level; BuildWindowsArt fills keys 0 through 3 only.
        /// </summary>
        public static LookupTable<int, Sprite> levelBadges;
        public static RuntimeAnimatorController bookAnimator;
        /// <summary>
        /// Two tiles whose sprite names mark a match and a mismatch.
        /// </summary>
        public static Tile seediaryMatch, seediaryMismatch;
        public static GameObject dialogWindowPrefab, eventReportPrefab, legendItemPrefab;

        [Part(65)]
        static void BuildWindowsArt()
        {
            // This runs at Part 65, after BuildUnits at Part 20 has filled recruitTypes and
            // traits, and it replaces the blank sprite that Recruit assigned with one named after
            // the recruit's name.
            foreach (RecruitType type in recruitTypes)
            {
                type.sprite = Sprite(type.recruitName);
            }
            foreach (Aoiti.Traits.Trait trait in traits)
            {
                // A trait that already has a sprite16 keeps it; only a missing one gets a sprite
                // named after the trait.
                trait.sprite16 = trait.sprite16 ? trait.sprite16 : Sprite(trait.name);
            }
            // buildingTypes must be filled by a part with a lower order, or this loop throws on a
            // null array.
            foreach (BuildingType building in buildingTypes)
            {
                building.sprite = Sprite(building.name);
            }
            levelBadges = new LookupTable<int, Sprite>();
            // The loop runs for levels 0, 1, 2 and 3, making badges named "level 0" to "level 3".
            for (int level = 0; level < 4; level++)
            {
                levelBadges.Add(level, Sprite("level " + level));
            }
            seediaryMatch = Asset<Tile>("Seediary match", t => t.sprite = Sprite("o (matches)"));
            seediaryMismatch = Asset<Tile>("Seediary mismatch", t => t.sprite = Sprite("x (no match)"));

            // The Book's animator has two states: idle loops until the "flip page" trigger fires,
            // and the 0.3-second flip state then returns to idle at an exit time of 1.
            bookAnimator = new RuntimeAnimatorController { name = "Book animator" };
            var idle = new RuntimeAnimatorController.State { name = "idle", tag = "idle", loop = true };
            var flip = new RuntimeAnimatorController.State { name = "flip page", length = 0.3f };
            // Transitions name their target state by string, so these must match the state names
            // set above.
            idle.transitions.Add(new RuntimeAnimatorController.Transition { to = flip.name, trigger = "flip page" });
            flip.transitions.Add(new RuntimeAnimatorController.Transition { to = idle.name, exitTime = 1f });
            bookAnimator.states.Add(idle);
            bookAnimator.states.Add(flip);

            // The town label and the unit bars are built inside townPrefab and regimentPrefab, so
            // both prefabs must already exist when this part runs.
            TownLabel(Make.Ui(townPrefab, "Label"));
            UnitBars(Make.Ui(regimentPrefab, "Bars"));

            dialogWindowPrefab = Make.Prefab("Dialog window", DialogWindow, true);
            eventReportPrefab = Make.Prefab("Event report", go =>
            {
                GameObject reportBase = Make.Ui(go, "Base");
                // The event report's button image serves both as its buttonImage and as the only
                // entry in its images list.
                Make.Component<EventReportController>(go, c =>
                {
                    c.baseTransform = (RectTransform)reportBase.transform;
                    c.buttonImage = Make.Component<Image>(reportBase, i => i.sprite = Sprite("diplomatic proposal"));
                    c.button = Make.Component<Button>(reportBase);
                    c.images = Content.List(c.buttonImage);
                });
            }, true);
            legendItemPrefab = Make.Prefab("Legend item", go => Make.Component<StatLegendItem>(go, l =>
            {
                // Serialized.Set targets fields by name, so these strings must match the
                // component's field names.
                Serialized.Set(l, "colorIcon", Make.Image(go, "Color"));
                Serialized.Set(l, "factionNameText", Make.Text(go, "Name"));
            }), true);
        }

        /// <summary>The floating label over a town: name, population, logistics, flag, capital star, trait icons, sought
        /// resource, training.</summary>
        static void TownLabel(GameObject label)
        {
            Make.Component<Canvas>(label);
            GameObject traits = Make.Ui(label, "Traits");
            // The trait row is created inactive; its Image is what TownInfoUI receives as
            // referenceTraitSymbol.
            GameObject trait = Make.Ui(traits, "Trait", active: false);
            Make.Component<TownTraitInfoUI>(trait, t =>
            {
                Serialized.Set(t, "image", Make.Component<Image>(trait));
                Serialized.Set(t, "text", Make.Text(trait, "Count"));
            });
            GameObject name = Make.Ui(label, "Name");
            Make.Component<TownInfoLabelUI>(name);
            Make.Component<TownInfoUI>(label, ui =>
            {
                // town points at the Town component on the prefab that holds this label.
                Serialized.Set(ui, "town", townPrefab.GetComponent<Aoiti.Maps.Town>());
                Serialized.Set(ui, "nameText", Make.Component<TMPro.TextMeshProUGUI>(name));
                Serialized.Set(ui, "popText", Make.Text(label, "Population"));
                Serialized.Set(ui, "factionImage", Make.Image(label, "Flag"));
                Serialized.Set(ui, "capitalImage", Make.Image(label, "Capital", Sprite("capital")));
                Image logistics = Make.Image(label, "Logistics", Sprite("logistics"));
                Serialized.Set(ui, "logisticsImage", logistics);
                // The logistics level text is a child of the logistics image rather than of the
                // label.
                Serialized.Set(ui, "logisText", Make.Text(logistics.gameObject, "Level"));
                Serialized.Set(ui, "referenceTraitSymbol", trait.GetComponent<Image>());
                Serialized.Set(ui, "offeredResourceImage", Make.Image(label, "Offered"));
                Serialized.Set(ui, "soughtResourceImage", Make.Image(label, "Sought"));
                Serialized.Set(ui, "trainingImage", Make.Image(label, "Training", Sprite("training")));
            });
        }

        /// <summary>The hit point, action point and discipline bars over a regiment, one set per recruit slot.</summary>
        static void UnitBars(GameObject bars)
        {
            Make.Component<Canvas>(bars);
            // Bars makes three 18 by 2 images under the bars object, so Bars("HP") yields "HP 1",
            // "HP 2" and "HP 3", and each of the three stats gets one bar per slot.
            RectTransform[] Bars(string name)
            {
                var set = new RectTransform[3];
                for (int i = 0; i < 3; i++)
                {
                    set[i] = (RectTransform)Make.Image(bars, $"{name} {i + 1}").transform;
                    set[i].sizeDelta = new Vector2(18, 2);
                }
                return set;
            }
            Make.Component<RegimentInfoUI>(bars, ui =>
            {
                Serialized.Set(ui, "regiment", regimentPrefab.GetComponent<Regiment>());
                Serialized.Set(ui, "HPsprites", Bars("HP"));
                Serialized.Set(ui, "APsprites", Bars("AP"));
                Serialized.Set(ui, "DPsprites", Bars("DP"));
                // showDP is set true for the discipline bars made above.
                Serialized.Set(ui, "showDP", true);
            });
        }

        /// <summary>A titled dialog with an image and a choice button that the controller copies for each choice.</summary>
        static void DialogWindow(GameObject go)
        {
            // The dialog gets a drag-and-drop component next to its controller.
            Make.Component<DragAndDropUI>(go);
            GameObject imageContainer = Make.Ui(go, "Image");
            GameObject choices = Make.Ui(go, "Choices");
            Make.Component<DialogWindowController>(go, d =>
            {
                Serialized.Set(d, "titleText", Make.Text(go, "Title"));
                Serialized.Set(d, "contentText", Make.Text(go, "Text"));
                Serialized.Set(d, "rawImage", Make.Component<RawImage>(imageContainer));
                Serialized.Set(d, "ImageContainer", (RectTransform)imageContainer.transform);
                // The single choice button is made under Choices with an empty label.
                Serialized.Set(d, "choiceButton0", Make.Button(choices, "Choice", ""));
            });
        }
    }
}
