/// <summary>
/// Builds a paged book out of spreads. Each UIBookData names left and right page prefabs, and each
/// UIBookDataInstance holds the pages created from them. Start builds spreads in this order: front
/// pages, subclass pages from AddMiddlePages, pages from onCreateMiddlePages listeners, then back
/// pages. Every page is instantiated inactive under pagesContent, and then spread 0 is shown. The
/// next and previous buttons move activePageIndex through ShowPage, which updates which buttons are
/// interactable and swaps the active spread. Open, close and page-turn sounds play when their event
/// strings are non-empty.
/// </summary>
[System.Serializable]
public class UIBookData
{
    public UnityEngine.GameObject leftPagePrefab;
    public UnityEngine.GameObject rightPagePrefab;
}
[System.Serializable]
public class UIBookDataInstance
{
    public UnityEngine.GameObject leftPageInstance;
    public UnityEngine.GameObject rightPageInstance;
}
public class UIPlayerBasedBookCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// Lets outside code append spreads that fall between the front and back pages while Start is
    /// running.
    /// </summary>
    public delegate void CreateMiddlePagesCallback(UIPlayerBasedBookCanvas bookCanvas, System.Collections.Generic.List<UIBookDataInstance> pages);
    [UnityEngine.HeaderAttribute("Settings")]
    [UnityEngine.SerializeField]
    private UIBookData[] frontPages;
    [UnityEngine.SerializeField]
    private UIBookData[] backPages;
    [UnityEngine.SerializeField]
    private UnityEngine.Transform pagesContent;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button previousPageButton;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button nextPageButton;
    private System.Collections.Generic.List<UIBookDataInstance> pages = new System.Collections.Generic.List<UIBookDataInstance>();
    /// <summary>
    /// Index into pages of the spread currently shown. It starts at 0, which is the spread
    /// ShowPage(0) first hides and then shows.
    /// </summary>
    private int activePageIndex;
    [UnityEngine.HeaderAttribute("Sounds")]
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string openBookSound = "event:/UI/UI_Book_Open";
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string closeBookSound = "event:/UI/UI_Book_Close";
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string previousPageSound = "event:/UI/UI_Book_PageTurn_Previous";
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string nextPageSound = "event:/UI/UI_Book_PageTurn_Next";
    public UIPlayerBasedBookCanvas.CreateMiddlePagesCallback onCreateMiddlePages;
    protected override void Start()
    {
        base.Start();
        this.AddPages(this.pages, this.frontPages);
        this.AddMiddlePages(this.pages);
        // Listeners run after AddMiddlePages, so the spreads they add come after the subclass's
        // own pages.
        this.onCreateMiddlePages?.Invoke(this, this.pages);
        this.AddPages(this.pages, this.backPages);
        if (this.nextPageButton)
        {
            this.nextPageButton.onClick.AddListener(this.NextPage);
        }
        if (this.previousPageButton)
        {
            this.previousPageButton.onClick.AddListener(this.PreviousPage);
        }
        // With no spreads at all, this only disables both buttons and returns early.
        this.ShowPage(0);
    }
    protected virtual void AddMiddlePages(System.Collections.Generic.List<UIBookDataInstance> pages)
    {
    }
    protected virtual void AddPages(System.Collections.Generic.List<UIBookDataInstance> pages, UIBookData[] pagesData)
    {
        // A null array adds nothing. Every entry adds exactly one spread, even one with no
        // prefabs, so spread indices match the data order.
        if (pagesData == null)
            return;
        int index = 0;
        for (int length = pagesData.Length; index < length; ++index)
        {
            UIBookData uiBookData = pagesData[index];
            UIBookDataInstance uiBookDataInstance = new UIBookDataInstance();
            if (uiBookData.leftPagePrefab)
                uiBookDataInstance.leftPageInstance = this.CreatePage(uiBookData.leftPagePrefab);
            if (uiBookData.rightPagePrefab)
                uiBookDataInstance.rightPageInstance = this.CreatePage(uiBookData.rightPagePrefab);
            pages.Add(uiBookDataInstance);
        }
    }
    public UnityEngine.GameObject CreatePage(UnityEngine.GameObject prefab)
    {
        // Passing false keeps the prefab's local layout under pagesContent instead of its world
        // position.
        UnityEngine.GameObject page = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(prefab, this.pagesContent, false);
        // Pages stay inactive until ShowPage turns on their spread.
        page.SetActive(false);
        return page;
    }
    public override void Show()
    {
        base.Show();
        this.SetCursorVisible(true);
        if (string.IsNullOrEmpty(this.openBookSound))
            return;
        FMODUnity.RuntimeManager.PlayOneShot(this.openBookSound);
    }
    public override void Hide()
    {
        base.Hide();
        this.SetCursorVisible(false);
        if (string.IsNullOrEmpty(this.closeBookSound))
            return;
        FMODUnity.RuntimeManager.PlayOneShot(this.closeBookSound);
    }
    private void NextPage()
    {
        this.ShowPage(this.activePageIndex + 1);
        if (string.IsNullOrEmpty(this.nextPageSound))
            return;
        FMODUnity.RuntimeManager.PlayOneShot(this.nextPageSound);
    }
    private void PreviousPage()
    {
        this.ShowPage(this.activePageIndex - 1);
        if (string.IsNullOrEmpty(this.previousPageSound))
            return;
        FMODUnity.RuntimeManager.PlayOneShot(this.previousPageSound);
    }
    private void ShowPage(int pageIndex)
    {
        // For example, with 3 spreads and pageIndex 2: next is 3 < 3, which is false, and previous
        // is 1 >= 0, which is true.
        if (this.nextPageButton)
            this.nextPageButton.interactable = pageIndex + 1 < this.pages.Count;
        if (this.previousPageButton)
            this.previousPageButton.interactable = pageIndex - 1 >= 0;
        // An out-of-range index updates only the buttons and keeps the current spread and index.
        if (pageIndex < 0 || pageIndex >= this.pages.Count)
            return;
        // The current spread is hidden before the index changes, so only one spread is ever
        // active.
        UIBookDataInstance shownSpread = this.pages[this.activePageIndex];
        if (shownSpread.leftPageInstance)
            shownSpread.leftPageInstance.SetActive(false);
        if (shownSpread.rightPageInstance)
            shownSpread.rightPageInstance.SetActive(false);
        this.activePageIndex = pageIndex;
        UIBookDataInstance nextSpread = this.pages[this.activePageIndex];
        if (nextSpread.leftPageInstance)
            nextSpread.leftPageInstance.SetActive(true);
        if (!nextSpread.rightPageInstance)
            return;
        nextSpread.rightPageInstance.SetActive(true);
    }
}
