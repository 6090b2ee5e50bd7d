/*
 * Drives a slide-in book panel with tabbed pages. ShowBook and HideBook tween the panel sideways
 * with LeanTween and resize the tab strip. SwitchPage moves pages between an opening base and a
 * closing base around the animator's flip page state, so the outgoing and incoming pages animate
 * together. The static main refers to the last instance that ran Awake.
 */
using System.Threading.Tasks;
using Aoiti.UI;
using EasyButtons;
using PrivaDex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_Manager : MonoBehaviour
{
    public static Book_Manager main;
    public float openSpeed = 1;
    public float flipPageSpeed = 1;
    public int switchDelayMS = 400;
    public bool animateBook = true;
    public RectTransform TabContainer;
    RectTransform rectTransform;
    public RectTransform closeButtonTransform;
    public TextMeshProUGUI titleText;
    public float closeSpeed;
    public int gapsOnSides;
    public int openTabWidth;
    public int closeTabWidth;
    public bool showHalf;
    bool _opened;
    /// <summary>
    /// The private setter also runs the show or hide animation. ShowBook and HideBook write _opened
    /// directly, since going through the setter would call them again.
    /// </summary>
    public bool opened
    {
        get => _opened;
        private set
        {
            _opened = value;
            if (value) ShowBook();
            else HideBook();
        }
    }
    [System.Serializable]
    public struct BookPage
    {
        public string Title;
        public GameObject gameObject;
    }
    [Header("Animation related data")]
    public Animator animator;
    public Transform openningBookBase;
    public Transform closingBookBase;
    [Header("button to book connections")]
    public SerializableDictionary<Button, BookPage> buttonToBook;
    private void Awake()
    {
        main = this;
    }
    public async void SwitchPage(Button button)
    {
        // Waits, yielding between checks, until base layer 0 is in a state tagged idle, so a
        // switch requested mid-flip starts only after the current animation.
        while (!animator.GetCurrentAnimatorStateInfo(0).IsTag("idle"))
        {
            await Task.Yield();
        }
        // Before the flip, the target page is shown under the opening base, and any visible page
        // moves to the closing base, so both take part in the animation.
        foreach (var item in buttonToBook)
        {
            if (item.Key == button)
            {
                item.Value.gameObject.transform.SetParent(openningBookBase, true);
                item.Value.gameObject.SetActive(true);
            }
            else if (item.Value.gameObject.activeSelf)
            {
                item.Value.gameObject.transform.SetParent(closingBookBase, true);
            }
        }
        if (animateBook)
        {
            animator.speed = flipPageSpeed;
            animator.SetTrigger("flip page");
            // Waits to enter the flip page state, then until 90% of its normalized time has
            // played, before the pages are finalized.
            while (!animator.GetCurrentAnimatorStateInfo(0).IsName("flip page"))
            {
                await Task.Yield();
            }
            //allow page switch animation to play
            while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < .9f)
            {
                await Task.Yield();
            }
        }
        // After the flip, only the target stays active. The title is built from its Title through
        // SmartString.
        foreach (var item in buttonToBook)
        {
            if (item.Key == button)
            {
                item.Value.gameObject.SetActive(true);
                item.Value.gameObject.transform.SetParent(openningBookBase, true);
                titleText.text = (string)new SmartString((RawString)item.Value.Title, null, true);

            }
            else
            {
                item.Value.gameObject.SetActive(false);
                item.Value.gameObject.transform.SetParent(closingBookBase, true);
            }
        }
    }
    public async void SwitchPage(GameObject book)
    {
        // A null page or an already active page returns at once. Unlike the button overload, this
        // one does not wait for idle, set animator.speed or change the title.
        if (book == null || book.activeSelf) return;
        foreach (var item in buttonToBook)
        {
            if (item.Value.gameObject == book)
            {
                item.Value.gameObject.transform.SetParent(openningBookBase, true);
                item.Value.gameObject.SetActive(true);
            }
            else if (item.Value.gameObject.activeSelf)
            {
                item.Value.gameObject.transform.SetParent(closingBookBase, true);
            }
        }
        if (animateBook)
        {
            animator.SetTrigger("flip page");
            while (!animator.GetCurrentAnimatorStateInfo(0).IsName("flip page"))
            {
                await Task.Yield();
            }
            //allow page switch animation to play
            while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < .9f)
            {
                await Task.Yield();
            }
        }
        foreach (var item in buttonToBook)
        {
            if (item.Value.gameObject == book)
            {
                item.Value.gameObject.SetActive(true);
                item.Value.gameObject.transform.SetParent(openningBookBase, true);
            }
            else
            {
                item.Value.gameObject.SetActive(false);
                item.Value.gameObject.transform.SetParent(closingBookBase, true);
            }
        }
    }
    [Button]
    private void Start()
    {
        float width = (Camera.main.scaledPixelWidth - (gapsOnSides * 2));
        width /= Aoiti.UI.UIManager.main.canvas.scaleFactor;
        // rectTransform must be cached before HideBook(0) reads its rect. A speed of 0 snaps the
        // book closed at start.
        rectTransform = GetComponent<RectTransform>();
        HideBook(0);
    }
    private void OnDisable()
    {
        // Cancels any running tweens on the panel and tab strip when the object is disabled.
        if (rectTransform != null && LeanTween.isTweening(rectTransform)) LeanTween.cancel(rectTransform);
        if (TabContainer != null && TabContainer.gameObject != null && LeanTween.isTweening(TabContainer.gameObject)) LeanTween.cancel(TabContainer.gameObject);
    }
    [Button]
    public void ShowBook() { ShowBook(showHalf); }
    [Button]
    public void ShowBook(bool showHalf)
    {
        float width = (Camera.main.scaledPixelWidth - (gapsOnSides * 2));
        width /= Aoiti.UI.UIManager.main.canvas.scaleFactor;

        if(showHalf)
        {
            // For example, with rect.x -200, width 400 and parent xMin -500, xpos = -200 + 200 +
            // 500 = 500, and x tweens to -500 at closeSpeed.
            var xpos = rectTransform.rect.x + rectTransform.rect.width / 2 - ((RectTransform)rectTransform.parent).rect.xMin;
            LeanTween.moveX(rectTransform, -xpos, closeSpeed).setEaseOutCubic();
        }
        else
        {
            width = (Camera.main.scaledPixelWidth - (gapsOnSides));
            width /= Aoiti.UI.UIManager.main.canvas.scaleFactor;
            // The full view returns x to 0 at openSpeed.
            LeanTween.moveX(rectTransform, 0, openSpeed).setEaseOutCubic();
        }
        // The tab strip grows from its current width to openTabWidth.
        LeanTween.value(TabContainer.gameObject, TabContainer.rect.width, openTabWidth, openSpeed)
            .setOnUpdate((float val) =>
            {
                TabContainer.sizeDelta = new Vector2(val, TabContainer.sizeDelta.y);
            });
        _opened = true;
    }
    public void ShowBook(GameObject book, bool showHalf)
    {
        // Slides the book open only if it is closed, then switches to the requested page.
        if (!opened)
        {
            ShowBook(showHalf);
        }
        SwitchPage(book);
    }
    public void ScootLeft()
    {
        var xpos = rectTransform.rect.x + rectTransform.rect.width / 2 - ((RectTransform)rectTransform.parent).rect.xMin;
        LeanTween.moveX(rectTransform, -xpos, closeSpeed).setEaseOutCubic();
    }
    public void ScootLeftAndBack()
    {
        // Uses half view when x is above 1, and full view otherwise. The choice is stored in
        // showHalf, so later calls to ShowBook() reuse it.
        if(rectTransform.position.x > 1)
        {
            showHalf = true;
            ScootLeft();
            return;
        }
        showHalf = false;
        ShowBook();
    }
    [Button]
    public void HideBook(float speed)
    {
        // The tab strip shrinks to closeTabWidth over openSpeed, while the panel slide uses the
        // speed argument.
        LeanTween.value(TabContainer.gameObject, TabContainer.rect.width, closeTabWidth, openSpeed)
            .setOnUpdate((float val) =>
            {
                TabContainer.sizeDelta = new Vector2(val, TabContainer.sizeDelta.y);
            });
        // With rect.x -200, width 400 and parent xMin -500, xpos is 700 and x tweens to -700 with
        // an overshooting ease. All pages are deactivated only when that slide completes.
        var xpos = rectTransform.rect.x + rectTransform.rect.width - ((RectTransform)rectTransform.parent).rect.xMin;
        LeanTween.moveX(rectTransform, -xpos, speed).setEaseOutBack().setOnComplete(() =>
        {
            foreach(var item in buttonToBook.Values)
            {
                item.gameObject.SetActive(false);
            }
        });
        // The flag turns false at once, before the slide finishes.
        _opened = false;
    }
    public void HideBook()
    {
        // Does nothing until Start has cached rectTransform.
        if (rectTransform != null)
        {
            HideBook(closeSpeed);
        }
    }
}
