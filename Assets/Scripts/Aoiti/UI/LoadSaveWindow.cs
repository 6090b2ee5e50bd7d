/*
 * Drives a window that saves the running session to, or loads one from, .sav files in a Saves
 * folder under Application.persistentDataPath. StartSaveMode and StartLoadMode each retitle the
 * window, refresh the file list and replace the OK button's handler, so whichever ran last decides
 * what OK does. RediscoverFolder fills filenameList and one pooled button per file; clicking a
 * button copies its name into the input field, which the OK handlers read. Both handlers may ask
 * for confirmation through modal windows, then clear TestMoveArmy's command queue and wait for the
 * running command before touching session state.
 */
using System.Collections.Generic;
using Aoiti.Factions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.UI;
using UnityEngine.SceneManagement;
using System.IO;
using PrivaDex;
using System.Linq;
using static SaveNLoadTest;
using System.Threading.Tasks;
namespace Aoiti.UI
{
	public class LoadSaveWindow : DragAndDropUI
	{
		public enum FileAccessState
		{
			FileSave,
			FileLoad
		}

		public FileAccessState fileAccessState;
		[SerializeField] TextMeshProUGUI WindowName;
		[SerializeField] TextMeshProUGUI ReferenceFilename;
		[SerializeField] TMP_InputField filenameInputField;


		[SerializeField] Button OKButton;
		[SerializeField] Button CancelButton;

		/// <summary>
		/// Bare file names, newest first; the save handler checks this list to detect an overwrite.
		/// </summary>
		[SerializeField] List<string> filenameList = new List<string>();
		private goPool<Button> savePool;

		public void OnEnable(){
		}
		private void RediscoverFolder(){
			// Created up front so the enumeration below always has a folder to read.
			if(!Directory.Exists(Path.Combine(Application.persistentDataPath, "Saves"))){
				Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Saves"));
			}
			// discover files
			filenameList.Clear();
			// Keeps only names ending in .sav, strips their directory, and orders them by last
			// write time, newest first.
			filenameList = Directory.EnumerateFiles(Path.Combine(Application.persistentDataPath, "Saves")).Where(x=>x.EndsWith(".sav")).OrderByDescending(x=>File.GetLastWriteTime(x)).Select(x=>Path.GetFileName(x)).ToList();

			if(savePool == null){
				savePool = new goPool<Button>(ReferenceFilename.gameObject, 5);
			}
			// update save files in the window
			savePool.Clear();
			foreach(string filename in filenameList){
				Button obj = savePool.Get();
				obj.gameObject.SetActive(true);
				obj.transform.SetAsLastSibling();
				System.DateTime time = File.GetLastWriteTime(Path.Combine(Application.persistentDataPath, "Saves", filename));
				// The label is the time, a tab, then the file name; DeleteSave gets the name back
				// by splitting on the tab.
				obj.GetComponent<TextMeshProUGUI>().text = time.ToLocalTime().ToString() + "\t" + filename;
				// Pooled buttons are reused, so their old handlers must be removed or one click
				// would fire every earlier closure.
				obj.onClick.RemoveAllListeners();
				obj.onClick.AddListener(()=>{
					filenameInputField.text = filename;
				});
			}
			savePool.SetAllActiveAndInactive();
		}

		public void StartSaveMode(){
			WindowName.text = (string)new SmartString((RawString)"save", null, true);
			RediscoverFolder();
			gameObject.SetActive(true);
			gameObject.transform.SetAsLastSibling();
			filenameInputField.interactable = true;
			filenameInputField.text = $"{GameManager.main.localPlayer.naming.adjective} Empire - {GameManager.main.date.ToRawString()}.sav";
			OKButton.GetComponentInChildren<TextMeshProUGUI>().text = "Save".SKTranslateFromString();
			// Both modes add to the same button, so without this a load handler could still run
			// after switching to save.
			OKButton.onClick.RemoveAllListeners();
			OKButton.onClick.AddListener(async()=>{
				string fileName = filenameInputField.text;
				// The extension is added before the lookup because filenameList holds names with
				// .sav.
				if(!fileName.EndsWith(".sav")){
					fileName = fileName + ".sav";
				}
				if(filenameList.Contains(fileName)){
					var response = UIManager.main.modalWindow.ShowModal("This will overwrite an older save.\nAre you sure?".SKTranslateFromString(), new string[]{"Yes".SKTranslateFromString(), "No".SKTranslateFromString()});
					await response;
					// Button indices follow the array, so 0 is Yes and 1 is No.
					if(response.Result == 1){
						return;
					}
				}

				// check if local player is the active player
				if(GameManager.main.localPlayer != GameManager.main.activePlayer){
					var response = UIManager.main.modalWindow.ShowModal("Waiting for player turn...".SKTranslateFromString(), new string[]{"Cancel".SKTranslateFromString()});
					// Polls each frame until the turn comes round or the modal is answered; Cancel
					// is index 0, so only an answered modal stops the save.
					while(GameManager.main.localPlayer != GameManager.main.activePlayer && !response.IsCompleted){
						await Task.Yield();
					}
					UIManager.main.modalWindow.HideModal();
					if(response.IsCompleted && response.Result == 0) return;
				}
				// cancel command queue
				TestMoveArmy.commandQueue.Clear();
				while(TestMoveArmy.activeCommand != null && TestMoveArmy.activeCommand.isExecuting){
					await Task.Yield();
				}


				// A name with characters the file system rejects ends the handler silently, and
				// only after the waits above.
				if(string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0){
					return;
				}

				var waitForModal = UIManager.main.modalWindow.ShowModal("Saving...".SKTranslateFromString());
				// The yield and short delay let frames pass, so the Saving message can show before
				// the save runs.
				await Task.Yield();
				await Task.Delay(100);
				SerializableSession serializableSession = new SerializableSession(true);
				var task = serializableSession.SaveToFile(Path.Combine(Application.persistentDataPath, "Saves", fileName));
				await task;

				if(!task.Result){
					UIManager.main.modalWindow.ChangeText("Failed!".SKTranslateFromString());
					UIManager.main.modalWindow.ResetButtons(new string[]{"OK".SKTranslateFromString()});
				}
				else{
					UIManager.main.modalWindow.ChangeText("Saved".SKTranslateFromString());
					UIManager.main.modalWindow.ResetButtons(new string[]{"OK".SKTranslateFromString()});
				}
				// Both outcomes leave a single OK button, and the window closes only after it is
				// pressed.
				await waitForModal;
				gameObject.SetActive(false);
			});
		}

		public async void DeleteSave(TextMeshProUGUI txt){
			var response = UIManager.main.modalWindow.ShowModal("Are you sure?".SKTranslateFromString(), new string[]{"Yes".SKTranslateFromString(), "No".SKTranslateFromString()});
			await response;
			// The file is deleted only on Yes, and the list is then rebuilt from disk.
			if(response.Result == 0){
				File.Delete(Path.Combine(Application.persistentDataPath, "Saves", txt.text.Split('\t').Last()));
				RediscoverFolder();
			}
		}

		public void StartLoadMode(){
			WindowName.text = (string)new SmartString((RawString)"load", null, true);
			RediscoverFolder();
			// The field is read-only here, so a file can only be chosen from the listed buttons.
			filenameInputField.interactable = false;
			gameObject.SetActive(true);
			gameObject.transform.SetAsLastSibling();
			OKButton.GetComponentInChildren<TextMeshProUGUI>().text = "Load".SKTranslateFromString();
			OKButton.onClick.RemoveAllListeners();
			OKButton.onClick.AddListener(async()=>{
				string fileName = Path.Combine(Application.persistentDataPath, "Saves", filenameInputField.text);
				if(!File.Exists(fileName)) return;
				string version = SerializableSession.GetVersion(fileName);
				int currentScene = SceneManager.GetActiveScene().buildIndex;
				// A different version only warns; answering Yes loads the file anyway.
				if(version != Application.version){
					var checkModalResponse = UIManager.main.modalWindow.ShowModal((string)new SmartString((System.FormattableString)$"The version does not match. Savefile version: {version}.\nDo you want to continue?", null, true), new string[]{"Yes".SKTranslateFromString(), "No".SKTranslateFromString()});
					await checkModalResponse;
					if(checkModalResponse.Result == 1){
						return;
					}
				}
				// The player is asked to confirm losing progress only when the active scene is not
				// build index 0.
				if(currentScene != 0){
					var checkModalResponse = UIManager.main.modalWindow.ShowModal("This will erase current progress. Are you sure?".SKTranslateFromString(), new string[]{"Yes".SKTranslateFromString(), "No".SKTranslateFromString()});
					await checkModalResponse;
					if(checkModalResponse.Result == 1){
						return;
					}
				}
				// stop and cancel queue
				if(TestMoveArmy.commandQueue != null){
					TestMoveArmy.commandQueue.Clear();
					while(TestMoveArmy.activeCommand != null && TestMoveArmy.activeCommand.isExecuting){
						await Task.Yield();
					}
				}
				// The flag is cleared before scene 1 loads, so that scene starts with
				// START_NEW_GAME false.
				NewGameSetup.START_NEW_GAME = false;
				var operation = SceneManager.LoadSceneAsync(1);
				while(!operation.isDone){
					await Task.Yield();
				}
				// Once the scene has loaded, the loading screen is shown at 0 and onLoadGameBegin
				// fires, then the file is read and LoadSession is awaited. onLoadGameEnd receives
				// the full path after the loading screen is hidden.
				UIManager.main.loadingScene.Show();
				Book_Manager.main.HideBook(0);
				UIManager.main.loadingScene.SetLoadBar(0.0f);
				SaveNLoadTest.onLoadGameBegin.Invoke();
				await Task.Yield();
				SerializableSession serializableSession = new SerializableSession(false);
				serializableSession.LoadFromFile(fileName);
				await serializableSession.LoadSession();
				UIManager.main.inGameMenu.gameObject.SetActive(false);
				UIManager.main.loadingScene.Hide();
				onLoadGameEnd.Invoke(fileName);
			});

		}
	}
}
