// Scene 1: trade and diplomacy. The trade settings of GameManager's TradeManager, and every nation's offers
// and demands listing each resource; the Book's trade pages: routes (Book_RoutesView, a row per route that selects it,
// and Book_RouteDetailView with a row per waypoint), trade offers (Book_TradeSellBuyView, a CounterToggle per resource:
// a left click offers, a right click demands, for the nation picked in the page's list of nations, a
// Book_FactionScrollView) and resource traders (Book_ResourceTraderFactionsView: price and trend,
// stock, exporters' and importers' flags, offer and demand buttons, automatic exports and imports); the diplomacy window
// (DiplomacyWindow, a DiplomacyUI row per nation met, opened by the HUD's Diplomacy button). The proposals that the
// window sends arrive in the event log's report rows, whose dialogs (Scenes.Windows) accept or refuse them.
using System;
using Aoiti.Diplomacy;
using Aoiti.UI;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(55)]
        static void GameTrade()
        {
            // The smuggling requirement becomes a new one-trait list that holds only the criminal
            // trait. It replaces whatever list the trade manager held before.
            gameManager.tradeManager.LocalTraitsRequiredForSmuggling = Content.List(Content.criminal);
            // Content.NeitherOfferedNorDemanded is passed as a method group, so List.ForEach runs
            // it once for every faction in allFactions.
            gameManager.allFactions.ForEach(Content.NeitherOfferedNorDemanded);
        }

        [Part(71)]
        static void GameBookRoutes()
        {
            GameObject page = BookPage("Trade routes", "Trade routes");
            Book_RoutesView view = Make.Component<Book_RoutesView>(page);
            GameObject row = Make.Ui(page, "Route");
            // The blank-sprite Image gives the row a Graphic that UI raycasts can hit. The Button
            // added next needs this to receive clicks anywhere on the row.
            Make.Component<Image>(row, i => i.sprite = Content.blank);
            Button select = Make.Component<Button>(row);
            // The view and the select Button are both made before this setup lambda. The lambda
            // stores the view in associatedRoutesView, and routeButton must be the same Button
            // whose click is wired below.
            Book_RoutesUI ui = Make.Component<Book_RoutesUI>(row, r =>
            {
                r.associatedRoutesView = view;
                r.recruitImage = Make.Image(row, "Merchant");
                r.recruitFlagImage = Make.Image(row, "Flag");
                r.townsText = Make.Text(row, "Towns");
                r.routeButton = select;
                // Only the fixed signs (selection, quack, smuggling) get sprites from
                // Content.Sprite here; the merchant and flag images are created without a sprite.
                r.SelectionGraphic = Make.Image(row, "Selected", Content.Sprite("selected"));
                r.isQuackImage = Make.Image(row, "Quack", Content.Sprite("quack"));
                r.isSmugglingImage = Make.Image(row, "Smuggling", Content.Sprite("smuggling"));
            });
            // AddVoidPersistentListener, from UnityEditor.Events, writes the listener into the
            // Button's serialized onClick. The link from a click to OnSelection is therefore saved
            // with the scene rather than added at run time, and its target is the Book_RoutesUI on
            // the same row.
            UnityEventTools.AddVoidPersistentListener(select.onClick, ui.OnSelection);
            // The row is handed to the view only after its components and its click listener are
            // in place.
            view.reference = row;

            // The detail area sits on the same page as the route list and holds one waypoint row,
            // which becomes its waypointReference below.
            GameObject detail = Make.Ui(page, "Detail");
            GameObject waypoint = Make.Ui(detail, "Waypoint");
            Book_RouteDetailWaypointUI step = Make.Component<Book_RouteDetailWaypointUI>(waypoint, w =>
            {
                w.backgroundImage = Make.Image(waypoint, "Background");
                w.townName = Make.Text(waypoint, "Town");
                w.townOwnerImage = Make.Image(waypoint, "Owner");
                w.isCapital = Make.Image(waypoint, "Capital", Content.Sprite("capital"));
                w.soldImage = Make.Image(waypoint, "Sold");
                w.sellPriceText = Make.Text(waypoint, "Sell price");
                w.saleTaxText = Make.Text(waypoint, "Sale tax");
                w.isDemandedSign = Make.Image(waypoint, "Demanded", Content.Sprite("demanded"));
                w.isAlreadyProduced = Make.Image(waypoint, "Produced", Content.Sprite("produced here"));
                w.soughtImage = Make.Image(waypoint, "Sought");
                w.boughtImage = Make.Image(waypoint, "Bought");
                w.buyPriceText = Make.Text(waypoint, "Buy price");
                w.noExportSign = Make.Image(waypoint, "No export", Content.Sprite("no export"));
                w.animatedTransportedImage = Make.Image(waypoint, "Carried");
                w.netEarningsText = Make.Text(waypoint, "Net");
                GameObject rights = Make.Ui(waypoint, "Trade rights");
                // Each TradeRelation value gets one image, named and sprited by the value's
                // ToString. A value added to the enum gets its image here without further changes,
                // and all these images share the "Trade rights" object.
                foreach (TradeRelation relation in Enum.GetValues(typeof(TradeRelation)))
                {
                    w.relationToImage[relation] = Make.Image(rights, relation.ToString(), Content.Sprite(relation.ToString()));
                }
                foreach (DiplomaticRelation relation in Enum.GetValues(typeof(DiplomaticRelation)))
                {
                    // Colours follow the enum's numeric order: every value below Neutral is red,
                    // Neutral itself is gray, and every value above it is green. Reordering
                    // DiplomaticRelation changes which colour a relation gets.
                    w.relationToColor[relation] = relation < DiplomaticRelation.Neutral ? Color.red : relation == DiplomaticRelation.Neutral ? Color.gray : Color.green;
                }
            });
            Make.Component<Book_RouteDetailView>(detail, d =>
            {
                // routesView points at the same Book_RoutesView as the route rows, which ties the
                // detail area to the list built above.
                d.routesView = view;
                d.waypointReference = waypoint;
                // These three totals belong to the detail area as a whole, not to any single
                // waypoint row.
                d.totalEarningsText = Make.Text(detail, "Total earnings");
                d.runningCostsText = Make.Text(detail, "Running costs");
                d.netEarningsText = Make.Text(detail, "Net earnings");
            });
        }

        [Part(72)]
        static void GameBookTradeOffers()
        {
            GameObject page = BookPage("Trade offers", "Trade offers");
            GameObject row = Make.Ui(page, "Resource");
            Book_TradeSellBuyUI ui = Make.Component<Book_TradeSellBuyUI>(row, r =>
            {
                r.image = Make.Image(row, "Resource");
                r.toolTipUI = Make.Component<ToolTipUI>(row);
                GameObject counter = Make.Ui(row, "Offer");
                // As on the route rows, the blank Image gives the counter a graphic that can be
                // clicked.
                Make.Component<Image>(counter, i => i.sprite = Content.blank);
                r.counterToggle = Make.Component<CounterToggle>(counter, c =>
                {
                    c.outputText = Make.Text(counter, "Count");
                    // Setting the right mouse button as downMouseButton is what makes a right
                    // click count down on this counter.
                    c.downMouseButton = PointerEventData.InputButton.Right;
                });
                r.availableText = Make.Text(row, "Available");
                r.priceText = Make.Text(row, "Price");
            });
            GameObject list = Make.Ui(page, "Nations");
            // allowSwitchOff lets the player turn the selected nation's toggle off again, so the
            // list may end with no nation chosen.
            ToggleGroup group = Make.Component<ToggleGroup>(list, g => g.allowSwitchOff = true);
            GameObject reference = Make.Ui(list, "Nation");
            Make.Component<Book_FactionSelectionUI>(reference, s =>
            {
                // The Toggle joins the group created on the list object, so selecting one nation
                // turns off any other toggle of that group.
                s.toggle = Make.Component<Toggle>(reference, t => t.group = group);
                s.image = Make.Image(reference, "Flag");
                s.text = Make.Text(reference, "Name");
            });
            // The scroll view's reference is set through Serialized.Set by field name, unlike the
            // fields assigned directly elsewhere on this page.
            Book_FactionScrollView nations = Make.Component<Book_FactionScrollView>(list, v => Serialized.Set(v, "reference", reference));
            // The view is made last because it needs both the resource row and the nation list.
            // Unlike the routes view, its reference is the Book_TradeSellBuyUI component rather
            // than a GameObject.
            Make.Component<Book_TradeSellBuyView>(page, v => { v.reference = ui; v.factionSelector = nations; });
        }

        [Part(73)]
        static void GameBookResourceTraders()
        {
            GameObject page = BookPage("Resource traders", "Resource traders");
            GameObject row = Make.Ui(page, "Resource");
            Book_ResourceTraderFactionsUI ui = Make.Component<Book_ResourceTraderFactionsUI>(row, r =>
            {
                r.backgroundImage = Make.Image(row, "Background");
                r.resourceImage = Make.Image(row, "Resource");
                r.priceText = Make.Text(row, "Price");
                r.priceChangeImage = Make.Image(row, "Trend");
                // Both trend sprites are stored on the row, while priceChangeImage itself starts
                // without a sprite.
                r.priceUpSprite = Content.Sprite("price up");
                r.priceDownSprite = Content.Sprite("price down");
                r.availableCount = Make.Text(row, "Stock");
                // Each flag list gets a single image, placed under its own Exporters or Importers
                // object.
                r.exporterImages.Add(Make.Image(Make.Ui(row, "Exporters"), "Flag"));
                r.importerImages.Add(Make.Image(Make.Ui(row, "Importers"), "Flag"));
                r.offerImage = Make.Image(row, "Offered", Content.Sprite("offer"));
                r.demandImage = Make.Image(row, "Demanded", Content.Sprite("demand"));
                // The chained assignment sets demandImage.enabled to false and then gives
                // offerImage.enabled the same value, so both signs start hidden.
                r.offerImage.enabled = r.demandImage.enabled = false;
            });
            // These buttons are added outside the setup lambda, after ui exists, because their
            // persistent listeners target its SwitchOffers and SwitchDemands methods.
            UnityEventTools.AddVoidPersistentListener(Make.Button(row, "Offer", "Offer").onClick, ui.SwitchOffers);
            UnityEventTools.AddVoidPersistentListener(Make.Button(row, "Demand", "Demand").onClick, ui.SwitchDemands);
            // Unlike the trade offers view, referenceUI here takes the row GameObject.
            Book_ResourceTraderFactionsView view = Make.Component<Book_ResourceTraderFactionsView>(page, v => v.referenceUI = row);
            // The toggles are created only after the view exists, because their handlers are the
            // view's own EnableAutoExports and EnableAutoImports methods.
            view.automateExportsToggle = Make.Toggle(page, "Automatic exports", "Automatic exports", view.EnableAutoExports);
            view.automateImportsToggle = Make.Toggle(page, "Automatic imports", "Automatic imports", view.EnableAutoImports);
        }

        [Part(74)]
        static void GameDiplomacyWindow()
        {
            GameObject window = Window("Diplomacy");
            GameObject row = Make.Ui(window, "Nation");
            DiplomacyUI ui = Make.Component<DiplomacyUI>(row, d =>
            {
                d.factionImage = Make.Image(row, "Flag");
                d.EmbassyCheckImage = Make.Image(row, "Embassy", Content.Sprite("embassy"));
                d.EmbassyCrossImage = Make.Image(row, "No embassy", Content.Sprite("no embassy"));
                // Four diplomatic toggles are created in this order. Group looks up each sprite by
                // the label in lower case, so "Defensive pact" needs a sprite named "defensive
                // pact".
                d.diplomaticGroup = Group(row, "Diplomatic", "At war", "At peace", "Defensive pact", "Alliance");
                d.ActiveDiplomaticRelationImage = Make.Image(row, "Current relation", Content.Sprite("current relation"));
                d.TradeConsulateCheckImage = Make.Image(row, "Trade consulate", Content.Sprite("trade consulate"));
                d.TradeConsulateCrossImage = Make.Image(row, "No trade consulate", Content.Sprite("no trade consulate"));
                // Five trade-policy toggles are named and sprited the same way.
                d.tradeGroup = Group(row, "Trade", "Boycott", "Heavily regulated", "Regulated", "Unregulated", "Subsidized");
                d.OpponentTradePolicyImage = Make.Image(row, "Their trade policy");
            });
            // The row's DiplomacyUI component, not the row object, goes into the window's
            // referenceUIitem field, which is set by name.
            DiplomacyWindow diplomacy = Make.Component<DiplomacyWindow>(window, w => Serialized.Set(w, "referenceUIitem", ui));
            // The Close button and the HUD's Diplomacy button are both wired to the same
            // ShowHideWindow method.
            UnityEventTools.AddVoidPersistentListener(Make.Button(window, "Close", "Close").onClick, diplomacy.ShowHideWindow);
            HudButton("Diplomacy", "Diplomacy", diplomacy.ShowHideWindow);
        }

        /// <summary>A toggle group whose toggles (in this order) may all be off; each toggle's image is named for what it sets.</summary>
        static ToggleGroup Group(GameObject parent, string name, params string[] toggles)
        {
            GameObject go = Make.Ui(parent, name);
            // With allowSwitchOff set, every toggle of the group may be off at the same time.
            ToggleGroup group = Make.Component<ToggleGroup>(go, g => g.allowSwitchOff = true);
            foreach (string label in toggles)
            {
                // The label names the toggle object, but its text is left empty, so the sprite
                // alone shows what the toggle stands for.
                Toggle toggle = Make.Toggle(go, label, "");
                // GetComponent<Image> reads an Image on the toggle's own object; without one it
                // returns null and setting the sprite throws. For example, the label "At peace"
                // gives the sprite name "at peace".
                toggle.GetComponent<Image>().sprite = Content.Sprite(label.ToLowerInvariant());
                // Toggles join the group in the order of the caller's arguments.
                toggle.group = group;
            }
            // The ToggleGroup component is returned; callers store it as diplomaticGroup or
            // tradeGroup.
            return group;
        }
    }
}
