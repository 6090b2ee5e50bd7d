// Scene 1: techs, recruitment and town buildings. The Book's techs page (Book_TechsView's research cards and the
// TechStateView of what the faction has and what the card under the pointer adds) and recruitments page
// (Book_RecruitmentsView's rows for the town chosen on the Book's town recruits page); in the town panel, the selected
// town's recruitment buttons with a header per building (InTownRecruitmentManager; a header demolishes its building);
// the legacy recruitment window, opened from the HUD. Castile holds its own tech tree, a few books and an artwork, and
// the legacy window's recruitments.
using Aoiti.Techs;
using Aoiti.UI;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// Runs after GameNations, since it edits demoFaction. Castile's techtree replaces the
        /// Content.techtree that Nation gave every faction.
        /// </summary>
        [Part(75)]
        static void GameTechs()
        {
            demoFaction.techtree = Content.castilianTechtree;
            demoFaction.warehouse[Content.book] = 3;
            demoFaction.warehouse[Content.artwork] = 1;
            // This list holds the recruitments for the legacy recruitment window built at the end
            // of GameRecruitments.
            demoFaction.availableRecruitments = Content.List(Content.trainSoldier, Content.trainExplorer);

            GameObject page = BookPage("Techs", "Techs");
            GameObject card = Make.Ui(page, "Tech");
            // This one card is the template that Book_TechsView receives as referenceTechUI.
            Book_TechUI techUI = Make.Component<Book_TechUI>(card);
            var categories = new SerializableDictionary<Tech.TechCategory, Sprite>();
            // Each TechCategory value gets a sprite looked up by the value's own name, so every
            // enum value needs a sprite with that name.
            foreach (Tech.TechCategory category in System.Enum.GetValues(typeof(Tech.TechCategory)))
            {
                categories[category] = Content.Sprite(category.ToString());
            }
            Serialized.Set(techUI, "techTitle", Make.Text(card, "Title"));
            Serialized.Set(techUI, "techInfo", Make.Text(card, "Info"));
            Serialized.Set(techUI, "techCategoryImage", Make.Image(card, "Category"));
            Serialized.Set(techUI, "techCategoryToSprite", categories);
            // The cost text is a child of an image that shows the book sprite; artworks follow the
            // same pattern.
            Serialized.Set(techUI, "bookCostText", Make.Text(Make.Image(card, "Books", Content.book.sprite).gameObject, "Cost"));
            Serialized.Set(techUI, "artworkCostText", Make.Text(Make.Image(card, "Artworks", Content.artwork.sprite).gameObject, "Cost"));
            Serialized.Set(techUI, "highlight", Make.Image(card, "Highlight", Content.Sprite("highlight")));
            // Wired returns the same button, so researchButton holds a button whose click calls
            // techUI.Research.
            Serialized.Set(techUI, "researchButton", Wired(Make.Button(card, "Research", "Research"), techUI.Research));
            Make.Component<Book_TechsView>(page, v => Serialized.Set(v, "referenceTechUI", techUI));

            // The four groups each hold the templates that TechStateView is given below.
            GameObject state = Make.Ui(page, "State");
            GameObject recruitments = Make.Ui(state, "Recruitments");
            GameObject buildings = Make.Ui(state, "Buildings");
            GameObject traits = Make.Ui(state, "Starter traits");
            GameObject products = Make.Ui(state, "Products");
            Make.Component<TechStateView>(state, v =>
            {
                Serialized.Set(v, "capitalImage", Make.Image(recruitments, "Capital", Content.Sprite("capital")));
                Serialized.Set(v, "townCenterImage", Make.Image(recruitments, "Town center", Content.Sprite("town center")));
                Serialized.Set(v, "recruitingImageTemplate", Make.Image(recruitments, "Recruit"));
                Serialized.Set(v, "buildingToRecruitingsImageTemplate", Make.Image(buildings, "Building"));
                Serialized.Set(v, "recruitToTraitImageTemplate", Make.Image(traits, "Recruit type"));
                Serialized.Set(v, "traitImageTemplate", Make.Image(traits, "Trait"));
                Serialized.Set(v, "productionTemplate", Make.Image(products, "Product"));
                Serialized.Set(v, "highlightMaterial", Make.Material("highlight"));
                Serialized.Set(v, "normalMaterial", Make.Material("normal"));
                Serialized.Set(v, "normalColor", Color.white);
                // alphaColor is half-transparent white and alphablackColor is half-transparent
                // black.
                Serialized.Set(v, "alphaColor", new Color(1, 1, 1, 0.5f));
                Serialized.Set(v, "alphablackColor", new Color(0, 0, 0, 0.5f));
            });

            // Has no Part attribute of its own and is built as part of this part.
            GameRecruitments();
        }

        /// <summary>The Book's recruitment page, the selected town's recruitment buttons and the legacy recruitment window.</summary>
        static void GameRecruitments()
        {
            GameObject page = BookPage("Recruitments", "Recruitments");
            GameObject row = Make.Ui(page, "Recruitment");
            Book_RecruitmentsView view = Make.Component<Book_RecruitmentsView>(page);
            // The row and the view point at each other: the row gets parentView, and the view gets
            // the row as its template.
            view.referenceRecruitmentUI = Make.Component<Book_RecruitmentUI>(row, r =>
            {
                r.parentView = view;
                r.shade = Make.Image(row, "Shade", Content.Sprite("shade"));
                r.recruitInput = Make.Image(row, "Input");
                r.recruitInputText = Make.Text(r.recruitInput.gameObject, "Count");
                // There is a single resource slot; its count text is a child of that slot's image.
                r.resourceInputs = new[] { Make.Image(row, "Resource") };
                r.resourceInputTexts = new[] { Make.Text(r.resourceInputs[0].gameObject, "Count") };
                Serialized.Set(r, "arrowImage", Make.Image(row, "Arrow"));
                r.recruitOutput = Make.Image(row, "Output");
                r.recruitOutputText = Make.Text(r.recruitOutput.gameObject, "Count");
                r.goldCostText = Make.Text(Make.Image(row, "Gold", Content.gold.sprite).gameObject, "Cost");
                r.laborCostText = Make.Text(Make.Image(row, "Labor", Content.Sprite("labor")).gameObject, "Cost");
                r.recruitmentCountText = Make.Text(row, "Queued");
                r.setToggle = Make.Toggle(row, "Set", "Train");
            });

            // Needs "Town panel" (and "Assemble" below) to exist already; Find returns null
            // otherwise, and the line throws.
            GameObject townPanel = canvas.transform.Find("Town panel").gameObject;
            GameObject panel = Make.Ui(townPanel, "Recruitment");
            GameObject header = Make.Ui(panel, "Building");
            // The header template has a toggle, a label and a Demolish button that calls
            // headerToggle.DemolishTownBuilding.
            InTownBuildingToggle headerToggle = Make.Component<InTownBuildingToggle>(header);
            Make.Text(header, "Label");
            headerToggle.DemolishButton = Wired(Make.Button(header, "Demolish", "Demolish"), headerToggle.DemolishTownBuilding);
            GameObject option = Make.Ui(panel, "Recruitment");
            InTownRecruitmentButton button = Make.Component<InTownRecruitmentButton>(option, b =>
            {
                b.button = Make.Component<Toggle>(option);
                b.text = Make.Text(option, "Text");
                b.inputImage = Make.Image(option, "Input");
                b.unavailableInputRecCrossImage = Make.Image(b.inputImage.gameObject, "Cross", Content.Sprite("cross"));
                b.arrowImage = Make.Image(option, "Arrow");
                b.outputImage = Make.Image(option, "Output");
                b.checkBackgroundImage = Make.Image(option, "Check", Content.Sprite("check"));
                b.animator = Make.Component<Animator>(option);
                b.toolTipUI = Make.Component<ToolTipUI>(option);
                b.shadeColor = Color.gray;
                b.normalFontColor = Color.black;
                b.unavailableFontColor = Color.red;
            });
            // The toggle's value change calls SetQueuedRecruitment as a persistent call.
            UnityEventTools.AddVoidPersistentListener(button.button.onValueChanged, button.SetQueuedRecruitment);
            Make.Component<InTownRecruitmentManager>(panel, m =>
            {
                Serialized.Set(m, "TemplateButton", button);
                Serialized.Set(m, "headerToggleTemplate", headerToggle);
                Serialized.Set(m, "buildingTypes", Content.List(Content.buildingTypes));
                // Both headers start switched on, via Expanded.
                Serialized.Set(m, "headerForBaseRecruitments", Expanded(Make.Toggle(panel, "Town recruitments", "Town recruitments")));
                Serialized.Set(m, "headerForCapitalRecruitments", Expanded(Make.Toggle(panel, "Capital recruitments", "Capital recruitments")));
                Serialized.Set(m, "headerForAssembly", Make.Image(panel, "Assembly"));
                m.assemblyButton = townPanel.transform.Find("Assemble").GetComponent<Button>();
            });

            GameObject window = Window("Recruitment");
            GameObject info = Make.Ui(window, "Recruitment");
            // The RecruitmentInfoUI is built inside the window's setup and becomes its
            // referenceRecruitmentUI.
            Make.Component<RecruitmentWindow>(window, w => w.referenceRecruitmentUI = Make.Component<RecruitmentInfoUI>(info, r =>
            {
                r.recruitInput = Make.Image(info, "Input");
                r.recruitInputText = Make.Text(r.recruitInput.gameObject, "Count");
                Serialized.Set(r, "plusImage", Make.Image(info, "Plus", Content.Sprite("+")));
                r.resourceInputs = new[] { Make.Image(info, "Resource") };
                r.resourceInputTexts = new[] { Make.Text(r.resourceInputs[0].gameObject, "Count") };
                // The arrow carries a Cost text child before it is stored in arrowImage.
                Image arrow = Make.Image(info, "Arrow");
                Make.Text(arrow.gameObject, "Cost");
                Serialized.Set(r, "arrowImage", arrow);
                r.recruitOutput = Make.Image(info, "Output");
                r.recruitOutputText = Make.Text(r.recruitOutput.gameObject, "Count");
                r.upButton = Make.Button(info, "Up", "+");
                r.downButton = Make.Button(info, "Down", "-");
            }));
            // The window's component is fetched again because Make.Component's result was not
            // kept.
            HudButton("Recruitment", "Recruitment queue", window.GetComponent<RecruitmentWindow>().ShowHideWindow);
        }

        /// <summary>The button with the call wired to its click as the inspector does (a persistent call, kept by clones).</summary>
        static Button Wired(Button button, UnityAction call)
        {
            // UnityEventTools adds the call to the event's serialized listeners, unlike a runtime
            // AddListener.
            UnityEventTools.AddVoidPersistentListener(button.onClick, call);
            return button;
        }

        /// <summary>A header toggle that the scene saves switched on.</summary>
        static Toggle Expanded(Toggle toggle)
        {
            // Sets the toggle on without invoking onValueChanged, so no listener runs while the
            // scene is built.
            toggle.SetIsOnWithoutNotify(true);
            return toggle;
        }
    }
}
