// Scene 1: the Book's report pages: towns (Book_TownView, a Book_TownUI row per town with its Book_HarvestUI rows and
// the logistics toggles), towns and recruits (Book_TownRecruitsView), the army's recruits (Book_RecruitView with the
// traits row and go-to-unit), productions (Book_ProductionsView: automation, filters, +/-, and the labor view),
// the warehouse (Book_WarehouseUI with ResourceInfoUI rows), the event log (Book_EventLogs) and the seediary clues
// (Book_SeediaryCluesView).
using Aoiti.Industry;
using Aoiti.UI;
using TMPro;
using TS.DoubleSlider;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// The Book pages run at orders 71 to 78, after GameBook at 65 has set book, bookTabs and
        /// bookClosedPages for BookPage to use. A page with an order below 65 would reach
        /// book.buttonToBook while book is still null and throw. Tabs are made in this order:
        /// Towns, Town recruits, Army, Productions, Warehouse, Events, Seediary.
        /// </summary>
        [Part(71)]
        static void GameBookTowns()
        {
            GameObject page = BookPage("Towns", "Towns");
            GameObject rows = Make.Ui(page, "Rows");
            GameObject needs = Make.Ui(page, "Needs");
            // This single Town row is the template handed to the view as referenceUI. Its Harvests
            // object holds one Harvest template of its own.
            GameObject row = Make.Ui(rows, "Town");
            GameObject harvests = Make.Ui(row, "Harvests");
            GameObject harvest = Make.Ui(harvests, "Harvest");
            // The harvest template is built before the town row's component because the row's
            // lambda assigns it as harvestUITemplate.
            Book_HarvestUI harvestUI = Make.Component<Book_HarvestUI>(harvest, h =>
            {
                h.harvestImage = Make.Image(harvest, "Resource");
                h.extractionSiteCountLabel = Make.Text(harvest, "Sites");
                h.harvestCapLabel = Make.Text(harvest, "Harvested");
                h.transportCapLabel = Make.Text(harvest, "Transport");
                h.tradeBalanceLabel = Make.Text(harvest, "Trade");
                h.final_YieldLabel = Make.Text(harvest, "Yield");
            });
            Book_TownUI townUI = Make.Component<Book_TownUI>(row, t =>
            {
                t.shade = Make.Image(row, "Shade");
                t.townNameLabel = Make.Text(row, "Name");
                t.townLabelButton = Make.Component<Button>(t.townNameLabel.gameObject);
                t.capitalImage = Make.Image(row, "Capital", Content.Sprite("capital"));
                t.logisticLevelLabel = Make.Text(row, "Logistics");
                t.upgradeLogisticLevelButton = Make.Toggle(row, "Up", "+");
                t.upgradeToolTip = Make.Component<ToolTipUI>(t.upgradeLogisticLevelButton.gameObject);
                t.downgradeLogisticLevelButton = Make.Toggle(row, "Down", "-");
                t.downgradeToolTip = Make.Component<ToolTipUI>(t.downgradeLogisticLevelButton.gameObject);
                t.pendingChangeLabel = Make.Text(row, "Pending");
                t.pendingChangeTooltip = Make.Component<ToolTipUI>(t.pendingChangeLabel.gameObject);
                t.assignedVesselsCountLabel = Make.Text(row, "Vessels");
                t.assignedWagonsCountLabel = Make.Text(row, "Wagons");
                t.totalPopulationLabel = Make.Text(row, "Population");
                t.suppliablePopulationCapacityLabel = Make.Text(row, "Supply cap");
                t.final_suppliablePopulationLabel = Make.Text(row, "Supplied");
                t.producedLaborLabel = Make.Text(row, "Labor");
                t.contributionCapLabel = Make.Text(row, "Labor cap");
                t.final_contributedLaborLabel = Make.Text(row, "Labor contributed");
                t.MealRequirementCountLabel = Make.Text(row, "Meal");
                t.SelfSufficiencyLevelLabel = Make.Text(row, "Self-sufficiency");
                t.BeverageRequirementCountLabel = Make.Text(row, "Beverage");
                t.SeasoningRequirementCountLabel = Make.Text(row, "Seasoning");
                t.SweetsRequirementCountLabel = Make.Text(row, "Sweets");
                t.CigarRequirementCountLabel = Make.Text(row, "Cigars");
                // The requirement labels above only matter with showRequirements switched on,
                // which it is here.
                t.showRequirements = true;
                t.harvestUITemplate = harvestUI;
            });
            // These listeners are added after Make.Component returns because they need townUI.
            // Being persistent, they are stored on the events themselves.
            UnityEventTools.AddVoidPersistentListener(townUI.townLabelButton.onClick, townUI.MoveCameraToTown);
            UnityEventTools.AddPersistentListener<bool>(townUI.upgradeLogisticLevelButton.onValueChanged, townUI.UpPendingLogistics);
            UnityEventTools.AddPersistentListener<bool>(townUI.downgradeLogisticLevelButton.onValueChanged, townUI.DownPendingLogistics);

            // The ScrollRect sits on the page and scrolls Rows. The same ScrollRect is handed to
            // the view as scrollRect.
            ScrollRect scroll = Make.Component<ScrollRect>(page, s => s.content = (RectTransform)rows.transform);
            Book_TownView view = Make.Component<Book_TownView>(page, v =>
            {
                Serialized.Set(v, "referenceUI", townUI);
                Serialized.Set(v, "scrollRect", scroll);
                // A Highlight image is made on the page, and its RectTransform is given to the
                // view.
                Serialized.Set(v, "highlight", (RectTransform)Make.Image(page, "Highlight").transform);
                // These five labels belong to the view, under Needs. They are separate from the
                // same five labels on each town row.
                v.MealRequirementCountLabel = Make.Text(needs, "Meal");
                v.BeverageRequirementCountLabel = Make.Text(needs, "Beverage");
                v.SeasoningRequirementCountLabel = Make.Text(needs, "Seasoning");
                v.SweetsRequirementCountLabel = Make.Text(needs, "Sweets");
                v.CigarRequirementCountLabel = Make.Text(needs, "Cigars");
            });
            // a harvest's resource icon scrolls to the next town harvesting it
            UnityEventTools.AddObjectPersistentListener<Image>(Make.Component<Button>(harvestUI.harvestImage.gameObject).onClick, view.Scroll, harvestUI.harvestImage);
        }

        [Part(72)]
        static void GameBookTownRecruits()
        {
            // The tab object is named "Town recruits" while its title reads "Towns and recruits".
            // BookPage uses the first for names and the second for the tab text and page title.
            GameObject page = BookPage("Town recruits", "Towns and recruits");
            GameObject row = Make.Ui(page, "Town");
            GameObject buildings = Make.Ui(row, "Buildings");
            GameObject recruits = Make.Ui(row, "Recruits");
            Book_TownRecruitsUI reference = Make.Component<Book_TownRecruitsUI>(row, r =>
            {
                Serialized.Set(r, "capitalImage", Make.Image(row, "Capital", Content.Sprite("capital")));
                Serialized.Set(r, "townNameLabel", Make.Text(row, "Name"));
                r.townPopulationLabel = Make.Text(row, "Population");
                // The building and recruit image lists each start as a one-item list holding a
                // single image made here.
                Serialized.Set(r, "buildingImages", Content.List(Make.Image(buildings, "Building")));
                Serialized.Set(r, "shade", Make.Image(row, "Shade"));
                Serialized.Set(r, "selectionIndicator", Make.Image(row, "Selected", Content.Sprite("selected")));
                Serialized.Set(r, "recruitImages", Content.List(Make.Image(recruits, "Recruit")));
                Serialized.Set(r, "trainingInProgress", Make.Image(row, "Training", Content.Sprite("training")));
            });
            // The Go to button is both the row's selectionButton and the trigger for
            // MoveCameraToTown.
            Button goTo = Make.Button(row, "Go to", "Go to");
            Serialized.Set(reference, "selectionButton", goTo);
            UnityEventTools.AddVoidPersistentListener(goTo.onClick, reference.MoveCameraToTown);
            Make.Component<Book_TownRecruitsView>(page, v =>
            {
                Serialized.Set(v, "referenceUI", reference);
                Serialized.Set(v, "highlight", (RectTransform)Make.Image(page, "Highlight").transform);
            });
        }

        [Part(73)]
        static void GameBookArmy()
        {
            GameObject page = BookPage("Army", "Army");
            GameObject needs = Make.Ui(page, "Needs");
            // This single Recruit row is the template given to Book_RecruitView as referenceUI.
            // Needs holds the page-wide requirement labels.
            GameObject row = Make.Ui(page, "Recruit");
            GameObject traits = Make.Ui(row, "Traits");
            Book_RecruitUI reference = Make.Component<Book_RecruitUI>(row, r =>
            {
                r.shade = Make.Image(row, "Shade");
                r.recruitImage = Make.Image(row, "Image");
                r.nameLabel = Make.Text(row, "Name");
                r.MealRequirementCountLabel = Make.Text(row, "Meal");
                r.BeverageRequirementCountLabel = Make.Text(row, "Beverage");
                r.SeasoningRequirementCountLabel = Make.Text(row, "Seasoning");
                r.SweetsRequirementCountLabel = Make.Text(row, "Sweets");
                r.CigarRequirementCountLabel = Make.Text(row, "Cigars");
                // The traits UI is built inside the row's lambda, so it is already part of the
                // template when the row is handed to the view.
                r.traitsUI = Make.Component<Book_TraitsUI>(traits, t =>
                {
                    t.reference = Make.Image(traits, "Trait");
                    // The Trait reference image is switched off, so the template image itself is
                    // never shown. Only what Book_TraitsUI makes from it appears.
                    t.reference.gameObject.SetActive(false);
                    // The traits to show are a list built from Content.traits.
                    t.traitsToShow = Content.List(Content.traits);
                });
            });
            // The Go to unit button calls GoToUnit on the reference row.
            UnityEventTools.AddVoidPersistentListener(Make.Button(row, "Go to unit", "Go to unit").onClick, reference.GoToUnit);
            Make.Component<Book_RecruitView>(page, v =>
            {
                Serialized.Set(v, "referenceUI", reference);
                v.MealRequirementCountLabel = Make.Text(needs, "Meal");
                v.BeverageRequirementCountLabel = Make.Text(needs, "Beverage");
                v.SeasoningRequirementCountLabel = Make.Text(needs, "Seasoning");
                v.SweetsRequirementCountLabel = Make.Text(needs, "Sweets");
                v.CigarRequirementCountLabel = Make.Text(needs, "Cigars");
            });
        }

        [Part(74)]
        static void GameBookProductions()
        {
            GameObject page = BookPage("Productions", "Productions");
            GameObject automation = Make.Ui(page, "Automation");
            GameObject filter = Make.Ui(page, "Filter");
            GameObject rows = Make.Ui(page, "Rows");
            // The production row template is built before the view because the view's lambda
            // assigns it as template.
            ProductionInfoUI template = ProductionRow(rows);
            ScrollRect scroll = Make.Component<ScrollRect>(page, s => s.content = (RectTransform)rows.transform);
            Book_ProductionsView view = Make.Component<Book_ProductionsView>(page, v =>
            {
                v.template = template;
                Serialized.Set(v, "scrollRect", scroll);
                Serialized.Set(v, "highlight", (RectTransform)Make.Image(page, "Highlight").transform);
                Serialized.Set(v, "AutomatedLaborAllocationSlider", Make.Component<Slider>(Make.Ui(automation, "Labor fraction")));
                Serialized.Set(v, "AutomateEssentialProductionToggle", Make.Toggle(automation, "Essential", "Automate essential productions"));
                Serialized.Set(v, "AutomateNonEssentialProductionToggle", Make.Toggle(automation, "Non-essential", "Automate other productions"));
                // filterImage is a Selected image placed under Filter.
                v.filterImage = Make.Image(filter, "Selected");
            });
            var slider = (Slider)Serialized.Get(view, "AutomatedLaborAllocationSlider");
            UnityEventTools.AddPersistentListener<float>(slider.onValueChanged, view.OnAutomatedSliderChange);
            UnityEventTools.AddPersistentListener<bool>(((Toggle)Serialized.Get(view, "AutomateEssentialProductionToggle")).onValueChanged, view.SetAutomateEssentialProduction);
            UnityEventTools.AddPersistentListener<bool>(((Toggle)Serialized.Get(view, "AutomateNonEssentialProductionToggle")).onValueChanged, view.SetAutomateNonEssentialProduction);
            // Allocate now calls AutoAllocateProduction. The Available first toggle passes its
            // bool to SetSortByAvail.
            UnityEventTools.AddVoidPersistentListener(Make.Button(automation, "Allocate", "Allocate now").onClick, view.AutoAllocateProduction);
            UnityEventTools.AddPersistentListener<bool>(Make.Toggle(automation, "Sort", "Available first").onValueChanged, view.SetSortByAvail);
            // One filter icon is made per entry of Content.resourceTypes, named and drawn from
            // that resource. A click passes that icon's own Image to FilterByOutputs.
            foreach (ResourceType resource in Content.resourceTypes)
            {
                Image icon = Make.Image(filter, resource.name, resource.sprite);
                UnityEventTools.AddObjectPersistentListener<Image>(Make.Component<Button>(icon.gameObject).onClick, view.FilterByOutputs, icon);
            }
            // The All button calls CancelFilters.
            UnityEventTools.AddVoidPersistentListener(Make.Button(filter, "Cancel", "All").onClick, view.CancelFilters);
            // an input's or output's icon scrolls to the next production using or making it
            UnityEventTools.AddObjectPersistentListener<Image>(Make.Component<Button>(template.inputs[0].gameObject).onClick, view.ScrollByInputs, template.inputs[0]);
            // inputs[0] and outputs[0] are the only icons in the template, since ProductionRow
            // fills each list with one item.
            UnityEventTools.AddObjectPersistentListener<Image>(Make.Component<Button>(template.outputs[0].gameObject).onClick, view.ScrollByOutputs, template.outputs[0]);

            // The labor view lives on its own Labor child of the page, with three texts:
            // unemployed, employed and in training.
            GameObject labor = Make.Ui(page, "Labor");
            Make.Component<Book_LaborView>(labor, v =>
            {
                Serialized.Set(v, "unemployedLaborText", Make.Text(labor, "Unemployed"));
                Serialized.Set(v, "employedLaborText", Make.Text(labor, "Employed"));
                Serialized.Set(v, "trainedLaborText", Make.Text(labor, "In training"));
            });
        }

        /// <summary>A production row (ProductionInfoUI): input and output icons with their counts, labor, count, + and -.</summary>
        static ProductionInfoUI ProductionRow(GameObject parent)
        {
            GameObject row = Make.Ui(parent, "Production");
            GameObject inputs = Make.Ui(row, "Inputs");
            GameObject outputs = Make.Ui(row, "Outputs");
            // an icon with its count and multiplier texts (the row copies the first for more inputs or outputs)
            (Image, TextMeshProUGUI, TextMeshProUGUI) Icon(GameObject list, string name)
            {
                Image icon = Make.Image(list, name);
                return (icon, Make.Text(icon.gameObject, "Count"), Make.Text(icon.gameObject, "Multiplier"));
            }
            var input = Icon(inputs, "Input");
            var output = Icon(outputs, "Output");
            ProductionInfoUI ui = Make.Component<ProductionInfoUI>(row, p =>
            {
                // The shade uses the unavailable sprite.
                p.shade = Make.Image(row, "Shade", Content.Sprite("unavailable"));
                p.inputs = Content.List(input.Item1);
                p.inputTexts = Content.List(input.Item2);
                p.inputMultiplierTexts = Content.List(input.Item3);
                p.outputs = Content.List(output.Item1);
                p.outputTexts = Content.List(output.Item2);
                p.outputMultiplierTexts = Content.List(output.Item3);
                p.laborCostText = Make.Text(row, "Labor");
                p.productionCountText = Make.Text(row, "Count");
                p.upButton = Make.Button(row, "+", "+");
                p.downButton = Make.Button(row, "-", "-");
                // There are two warning images: one for no laborer and one for an existing
                // production that is missing its inputs.
                Serialized.Set(p, "noLaborerWarningImage", Make.Image(row, "No labor", Content.Sprite("no labor")));
                Serialized.Set(p, "noResourceForExistingProductionWarningImage", Make.Image(row, "No inputs", Content.Sprite("missing inputs")));
            });
            UnityEventTools.AddVoidPersistentListener(ui.upButton.onClick, ui.AddProduction);
            UnityEventTools.AddVoidPersistentListener(ui.downButton.onClick, ui.RemoveProduction);
            return ui;
        }

        [Part(75)]
        static void GameBookWarehouse()
        {
            GameObject page = BookPage("Warehouse", "Warehouse");
            GameObject rows = Make.Ui(page, "Rows");
            // ResourceRow leaves the resource type null for the warehouse template and gives it
            // only an icon. The warehouse's own labels are added below.
            ResourceInfoUI template = ResourceRow(rows, "Resource");
            template.warehouseContentLabel = Make.Text(template.gameObject, "Stock");
            template.productionLabel = Make.Text(template.gameObject, "Produced");
            template.consumptionLabel = Make.Text(template.gameObject, "Consumed");
            template.tradeBalanceLabel = Make.Text(template.gameObject, "Trade");
            template.expectedChangeLabel = Make.Text(template.gameObject, "Change");
            template.expectedChangeImage = Make.Image(template.gameObject, "Trend");
            // The trend sprites go in as rising, falling, steady, in that order.
            template.expectedChangeSprites = new[] { Content.Sprite("rising"), Content.Sprite("falling"), Content.Sprite("steady") };
            template.toolTip = Make.Component<ToolTipUI>(template.gameObject);
            template.selectionGraphic = Make.Image(template.gameObject, "Selected", Content.Sprite("selected"));
            // The selection graphic starts disabled, so no row looks selected when the page first
            // shows.
            template.selectionGraphic.enabled = false;
            ScrollRect scroll = Make.Component<ScrollRect>(page, s => s.content = (RectTransform)rows.transform);
            Book_WarehouseUI view = Make.Component<Book_WarehouseUI>(page, w =>
            {
                // The warehouse lists the resources from Content.resourceTypes, the same list the
                // Productions filter uses.
                w.resources = Content.List(Content.resourceTypes);
                w.template = template;
                Serialized.Set(w, "scrollRect", scroll);
                Serialized.Set(w, "highlight", (RectTransform)Make.Image(page, "Highlight").transform);
            });
            // A Button on the template passes the template row itself to OnSelection.
            UnityEventTools.AddObjectPersistentListener<ResourceInfoUI>(Make.Component<Button>(template.gameObject).onClick, view.OnSelection, template);
        }

        /// <summary>A resource row: its icon (ResourceInfoUI shows the resource type's sprite).</summary>
        static ResourceInfoUI ResourceRow(GameObject parent, string name, ResourceType type = null)
        {
            // The type defaults to null. The warehouse leaves it unset, while the seediary rows
            // pass sugar and tobacco.
            GameObject row = Make.Ui(parent, name);
            return Make.Component<ResourceInfoUI>(row, r =>
            {
                r.resourceType = type;
                r.resourceImage = Make.Image(row, "Icon");
            });
        }

        [Part(76)]
        static void GameBookEvents()
        {
            GameObject page = BookPage("Events", "Events");
            // The events page is a single Log text handed to Book_EventLogs.
            Make.Component<Book_EventLogs>(page, e => Serialized.Set(e, "text", Make.Text(page, "Log")));
        }

        [Part(78)]
        static void GameBookSeediary()
        {
            GameObject page = BookPage("Seediary", "Seediary clues");
            GameObject resources = Make.Ui(page, "Resources");
            // Range makes each DoubleSlider on its own child of the page, named for the quantity
            // it holds.
            DoubleSlider Range(string name) => Make.Component<DoubleSlider>(Make.Ui(page, name));
            Book_SeediaryCluesView view = Make.Component<Book_SeediaryCluesView>(page, v =>
            {
                v.humiditySlider = Range("Humidity");
                v.temperatureSlider = Range("Temperature");
                v.shadeSlider = Range("Shade");
                // The match and mismatch tiles come from Content, and matchColor is set to green.
                v.positiveTile = Content.seediaryMatch;
                v.negativeTile = Content.seediaryMismatch;
                v.matchColor = Color.green;
            });
            // Two selectable rows, for sugar and tobacco, carry their resource types. A click
            // passes the clicked row to OnSelectionChange.
            foreach (ResourceType resource in new[] { Content.sugar, Content.tobacco })
            {
                ResourceInfoUI option = ResourceRow(resources, resource.name, resource);
                UnityEventTools.AddObjectPersistentListener<ResourceInfoUI>(Make.Component<Button>(option.gameObject).onClick, view.OnSelectionChange, option);
            }
        }
    }
}
