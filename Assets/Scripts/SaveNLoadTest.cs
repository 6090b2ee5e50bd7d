/*
 * Captures the running game world (game manager, camera position, tilemaps, factions, parties with
 * their regiments and recruits, towns with their recruits, ships and campaign objectives managers)
 * into a SerializableSession, writes it as line-based text inside a zip archive, and rebuilds the
 * world from such a file. Each entity record holds its instance ID at save time, its parent's
 * instance ID, its local transform and the JsonUtility JSON of its component. On save, instance
 * IDs of registered assets become stable asset IDs. On load, every record is first instantiated
 * from a prefab to fill instanceRemap, and only then is each component overwritten from its JSON
 * with old IDs rewritten to the new ones. The MonoBehaviour's inspector buttons drive these steps,
 * and the session must be filled by SaveToSesssion or ReadFromFile before LoadFromSession or
 * WriteToFile use it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;
using System.Text.RegularExpressions;
using Aoiti.Extensions;
using EasyButtons;
using UnityEngine.UI;
using Aoiti.UI;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Factions;
using Aoiti.Behaviours.AIBehaviours;
using Aoiti.Pathfinding;
using Aoiti.Localization;
using Aoiti.Tools;
using InfallibleCode.StatusEffects;
using System.Threading.Tasks;
using Aoiti.Quests;
using TMPro;
using Aoiti.Tools.Pooling;
using Aoiti.Effects;
using UnityEngine.SceneManagement;
using static ReferenceCollection;
using UnityEngine.Events;
using Aoiti.MapDrawing;
using Aoiti.VisualWidgets;
using Aoiti.BuildingsSystem;
using Aoiti.Steam;
using Aoiti.Tutorials;

public class SaveNLoadTest : MonoBehaviour
{
    /// <summary>
    /// Both static callbacks start as no-op delegates, so they can be invoked or combined with +=
    /// without a null check.
    /// </summary>
    public static UnityAction onLoadGameBegin = new UnityAction(() => { });
    public static UnityAction<string> onLoadGameEnd = new UnityAction<string>((string filepath) =>
    {
    });

    /// <summary>
    /// Default target for WriteToFile and ReadFromFile. SetSaveFilename overwrites it.
    /// </summary>
    public string filepath = @"C:\Users\devuser\UnityProjects\TurnbasedStrategyTutorials\ImperialAmbitions\Assets\Parties\Scripts\Tests\savefile.json";
    public const bool USE_SAVE_SALVAGING_METHODS = true;

    /// <summary>
    /// Every button below acts on this one session. SaveToSesssion replaces it with a fresh
    /// capture, and ReadFromFile refills it in place.
    /// </summary>
    public SerializableSession session;

    public void SetSaveFilename(string name)
    {
        // For a name of "slot1" this gives persistentDataPath followed by \Saves\slot1.sav.
        // SaveToFile creates the Saves folder if it is missing.
        filepath = Application.persistentDataPath + "\\Saves\\" + name + ".sav";
    }

    [Button]
    public void SaveToSesssion()
    {
        // Passing true makes the constructor capture the current world, but only when
        // GameManager.main exists; otherwise the session stays empty.
        session = new SerializableSession(true);
    }

    [Button]
    public void LoadFromSession()
    {
        // LoadSession is asynchronous and is not awaited here. This call returns at the first
        // yield, and the rest of the rebuild runs on later updates.
        session.LoadSession();
    }

    [Button]
    public void WriteToFile()
    {
        // SaveToFile contains no await, so the whole write completes before this call returns. Its
        // success flag is discarded here.
        session.SaveToFile(filepath);
    }

    [Button]
    public void ReadFromFile()
    {
        // Only parses the file into the session's lists; the scene is not touched until
        // LoadFromSession runs.
        session.LoadFromFile(filepath);
    }


    [Button]
    public void OnGameStep()
    {
        // Manual hooks for stepping the game systems from the inspector while testing saves.
        GameManager.main.OnGameStep.Invoke();
    }

    [Button]
    public void UpdateMapView()
    {
        Map.main.UpdateMapView(GameManager.main.localPlayer.perceptedMap);
    }

    [Button]
    public void UpdateMap()
    {
        Map.main.UpdateMap(true);
    }

    [Button]
    public void RunEmptyTurnCycle()
    {
        TestMoveArmy.RunMapCalculations();
    }

    [Serializable]
    public class SerializableSession
    {
        /// <summary>
        /// Used for all parsing in FromString, so numbers are read with '.' as the decimal
        /// separator whatever the machine's locale is.
        /// </summary>
        static CultureInfo FormatCulture = new CultureInfo("en-US"); // ensure deterministic formatting
        /// <summary>
        /// Matches JsonUtility's object-reference form, for example {"instanceID":-1234}, including
        /// negative IDs. Group 1 is the number.
        /// </summary>
        private static readonly Regex kInstanceIdToken = new Regex("\\{\"instanceID\":(-?\\d+)\\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches {"assetID":X} where X is a run of digits and hyphens followed by two more
        /// hyphen-separated digit runs. The text that AssetID.ToString produces must fit this
        /// pattern, or loading will not find it.
        /// </summary>
        private static readonly Regex kAssetIdToken = new Regex("\\{\"assetID\":([-\\d]+-\\d+-\\d+)\\}", RegexOptions.Compiled);

        /// <summary>
        /// GameVersion and Platform are filled from the header line on read. On write, the header
        /// is taken from Application directly, not from these fields.
        /// </summary>
        public string GameVersion;
        public string Platform;

        /// <summary>
        /// JSON of a Vector3 written by JsonUtility in SaveSession and read back the same way in
        /// LoadSession.
        /// </summary>
        public string serializedCameraPosition;

        public EntitySerialization serializedGameManager;
        public List<TilemapSerialization> tilemapsSerialized = new List<TilemapSerialization>();
        public List<EntitySerialization> factionsSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> partiesSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> regimentsSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> recruitsInRegimentsSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> townsSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> recruitsInTownsSerialized = new List<EntitySerialization>();
        public List<EntitySerialization> shipsSerialized = new List<EntitySerialization>();
        /// <summary>
        /// Holds the first captured manager, or the unnamed record read from a file. The list below
        /// holds every named manager record.
        /// </summary>
        public EntitySerialization campaignObjectivesManagerSerialized;
        public List<NamedEntitySerialization> campaignObjectivesManagersSerialized = new List<NamedEntitySerialization>();
        public EntitySerialization achievementManagerSerialized;

        /// <summary>
        /// Maps each saved instance ID to the component created for it during LoadSession.
        /// DeSerialize uses it to redirect references between saved objects.
        /// </summary>
        public Dictionary<int, Component> instanceRemap;

        [Serializable]
        public struct TilemapSerialization
        {
            /// <summary>
            /// GetTilesBlock returns every cell inside cellBounds as one flat array, with null for
            /// empty cells. The count therefore equals the volume of the bounds, and Deserialize
            /// relies on that.
            /// </summary>
            public TilemapSerialization(Tilemap tilemap)
            {
                this.cellBounds = tilemap.cellBounds;
                this.tiles = new SerializableList<TileBase>(tilemap.GetTilesBlock(cellBounds));
            }

            /// <summary>
            /// Converts asset-ID tokens back into the instance IDs of the currently loaded assets
            /// before JsonUtility parses the string, so tile references can resolve in this
            /// session. Tokens whose asset ID is not registered are left unchanged.
            /// </summary>
            public TilemapSerialization(string serializedString)
            {
                Dictionary<string, string> assetToInst = new Dictionary<string, string>(PrefabsManager.main.AssetReferences.IDsToReference.Count);
                foreach (KeyValuePair<AssetID, UnityEngine.Object> kvp in PrefabsManager.main.AssetReferences.IDsToReference)
                {
                    // Entries whose asset is missing or destroyed are skipped, so their IDs stay
                    // as asset-ID tokens.
                    if (kvp.Value) assetToInst[kvp.Key.ToString()] = kvp.Value.GetInstanceID().ToString();
                }

                serializedString = kAssetIdToken.Replace(serializedString,
                    (Match m) =>
                    {
                        string assetID = m.Groups[1].Value;

                        if (!assetToInst.TryGetValue(assetID, out string instID))
                        {
                            return m.Value;
                        }
                        return "{\"instanceID\":" + instID + "}";
                    });

                // Assigning to this replaces every field of the struct at once with the parsed
                // values.
                this = JsonUtility.FromJson<TilemapSerialization>(serializedString);
            }

            /// <summary>
            /// JSON of the struct in which references to registered assets are rewritten. For
            /// example, {"instanceID":-5000} for a registered tile becomes {"assetID":A}, where A
            /// is that tile's asset ID text, while unregistered IDs pass through unchanged.
            /// </summary>
            public string serializedString
            {
                get
                {
                    string str = JsonUtility.ToJson(this, prettyPrint: false);
                    Dictionary<string, string> instToAsset = new Dictionary<string, string>(PrefabsManager.main.AssetReferences.referenceToIDs.Count);
                    foreach (KeyValuePair<UnityEngine.Object, AssetID> kvp in PrefabsManager.main.AssetReferences.referenceToIDs)
                    {
                        instToAsset[kvp.Key.GetInstanceID().ToString()] = kvp.Value.ToString();
                    }


                    str = kInstanceIdToken.Replace(str,
                        m =>
                        {
                            string instID = m.Groups[1].Value;

                            if (!instToAsset.TryGetValue(instID, out string assetID))
                            {
                                return m.Value;
                            }
                            return "{\"assetID\":" + assetID + "}";
                        });

                    return str;
                }
            }
            public BoundsInt cellBounds;
            public SerializableList<TileBase> tiles;


            /// <summary>
            /// Clearing first empties any cell outside the saved bounds. Otherwise, tiles placed
            /// after the save would survive the load.
            /// </summary>
            public void Deserialize(Tilemap tilemap)
            {
                tilemap.ClearAllTiles();
                tilemap.SetTilesBlock(cellBounds, tiles.ToArray());
            }
        }

        [Serializable]
        public struct EntitySerialization
        {
            /// <summary>
            /// The instance ID at save time. It is the key that links a record to its children and
            /// to references in other records' JSON, and a value of 0 is treated as an empty record
            /// elsewhere.
            /// </summary>
            public int originalID;
            /// <summary>
            /// The instance ID of the V component on the transform's parent, or 0 when the object
            /// has no parent.
            /// </summary>
            public int originalParentID;
            public string componentSerialization;
            public Vector3 localPos;
            public Vector3 localScale;
            public Quaternion localRotation;

            /// <summary>
            /// Six tab-separated fields: ID, parent ID, position, scale, rotation and JSON. The
            /// JSON comes last and FromString takes field 5 as the whole JSON, so the JSON must not
            /// contain a raw tab character.
            /// </summary>
            public string serializedString
            {
                get
                {
                    return originalID.ToString() + "\t" + originalParentID.ToString() + "\t" + localPos.ToString() + "\t" + localScale.ToString() + "\t" + localRotation.ToString() + "\t" + componentSerialization;
                }
            }

            /// <summary>
            /// T is the component being saved, and V is the component type looked up on its parent.
            /// When the object has a parent, that parent is expected to carry a V, whose instance
            /// ID becomes originalParentID.
            /// </summary>
            public static EntitySerialization FromComponent<T, V>(T serializableComponent) where T : Component where V : Component
            {
                EntitySerialization es = new EntitySerialization()
                {
                    originalID = serializableComponent.GetInstanceID(),
                    originalParentID = serializableComponent.transform.parent ? serializableComponent.transform.parent.GetComponent<V>().GetInstanceID() : 0,
                    componentSerialization = Serialize(serializableComponent),
                    localPos = serializableComponent.transform.localPosition,
                    localScale = serializableComponent.transform.localScale,
                    localRotation = serializableComponent.transform.localRotation
                };

                return es;
            }

            /// <summary>
            /// Expects at least six tab-separated fields. A shorter line throws an
            /// IndexOutOfRangeException, and a non-numeric ID throws a FormatException.
            /// </summary>
            public static EntitySerialization FromString(string serialization)
            {
                string[] split = serialization.Split('\t');

                EntitySerialization es = new EntitySerialization()
                {
                    originalID = int.Parse(split[0], FormatCulture),
                    originalParentID = int.Parse(split[1], FormatCulture),
                    localPos = StringToVector3(split[2]),
                    localScale = StringToVector3(split[3]),
                    localRotation = StringToQuaternion(split[4]),
                    componentSerialization = split[5]
                };

                return es;
            }

            /// <summary>
            /// For example, "(1.5, 2.0, 0.0)" is trimmed to "1.5, 2.0, 0.0", split on commas and
            /// parsed into (1.5, 2, 0). The comma split requires that the numbers were not written
            /// with commas as decimal separators.
            /// </summary>
            private static Vector3 StringToVector3(string vectorString)
            {
                // Remove leading '(' and trailing ')'
                vectorString = vectorString.Trim('(', ')');

                // Split by ',' to get the three components
                var components = vectorString.Split(',');

                // Parse each component to float
                float x = float.Parse(components[0].Trim(), FormatCulture);
                float y = float.Parse(components[1].Trim(), FormatCulture);
                float z = float.Parse(components[2].Trim(), FormatCulture);

                // Return as UnityEngine.Vector3
                return new Vector3(x, y, z);
            }

            /// <summary>
            /// Same approach as StringToVector3, with a fourth component w. For example, "(0.0,
            /// 0.0, 0.0, 1.0)" gives the identity rotation.
            /// </summary>
            private static Quaternion StringToQuaternion(string quaternionString)
            {
                // Remove leading '(' and trailing ')'
                quaternionString = quaternionString.Trim('(', ')');

                // Split by ',' to get the four components
                var components = quaternionString.Split(',');

                // Parse each component to float
                float x = float.Parse(components[0].Trim(), FormatCulture);
                float y = float.Parse(components[1].Trim(), FormatCulture);
                float z = float.Parse(components[2].Trim(), FormatCulture);
                float w = float.Parse(components[3].Trim(), FormatCulture);

                // Return as UnityEngine.Quaternion
                return new Quaternion(x, y, z, w);
            }
        }

        [Serializable]
        public struct NamedEntitySerialization
        {
            /// <summary>
            /// The GameObject name of the saved manager. An empty id makes
            /// RestoreCampaignObjectivesManager fall back to the first manager it finds in the
            /// scene.
            /// </summary>
            public string id;
            public EntitySerialization serialization;

            public string serializedString
            {
                get
                {
                    // Prefixing the id with one tab gives seven tab-separated fields in total.
                    // ReadCampaignObjectivesManagerLine uses that count to recognise named
                    // records.
                    return id + "\t" + serialization.serializedString;
                }
            }

            public static NamedEntitySerialization FromString(string serialization)
            {
                // Splitting into at most two parts cuts only at the first tab, leaving the six
                // entity fields intact for EntitySerialization.FromString.
                string[] split = serialization.Split(new[] { '\t' }, 2);
                NamedEntitySerialization nes = new NamedEntitySerialization()
                {
                    id = split[0],
                    serialization = EntitySerialization.FromString(split[1])
                };

                return nes;
            }
        }

        public SerializableSession(bool loadCurrent = false)
        {
            if (loadCurrent)
            {
                if (GameManager.main)
                {
                    SaveSession();
                }
            }

            
        }

        /// <summary>
        /// Only reads the file into this session's lists. Rebuilding the scene still needs
        /// LoadSession.
        /// </summary>
        public SerializableSession(string filename)
        {
            LoadFromFile(filename);
        }

        /// <summary>
        /// Zip archives begin with the bytes 'P' 'K'. A file shorter than four bytes, or one with
        /// any other start, is read as plain text lines.
        /// </summary>
        private static bool IsZipFile(string filepath)
        {
            using (var stream = File.OpenRead(filepath))
            {
                if (stream.Length < 4)
                    return false;
                return stream.ReadByte() == 0x50 && stream.ReadByte() == 0x4B; // "PK"
            }
        }

        /// <summary>
        /// Writes a complete archive to a temporary file beside the target, then swaps it in, so
        /// the target is only replaced once a full save exists. On any exception, the temporary
        /// file is deleted, the exception is logged and false is returned.
        /// </summary>
        public async Task<bool> SaveToFile(string filepath)
        {
            string tempPath = null;
            try
            {
                string directory = Path.GetDirectoryName(filepath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // With a target of slot1.sav, the temporary name is slot1.sav, a dot, 32 hex
                // digits from a new GUID and .tmp. A path with no directory part uses the current
                // directory ".".
                tempPath = Path.Combine(string.IsNullOrEmpty(directory) ? "." : directory, Path.GetFileName(filepath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

                using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                {
                    // The archive holds a single uncompressed entry named save.txt. The readers
                    // look for this name first.
                    var entry = archive.CreateEntry("save.txt", CompressionLevel.NoCompression);
                    using (var entryStream = entry.Open())
                    using (var writer = new StreamWriter(entryStream))
                    {
                        // The writer and entry stream are disposed before the archive, so all text
                        // is flushed into the entry before the archive is closed and the file is
                        // moved.
                        WriteFile(writer);
                    }
                }

                if (File.Exists(filepath))
                {
                    // File.Replace overwrites the existing save with the temporary file and keeps
                    // no backup, because the backup path is null.
                    File.Replace(tempPath, filepath, null);
                }
                else
                {
                    File.Move(tempPath, filepath);
                }

                return true;
            }
            catch (Exception exception)
            {
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// The format is a header line of version and platform separated by a tab, followed by
        /// sections. Each section is a marker line starting with '&gt;' and then one record per
        /// line. ReadFile treats every line before the first marker as the header, so the header
        /// must come first.
        /// </summary>
        void WriteFile(StreamWriter outputFile)
        {
            outputFile.WriteLine(Application.version + "\t" + Application.platform.ToString());
            
            outputFile.WriteLine(">Camera");
            outputFile.WriteLine(serializedCameraPosition);

            outputFile.WriteLine(">GameManager");
            outputFile.WriteLine(serializedGameManager.serializedString);

            outputFile.WriteLine(">Tilemaps");
            foreach (TilemapSerialization ts in tilemapsSerialized)
            {
                outputFile.WriteLine(ts.serializedString);
            }

            outputFile.WriteLine(">Factions");
            foreach (EntitySerialization es in factionsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">Parties");
            foreach (EntitySerialization es in partiesSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">Regiments");
            foreach (EntitySerialization es in regimentsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">RegimentRecruits");
            foreach (EntitySerialization es in recruitsInRegimentsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">Towns");
            foreach (EntitySerialization es in townsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">TownRecruits");
            foreach (EntitySerialization es in recruitsInTownsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            outputFile.WriteLine(">Ships");
            foreach (EntitySerialization es in shipsSerialized)
            {
                outputFile.WriteLine(es.serializedString);
            }

            // Only the named list is written. The single-manager field is rebuilt from unnamed
            // records when the file is read.
            outputFile.WriteLine(">CampaignObjectivesManager");
            foreach (NamedEntitySerialization nes in campaignObjectivesManagersSerialized)
            {
                outputFile.WriteLine(nes.serializedString);
            }

            outputFile.WriteLine(">AchievementManager");
            // Written only when its originalID is nonzero, since 0 marks an empty record. The
            // section marker is written either way.
            if (achievementManagerSerialized.originalID != 0)
            {
                outputFile.WriteLine(achievementManagerSerialized.serializedString);
            }

        }

        /// <summary>
        /// Reads only the first line, from the archive's save.txt entry or from a plain file. It
        /// returns "" for an archive with no entries or for an empty first line.
        /// </summary>
        public static string GetVersion(string filepath)
        {
            if (IsZipFile(filepath))
            {
                using (var archive = ZipFile.OpenRead(filepath))
                {
                    // Falls back to the first entry when there is no save.txt entry.
                    var entry = archive.GetEntry("save.txt") ?? archive.Entries.FirstOrDefault();
                    if (entry == null)
                    {
                        return "";
                    }

                    using (var stream = entry.Open())
                    using (var reader = new StreamReader(stream))
                    {
                        return ParseVersionLine(reader.ReadLine());
                    }
                }
            }

            using (var reader = new StreamReader(filepath))
            {
                return ParseVersionLine(reader.ReadLine());
            }
        }

        private static string ParseVersionLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            string[] split = line.Split('\t');
            return split[0];
        }

        /// <summary>
        /// Uses the same archive-or-plain-text detection as GetVersion, but throws
        /// FileNotFoundException when the archive has no entry at all.
        /// </summary>
        public void LoadFromFile(string filepath)
        {
            if (IsZipFile(filepath))
            {
                using (var archive = ZipFile.OpenRead(filepath))
                {
                    var entry = archive.GetEntry("save.txt") ?? archive.Entries.FirstOrDefault();
                    if (entry == null)
                    {
                        throw new FileNotFoundException("Save archive contains no readable entry.", filepath);
                    }

                    using (var stream = entry.Open())
                    using (var reader = new StreamReader(stream))
                    {
                        ReadFile(reader);
                    }
                }

                return;
            }

            using (var reader = new StreamReader(filepath))
            {
                ReadFile(reader);
            }
        }

        /// <summary>
        /// Works as a small state machine. currentAction parses each data line, and every
        /// recognised marker line swaps it for the parser of that section. A marker that is not
        /// recognised is skipped, and its following lines still go to the previous section's
        /// parser.
        /// </summary>
        void ReadFile(StreamReader inputFile)
        {
            // Everything is reset first, so reading into an existing session replaces its contents
            // instead of appending to them.
            tilemapsSerialized.Clear();
            factionsSerialized.Clear();
            partiesSerialized.Clear();
            regimentsSerialized.Clear();
            recruitsInRegimentsSerialized.Clear();
            townsSerialized.Clear();
            recruitsInTownsSerialized.Clear();
            shipsSerialized.Clear();
            campaignObjectivesManagerSerialized = new EntitySerialization();
            campaignObjectivesManagersSerialized.Clear();
            achievementManagerSerialized = new EntitySerialization();

            // Parser for the header line. The line must contain a tab, because split[1] throws
            // when it does not.
            Action<string> currentAction = (string x) => {
                string[] split = x.Split("\t");
                GameVersion = split[0];
                Platform = split[1];
            };

            string line;
            while ((line = inputFile.ReadLine()) != null)
            {
                if (line.StartsWith('>'))
                {
                    if (line == ">Camera")
                    {
                        currentAction = (string x) => {
                            serializedCameraPosition = x;
                        };
                    }

                    if (line == ">GameManager")
                    {
                        currentAction = (string x) => { serializedGameManager = EntitySerialization.FromString(x); };
                    }

                    if (line == ">Tilemaps")
                    {
                        // Each tilemap line goes through the string constructor, which turns
                        // asset-ID tokens back into current instance IDs before parsing.
                        currentAction = (string x) => { tilemapsSerialized.Add(new TilemapSerialization(x)); };
                    }

                    if (line == ">Factions")
                    {
                        currentAction = (string x) => { factionsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">Parties")
                    {
                        currentAction = (string x) => { partiesSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">Regiments")
                    {
                        currentAction = (string x) => { regimentsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">RegimentRecruits")
                    {
                        currentAction = (string x) => { recruitsInRegimentsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">Towns")
                    {
                        currentAction = (string x) => { townsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">TownRecruits")
                    {
                        currentAction = (string x) => { recruitsInTownsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">Ships")
                    {
                        currentAction = (string x) => { shipsSerialized.Add(EntitySerialization.FromString(x)); };
                    }

                    if (line == ">CampaignObjectivesManager")
                    {
                        currentAction = ReadCampaignObjectivesManagerLine;
                    }

                    if (line == ">AchievementManager")
                    {
                        currentAction = (string x) => { achievementManagerSerialized = EntitySerialization.FromString(x); };
                    }
                }
                else
                {
                    currentAction(line);
                }

            }
        }

        /// <summary>
        /// Tells the two record forms apart by field count. A named record has seven tab-separated
        /// fields (id plus six), and an unnamed one has six. For example, "Main\t1234\t0\t..."
        /// becomes a named record, while "1234\t0\t..." is stored with an empty id and also becomes
        /// the single-manager record.
        /// </summary>
        void ReadCampaignObjectivesManagerLine(string line)
        {
            string[] split = line.Split('\t');
            if (split.Length >= 7)
            {
                campaignObjectivesManagersSerialized.Add(NamedEntitySerialization.FromString(line));
                return;
            }

            campaignObjectivesManagerSerialized = EntitySerialization.FromString(line);
            campaignObjectivesManagersSerialized.Add(new NamedEntitySerialization
            {
                id = string.Empty,
                serialization = campaignObjectivesManagerSerialized
            });
        }

        /// <summary>
        /// Saves parents before their children: each party with its regiments (parent looked up as
        /// Party) and their recruits (parent looked up as Regiment), each town with its recruits
        /// (parent looked up as Town), and ships whose parent is looked up as Recruit. LoadSession
        /// instantiates in the same order, so each child's parent already exists when it is
        /// created.
        /// </summary>
        public void SaveSession()
        {
            serializedGameManager = EntitySerialization.FromComponent<GameManager, Transform>(GameManager.main);

            // Needs a camera tagged as main in the scene.
            serializedCameraPosition = JsonUtility.ToJson(Camera.main.transform.position);

            tilemapsSerialized.Clear();
            factionsSerialized.Clear();
            townsSerialized.Clear();
            partiesSerialized.Clear();
            regimentsSerialized.Clear();
            recruitsInRegimentsSerialized.Clear();
            recruitsInTownsSerialized.Clear();
            shipsSerialized.Clear();

            // Tilemaps are stored by position in tilemapsToSerialize, and LoadSession restores
            // them by index. The list must therefore have the same order and length when the save
            // is loaded.
            foreach (Tilemap tilemap in PrefabsManager.main.tilemapsToSerialize)
            {
                tilemapsSerialized.Add(new TilemapSerialization(tilemap));
            }

            foreach (Faction faction in GameManager.main.allFactions)
            {
                factionsSerialized.Add(EntitySerialization.FromComponent<Faction, Transform>(faction));
            }

            foreach (Party party in Party.allParties)
            {
                partiesSerialized.Add(EntitySerialization.FromComponent<Party, Transform>(party));
                foreach (Regiment regiment in party.regiments)
                {
                    regimentsSerialized.Add(EntitySerialization.FromComponent<Regiment, Party>(regiment));
                    foreach (Recruit recruit in regiment.recruits)
                    {
                        recruitsInRegimentsSerialized.Add(EntitySerialization.FromComponent<Recruit, Regiment>(recruit));
                    }
                }
            }

            foreach (var townEntry in TownsManager.main.allTowns)
            {
                townsSerialized.Add(EntitySerialization.FromComponent<Town, Transform>(townEntry.Value));
                foreach (Recruit recruit in townEntry.Value.allRecruits)
                {
                    recruitsInTownsSerialized.Add(EntitySerialization.FromComponent<Recruit, Town>(recruit));
                }
            }

            foreach (Ship ship in Ship.allShips)
            {
                shipsSerialized.Add(EntitySerialization.FromComponent<Ship, Recruit>(ship));

            }

            CaptureCampaignObjectivesManager();
        }

        /// <summary>
        /// Both manager fields are reset, then each enabled, active manager found in a scene is
        /// recorded under its GameObject name. The first one recorded also fills the single-manager
        /// field.
        /// </summary>
        void CaptureCampaignObjectivesManager()
        {
            campaignObjectivesManagerSerialized = new EntitySerialization();
            campaignObjectivesManagersSerialized.Clear();

            foreach (CampaignObjectivesManager manager in FindSceneCampaignObjectivesManagers())
            {
                if (manager == null || !manager.enabled || !manager.gameObject.activeInHierarchy)
                {
                    continue;
                }

                EntitySerialization serialization = EntitySerialization.FromComponent<CampaignObjectivesManager, Transform>(manager);
                campaignObjectivesManagersSerialized.Add(new NamedEntitySerialization
                {
                    id = manager.gameObject.name,
                    serialization = serialization
                });

                if (campaignObjectivesManagerSerialized.originalID == 0)
                {
                    campaignObjectivesManagerSerialized = serialization;
                }
            }

        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and prefab assets. Keeping only
        /// objects whose scene is valid removes the assets, because they belong to no loaded scene.
        /// </summary>
        IEnumerable<CampaignObjectivesManager> FindSceneCampaignObjectivesManagers()
        {
            return Resources.FindObjectsOfTypeAll<CampaignObjectivesManager>()
                .Where(x => x != null && x.gameObject.scene.IsValid());
        }

        /// <summary>
        /// The load runs in phases: pause the game and destroy the current entities, instantiate an
        /// empty prefab for every record while filling instanceRemap, overwrite each component from
        /// its JSON, restore the game manager and campaign managers, then re-enable everything and
        /// clean up. All objects exist before any JSON is applied, so references between them can
        /// be remapped whatever order the records come in.
        /// </summary>
        public async Task LoadSession()
        {
            Time.timeScale = 0;
            UIManager.main.loadingScene.SetLoadBar(10);

            // we destroy existing instances
            foreach (Ship ship in Ship.allShips)
            {
                // Destroy takes effect at the end of the frame. The yields below let ships,
                // parties and towns be gone before factions are destroyed, and everything be gone
                // before the new instances are created.
                Destroy(ship.gameObject);
            }
            foreach (Party party in Party.allParties)
            {
                Destroy(party.gameObject);
            }
            foreach (var townEntry in Town.allTowns)
            {
                Destroy(townEntry.Value.gameObject);
            }
            await Task.Yield(); // wait for destroy of dependent elements
            foreach (Faction faction in GameManager.main.allFactions)
            {
                Destroy(faction.gameObject);
            }
            await Task.Yield(); // wait for destroy of dependent elements

            UIManager.main.loadingScene.SetLoadBar(15);

            // then instantiate them
            instanceRemap = new Dictionary<int, Component>();
            // Factions, parties, towns and ships are collected here and kept inactive while their
            // data is overwritten. Regiments and their recruits are children of parties, so they
            // are inactive through the hierarchy.
            List<GameObject> instancesToDisable = new List<GameObject>();

            Camera.main.transform.position = JsonUtility.FromJson<Vector3>(serializedCameraPosition);

            foreach (EntitySerialization es in factionsSerialized)
            {
                // Factions are parented under an active scene object named "Nations", because
                // GameObject.Find only returns active objects.
                GameObject go = GameObject.Instantiate(PrefabsManager.main.FactionPrefab, GameObject.Find("Nations").transform);
                instanceRemap[es.originalID] = go.GetComponent<Faction>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                instancesToDisable.Add(go);
                // Each group adds a fixed share of progress divided by its count. For example, 4
                // factions add 1.25 each, which totals 5. An empty list skips the loop, so no
                // division by zero happens.
                UIManager.main.loadingScene.progress += 5f / factionsSerialized.Count;
            }

            foreach (EntitySerialization es in partiesSerialized)
            {
                // Parties are created at the scene root, so their saved local transform is also
                // their world transform.
                GameObject go = GameObject.Instantiate(PrefabsManager.main.PartyPrefab, null);
                instanceRemap[es.originalID] = go.GetComponent<Party>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                instancesToDisable.Add(go);
                UIManager.main.loadingScene.progress += 5f / partiesSerialized.Count;
            }

            foreach (EntitySerialization es in regimentsSerialized)
            {
                // The parent is found through the remap. When the saved parent ID is 0 or was not
                // recreated, GetValueOrDefault returns null and the regiment is created at the
                // scene root.
                GameObject go = GameObject.Instantiate(PrefabsManager.main.RegimentPrefab, instanceRemap.GetValueOrDefault(es.originalParentID)?.transform);
                instanceRemap[es.originalID] = go.GetComponent<Regiment>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                UIManager.main.loadingScene.progress += 5f / regimentsSerialized.Count;
            }

            foreach (EntitySerialization es in recruitsInRegimentsSerialized)
            {
                GameObject go = GameObject.Instantiate(PrefabsManager.main.RecruitPrefab, instanceRemap.GetValueOrDefault(es.originalParentID)?.transform);
                instanceRemap[es.originalID] = go.GetComponent<Recruit>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                UIManager.main.loadingScene.progress += 10f / recruitsInRegimentsSerialized.Count;
            }

            foreach (EntitySerialization es in townsSerialized)
            {
                GameObject go = GameObject.Instantiate(PrefabsManager.main.TownPrefab, GameObject.Find("Towns").transform);
                instanceRemap[es.originalID] = go.GetComponent<Town>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                instancesToDisable.Add(go);
                UIManager.main.loadingScene.progress += 10f / townsSerialized.Count;

            }

            foreach (EntitySerialization es in recruitsInTownsSerialized)
            {
                GameObject go = GameObject.Instantiate(PrefabsManager.main.RecruitPrefab, instanceRemap.GetValueOrDefault(es.originalParentID)?.transform);
                instanceRemap[es.originalID] = go.GetComponent<Recruit>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                // Town recruits start inactive and are not reactivated anywhere in this method.
                go.SetActive(false);
                UIManager.main.loadingScene.progress += 10f / recruitsInTownsSerialized.Count;
            }

            foreach (EntitySerialization es in shipsSerialized)
            {
                GameObject go = GameObject.Instantiate(PrefabsManager.main.ShipPrefab, instanceRemap.GetValueOrDefault(es.originalParentID)?.transform);
                instanceRemap[es.originalID] = go.GetComponent<Ship>();
                go.transform.localPosition = es.localPos;
                go.transform.localRotation = es.localRotation;
                go.transform.localScale = es.localScale;
                instancesToDisable.Add(go);
            }

            UIManager.main.loadingScene.SetLoadBar(47);

            // then deserialize
            GameManager.main.gameObject.SetActive(false);
            UIManager.main.enabled = false;

            instancesToDisable.ForEach(x => x.gameObject.SetActive(false));
            await Task.Yield();
            UIManager.main.loadingScene.SetLoadBar(50);

            // Tilemap records are matched to tilemapsToSerialize by index, with two yields after
            // each one.
            for (int t_i = 0; t_i < tilemapsSerialized.Count; t_i++)
            {
                tilemapsSerialized[t_i].Deserialize(PrefabsManager.main.tilemapsToSerialize[t_i]);
                await Task.Yield();
                await Task.Yield();
            }
;
            UIManager.main.loadingScene.SetLoadBar(53);

            foreach (EntitySerialization es in factionsSerialized)
            {
                // By this point every saved entity has an entry in instanceRemap, so any reference
                // in the JSON to another saved entity is redirected to its new instance.
                DeSerialize(es.componentSerialization, (Faction)instanceRemap[es.originalID], instanceRemap);
                await Task.Yield();
                UIManager.main.loadingScene.progress += 2f / factionsSerialized.Count;
            }

            foreach (EntitySerialization es in partiesSerialized)
            {
                DeSerialize(es.componentSerialization, ((Party)instanceRemap[es.originalID]), instanceRemap);
                await Task.Yield();
                UIManager.main.loadingScene.progress += 5f / partiesSerialized.Count;
            }

            foreach (EntitySerialization es in regimentsSerialized)
            {

                DeSerialize(es.componentSerialization, ((Regiment)instanceRemap[es.originalID]), instanceRemap);
                await Task.Yield();
                UIManager.main.loadingScene.progress += 5f / regimentsSerialized.Count;
            }


            foreach (EntitySerialization es in recruitsInRegimentsSerialized)
            {
                // we need to initiate them
                Recruit recruit = (Recruit)instanceRemap[es.originalID];
                DeSerialize(es.componentSerialization, recruit, instanceRemap);
                // Only recruits that are alive and have a type are initialised and counted toward
                // progress. Recruits with no type are removed later by CleanBrokenEntities.
                if (recruit && !recruit.died && recruit.type != null)
                {
                    recruit.InitializeComponents();
                    await Task.Yield();
                    UIManager.main.loadingScene.progress += 5f / recruitsInRegimentsSerialized.Count;
                }
            }

            foreach (EntitySerialization es in townsSerialized)
            {

                DeSerialize(es.componentSerialization, (Town)instanceRemap[es.originalID], instanceRemap);
                await Task.Yield();
                UIManager.main.loadingScene.progress += 10f / townsSerialized.Count;
            }

            foreach (EntitySerialization es in recruitsInTownsSerialized)
            {
                // we need to initiate them
                Recruit recruit = (Recruit)instanceRemap[es.originalID];
                DeSerialize(es.componentSerialization, recruit, instanceRemap);
                if (recruit && !recruit.died && recruit.type != null)
                {
                    recruit.InitializeComponents();
                    await Task.Yield();
                    UIManager.main.loadingScene.progress += 10f / recruitsInTownsSerialized.Count;
                }
            }

            foreach (EntitySerialization es in shipsSerialized)
            {
                DeSerialize(es.componentSerialization, (Ship)instanceRemap[es.originalID], instanceRemap);
                await Task.Yield();

            }

            UIManager.main.loadingScene.SetLoadBar(92);
            // The game manager is restored after all entities, so its references into factions and
            // other entities resolve through the complete remap.
            DeSerialize(serializedGameManager.componentSerialization, GameManager.main, instanceRemap);
            RestoreCampaignObjectivesManager();
            
            UIManager.main.loadingScene.SetLoadBar(95);

            // finalizing

            GameManager.main.gameObject.SetActive(true);
            UIManager.main.enabled = true;
            await Task.Yield();
            instancesToDisable.ForEach(x => x.gameObject.SetActive(true));

            UIManager.main.loadingScene.SetLoadBar(98);
            await Task.Yield();
            CleanBrokenEntities();
            await Task.Yield();
            UIManager.main.SetFlagUIImageAsLocalPlayerSprite();
            TestMoveArmy.RunMapCalculations();
            // The check passes when the active player is not a hotseat faction and no commands are
            // queued. If the active command is also missing or complete, the AI is restarted for
            // that player so its interrupted turn can continue after loading.
            if (!GameManager.main.hotseatFactions.Contains(GameManager.main.activePlayer) && TestMoveArmy.commandQueue.Count == 0)
            {
                if (TestMoveArmy.activeCommand == null || TestMoveArmy.activeCommand.isComplete) // so pathfinding not in progress
                { // ai ending turn but still processing calculation
                    GameManager.main.activePlayer.AIbehaviour?.Initiate(GameManager.main.activePlayer);
                }
            }
            UIManager.main.loadingScene.SetLoadBar(100);

            Time.timeScale = 1;
        }

        /// <summary>
        /// Walks every party. Recruits whose type is null are destroyed at once, so the counts
        /// below skip them. A regiment with no remaining typed recruit loses its Regiment
        /// component, and a party where every regiment was removed loses its Party component. For
        /// example, a regiment holding one typed recruit and one with a null type keeps a count of
        /// 1 and survives.
        /// </summary>
        void CleanBrokenEntities()
        {
            foreach (Party p in Party.allParties)
            {
                int j = 0;
                foreach (Regiment r in p.regiments)
                {
                    int i = 0;
                    foreach (Recruit recruit in r.recruits)
                    {
                        // Entries that are already destroyed are neither counted nor destroyed
                        // again.
                        if (!recruit) continue;

                        if (recruit.type == null) // encountered for recruits just instantiated with the component but deleted remap
                        {
                            Debug.Log($"{recruit} destroyed (null type)", r);
                            DestroyImmediate(recruit.gameObject);
                        }
                        else
                        {
                            i++;
                        }


                    }

                    if (i == 0) // empty regiment
                    {
                        Destroy(r);
                    }
                    else
                    {
                        j++;
                    }
                }

                if (j == 0) // empty party
                {
                    Destroy(p);
                }
            }

            // Town recruits are only checked for a null type. Towns are never removed for being
            // empty.
            foreach (KeyValuePair<Vector3Int, Town> townEntry in Town.allTowns)
            {
                foreach (Recruit recruit in townEntry.Value.allRecruits)
                {
                    if (recruit && recruit.type == null) // encountered for recruits just instantiated with the component but deleted remap
                    {
                        Debug.Log($"{recruit} destroyed (null type)", townEntry.Value);
                        DestroyImmediate(recruit.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// A file with no named records but a single record is turned into a one-item list with an
        /// empty id. Each saved record is then matched to a scene manager by GameObject name, an
        /// empty id falls back to the first manager found, and records with no match are skipped.
        /// Unlike capture, inactive and disabled scene managers are also candidates here.
        /// </summary>
        void RestoreCampaignObjectivesManager()
        {
            if (campaignObjectivesManagersSerialized == null || campaignObjectivesManagersSerialized.Count == 0)
            {
                if (campaignObjectivesManagerSerialized.originalID != 0)
                {
                    campaignObjectivesManagersSerialized = new List<NamedEntitySerialization>
                    {
                        new NamedEntitySerialization
                        {
                            id = string.Empty,
                            serialization = campaignObjectivesManagerSerialized
                        }
                    };
                }
            }

            if (campaignObjectivesManagersSerialized == null || campaignObjectivesManagersSerialized.Count == 0)
            {
                return;
            }

            List<CampaignObjectivesManager> candidates = FindSceneCampaignObjectivesManagers().ToList();
            foreach (NamedEntitySerialization savedManager in campaignObjectivesManagersSerialized)
            {
                CampaignObjectivesManager manager = candidates.FirstOrDefault(x => x.gameObject.name == savedManager.id);
                if (manager == null && string.IsNullOrEmpty(savedManager.id))
                {
                    manager = candidates.FirstOrDefault();
                }

                if (manager == null)
                {
                    continue;
                }

                RestoreCampaignObjectivesManager(savedManager.serialization, manager);
            }
        }

        /// <summary>
        /// The four UI references are read before the overwrite and put back after it. This way the
        /// JSON cannot replace them with saved references. The manager is also added to
        /// instanceRemap first, so references to its own saved ID point at it.
        /// </summary>
        void RestoreCampaignObjectivesManager(EntitySerialization serializedManager, CampaignObjectivesManager manager)
        {
            if (serializedManager.originalID == 0 || manager == null)
            {
                return;
            }

            TextMeshProUGUI objectivesText = manager.objectivesText;
            Toggle tutorialToggle = manager.tutorialToggle;
            Button skipButton = manager.skipButton;
            GameObject objectivesRoot = manager.objectivesRoot;

            instanceRemap[serializedManager.originalID] = manager;
            DeSerialize(serializedManager.componentSerialization, manager, instanceRemap);

            manager.objectivesText = objectivesText;
            manager.tutorialToggle = tutorialToggle;
            manager.skipButton = skipButton;
            manager.objectivesRoot = objectivesRoot;

            manager.enabled = true;
            manager.RestoreAfterLoad();
        }

        /// <summary>
        /// Produces the component's JSON with references to registered assets rewritten as asset-ID
        /// tokens. References to scene objects keep their instance IDs and are remapped at load
        /// time. For example, {"instanceID":1234} for a party stays as it is, while a registered
        /// sprite's ID becomes {"assetID":...}.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            string str = JsonUtility.ToJson(obj, prettyPrint: false);
            Dictionary<string, string> instToAsset = new Dictionary<string, string>(PrefabsManager.main.AssetReferences.referenceToIDs.Count);
            foreach (KeyValuePair<UnityEngine.Object, AssetID> kvp in PrefabsManager.main.AssetReferences.referenceToIDs)
            {
                instToAsset[kvp.Key.GetInstanceID().ToString()] = kvp.Value.ToString();
            }


            str = kInstanceIdToken.Replace(str,
                m =>
                {
                    string instID = m.Groups[1].Value;

                    if (!instToAsset.TryGetValue(instID, out string assetID))
                    {
                        return m.Value;
                    }
                    return "{\"assetID\":" + assetID + "}";
                });

            return str;
        }

        /// <summary>
        /// Rewrites references in two passes before overwriting the object. First, old scene
        /// instance IDs become the IDs of their new instances through the remap. Then asset-ID
        /// tokens become the instance IDs of the currently loaded assets. The asset pass comes
        /// second so that its output is never run through the remap, where a current asset ID could
        /// equal an old scene ID. IDs found in neither table are left unchanged.
        /// </summary>
        public static void DeSerialize<T>(string ser, T obj, Dictionary<int, Component> instanceReplaceDict) where T : UnityEngine.Object
        {
            Dictionary<string, string> oldToNew = new Dictionary<string, string>(instanceReplaceDict.Count);
            foreach (KeyValuePair<int, Component> kvp in instanceReplaceDict)
            {
                oldToNew[kvp.Key.ToString()] = kvp.Value.GetInstanceID().ToString();
            }

            ser = kInstanceIdToken.Replace(ser,
                (Match m) =>
                {
                    string oldID = m.Groups[1].Value;

                    if (!oldToNew.TryGetValue(oldID, out string newID))
                    {
                        return m.Value;
                    }
                    return "{\"instanceID\":" + newID + "}";
                });

            // force the component instance to rebind to the prefab asset
            Dictionary<string, string> assetToInst = new Dictionary<string, string>(PrefabsManager.main.AssetReferences.IDsToReference.Count);
            foreach (KeyValuePair<AssetID, UnityEngine.Object> kvp in PrefabsManager.main.AssetReferences.IDsToReference)
            {
                if (kvp.Value) assetToInst[kvp.Key.ToString()] = kvp.Value.GetInstanceID().ToString();
            }

            ser = kAssetIdToken.Replace(ser,
                (Match m) =>
                {
                    string assetID = m.Groups[1].Value;

                    if (!assetToInst.TryGetValue(assetID, out string instID))
                    {
                        return m.Value;
                    }
                    return "{\"instanceID\":" + instID + "}";
                });

            // FromJsonOverwrite only assigns the fields present in the JSON. Other fields, and the
            // object's identity, stay as they were.
            JsonUtility.FromJsonOverwrite(ser, obj);
        }
    }

    /// <summary>
    /// Wraps a List so it can be stored as a serialized field. The constructor copies the given
    /// sequence into a new list, and ToArray returns another copy.
    /// </summary>
    [Serializable]
    public class SerializableList<T>
    {
        public List<T> list;

        public T this[int key]
        {
            get { return list[key]; }
            set { list[key] = value; }
        }
        public T[] ToArray()
        {
            return list.ToArray();
        }
        public SerializableList(IEnumerable<T> list)
        {
            this.list = list.ToList();
        }


    }

}
