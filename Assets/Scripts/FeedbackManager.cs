/*
 * Opens fixed external web pages in the default browser; the parameterless public methods can be
 * wired straight to UI button events.
 */
using UnityEngine;

public class FeedbackManager : MonoBehaviour
{
    public void GoToFeedbackPage()
    {
        Application.OpenURL("https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform?usp=sf_link");
    }
    public void GoToSubscribePage()
    { 
        Application.OpenURL("https://docs.google.com/forms/d/e/SUBSCRIBE_FORM_ID/viewform?usp=sf_link");
    }
    public void GoToWikiPage()
    {
        Application.OpenURL("https://imperial-ambitions.fandom.com/wiki/Imperial_Ambitions_Wiki");
    }
    public void GoToSteam()
    {
        Application.OpenURL("https://store.steampowered.com/app/STEAM_APP_ID/Imperial_Ambitions/");
    }
}
