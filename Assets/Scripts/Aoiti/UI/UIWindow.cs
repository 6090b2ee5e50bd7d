using UnityEngine;
using Aoiti.Factions;
namespace Aoiti.UI
{
	/// <summary>
	/// Generic abstract class all UI windows have to inherit from.
	/// </summary>
	public abstract class UIWindow : MonoBehaviour
	{
		/// <summary>
		/// Called when local faction's variables change, like on selection, refresh, new turn start, etc.
		/// </summary>
		/// <param name="faction"></param>
		public abstract void UpdateForFaction(Faction faction);

		/// <summary>
		/// Opens closes the GameObject. Used by OnClick events.
		/// </summary>
		public void ShowHideWindow(){
			gameObject.SetActive(!gameObject.activeSelf);
		}

		void OnEnable(){	
			transform.SetAsLastSibling();
		}
		/// <summary>
		/// Sets this window's active state to that of the linked GameObject and brings the linked GameObject to the front.
		/// </summary>
		public void ShowHideWindow(GameObject linkedWindow){
			gameObject.SetActive(linkedWindow.activeSelf);
			linkedWindow.transform.SetAsLastSibling();
		}
	}
}
