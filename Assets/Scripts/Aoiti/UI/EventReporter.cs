/*
 * Routes game news to a persistent journal, an on-screen log and sounds, and draws short-lived
 * world-space floaters. ReportMessage stamps an EventLog with the game date, stores it in
 * GameManager.main.events and raises onNewEvent, then shows the line and plays a sound only for
 * factions that should hear of it. At the local player's turn start, pending diplomatic proposals
 * are listed as sliding entries, and Update retires entries whose proposal has been answered.
 * Static helpers reach the scene through main, set in Awake, so they need a live instance.
 */
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    /// <summary>
    /// Scene component reached through the static main; the static reporting and floater methods
    /// use its prefabs, pools and audio.
    /// </summary>
    public class EventReporter : MonoBehaviour
    {
        /// <summary>
        /// One journal record of an event, stored in GameManager.main.events. It keeps separate
        /// wording for the acting and the target side so each can be told its own view.
        /// </summary>
        [Serializable]
        public class EventLog
        {
            public string newsTitle;
            /// <summary>
            /// Game date at the moment the record was built, not when the event took place if it
            /// was logged later.
            /// </summary>
            public GameManager.Date date;
            public Color color;
            public string actingMessage;
            public Faction[] actingFactions;
            public string targetMessage;
            public Faction[] targetFactions;
            public string eventSpriteName;

            /// <summary>
            /// Reads GameManager.main.date, so a GameManager must exist before any record is built.
            /// A null title or sprite name is stored as an empty string, so readers can test with
            /// string.IsNullOrEmpty without null checks.
            /// </summary>
            public EventLog(Color color, string actingMessage, Faction[] actingFactions, string targetMessage = null, Faction[] targetFactions = null, string newsTitle = null, string eventSpriteName = null)
            {
                this.color = color;
                this.actingMessage = actingMessage;
                this.actingFactions = actingFactions;
                this.targetMessage = targetMessage;
                this.targetFactions = targetFactions;
                this.date = GameManager.main.date;
                this.newsTitle = newsTitle ?? "";
                this.eventSpriteName = eventSpriteName ?? "";
            }
        }
        /// <summary>
        /// Starts as an empty lambda, so ReportMessage can invoke it without a null check while no
        /// listener is attached.
        /// </summary>
        public static Action<EventLog> onNewEvent = (x) => { };

        [SerializeField] private GameObject
            EventReportPrefab;

        [SerializeField]
        private VerticalLayoutGroup
            layoutGroup;

        /// <summary>
        /// Maps each pending proposal shown on screen to its report entry. It stays null until
        /// ClearEventReports first runs, which Update allows for.
        /// </summary>
        private Dictionary<IProposal, EventReportController> activeProposals;

        /// <summary>
        /// Image shown in the dialog that opens when a proposal entry is clicked.
        /// </summary>
        public Texture DiplomaticProposalImage;

        /// <summary>
        /// Sounds grouped by key; PlayReportSound picks one at random for the audioTag given.
        /// </summary>
        [SerializeField] AudioClipCollection reportSounds;
        [SerializeField] AudioSource audioSource;

        /// <summary>
        /// Pools of reusable floater objects, built in Start from the UIManager prefabs with 5
        /// texts and 2 sprites as the size argument.
        /// </summary>
        private goPool<TextMeshPro> floaterTextPool;
        private goPool<SpriteRenderer> floaterSpritePool;



        /// <summary>
        /// Set in Awake; every static helper here that reads it returns early or fails if no
        /// instance is alive.
        /// </summary>
        public static EventReporter main { get; private set;}
        /// <param name="war">war news: logged under the title "War" with the war icon unless a title and icon are given</param>
        /// <param name="isPublic">every faction hears of it, not only those involved</param>
        /// <param name="sendToEnemy">the factions at war with an acting faction hear of it too</param>
        /// <param name="because">the reason, added to the message</param>
        /// <param name="audioTag">the key of the sound played when the message reaches the local player</param>
        /// <param name="bringUI">whether the message is shown in the event log on screen, not only kept in the journal</param>
        public static void ReportMessage (Color color, Faction[] actingFactions, string actingMessage, string targetMessage, Faction[] targetFactions, bool clear = false, bool useSmartString = true, string newsTitle = "", string eventSprite = "", bool logIt = true, bool war = false, bool isPublic = false, bool sendToEnemy = false, string because = "", string audioTag = "", bool bringUI = true)
        {
            // The reason is appended in parentheses to both wordings, e.g. "Rome declares war"
            // with because "border raid" becomes "Rome declares war (border raid)". A null target
            // message stays null, so the target side still gets no line of its own.
            if (!string.IsNullOrEmpty(because))
            {
                actingMessage = $"{actingMessage} ({because})";
                targetMessage = targetMessage == null ? null : $"{targetMessage} ({because})";
            }
            // A title or icon given by the caller takes precedence; "War" and "war" fill in only
            // empty values.
            if (war)
            {
                newsTitle = string.IsNullOrEmpty(newsTitle) ? "War" : newsTitle;
                eventSprite = string.IsNullOrEmpty(eventSprite) ? "war" : eventSprite;
            }
            // The journal entry is written before the audience check, so events that the local
            // player never sees are still recorded and announced to onNewEvent listeners.
            if(logIt)
            {
                EventLog newEvLog = new EventLog(color, actingMessage, actingFactions, targetMessage, targetFactions, newsTitle, eventSprite);
                GameManager.main.events.Add(newEvLog);
                onNewEvent(newEvLog);
            }

            // Chooses which wording the local player sees: acting factions get the acting message
            // first, then target factions the target message, then outsiders the acting message if
            // allowed.
            var localPlayer = GameManager.main.localPlayer;
            string shownMessage = null;
            if (actingFactions.Contains(localPlayer))
            {
                shownMessage = actingMessage;
            }
            else if (targetFactions != null && targetFactions.Contains(localPlayer))
            {
                // Can be null when no target message was given, which ends the method below with
                // nothing shown.
                shownMessage = targetMessage;
            }
            else if (isPublic || sendToEnemy && localPlayer != null && actingFactions.Any(x => x != null && x != localPlayer && localPlayer.relations[x]?.diplomatic == DiplomaticRelation.AtWar))
            {
                shownMessage = actingMessage;
            }
            // Nothing is shown or played when no branch chose a message.
            if (shownMessage == null)
            {
                return;
            }
            // With bringUI false the message reaches the player only through its sound, if any.
            if (bringUI)
            {
                EventReporterText.AddLineWithSlideAnimation(shownMessage, color, useSmartString, clear);
            }
            PlayReportSound(audioTag);
        }
        /// <summary>
        /// Wraps each faction in a one-element array and forwards to the array form, keeping both
        /// wordings.
        /// </summary>
        public static void ReportMessage(Color color, Faction actingFaction, string actingMessage, string targetMessage, Faction targetFaction, bool clear = false, bool useSmartString = true, string newsTitle = "", string eventSprite = "", bool logIt = true, bool war = false, bool isPublic = false, bool sendToEnemy = false, string because = "", string audioTag = "", bool bringUI = true)
        {
            ReportMessage(color, new Faction[] { actingFaction }, actingMessage, targetMessage, new Faction[] { targetFaction }, clear, useSmartString, newsTitle, eventSprite, logIt, war, isPublic, sendToEnemy, because, audioTag, bringUI);
        }
        /// <summary>
        /// Both factions become acting factions sharing one message, forwarded to the array
        /// overload with no target wording, so either side sees the same text.
        /// </summary>
        public static void ReportMessage(Color color, Faction actingFaction, Faction targetFaction, string message, bool clear = false, bool useSmartString = true, string newsTitle = "", string eventSprite = "", bool logIt = true, bool war = false, bool isPublic = false, bool sendToEnemy = false, string because = "", string audioTag = "", bool bringUI = true)
        {
            ReportMessage(color, new Faction[] { actingFaction, targetFaction }, message, clear, useSmartString, newsTitle, eventSprite, logIt, war, isPublic, sendToEnemy, because, audioTag, bringUI);
        }
        /// <summary>
        /// Single-faction form with no target side; only the acting side and, if flagged, public or
        /// enemy audiences hear of it.
        /// </summary>
        public static void ReportMessage(Color color, Faction actingFaction, string actingMessage, bool clear = false, bool useSmartString = true, string newsTitle = "", string eventSprite = "", bool logIt = true, bool war = false, bool isPublic = false, bool sendToEnemy = false, string because = "", string audioTag = "", bool bringUI = true)
        {
            ReportMessage(color, new Faction[] { actingFaction }, actingMessage, null, null, clear, useSmartString, newsTitle, eventSprite, logIt, war, isPublic, sendToEnemy, because, audioTag, bringUI);
        }
        /// <summary>
        /// Forwards with null target message and factions, so the target branch of the audience
        /// check never matches.
        /// </summary>
        public static void ReportMessage(Color color, Faction[] actingFactions, string actingMessage, bool clear = false, bool useSmartString = true, string newsTitle = "", string eventSprite = "", bool logIt = true, bool war = false, bool isPublic = false, bool sendToEnemy = false, string because = "", string audioTag = "", bool bringUI = true)
        {
            ReportMessage(color, actingFactions, actingMessage, null, null, clear, useSmartString, newsTitle, eventSprite, logIt, war, isPublic, sendToEnemy, because, audioTag, bringUI);
        }

        /// <summary>
        /// Plays a random clip of the report sounds kept under the key.
        /// </summary>
        static void PlayReportSound(string audioTag)
        {
            // Missing tag, instance, sound set or audio source all make the call silent rather
            // than an error.
            if (string.IsNullOrEmpty(audioTag) || main == null || main.reportSounds == null || main.audioSource == null)
            {
                return;
            }
            // Checking the key first avoids indexing the collection with a tag it does not hold.
            if (main.reportSounds.GetKeys().Contains(audioTag))
            {
                var clip = main.reportSounds[audioTag].GetRandomItem();
                // Entries without a clip are skipped, so a random pick may play nothing.
                if (clip.clip != null)
                {
                    main.audioSource.PlayOneShot(clip.clip, clip.volumeMultiplier);
                }
            }
        }


        /// <summary>
        /// Shows the line to the local player whatever the factions involved, with no journal
        /// record.
        /// </summary>
        [Obsolete]
        public static void ReportMessageOBSOLETE (Color color, string message, bool clear = false, bool useSmartString = true)
        {
            EventReporterText.AddLineWithSlideAnimation(message, color, useSmartString, clear);
        }

        /// <summary>
        /// Shows the line only when the local player is the subject or object faction; nothing is
        /// logged.
        /// </summary>
        [Obsolete]
        public static void ReportMessageOBSOLETE(Color color, string message, Faction subject, string subjectMessage = null, bool clear = false, bool useSmartString = true, Faction _object = null, string objectMessage = null)
        {
            if (subject == GameManager.main.localPlayer || _object == GameManager.main.localPlayer)
            {
                EventReporterText.AddLineWithSlideAnimation(message, color, useSmartString, clear);
            }
        }

        [Obsolete]
        public static void ReportMessageOBSOLETE(Color color, string message, IEnumerable<Recruit> subjects, string subjectMessage = null, bool clear = false, bool useSmartString = true, IEnumerable<Recruit> objects = null, string objectMessage = null)
        {
            // True when any subject or object recruit belongs to the local player.
            bool concernsLocalPlayer = (subjects != null && subjects.Any(x => x.faction == GameManager.main.localPlayer))
                || (objects != null && objects.Any(x => x.faction == GameManager.main.localPlayer));
            if (!concernsLocalPlayer) return;

            EventReporterText.AddLineWithSlideAnimation(message, color, useSmartString, clear);
            // Personal history falls back to the shared message when a side-specific one is
            // absent.
            LogPersonalHistory(subjects, subjectMessage ?? message, objects, objectMessage ?? message);
        }

        [Obsolete]
        public static void ReportMessageOBSOLETE(Color color, string message, Recruit subject, string subjectMessage = null, bool clear = false, bool useSmartString = true, IEnumerable<Recruit> objects = null, string objectMessage = null)
        {
            bool concernsLocalPlayer = (subject != null && subject.faction == GameManager.main.localPlayer)
                || (objects != null && objects.Any(x => x.faction == GameManager.main.localPlayer));
            if (!concernsLocalPlayer) return;

            EventReporterText.AddLineWithSlideAnimation(message, color, useSmartString, clear);
            // Same fallback as the collection form: each side gets its own message or the shared
            // one.
            LogPersonalHistory(subject, subjectMessage ?? message, objects, objectMessage ?? message);
        }

        /// <summary>
        /// Appends "date-message" plus a newline to each recruit's personal history, using the
        /// date's string form; either collection may be null and is then skipped.
        /// </summary>
        public static void LogPersonalHistory(IEnumerable<Recruit> subjects, string subjectMessage, IEnumerable<Recruit> objects, string objectMessage)
        {
            if (subjects != null)
            {
                foreach (Recruit subject in subjects)
                {
                    subject.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, subjectMessage));
                }
            }
            if (objects != null)
            {
                foreach (Recruit obj in objects)
                {
                    obj.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, objectMessage));
                }
            }
        }

        /// <summary>
        /// Single-subject form; a null subject is skipped, and objects are handled as in the
        /// collection form.
        /// </summary>
        public static void LogPersonalHistory(Recruit subject, string subjectMessage, IEnumerable<Recruit> objects, string objectMessage)
        {
            if (subject != null)
            {
                subject.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, subjectMessage));
            }
            if (objects != null)
            {
                foreach (Recruit obj in objects)
                {
                    obj.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, objectMessage));
                }
            }
        }

        /// <summary>
        /// No null check, so the caller must pass a live recruit.
        /// </summary>
        public static void LogPersonalHistory(Recruit subject, string subjectMessage)
        {
            subject.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, subjectMessage));
        }

        public static void LogPersonalHistory(IEnumerable<Recruit> subjects, string subjectMessage)
        {
            if (subjects != null)
            {
                foreach (Recruit subject in subjects)
                {
                    // Unity's bool conversion skips null and destroyed recruits alike.
                    if (subject)
                    {
                        subject.personalHistory.Add(string.Format("{0}-{1}\n", GameManager.main.date, subjectMessage));
                    }
                }
            }
        }
       
        private void Awake()
        {
            // A second reporter destroys the earlier component and takes over main, so the newest
            // instance always wins.
            if(main != null && main != this) Destroy(main);
            main = this;
        }
        void Start()
        {
            // Built in Start rather than Awake, after UIManager.main can be expected to be set;
            // floaters requested before this point would find no pool.
            floaterTextPool = new goPool<TextMeshPro>(UIManager.main.FloatingPrefabText.gameObject, 5);
            floaterSpritePool = new goPool<SpriteRenderer>(UIManager.main.FloatingPrefabSprite.gameObject, 2);

            layoutGroup = GetComponentInChildren<VerticalLayoutGroup>();
            // Proposal entries are rebuilt at each turn start and dialogs closed at each turn end;
            // the journal is cleared when a load begins and once here at startup.
            GameManager.main.OnGameTurnBegin += EnableReportsForActiveLocalFaction;
            GameManager.main.OnGameTurnEnd += CloseAllDialogs;
            SaveNLoadTest.onLoadGameBegin += ClearEventLogs;
            ClearEventLogs();
         

            
        }
        /// <summary>
        /// Stops any tweens on this object so none keep running while it is inactive.
        /// </summary>
        private void OnDisable()
        {
            if (LeanTween.isTweening(gameObject))
            {
                LeanTween.cancel(gameObject);
            }
        }
        /// <summary>
        /// Unsubscribes the same handlers Start added, so the GameManager and loader events hold no
        /// reference to a destroyed reporter.
        /// </summary>
        private void OnDestroy()
        {
            SaveNLoadTest.onLoadGameBegin -= ClearEventLogs;
            GameManager.main.OnGameTurnBegin -= EnableReportsForActiveLocalFaction;
            GameManager.main.OnGameTurnEnd -= CloseAllDialogs;
        }

        /// <summary>
        /// Empties the shared journal; called before a saved game's events are loaded back.
        /// </summary>
        private void ClearEventLogs()
        {
            GameManager.main.events.Clear();
        }

        /// <summary>
        /// Closes every open dialog window in the scene, found by type search each call.
        /// </summary>
        public void CloseAllDialogs()
        {
            FindObjectsOfType<DialogWindowController>().ToList().ForEach(x => x.Close());
        }

        /// <summary>
        /// Only the local player's turn refreshes the proposal list, so another faction's turn
        /// never shows its proposals on this screen.
        /// </summary>
        public void EnableReportsForActiveLocalFaction()
        {
            if (GameManager.main.activePlayer == GameManager.main.localPlayer)
            {
                EnableReportsForFaction(GameManager.main.activePlayer);
            }
        }
        /// <summary>
        /// Drops entries whose proposal has been accepted, refused or otherwise removed from the
        /// recipient's awaiting list for the proposer.
        /// </summary>
        public void Update()
        {
            if(activeProposals != null)
            {
                // Removals are collected first, because changing a dictionary while enumerating
                // its keys throws.
                List<DiplomaticProposal> toRemove = new List<DiplomaticProposal>();
                foreach (DiplomaticProposal item in activeProposals.Keys)
                {
                    if(!item.to.relations[item.from].awaitingProposals.Contains(item)) toRemove.Add(item);
                }

                foreach (DiplomaticProposal item in toRemove)
                {
                    // Plays the collapse animation before the entry's GameObject is destroyed; the
                    // dictionary key goes at once.
                    Remove(activeProposals[item].gameObject);
                    activeProposals.Remove(item);
                }
            }           
        }


        /// <summary>
        /// Flattens the awaiting proposals of every relation the faction holds into one sequence.
        /// </summary>
        private IEnumerable<IProposal> GetAllProposals(Faction faction)
        {
            return faction.relations.SelectMany(x => x.Value.awaitingProposals);
        }
        /// <summary>
        /// Destroy is deferred to the end of the frame, so childCount stays the same during this
        /// loop and indexing by i reaches every child. The proposal map is replaced, so old
        /// controllers are forgotten.
        /// </summary>
        private void ClearEventReports()
        {
            for (int i = 0; i < layoutGroup.transform.childCount; i++)
            {
                Destroy(layoutGroup.transform.GetChild(i).gameObject);
            }
            activeProposals = new Dictionary<IProposal, EventReportController>();
        }
        /// <summary>
        /// Rebuilds the list from scratch: one entry per awaiting proposal, each sliding in from
        /// the left.
        /// </summary>
        public void EnableReportsForFaction(Faction faction)
        {
            ClearEventReports();
            float delay= 0f;
            foreach (DiplomaticProposal dp in GetAllProposals(faction))
            {

                GameObject go = Instantiate(EventReportPrefab, layoutGroup.transform);
                var controller = go.GetComponent<EventReportController>();
                // C# gives each foreach iteration its own dp, so every button and its Accept and
                // Refuse handlers act on their own proposal.
                controller.button.onClick.AddListener(() => 
                {
                    CloseAllDialogs();
                    DialogWindowManager.main.NewWindow(
                        DialogWindowManager.main.TitledWindowPrefab,
                        new Dictionary<string, UnityEngine.Events.UnityAction>() { { "Accept", () => { dp.Accept(); } }, { "Refuse", () => { dp.Refuse(); } } },
                        "diplomatic proposal",
                        dp.from.naming.noun + " proposes to mutually change diplomatic state to " + dp.newRelation,
                        DiplomaticProposalImage
                        );
                } 
                );
                // Remembers the resting x, moves the entry one width to the left off its place,
                // then tweens it back over 0.3 s.
                float curX = controller.baseTransform.localPosition.x;
                controller.baseTransform.LeanSetLocalPosX(-controller.baseTransform.rect.width);
                controller.baseTransform.LeanMoveLocalX(curX, 0.3f).setDelay(delay).setEaseOutCubic();
                // Staggers the entries: the first starts at once, the second after 0.05 s, the
                // third after 0.1 s, and so on.
                delay += .05f;
                activeProposals[dp] = controller;
            }
        }
        

        /// <summary>
        /// Hides the entry's first child at once, shrinks its height to zero over half a second
        /// while refreshing the vertical layout each frame so the entries below slide up, then
        /// destroys it.
        /// </summary>
        public void Remove(GameObject go)
        {
            go.transform.GetChild(0).gameObject.SetActive(false);
            RectTransform rt = go.transform as RectTransform;
            LeanTween.value(go, rt.sizeDelta.y, 0, .5f).setEaseInOutCubic().setOnUpdate((float y) => { rt.sizeDelta = new Vector2(rt.sizeDelta.x, y); layoutGroup.SetLayoutVertical(); }).setOnComplete(() => Destroy(go));
        }

        /// <summary>
        /// Converts the grid cell to a world position and forwards; flipping is left at its
        /// defaults.
        /// </summary>
        public static async void FloatingSprite(Sprite sprite, Vector3Int cell, Color? color = null, Vector3? direction = null, MinMax? randomizeDirection = null, int delay = 0, MinMaxInt? randomDelayMinMax_ms = null, float duration = 1.8f, MinMax? randomDuration = null, Vector3? offset = null, int layer = 5, float speed = 1f, float endScale = 1f, int zigzagCount = 0)
        {
            FloatingSprite(sprite, Map.main.CellToWorld(cell), color, direction, randomizeDirection, delay, randomDelayMinMax_ms, duration, randomDuration, offset, layer: layer, speed: speed, endScale: endScale, zigzagCount: zigzagCount);
        }

        public static async void FloatingSprite(Sprite sprite, Vector3 position, Color? color = null, Vector3? direction = null, MinMax? randomizeDirection = null, int delay = 0, MinMaxInt? randomDelayMinMax_ms = null, float duration = 1.8f, MinMax? randomDuration = null, Vector3? offset = null, bool flipX = false, bool flipY = false, int layer = 5, float speed = 1f, float endScale = 1f, int zigzagCount = 0)
        {
            // Unity's integer Random.Range excludes max, so a range of 0 to 300 gives a wait of 0
            // to 299 ms.
            int _delay = randomDelayMinMax_ms.HasValue ? UnityEngine.Random.Range(randomDelayMinMax_ms.Value.min, randomDelayMinMax_ms.Value.max) : delay;
            if (_delay > 0)
            {
                await Task.Delay(_delay);
            }
            // The reporter may have been destroyed during the wait, e.g. by a scene change, so the
            // method stops without drawing.
            if (main == null) return;
            // Without a direction the sprite stays in place. With one, randomizeDirection scales
            // its length, e.g. direction up with range 0.5 to 1.5 travels between half and one and
            // a half units, before speed multiplies it again.
            Vector3 _dir = direction.HasValue ? direction.Value * (randomizeDirection.HasValue ? UnityEngine.Random.Range(randomizeDirection.Value.min, randomizeDirection.Value.max) : 1f) : Vector3.zero;
            _dir *= speed;
            // Perpendicular to the travel direction and 0.2 units long; a zero direction
            // normalizes to zero, so no sideways motion.
            Vector3 _side = new Vector3(-_dir.y, _dir.x, 0).normalized * 0.2f;
            float _duration = randomDuration.HasValue ? UnityEngine.Random.Range(randomDuration.Value.min, randomDuration.Value.max) : duration;
            // Without an offset the floater starts one unit above the given position.
            Vector3 _offset = offset.HasValue ? offset.Value : Vector3.up;


            SpriteRenderer newSprt = main.floaterSpritePool.Get();
            Vector3 curPos = position + _offset;
            newSprt.transform.position = curPos;
            newSprt.gameObject.layer = layer;
            // Pooled objects come back inactive, so it is reactivated after layer and position are
            // set.
            newSprt.gameObject.SetActive(true);

            newSprt.sprite = sprite;
            newSprt.flipX = flipX;
            newSprt.flipY = flipY;
            if (color.HasValue) newSprt.color = color.Value;



            // Drives progress v from 0 to 1 over the duration; each frame sets position, scale and
            // alpha from v.
            LeanTween.value(newSprt.gameObject, 0f, 1f, _duration).setOnUpdate((v) =>
            {
                if (newSprt == null || newSprt.transform == null) return;
                // Casting through Vector2 sets z to 0. The sine term makes zigzagCount full
                // side-to-side swings over the flight; with 0 the sine is always 0 and the path is
                // straight.
                newSprt.transform.position = (Vector3)Vector2.Lerp(curPos, curPos + _dir, v) + _side * Mathf.Sin(v * zigzagCount * 2 * Mathf.PI);
                newSprt.transform.localScale = Vector3.one * Mathf.Lerp(1f, endScale, v);
                // Alpha fades linearly from 1 to 0 while the tint's colour channels are kept.
                newSprt.color = new Color(newSprt.color.r, newSprt.color.g, newSprt.color.b, (1 - v));
            }
            ).setOnComplete(() =>
            {
                // Guards against the object having been destroyed during the tween. The scale is
                // reset so the next user of the pooled sprite starts at normal size.
                if (newSprt == null || newSprt.transform == null) return;
                newSprt.transform.localScale = Vector3.one;
                main.floaterSpritePool.Release(newSprt);
                newSprt.gameObject.SetActive(false);
            }
            );

        }

        public static async void FloatingText(string message, Vector3Int cell, int NormalFontSize = 3, Color color = new Color(), Vector3? direction = null, MinMax? randomizeDirection = null, int delay = 0, MinMaxInt? randomDelayMinMax_ms = null, float duration = 1.8f, MinMax? randomDuration = null, Vector3? offset = null)
        {
            // Converts the grid cell to a world position and forwards to the position overload.
            FloatingText(message, Map.main.CellToWorld(cell), NormalFontSize, color, direction, randomizeDirection, delay, randomDelayMinMax_ms, duration, randomDuration, offset);
        }

        public static async void FloatingText(string message, Recruit rec, int NormalFontSize = 3, Color color = new Color(), Vector3? direction = null, MinMax? randomizeDirection = null, int delay = 0, MinMaxInt? randomDelayMinMax_ms = null, float duration = 1.8f, MinMax? randomDuration = null, Vector3? offset = null)
        {
            // Starts from the recruit's current transform position; later movement of the recruit
            // is not followed.
            FloatingText(message, rec.transform.position, NormalFontSize, color, direction, randomizeDirection, delay, randomDelayMinMax_ms, duration, randomDuration, offset);
        }

        public static async void FloatingText(string message, Vector3 position, int NormalFontSize = 3, Color color = new Color(), Vector3? direction = null, MinMax? randomizeDirectionBy = null, int delay = 0, MinMaxInt? randomDelayMinMax_ms = null, float duration = 1.8f, MinMax? randomDuration = null, Vector3? offset = null)
        {
            // Same delay rule as the sprite floater: a random range replaces the fixed delay when
            // given.
            int _delay = randomDelayMinMax_ms.HasValue ? UnityEngine.Random.Range(randomDelayMinMax_ms.Value.min, randomDelayMinMax_ms.Value.max) : delay;
            if (_delay > 0)
            {
                await Task.Delay(_delay);
            }
            if (main == null) return;
            Vector3 _dir = direction.HasValue ? direction.Value * (randomizeDirectionBy.HasValue ? UnityEngine.Random.Range(randomizeDirectionBy.Value.min, randomizeDirectionBy.Value.max) : 1f) : Vector3.zero;
            float _duration = randomDuration.HasValue ? UnityEngine.Random.Range(randomDuration.Value.min, randomDuration.Value.max) : duration;
            Vector3 _offset = offset.HasValue ? offset.Value : Vector3.up;


            TextMeshPro newTxt = main.floaterTextPool.Get();
            // The pool may hand back null, in which case no text is shown.
            if (newTxt == null) return;
            Vector3 curPos = position + _offset;
            newTxt.transform.position = curPos;
            newTxt.gameObject.SetActive(true);
            newTxt.text = message;
            newTxt.color = color;
            // Scaled by the canvas scale factor so floaters grow and shrink with the UI scale.
            newTxt.fontSize = NormalFontSize * UIManager.main.canvas.scaleFactor;



            // Unlike the sprite version, progress is eased out cubic, so the text moves and fades
            // quickly at first and then slows.
            LeanTween.value(newTxt.gameObject, 0f, 1f, _duration).setEaseOutCubic().setOnUpdate((v) =>
            {
                if (newTxt == null || newTxt.transform == null) return;
                // Position is interpolated in 2D, so z becomes 0 as well.
                newTxt.transform.position = Vector2.Lerp(curPos, curPos + _dir, v);
                newTxt.alpha = (1 - v);
            }
            ).setOnComplete(() =>
            {
                // Returns the text to the pool and deactivates it, unless it was destroyed during
                // the tween.
                if (newTxt == null || newTxt.transform == null) return;
                main.floaterTextPool.Release(newTxt);
                newTxt.gameObject.SetActive(false);
            }
            );
        }

        /// <summary>
        /// Uses one shared text object, not a pooled one: it is shown with the message at the cell
        /// plus an optional offset, and hidden again after the duration.
        /// </summary>
        public static void PersistantFloatingText(string message, Vector3Int cell, float duration = 1f, Vector3? offset = null)
        {
            UIManager.main.PersistentFloatingPrefabText.gameObject.SetActive(true);
            UIManager.main.PersistentFloatingPrefabText.text = message;
            UIManager.main.PersistentFloatingPrefabText.transform.position = Map.main.CellToWorld(cell) + (offset.HasValue ? offset.Value : Vector3.zero);
            UIManager.main.PersistentFloatingPrefabText.gameObject.LeanDelayedCall(duration, _ => UIManager.main.PersistentFloatingPrefabText.gameObject.SetActive(false));            
        }

        /// <summary>
        /// Hides the shared text at once, ahead of any pending delayed hide.
        /// </summary>
        public static void HidePersistantFloatingText()
        {
            UIManager.main.PersistentFloatingPrefabText.gameObject.SetActive(false);
        }
    }
}
