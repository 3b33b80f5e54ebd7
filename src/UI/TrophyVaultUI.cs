/*
 * Builds and runs an in-game trophy vault window entirely from code, as a single lazily created
 * instance attached under the inventory GUI or HUD. Open binds a TrophyVault, resets the search
 * and biome filter, and runs ApplyFilter, which filters TrophyDatabase.AllTrophies into a reusable
 * pool of grid slots. UpdateSlotCounts then restyles those slots from the vault's counts and
 * rewrites the header totals. Update closes the window when the vault becomes invalid or the
 * player walks away, and refreshes counts on a half-second timer. Clicking a slot opens a detail
 * modal whose buttons move items between the local player's inventory and the vault.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace BrareZa.UI
{
    public class TrophyVaultUI : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance used by the static Open, Close and IsOpen members; EnsureCreated
        /// builds it on first use and rebuilds it if its panel object has been destroyed.
        /// </summary>
        private static TrophyVaultUI _instance;
        /// <summary>
        /// Vault being shown. It is null while closed, and UpdateSlotCounts, RefreshModalStats and
        /// the take and deposit handlers return early when it is null.
        /// </summary>
        private TrophyVault _currentVault;

        // UI Elements
        private GameObject _panelRoot;
        private RectTransform _panelRect;
        private RectTransform _contentRect;
        private ScrollRect _scrollRect;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _statsText;
        private TMP_InputField _searchInput;
        private Button _depositAllBtn;
        private Button _closeBottomBtn;

        // Biome Tabs
        private readonly string[] BiomeTabNames = new string[]
        {
            "ALL", "Meadows", "Black Forest", "Swamp", "Mountain", 
            "Plains", "Ocean", "Mistlands", "Ashlands", "Deep North", "Boss Summons", "Modded"
        };
        /// <summary>
        /// These four lists are filled in the same loop in BuildBiomeTabsBar, so index i in each of
        /// them refers to BiomeTabNames[i]. UpdateBiomeTabStyles depends on that alignment.
        /// </summary>
        private List<Button> _biomeTabButtons = new List<Button>();
        private List<Image> _biomeTabBgs = new List<Image>();
        private List<Outline> _biomeTabOutlines = new List<Outline>();
        private List<TextMeshProUGUI> _biomeTabTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// Holds one of the BiomeTabNames labels. "ALL" turns biome filtering off in ApplyFilter.
        /// </summary>
        private string _currentBiomeFilter = "ALL";
        /// <summary>
        /// Raw text from the search box. ApplyFilter trims it and lowercases it before matching.
        /// </summary>
        private string _searchQuery = "";

        // Slots
        private List<TrophySlotUI> _slots = new List<TrophySlotUI>();
        /// <summary>
        /// Entries that passed the current filters, in TrophyDatabase order. Index i is bound to
        /// _slots[i].
        /// </summary>
        private List<TrophyEntry> _visibleEntries = new List<TrophyEntry>();

        // Detail Modal
        private GameObject _detailModal;
        private RectTransform _modalRect;
        private Image _modalIcon;
        private TextMeshProUGUI _modalTitle;
        private TextMeshProUGUI _modalBiome;
        private TextMeshProUGUI _modalDesc;
        private TextMeshProUGUI _modalCounts;
        private Button _modalTake1Btn;
        private Button _modalTakeStackBtn;
        /// <summary>
        /// Label of the stack button. RefreshModalStats rewrites it for boss summon entries that
        /// need more than one item.
        /// </summary>
        private TextMeshProUGUI _modalTakeStackText;
        private Button _modalDeposit1Btn;
        private Button _modalDepositAllBtn;
        private Button _modalBackBtn;
        /// <summary>
        /// Entry shown in the detail modal. A non-null value is what lets Update's timer refresh
        /// the modal and lets the take and deposit handlers act.
        /// </summary>
        private TrophyEntry _inspectedEntry;

        /// <summary>
        /// Time gathered toward the 0.5 second refresh in Update. It only advances on frames that
        /// reach the end of Update.
        /// </summary>
        private float _refreshTimer = 0f;

        /// <summary>
        /// True only when the instance exists, its panel object has not been destroyed, and the
        /// panel is active.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._panelRoot != null && _instance._panelRoot.activeSelf;

        /// <summary>
        /// Static entry point. Builds the UI on first use, refreshes the trophy database, then
        /// shows the panel with an empty search and the ALL tab selected. A null vault returns
        /// without opening anything.
        /// </summary>
        public static void Open(TrophyVault vault)
        {
            if (vault == null) return;
            // EnsureCreated must run first, because every following line dereferences _instance.
            EnsureCreated();
            
            TrophyDatabase.Refresh();
            _instance._currentVault = vault;
            _instance._panelRoot.SetActive(true);
            // Moves the panel to the end of its parent's child list, so it draws over the parent's
            // other children.
            _instance._panelRoot.transform.SetAsLastSibling();
            
            if (_instance._detailModal != null)
            {
                _instance._detailModal.SetActive(false);
            }

            if (_instance._searchInput != null)
            {
                _instance._searchInput.text = "";
            }
            _instance._searchQuery = "";
            _instance._currentBiomeFilter = "ALL";
            // The tab highlight is reset here so it matches the filter value that was just forced
            // back to ALL.
            _instance.UpdateBiomeTabStyles();
            
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            // Rebuilds the slots only after the vault, search text and filter are all set, because
            // ApplyFilter and UpdateSlotCounts read all three.
            _instance.ApplyFilter();
        }

        /// <summary>
        /// Hides the panel and any open modal, then drops the vault reference. The built UI is kept
        /// for the next Open. It also serves as the Close button's click handler and is called from
        /// Update.
        /// </summary>
        public static void Close()
        {
            if (_instance != null && _instance._panelRoot != null)
            {
                _instance._panelRoot.SetActive(false);
                if (_instance._detailModal != null)
                {
                    _instance._detailModal.SetActive(false);
                }
                _instance._currentVault = null;
            }
        }

        /// <summary>
        /// Creates the host GameObject and builds the whole hierarchy once. It returns early while
        /// a live instance with a live panel exists.
        /// </summary>
        private static void EnsureCreated()
        {
            if (_instance != null && _instance._panelRoot != null) return;

            // The parent is the inventory GUI's transform if there is one, otherwise the HUD's.
            // With neither, the object stays at the scene root.
            Transform parent = null;
            if (InventoryGui.instance != null)
            {
                parent = InventoryGui.instance.transform;
            }
            else if (Hud.instance != null)
            {
                parent = Hud.instance.transform;
            }

            GameObject go = new GameObject("BrareZa_UI");
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }

            // AddComponent gives the new object its TrophyVaultUI. BuildUI then uses that same
            // GameObject as the panel root.
            _instance = go.AddComponent<TrophyVaultUI>();
            _instance.BuildUI();
        }

        /// <summary>
        /// Builds every widget of the window under this component's own GameObject, in this order:
        /// frame, header, tab bar, footer, scroll grid, scrollbar, modal. It ends by hiding the
        /// panel, so nothing shows until Open.
        /// </summary>
        private void BuildUI()
        {
            _panelRoot = gameObject;
            // Adding a RectTransform turns the plain Transform into a UI rect, which the anchor
            // and size settings below need.
            _panelRect = _panelRoot.AddComponent<RectTransform>();
            
            // A GraphicRaycaster is added only if missing. It lets the buttons and the input field
            // on this panel receive pointer events.
            if (_panelRoot.GetComponent<GraphicRaycaster>() == null)
            {
                _panelRoot.AddComponent<GraphicRaycaster>();
            }

            // Main frame - 1120x700
            _panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            _panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            _panelRect.pivot = new Vector2(0.5f, 0.5f);
            _panelRect.sizeDelta = new Vector2(1120f, 700f);
            _panelRect.anchoredPosition = Vector2.zero;

            Image bgImage = _panelRoot.AddComponent<Image>();
            // Reuses the sprite of the game's container panel as a sliced image when it is
            // available. Otherwise the image is drawn as a flat tint.
            if (InventoryGui.instance != null && InventoryGui.instance.m_container != null)
            {
                Image origBg = InventoryGui.instance.m_container.GetComponent<Image>();
                if (origBg != null && origBg.sprite != null)
                {
                    bgImage.sprite = origBg.sprite;
                    bgImage.type = Image.Type.Sliced;
                }
            }
            // This colour multiplies the borrowed sprite, or fills the panel on its own when no
            // sprite was found.
            bgImage.color = new Color(0.10f, 0.09f, 0.08f, 0.98f);
            var frameOutline = _panelRoot.AddComponent<Outline>();
            frameOutline.effectColor = new Color(0.85f, 0.65f, 0.25f, 0.95f);
            frameOutline.effectDistance = new Vector2(2f, -2f);

            // Fetch font
            TMP_FontAsset font = GetValheimFont();

            // Header
            GameObject headerGo = new GameObject("Header", typeof(RectTransform));
            headerGo.transform.SetParent(_panelRect, false);
            RectTransform headerRect = (RectTransform)headerGo.transform;
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            // The header stretches across the top edge: width offset 0 on a 0-to-1 horizontal
            // anchor, and a fixed 52 px height hanging down from the top.
            headerRect.sizeDelta = new Vector2(0f, 52f);
            headerRect.anchoredPosition = Vector2.zero;

            // Stats Text (Top Left)
            GameObject statsGo = new GameObject("Stats", typeof(RectTransform));
            statsGo.transform.SetParent(headerRect, false);
            _statsText = statsGo.AddComponent<TextMeshProUGUI>();
            _statsText.font = font;
            _statsText.fontSize = 14f;
            _statsText.fontStyle = FontStyles.Bold;
            _statsText.color = new Color(0.75f, 0.9f, 1f);
            _statsText.text = "Collected: 0 / 0";
            _statsText.alignment = TextAlignmentOptions.Left;
            _statsText.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform statsRect = (RectTransform)statsGo.transform;
            statsRect.anchorMin = new Vector2(0f, 0.5f);
            statsRect.anchorMax = new Vector2(0f, 0.5f);
            statsRect.pivot = new Vector2(0f, 0.5f);
            statsRect.sizeDelta = new Vector2(340f, 36f);
            // Left-anchored 32 px in from the panel edge. Long totals are cut with an ellipsis
            // inside the 340 px box instead of running into the centred title.
            statsRect.anchoredPosition = new Vector2(32f, 0f);

            // Title Text (Centered)
            GameObject titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(headerRect, false);
            _titleText = titleGo.AddComponent<TextMeshProUGUI>();
            _titleText.font = font;
            _titleText.fontSize = 22f;
            _titleText.fontStyle = FontStyles.Bold;
            _titleText.alignment = TextAlignmentOptions.Center;
            _titleText.color = new Color(1f, 0.85f, 0.35f);
            _titleText.text = "TROPHY VAULT";
            RectTransform titleRect = (RectTransform)titleGo.transform;
            titleRect.anchorMin = new Vector2(0.5f, 0.5f);
            titleRect.anchorMax = new Vector2(0.5f, 0.5f);
            titleRect.pivot = new Vector2(0.5f, 0.5f);
            titleRect.sizeDelta = new Vector2(240f, 36f);
            titleRect.anchoredPosition = Vector2.zero;

            // Search Input in Header (Right)
            _searchInput = CreateSearchField(headerRect, font);

            // Biome Tabs Bar
            BuildBiomeTabsBar(font);

            // Bottom Footer Action Bar
            GameObject bottomBar = new GameObject("BottomBar", typeof(RectTransform));
            bottomBar.transform.SetParent(_panelRect, false);
            RectTransform bottomRect = (RectTransform)bottomBar.transform;
            bottomRect.anchorMin = new Vector2(0f, 0f);
            bottomRect.anchorMax = new Vector2(1f, 0f);
            bottomRect.pivot = new Vector2(0.5f, 0f);
            // The footer stretches along the bottom edge at 56 px tall. The two buttons are
            // centred on it and placed left and right by their anchored X.
            bottomRect.sizeDelta = new Vector2(0f, 56f);
            bottomRect.anchoredPosition = Vector2.zero;

            GameObject depositBtnGo = new GameObject("DepositAllBtn", typeof(RectTransform));
            depositBtnGo.transform.SetParent(bottomRect, false);
            RectTransform depositBtnRect = (RectTransform)depositBtnGo.transform;
            depositBtnRect.anchorMin = new Vector2(0.5f, 0.5f);
            depositBtnRect.anchorMax = new Vector2(0.5f, 0.5f);
            depositBtnRect.pivot = new Vector2(0.5f, 0.5f);
            depositBtnRect.sizeDelta = new Vector2(250f, 36f);
            // At -85 the 250 px deposit button spans -210 to 40. The close button at 130 with 150
            // px width spans 55 to 205, which leaves a 15 px gap between them.
            depositBtnRect.anchoredPosition = new Vector2(-85f, 0f);
            
            Image depositBtnBg = depositBtnGo.AddComponent<Image>();
            depositBtnBg.color = new Color(0.16f, 0.40f, 0.20f, 0.95f);
            _depositAllBtn = depositBtnGo.AddComponent<Button>();
            _depositAllBtn.onClick.AddListener(DepositAllPlayerTrophies);
            Outline depOutline = depositBtnGo.AddComponent<Outline>();
            depOutline.effectColor = new Color(0.4f, 0.9f, 0.5f, 1f);

            GameObject depTextGo = new GameObject("Text", typeof(RectTransform));
            depTextGo.transform.SetParent(depositBtnRect, false);
            TextMeshProUGUI depTxt = depTextGo.AddComponent<TextMeshProUGUI>();
            depTxt.font = font;
            depTxt.fontSize = 14f;
            depTxt.fontStyle = FontStyles.Bold;
            depTxt.alignment = TextAlignmentOptions.Center;
            depTxt.color = Color.white;
            depTxt.text = "Deposit All Trophies";
            // Turning off raycasting on the label lets clicks reach the Button on its parent.
            depTxt.raycastTarget = false;

            GameObject closeBtnGo = new GameObject("CloseBottomBtn", typeof(RectTransform));
            closeBtnGo.transform.SetParent(bottomRect, false);
            RectTransform closeBtnRect = (RectTransform)closeBtnGo.transform;
            closeBtnRect.anchorMin = new Vector2(0.5f, 0.5f);
            closeBtnRect.anchorMax = new Vector2(0.5f, 0.5f);
            closeBtnRect.pivot = new Vector2(0.5f, 0.5f);
            closeBtnRect.sizeDelta = new Vector2(150f, 36f);
            closeBtnRect.anchoredPosition = new Vector2(130f, 0f);
            
            Image closeBtnBg = closeBtnGo.AddComponent<Image>();
            closeBtnBg.color = new Color(0.24f, 0.18f, 0.16f, 0.95f);
            _closeBottomBtn = closeBtnGo.AddComponent<Button>();
            _closeBottomBtn.onClick.AddListener(Close);
            Outline closeOutline = closeBtnGo.AddComponent<Outline>();
            closeOutline.effectColor = new Color(0.7f, 0.55f, 0.35f, 1f);

            GameObject closeTextGo = new GameObject("Text", typeof(RectTransform));
            closeTextGo.transform.SetParent(closeBtnRect, false);
            TextMeshProUGUI closeTxt = closeTextGo.AddComponent<TextMeshProUGUI>();
            closeTxt.font = font;
            closeTxt.fontSize = 14f;
            closeTxt.fontStyle = FontStyles.Bold;
            closeTxt.alignment = TextAlignmentOptions.Center;
            closeTxt.color = new Color(0.95f, 0.9f, 0.8f);
            closeTxt.text = "Close";
            closeTxt.raycastTarget = false;

            // Scroll View (Middle area)
            GameObject scrollGo = new GameObject("ScrollView", typeof(RectTransform));
            scrollGo.transform.SetParent(_panelRect, false);
            RectTransform scrollRect = (RectTransform)scrollGo.transform;
            scrollRect.anchorMin = new Vector2(0f, 0f);
            scrollRect.anchorMax = new Vector2(1f, 1f);
            // With full-stretch anchors, these negative deltas give 1120-54 = 1066 by 700-154 =
            // 546. The -18 Y offset moves the area down so it clears the header and tab bar, and
            // the -10 X offset leaves room for the scrollbar.
            scrollRect.sizeDelta = new Vector2(-54f, -154f);
            scrollRect.anchoredPosition = new Vector2(-10f, -18f);

            _scrollRect = scrollGo.AddComponent<ScrollRect>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Only vertical, clamped scrolling. The high sensitivity scrolls roughly one 168 px
            // row per wheel step.
            _scrollRect.scrollSensitivity = 180f;

            // RectMask2D clips slots that scroll outside the view's rectangle.
            scrollGo.AddComponent<RectMask2D>();

            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(scrollRect, false);
            _contentRect = (RectTransform)contentGo.transform;
            _contentRect.anchorMin = new Vector2(0f, 1f);
            _contentRect.anchorMax = new Vector2(1f, 1f);
            _contentRect.pivot = new Vector2(0f, 1f);
            // The content is anchored to the top edge with a top-left pivot, so it grows downward.
            // The 1000 height is only a start, since the ContentSizeFitter below replaces it with
            // the grid's preferred height.
            _contentRect.sizeDelta = new Vector2(0f, 1000f); // Will expand dynamically

            GridLayoutGroup grid = contentGo.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(136f, 168f);
            grid.spacing = new Vector2(12f, 14f);
            grid.padding = new RectOffset(10, 10, 10, 10);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Seven columns take 10+7*136+6*12+10 = 1044 px, which fits the 1066 px view. For
            // example, 15 visible slots make 3 rows, so the height is 10+3*168+2*14+10 = 552.
            grid.constraintCount = 7; // 7 slots per row

            ContentSizeFitter fitter = contentGo.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scrollRect.content = _contentRect;

            // Scrollbar
            BuildScrollbar(scrollGo.transform, _scrollRect);

            // Detail Modal
            BuildDetailModal(font);

            _panelRoot.SetActive(false);
        }

        /// <summary>
        /// Builds a TMP_InputField right-aligned in the header. It has a clipped text area holding
        /// a placeholder and the live text, and each edit goes through OnSearchChanged.
        /// </summary>
        private TMP_InputField CreateSearchField(Transform parent, TMP_FontAsset font)
        {
            GameObject root = new GameObject("SearchInput", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = new Vector2(1f, 0.5f);
            rootRect.anchorMax = new Vector2(1f, 0.5f);
            rootRect.pivot = new Vector2(1f, 0.5f);
            rootRect.sizeDelta = new Vector2(230f, 32f);
            rootRect.anchoredPosition = new Vector2(-32f, 0f);

            Image img = root.AddComponent<Image>();
            img.color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            
            Outline outline = root.AddComponent<Outline>();
            outline.effectColor = new Color(0.7f, 0.55f, 0.25f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);

            // Text area
            GameObject txtAreaGo = new GameObject("TextArea", typeof(RectTransform));
            txtAreaGo.transform.SetParent(rootRect, false);
            RectTransform txtAreaRect = (RectTransform)txtAreaGo.transform;
            txtAreaRect.anchorMin = Vector2.zero;
            txtAreaRect.anchorMax = Vector2.one;
            // The text area is inset 8 px on each side and 3 px top and bottom inside the box. Its
            // RectMask2D clips long input to that area.
            txtAreaRect.sizeDelta = new Vector2(-16f, -6f);
            txtAreaRect.anchoredPosition = Vector2.zero;
            txtAreaGo.AddComponent<RectMask2D>();

            // Placeholder
            GameObject phGo = new GameObject("Placeholder", typeof(RectTransform));
            phGo.transform.SetParent(txtAreaRect, false);
            RectTransform phRect = (RectTransform)phGo.transform;
            phRect.anchorMin = Vector2.zero;
            phRect.anchorMax = Vector2.one;
            phRect.sizeDelta = Vector2.zero;
            TextMeshProUGUI phText = phGo.AddComponent<TextMeshProUGUI>();
            phText.font = font;
            phText.fontSize = 13f;
            phText.fontStyle = FontStyles.Italic;
            phText.color = new Color(0.65f, 0.6f, 0.5f, 0.7f);
            phText.alignment = TextAlignmentOptions.Left;
            phText.text = "🔍 Search...";

            // Actual text
            GameObject txtAreaTextGo = new GameObject("Text", typeof(RectTransform));
            txtAreaTextGo.transform.SetParent(txtAreaRect, false);
            RectTransform txtAreaTextRect = (RectTransform)txtAreaTextGo.transform;
            txtAreaTextRect.anchorMin = Vector2.zero;
            txtAreaTextRect.anchorMax = Vector2.one;
            txtAreaTextRect.sizeDelta = Vector2.zero;
            TextMeshProUGUI textComp = txtAreaTextGo.AddComponent<TextMeshProUGUI>();
            textComp.font = font;
            textComp.fontSize = 13f;
            textComp.color = new Color(1f, 0.92f, 0.8f);
            textComp.alignment = TextAlignmentOptions.Left;

            TMP_InputField input = root.AddComponent<TMP_InputField>();
            input.textViewport = txtAreaRect;
            input.textComponent = textComp;
            input.placeholder = phText;
            input.fontAsset = font;
            // Input is capped at 40 characters. Every change, typed or set from code, goes to
            // OnSearchChanged, which re-filters immediately.
            input.characterLimit = 40;
            input.onValueChanged.AddListener(OnSearchChanged);

            return input;
        }

        /// <summary>
        /// Creates one button per BiomeTabNames entry in a horizontal row just under the header.
        /// The layout group gives every tab an equal width.
        /// </summary>
        private void BuildBiomeTabsBar(TMP_FontAsset font)
        {
            // Container underneath header
            GameObject tabsBar = new GameObject("BiomeTabsBar", typeof(RectTransform));
            tabsBar.transform.SetParent(_panelRect, false);
            RectTransform tabsRect = (RectTransform)tabsBar.transform;
            tabsRect.anchorMin = new Vector2(0f, 1f);
            tabsRect.anchorMax = new Vector2(1f, 1f);
            tabsRect.pivot = new Vector2(0.5f, 1f);
            tabsRect.sizeDelta = new Vector2(-54f, 32f);
            // Placed 54 px below the top, just under the 52 px header, and 32 px tall, using the
            // same 54 px width reduction as the scroll view.
            tabsRect.anchoredPosition = new Vector2(0f, -54f);

            HorizontalLayoutGroup tabsLayout = tabsBar.AddComponent<HorizontalLayoutGroup>();
            tabsLayout.spacing = 5f;
            tabsLayout.childControlWidth = true;
            tabsLayout.childControlHeight = true;
            tabsLayout.childForceExpandWidth = true;
            tabsLayout.childForceExpandHeight = true;

            // The parallel style lists are cleared before refilling, so their indices stay aligned
            // with BiomeTabNames.
            _biomeTabButtons.Clear();
            _biomeTabBgs.Clear();
            _biomeTabOutlines.Clear();
            _biomeTabTexts.Clear();

            for (int i = 0; i < BiomeTabNames.Length; i++)
            {
                string label = BiomeTabNames[i];

                GameObject btnGo = new GameObject("Tab_" + label, typeof(RectTransform));
                btnGo.transform.SetParent(tabsRect, false);
                Image bg = btnGo.AddComponent<Image>();
                bg.color = new Color(0.12f, 0.10f, 0.09f, 0.90f);
                Outline outline = btnGo.AddComponent<Outline>();
                outline.effectColor = new Color(0.4f, 0.32f, 0.20f, 0.6f);

                Button btn = btnGo.AddComponent<Button>();
                // label is declared inside the loop body, so each lambda captures its own tab name
                // instead of the last one.
                btn.onClick.AddListener(() => SetBiomeFilter(label));

                GameObject txtGo = new GameObject("Text", typeof(RectTransform));
                txtGo.transform.SetParent(btnGo.transform, false);
                RectTransform txtRect = (RectTransform)txtGo.transform;
                txtRect.anchorMin = Vector2.zero;
                txtRect.anchorMax = Vector2.one;
                txtRect.sizeDelta = Vector2.zero;

                TextMeshProUGUI txt = txtGo.AddComponent<TextMeshProUGUI>();
                txt.font = font;
                // Labels longer than 10 characters use a smaller size. For example, "Black Forest"
                // (12) gets 10pt and "Deep North" (10) keeps 11.5pt.
                txt.fontSize = label.Length > 10 ? 10f : 11.5f;
                txt.fontStyle = FontStyles.Bold;
                txt.alignment = TextAlignmentOptions.Center;
                txt.color = new Color(0.75f, 0.70f, 0.62f);
                txt.text = label;
                txt.raycastTarget = false;

                _biomeTabButtons.Add(btn);
                _biomeTabBgs.Add(bg);
                _biomeTabOutlines.Add(outline);
                _biomeTabTexts.Add(txt);
            }
        }

        /// <summary>
        /// Tab click handler. Stores the filter, restyles the tabs, rebuilds the slot list, then
        /// scrolls back to the top; a normalized position of 1 is the top for a vertical
        /// ScrollRect.
        /// </summary>
        private void SetBiomeFilter(string biomeName)
        {
            _currentBiomeFilter = biomeName;
            UpdateBiomeTabStyles();
            ApplyFilter();
            
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Recolours every tab for one of four states: selected or not, crossed with whether it is
        /// the Boss Summons tab. It indexes the parallel lists by the BiomeTabNames position.
        /// </summary>
        private void UpdateBiomeTabStyles()
        {
            for (int i = 0; i < BiomeTabNames.Length; i++)
            {
                string label = BiomeTabNames[i];
                bool isSummon = string.Equals(label, "Boss Summons", StringComparison.OrdinalIgnoreCase);
                bool isSelected = string.Equals(label, _currentBiomeFilter, StringComparison.OrdinalIgnoreCase);

                if (isSelected)
                {
                    if (isSummon)
                    {
                        _biomeTabBgs[i].color = new Color(0.48f, 0.30f, 0.05f, 0.98f); // Brighter Gold tint
                        _biomeTabOutlines[i].effectColor = new Color(1f, 0.9f, 0.3f, 1f);
                        _biomeTabTexts[i].color = new Color(1f, 0.95f, 0.45f);
                    }
                    else
                    {
                        _biomeTabBgs[i].color = new Color(0.35f, 0.26f, 0.12f, 0.95f);
                        _biomeTabOutlines[i].effectColor = new Color(1f, 0.85f, 0.25f, 1f);
                        _biomeTabTexts[i].color = new Color(1f, 0.95f, 0.45f);
                    }
                }
                else
                {
                    if (isSummon)
                    {
                        _biomeTabBgs[i].color = new Color(0.20f, 0.14f, 0.07f, 0.85f);
                        _biomeTabOutlines[i].effectColor = new Color(0.7f, 0.5f, 0.18f, 0.75f);
                        _biomeTabTexts[i].color = new Color(0.95f, 0.8f, 0.4f);
                    }
                    else
                    {
                        _biomeTabBgs[i].color = new Color(0.12f, 0.10f, 0.09f, 0.85f);
                        _biomeTabOutlines[i].effectColor = new Color(0.4f, 0.32f, 0.20f, 0.6f);
                        _biomeTabTexts[i].color = new Color(0.7f, 0.65f, 0.58f);
                    }
                }
            }
        }

        /// <summary>
        /// Called for every change to the search text, including the reset in Open. It re-filters
        /// at once with no delay.
        /// </summary>
        private void OnSearchChanged(string text)
        {
            _searchQuery = text;
            ApplyFilter();
        }

        /// <summary>
        /// The scrollbar is parented to the panel, not the scroll view, so the view's RectMask2D
        /// does not clip it. Its 16 px strip runs along the right edge with the same -18 Y offset
        /// as the view.
        /// </summary>
        private void BuildScrollbar(Transform scrollParent, ScrollRect sRect)
        {
            GameObject sbGo = new GameObject("Scrollbar", typeof(RectTransform));
            sbGo.transform.SetParent(_panelRect, false);
            RectTransform sbRect = (RectTransform)sbGo.transform;
            sbRect.anchorMin = new Vector2(1f, 0f);
            sbRect.anchorMax = new Vector2(1f, 1f);
            sbRect.pivot = new Vector2(1f, 0.5f);
            // The height is 700-156 = 544, two pixels shorter than the 546 px scroll view it sits
            // beside.
            sbRect.sizeDelta = new Vector2(16f, -156f);
            sbRect.anchoredPosition = new Vector2(-14f, -18f);

            Image sbBg = sbGo.AddComponent<Image>();
            sbBg.color = new Color(0.08f, 0.07f, 0.06f, 0.9f);
            Outline sbOutline = sbGo.AddComponent<Outline>();
            sbOutline.effectColor = new Color(0.4f, 0.32f, 0.2f, 0.8f);

            GameObject slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            slidingArea.transform.SetParent(sbRect, false);
            RectTransform slidingRect = (RectTransform)slidingArea.transform;
            slidingRect.anchorMin = Vector2.zero;
            slidingRect.anchorMax = Vector2.one;
            slidingRect.sizeDelta = Vector2.zero;

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform));
            handleGo.transform.SetParent(slidingRect, false);
            RectTransform handleRect = (RectTransform)handleGo.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.sizeDelta = Vector2.zero;
            Image handleImg = handleGo.AddComponent<Image>();
            handleImg.color = new Color(0.7f, 0.52f, 0.22f, 0.95f);
            Outline hOutline = handleGo.AddComponent<Outline>();
            hOutline.effectColor = new Color(0.95f, 0.8f, 0.4f, 1f);

            Scrollbar scrollbar = sbGo.AddComponent<Scrollbar>();
            // BottomToTop matches ScrollRect's vertical convention, where 1 is the top. The handle
            // fills the sliding area, and the ScrollRect sizes it to the visible fraction.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handleImg;
            scrollbar.handleRect = handleRect;

            sRect.verticalScrollbar = scrollbar;
            // Permanent visibility keeps the bar shown even when every slot fits without
            // scrolling.
            sRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        /// <summary>
        /// Builds the 620x470 detail window centred in the panel, hidden by default. Its stack of
        /// icon, title, biome line, description, counts and a row of five buttons is laid out from
        /// the top and bottom edges.
        /// </summary>
        private void BuildDetailModal(TMP_FontAsset font)
        {
            _detailModal = new GameObject("DetailModal", typeof(RectTransform));
            _detailModal.transform.SetParent(_panelRect, false);
            _modalRect = (RectTransform)_detailModal.transform;
            _modalRect.anchorMin = new Vector2(0.5f, 0.5f);
            _modalRect.anchorMax = new Vector2(0.5f, 0.5f);
            _modalRect.pivot = new Vector2(0.5f, 0.5f);
            _modalRect.sizeDelta = new Vector2(620f, 470f);
            _modalRect.anchoredPosition = Vector2.zero;

            Image modalBg = _detailModal.AddComponent<Image>();
            modalBg.color = new Color(0.09f, 0.08f, 0.07f, 0.98f);
            Outline modalOutline = _detailModal.AddComponent<Outline>();
            modalOutline.effectColor = new Color(1f, 0.85f, 0.35f, 1f);
            modalOutline.effectDistance = new Vector2(2f, -2f);

            // Icon holder within modal
            GameObject iconFrame = new GameObject("ModalIconFrame", typeof(RectTransform));
            iconFrame.transform.SetParent(_modalRect, false);
            RectTransform iconFrameRect = (RectTransform)iconFrame.transform;
            iconFrameRect.anchorMin = new Vector2(0.5f, 1f);
            iconFrameRect.anchorMax = new Vector2(0.5f, 1f);
            iconFrameRect.pivot = new Vector2(0.5f, 1f);
            iconFrameRect.sizeDelta = new Vector2(90f, 90f);
            iconFrameRect.anchoredPosition = new Vector2(0f, -20f);

            Image iconFrameImg = iconFrame.AddComponent<Image>();
            iconFrameImg.color = new Color(0.14f, 0.12f, 0.10f, 0.95f);
            Outline iconFrameOut = iconFrame.AddComponent<Outline>();
            iconFrameOut.effectColor = new Color(1f, 0.82f, 0.32f, 1f);

            GameObject modalIconGo = new GameObject("Icon", typeof(RectTransform));
            modalIconGo.transform.SetParent(iconFrameRect, false);
            RectTransform modalIconRect = (RectTransform)modalIconGo.transform;
            modalIconRect.anchorMin = Vector2.zero;
            modalIconRect.anchorMax = Vector2.one;
            modalIconRect.sizeDelta = Vector2.zero;
            _modalIcon = modalIconGo.AddComponent<Image>();
            _modalIcon.preserveAspect = true;

            // Title within modal
            GameObject modalTitleGo = new GameObject("Title", typeof(RectTransform));
            modalTitleGo.transform.SetParent(_modalRect, false);
            RectTransform modalTitleRect = (RectTransform)modalTitleGo.transform;
            modalTitleRect.anchorMin = new Vector2(0.05f, 1f);
            modalTitleRect.anchorMax = new Vector2(0.95f, 1f);
            modalTitleRect.pivot = new Vector2(0.5f, 1f);
            modalTitleRect.sizeDelta = new Vector2(0f, 32f);
            modalTitleRect.anchoredPosition = new Vector2(0f, -118f);
            _modalTitle = modalTitleGo.AddComponent<TextMeshProUGUI>();
            _modalTitle.font = font;
            _modalTitle.fontSize = 22f;
            _modalTitle.fontStyle = FontStyles.Bold;
            _modalTitle.alignment = TextAlignmentOptions.Center;
            _modalTitle.color = new Color(1f, 0.85f, 0.3f);

            // Biome text
            GameObject modalBiomeGo = new GameObject("Biome", typeof(RectTransform));
            modalBiomeGo.transform.SetParent(_modalRect, false);
            RectTransform modalBiomeRect = (RectTransform)modalBiomeGo.transform;
            modalBiomeRect.anchorMin = new Vector2(0.05f, 1f);
            modalBiomeRect.anchorMax = new Vector2(0.95f, 1f);
            modalBiomeRect.pivot = new Vector2(0.5f, 1f);
            modalBiomeRect.sizeDelta = new Vector2(0f, 22f);
            modalBiomeRect.anchoredPosition = new Vector2(0f, -150f);
            _modalBiome = modalBiomeGo.AddComponent<TextMeshProUGUI>();
            _modalBiome.font = font;
            _modalBiome.fontSize = 14f;
            _modalBiome.fontStyle = FontStyles.Normal;
            _modalBiome.alignment = TextAlignmentOptions.Center;
            _modalBiome.color = new Color(0.68f, 0.85f, 1f);

            // Description text
            GameObject modalDescGo = new GameObject("Desc", typeof(RectTransform));
            modalDescGo.transform.SetParent(_modalRect, false);
            RectTransform modalDescRect = (RectTransform)modalDescGo.transform;
            modalDescRect.anchorMin = new Vector2(0.06f, 0.3f);
            modalDescRect.anchorMax = new Vector2(0.94f, 1f);
            modalDescRect.pivot = new Vector2(0.5f, 1f);
            modalDescRect.sizeDelta = new Vector2(0f, -180f);
            // The description is stretched vertically from 30% of the modal's height up to its
            // top. The -180 height delta and -180 offset together push its top edge below the
            // icon, title and biome lines.
            modalDescRect.anchoredPosition = new Vector2(0f, -180f);
            _modalDesc = modalDescGo.AddComponent<TextMeshProUGUI>();
            _modalDesc.font = font;
            _modalDesc.fontSize = 14.5f;
            _modalDesc.lineSpacing = 1.15f;
            _modalDesc.alignment = TextAlignmentOptions.Top;
            _modalDesc.color = new Color(0.92f, 0.9f, 0.85f);
            _modalDesc.enableWordWrapping = true;

            // Counts inside modal
            GameObject modalCountsGo = new GameObject("Counts", typeof(RectTransform));
            modalCountsGo.transform.SetParent(_modalRect, false);
            RectTransform modalCountsRect = (RectTransform)modalCountsGo.transform;
            modalCountsRect.anchorMin = new Vector2(0.05f, 0f);
            modalCountsRect.anchorMax = new Vector2(0.95f, 0f);
            modalCountsRect.pivot = new Vector2(0.5f, 0f);
            modalCountsRect.sizeDelta = new Vector2(0f, 28f);
            // The counts line sits 80 px above the bottom, just over the button row that starts at
            // 22 px.
            modalCountsRect.anchoredPosition = new Vector2(0f, 80f);
            _modalCounts = modalCountsGo.AddComponent<TextMeshProUGUI>();
            _modalCounts.font = font;
            _modalCounts.fontSize = 15.5f;
            _modalCounts.fontStyle = FontStyles.Bold;
            _modalCounts.alignment = TextAlignmentOptions.Center;
            _modalCounts.color = new Color(0.75f, 0.9f, 1f);

            // Buttons bar in modal (bottom)
            GameObject modalBtnsGo = new GameObject("Buttons", typeof(RectTransform));
            modalBtnsGo.transform.SetParent(_modalRect, false);
            RectTransform modalBtnsRect = (RectTransform)modalBtnsGo.transform;
            modalBtnsRect.anchorMin = new Vector2(0.04f, 0f);
            modalBtnsRect.anchorMax = new Vector2(0.96f, 0f);
            modalBtnsRect.pivot = new Vector2(0.5f, 0f);
            modalBtnsRect.sizeDelta = new Vector2(0f, 42f);
            modalBtnsRect.anchoredPosition = new Vector2(0f, 22f);

            HorizontalLayoutGroup modalLayout = modalBtnsGo.AddComponent<HorizontalLayoutGroup>();
            modalLayout.spacing = 10f;
            modalLayout.childControlWidth = true;
            modalLayout.childControlHeight = true;
            modalLayout.childForceExpandWidth = true;
            modalLayout.childForceExpandHeight = true;

            _modalTake1Btn = CreateModalButton(modalBtnsGo.transform, "Take 1", new Color(0.18f, 0.32f, 0.44f), () => OnModalTake(1), font);
            // 9999 is the sentinel OnModalTake reads as "take a stack". For boss summon entries
            // needing more than one item, any amount above 1 becomes RequiredSummonCount instead.
            _modalTakeStackBtn = CreateModalButton(modalBtnsGo.transform, "Take Stack", new Color(0.15f, 0.28f, 0.40f), () => OnModalTake(9999), font, out _modalTakeStackText);
            _modalDeposit1Btn = CreateModalButton(modalBtnsGo.transform, "Deposit 1", new Color(0.16f, 0.38f, 0.20f), () => OnModalDeposit(1), font);
            // Deposit All passes 999, which OnModalDeposit clamps to the player's inventory count.
            // A player holding 1200 would move only 999 per click.
            _modalDepositAllBtn = CreateModalButton(modalBtnsGo.transform, "Deposit All", new Color(0.14f, 0.34f, 0.18f), () => OnModalDeposit(999), font);
            _modalBackBtn = CreateModalButton(modalBtnsGo.transform, "Back", new Color(0.30f, 0.20f, 0.18f), CloseDetailModal, font);

            _detailModal.SetActive(false);
        }

        /// <summary>
        /// Convenience overload for callers that do not need the label component; it discards the
        /// out value.
        /// </summary>
        private Button CreateModalButton(Transform parent, string label, Color color, UnityAction action, TMP_FontAsset font) =>
            CreateModalButton(parent, label, color, action, font, out _);

        /// <summary>
        /// Creates one modal button with a tinted background, an outline and a centred label. The
        /// label is returned through textComp so the caller can change it later.
        /// </summary>
        private Button CreateModalButton(Transform parent, string label, Color color, UnityAction action, TMP_FontAsset font, out TextMeshProUGUI textComp)
        {
            GameObject btnGo = new GameObject(label + "Btn", typeof(RectTransform));
            btnGo.transform.SetParent(parent, false);
            Image bg = btnGo.AddComponent<Image>();
            bg.color = color;
            Outline outline = btnGo.AddComponent<Outline>();
            outline.effectColor = new Color(0.8f, 0.7f, 0.4f, 0.8f);
            Button btn = btnGo.AddComponent<Button>();
            btn.onClick.AddListener(action);

            GameObject txtGo = new GameObject("Text", typeof(RectTransform));
            txtGo.transform.SetParent(btnGo.transform, false);
            RectTransform txtRect = (RectTransform)txtGo.transform;
            txtRect.anchorMin = Vector2.zero;
            txtRect.anchorMax = Vector2.one;
            txtRect.sizeDelta = Vector2.zero;
            TextMeshProUGUI txt = txtGo.AddComponent<TextMeshProUGUI>();
            txt.font = font;
            txt.fontSize = 13.5f;
            txt.fontStyle = FontStyles.Bold;
            txt.alignment = TextAlignmentOptions.Center;
            txt.color = Color.white;
            txt.text = label;
            txt.raycastTarget = false;

            textComp = txt;
            return btn;
        }

        /// <summary>
        /// Per-frame driver while open. It closes on an invalid vault, keeps the cursor free, gives
        /// the focused search box priority, then handles closing keys, player distance and the
        /// timed count refresh, in that order.
        /// </summary>
        private void Update()
        {
            // Covers both the closed case and a bound vault that has become invalid. Only the
            // second one calls Close, since the panel is still showing then.
            if (!IsOpen || _currentVault == null || !_currentVault.IsValid)
            {
                if (IsOpen) Close();
                return;
            }

            // The cursor is unlocked and shown every frame, through both the game's ZCursor
            // wrapper and Unity's Cursor.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Typing check
            if (_searchInput != null && _searchInput.isFocused)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    _searchInput.DeactivateInputField();
                }
                return;
            }

            // Escape handling
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E) || ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                if (_detailModal != null && _detailModal.activeSelf)
                {
                    CloseDetailModal();
                }
                else
                {
                    Close();
                }
                return;
            }

            // Player distance check
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                float dist = Vector3.Distance(player.transform.position, _currentVault.transform.position);
                // More than 6 world units between the player and the vault closes the window. No
                // check is made when there is no local player.
                if (dist > 6f)
                {
                    Close();
                    return;
                }
            }

            // Throttled counts & detail modal auto-refresh
            _refreshTimer += Time.deltaTime;
            // Counts and modal stats refresh at most twice a second, and the timer restarts from
            // zero each time, not from the overflow.
            if (_refreshTimer >= 0.5f)
            {
                _refreshTimer = 0f;
                UpdateSlotCounts();
                
                if (_detailModal != null && _detailModal.activeSelf && _inspectedEntry != null)
                {
                    RefreshModalStats();
                }
            }
        }

        /// <summary>
        /// Filters every database entry by the active tab and then the search text, grows the slot
        /// pool to fit, binds the matches in order and hides the extra slots. It ends with
        /// UpdateSlotCounts so the new bindings get their collected or locked styling.
        /// </summary>
        public void ApplyFilter()
        {
            _visibleEntries.Clear();

            var all = TrophyDatabase.AllTrophies;
            // A null query becomes empty. Trimming means a query of only spaces matches
            // everything.
            string q = _searchQuery?.Trim().ToLowerInvariant() ?? "";

            for (int i = 0; i < all.Count; i++)
            {
                TrophyEntry e = all[i];

                // Biome filter
                if (_currentBiomeFilter != "ALL")
                {
                    if (string.Equals(_currentBiomeFilter, "Boss Summons", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!e.IsBossSummon) continue;
                    }
                    else if (string.Equals(_currentBiomeFilter, "Hildir", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!e.BiomeName.StartsWith("Hildir", StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    else if (!string.Equals(e.BiomeName, _currentBiomeFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                // Search query filter
                if (!string.IsNullOrEmpty(q))
                {
                    // A case-insensitive substring match on the localized name, prefab name or
                    // boss name, skipping null fields. For example, "troll" keeps any entry whose
                    // localized name contains "Troll".
                    bool matches = (e.LocalizedName != null && e.LocalizedName.ToLowerInvariant().Contains(q)) ||
                                   (e.PrefabName != null && e.PrefabName.ToLowerInvariant().Contains(q)) ||
                                   (e.BossName != null && e.BossName.ToLowerInvariant().Contains(q));
                    if (!matches) continue;
                }

                _visibleEntries.Add(e);
            }

            // Update existing slot pool or construct new ones
            while (_slots.Count < _visibleEntries.Count)
            {
                _slots.Add(CreateSlot());
            }

            for (int i = 0; i < _slots.Count; i++)
            {
                if (i < _visibleEntries.Count)
                {
                    _slots[i].Root.SetActive(true);
                    BindSlot(_slots[i], _visibleEntries[i]);
                }
                else
                {
                    _slots[i].Root.SetActive(false);
                }
            }

            UpdateSlotCounts();
        }

        /// <summary>
        /// Builds one pooled grid cell. Its layout from top to bottom is a 60 px icon frame with a
        /// count badge, the name, a biome tag and a wrapping description. Its click listener opens
        /// the detail modal for whatever entry the slot holds when clicked.
        /// </summary>
        private TrophySlotUI CreateSlot()
        {
            TMP_FontAsset font = GetValheimFont();

            GameObject rootGo = new GameObject("TrophySlot", typeof(RectTransform));
            rootGo.transform.SetParent(_contentRect, false);
            RectTransform rootRect = (RectTransform)rootGo.transform;

            Image bg = rootGo.AddComponent<Image>();
            bg.color = new Color(0.12f, 0.10f, 0.09f, 0.85f);

            Outline outline = rootGo.AddComponent<Outline>();
            outline.effectColor = new Color(0.85f, 0.55f, 0.15f, 0.9f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            Button slotBtn = rootGo.AddComponent<Button>();

            // Inner Icon Frame (60x60)
            GameObject iconFrameGo = new GameObject("IconFrame", typeof(RectTransform));
            iconFrameGo.transform.SetParent(rootRect, false);
            RectTransform iconFrameRect = (RectTransform)iconFrameGo.transform;
            iconFrameRect.anchorMin = new Vector2(0.5f, 1f);
            iconFrameRect.anchorMax = new Vector2(0.5f, 1f);
            iconFrameRect.pivot = new Vector2(0.5f, 1f);
            iconFrameRect.sizeDelta = new Vector2(60f, 60f);
            iconFrameRect.anchoredPosition = new Vector2(0f, -8f);

            Image iconFrameImg = iconFrameGo.AddComponent<Image>();
            iconFrameImg.color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            // Every child graphic has raycasting off, so the slot's own background Image is the
            // one hit area for its Button.
            iconFrameImg.raycastTarget = false;
            
            Outline iconFrameOutline = iconFrameGo.AddComponent<Outline>();
            iconFrameOutline.effectColor = new Color(0.85f, 0.60f, 0.20f, 0.9f);

            // Actual Icon inside frame
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(iconFrameRect, false);
            RectTransform iconRect = (RectTransform)iconGo.transform;
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.sizeDelta = Vector2.zero;

            Image icon = iconGo.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            // Count badge inside frame bottom-right
            GameObject countGo = new GameObject("Count", typeof(RectTransform));
            countGo.transform.SetParent(iconFrameRect, false);
            RectTransform countRect = (RectTransform)countGo.transform;
            countRect.anchorMin = new Vector2(0f, 0f);
            countRect.anchorMax = new Vector2(1f, 0f);
            countRect.pivot = new Vector2(1f, 0f);
            countRect.sizeDelta = new Vector2(0f, 18f);
            // The badge stretches across the bottom of the icon frame, 3 px in from the right and
            // 2 px up, with its text aligned bottom-right.
            countRect.anchoredPosition = new Vector2(-3f, 2f);

            TextMeshProUGUI countText = countGo.AddComponent<TextMeshProUGUI>();
            countText.font = font;
            countText.fontSize = 12f;
            countText.fontStyle = FontStyles.Bold;
            countText.alignment = TextAlignmentOptions.BottomRight;
            countText.color = new Color(0.4f, 1f, 0.6f);
            countText.raycastTarget = false;
            Outline countOutline = countGo.AddComponent<Outline>();
            countOutline.effectColor = Color.black;
            countOutline.effectDistance = new Vector2(1f, -1f);

            // Name under icon
            GameObject nameGo = new GameObject("Name", typeof(RectTransform));
            nameGo.transform.SetParent(rootRect, false);
            RectTransform nameRect = (RectTransform)nameGo.transform;
            nameRect.anchorMin = new Vector2(0f, 1f);
            nameRect.anchorMax = new Vector2(1f, 1f);
            nameRect.pivot = new Vector2(0.5f, 1f);
            nameRect.sizeDelta = new Vector2(0f, 26f);
            nameRect.anchoredPosition = new Vector2(0f, -70f);

            TextMeshProUGUI nameText = nameGo.AddComponent<TextMeshProUGUI>();
            nameText.font = font;
            nameText.fontSize = 11.5f;
            nameText.fontStyle = FontStyles.Bold;
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.color = new Color(1f, 0.85f, 0.25f);
            nameText.raycastTarget = false;

            // Biome Tag under name
            GameObject biomeGo = new GameObject("BiomeTag", typeof(RectTransform));
            biomeGo.transform.SetParent(rootRect, false);
            RectTransform biomeRect = (RectTransform)biomeGo.transform;
            biomeRect.anchorMin = new Vector2(0f, 1f);
            biomeRect.anchorMax = new Vector2(1f, 1f);
            biomeRect.pivot = new Vector2(0.5f, 1f);
            biomeRect.sizeDelta = new Vector2(0f, 16f);
            biomeRect.anchoredPosition = new Vector2(0f, -96f);

            TextMeshProUGUI biomeText = biomeGo.AddComponent<TextMeshProUGUI>();
            biomeText.font = font;
            biomeText.fontSize = 9.5f;
            biomeText.fontStyle = FontStyles.Italic;
            biomeText.alignment = TextAlignmentOptions.Center;
            biomeText.color = new Color(0.6f, 0.82f, 0.95f, 0.85f);
            biomeText.raycastTarget = false;

            GameObject descGo = new GameObject("Desc", typeof(RectTransform));
            descGo.transform.SetParent(rootRect, false);
            RectTransform descRect = (RectTransform)descGo.transform;
            descRect.anchorMin = new Vector2(0f, 0f);
            descRect.anchorMax = new Vector2(1f, 1f);
            descRect.pivot = new Vector2(0.5f, 0f);
            // Fills the slot's area below the 114 px used by the icon, name and tag, less 5 px on
            // each side, and starts 4 px above the bottom edge.
            descRect.sizeDelta = new Vector2(-10f, -114f);
            descRect.anchoredPosition = new Vector2(0f, 4f);

            TextMeshProUGUI descText = descGo.AddComponent<TextMeshProUGUI>();
            descText.font = font;
            descText.fontSize = 9.5f;
            descText.alignment = TextAlignmentOptions.Top;
            descText.color = new Color(0.88f, 0.85f, 0.80f);
            descText.enableWordWrapping = true;
            descText.raycastTarget = false;

            TrophySlotUI slot = new TrophySlotUI
            {
                Root = rootGo,
                Background = bg,
                Outline = outline,
                Icon = icon,
                NameText = nameText,
                BiomeText = biomeText,
                DescText = descText,
                CountText = countText,
                Button = slotBtn
            };
            // The lambda captures the slot object, not an entry, so after ApplyFilter rebinds the
            // slot a click opens its current Entry.
            slotBtn.onClick.AddListener(() => OnSlotClicked(slot));
            return slot;
        }

        /// <summary>
        /// Fills a slot's text and icon from one entry. Summon entries show the boss and summoning
        /// hint, while standard trophies show their biome and localized item description. Colours
        /// are left to UpdateSlotCounts.
        /// </summary>
        private void BindSlot(TrophySlotUI slot, TrophyEntry entry)
        {
            slot.Entry = entry;
            slot.Icon.sprite = entry.Icon;
            
            if (entry.IsBossSummon)
            {
                // Summon offering
                if (entry.RequiredSummonCount > 0)
                {
                    // A positive RequiredSummonCount adds a green suffix. For example, a count of
                    // 3 shows as "Name (x3)".
                    slot.NameText.text = $"{entry.LocalizedName} <color=#55ff88>(x{entry.RequiredSummonCount})</color>";
                }
                else
                {
                    slot.NameText.text = entry.LocalizedName;
                }
                
                if (slot.BiomeText != null)
                {
                    slot.BiomeText.text = $"<color=#ffaa33>👑 {entry.BossName}</color>";
                }

                // Falls back to the localized name when there is no summon hint, so the
                // description is never left with old text.
                slot.DescText.text = !string.IsNullOrEmpty(entry.SummonHint) 
                    ? entry.SummonHint 
                    : entry.LocalizedName;
            }
            else
            {
                // Standard trophy
                slot.NameText.text = entry.LocalizedName;
                if (slot.BiomeText != null)
                {
                    slot.BiomeText.text = entry.BiomeName;
                }

                // The description starts empty and is only filled when the item's shared data
                // exists. It is run through Localization when an instance is present, otherwise
                // the raw token string is shown.
                string desc = "";
                if (entry.Drop != null && entry.Drop.m_itemData != null && entry.Drop.m_itemData.m_shared != null)
                {
                    desc = Localization.instance != null 
                        ? Localization.instance.Localize(entry.Drop.m_itemData.m_shared.m_description) 
                        : entry.Drop.m_itemData.m_shared.m_description;
                }
                slot.DescText.text = desc;
            }
        }

        /// <summary>
        /// Recomputes collection totals over the whole database, not just the visible entries, and
        /// recolours each active slot as collected or locked from the vault's live count. It does
        /// nothing without a bound vault.
        /// </summary>
        private void UpdateSlotCounts()
        {
            if (_currentVault == null) return;

            int totalCollectedTrophies = 0;
            int totalDiscoveredTypes = 0;
            int totalGlobalTrophies = TrophyDatabase.AllTrophies.Count;

            var all = TrophyDatabase.AllTrophies;
            for (int i = 0; i < all.Count; i++)
            {
                // totalCollectedTrophies sums every stored item, and totalDiscoveredTypes counts
                // entries with at least one stored. For example, counts 5, 0 and 12 give 17 and 2.
                int c = _currentVault.GetTrophyCount(all[i].PrefabName);
                totalCollectedTrophies += c;
                if (c > 0)
                {
                    totalDiscoveredTypes++;
                }
            }

            // Update visible slots
            foreach (var slot in _slots)
            {
                // Hidden pooled slots and slots never bound are skipped, since their entries are
                // stale or null.
                if (slot.Entry == null || !slot.Root.activeSelf) continue;

                int count = _currentVault.GetTrophyCount(slot.Entry.PrefabName);
                
                if (count > 0)
                {
                    // COLLECTED state
                    slot.Icon.color = Color.white;
                    slot.Background.color = new Color(0.18f, 0.14f, 0.10f, 0.95f);
                    slot.Outline.effectColor = new Color(1f, 0.85f, 0.25f, 1f);
                    slot.NameText.color = new Color(1f, 0.85f, 0.25f);
                    slot.DescText.color = new Color(0.92f, 0.9f, 0.85f);
                    
                    // Counts above 999 are capped in the label. For example, 1500 shows "999+" and
                    // 12 shows "x12".
                    slot.CountText.text = count > 999 ? "999+" : $"x{count}";
                    slot.CountText.color = new Color(0.4f, 1f, 0.6f);
                }
                else
                {
                    // LOCKED state
                    slot.Icon.color = new Color(1f, 1f, 1f, 0.14f);
                    slot.Background.color = new Color(0.06f, 0.05f, 0.05f, 0.5f);
                    slot.Outline.effectColor = new Color(0.35f, 0.28f, 0.20f, 0.4f);
                    slot.NameText.color = new Color(0.55f, 0.48f, 0.35f, 0.5f);
                    slot.DescText.color = new Color(0.45f, 0.42f, 0.38f, 0.4f);
                    
                    slot.CountText.text = "";
                }
            }

            if (_statsText != null)
            {
                // Produces text such as "Collected: 2 / 40 (Total: 17)", with rich-text colour and
                // bold tags around the numbers.
                _statsText.text = $"Collected: <color=#ffea66><b>{totalDiscoveredTypes} / {totalGlobalTrophies}</b></color> " +
                                  $"(Total: <b>{totalCollectedTrophies}</b>)";
            }
        }

        /// <summary>
        /// Slot click handler. Ignores slots with no bound entry and clicks while no vault is
        /// bound.
        /// </summary>
        private void OnSlotClicked(TrophySlotUI slot)
        {
            if (slot.Entry == null || _currentVault == null) return;
            OpenDetailModal(slot.Entry);
        }

        // --- Detail Modal Implementation ---

        private void OpenDetailModal(TrophyEntry entry)
        {
            // Fills the modal from the entry, refreshes its counts and button states, then shows
            // it above its sibling elements. A null entry or an unbuilt modal does nothing.
            if (entry == null || _detailModal == null) return;
            _inspectedEntry = entry;

            // Icon
            _modalIcon.sprite = entry.Icon;

            // Titles
            if (entry.IsBossSummon)
            {
                // Summon entries put the boss name and the offering name in the title. The biome
                // line also shows the number required to summon.
                _modalTitle.text = $"👑 {entry.BossName.ToUpperInvariant()} • {entry.LocalizedName.ToUpperInvariant()} 👑";
                if (_modalBiome != null)
                {
                    _modalBiome.text = $"<color=#ffcc66>Boss:</color> <color=#ffaa33>{entry.BossName}</color>   •   " +
                                       $"<color=#ffcc66>Biome:</color> <color=#88ddff>{entry.BiomeName}</color>   •   " +
                                       $"<color=#ffcc66>Required to Summon:</color> <color=#44ff88>x{entry.RequiredSummonCount}</color>";
                }
            }
            else
            {
                _modalTitle.text = $"⚔ {entry.LocalizedName.ToUpperInvariant()} ⚔";
                if (_modalBiome != null)
                {
                    _modalBiome.text = $"<color=#ffcc66>Biome:</color> <color=#88ddff>{entry.BiomeName}</color>";
                }
            }

            // Desc
            string desc = "";
            if (entry.Drop != null && entry.Drop.m_itemData != null && entry.Drop.m_itemData.m_shared != null)
            {
                desc = Localization.instance != null 
                    ? Localization.instance.Localize(entry.Drop.m_itemData.m_shared.m_description) 
                    : entry.Drop.m_itemData.m_shared.m_description;
            }

            // For summon entries that have a hint, the hint is shown first as a highlighted ritual
            // paragraph, with the item description below it in grey.
            if (entry.IsBossSummon && !string.IsNullOrEmpty(entry.SummonHint))
            {
                desc = $"<color=#ffe680><b>Summoning Offering / Ritual:</b>\n{entry.SummonHint}</color>\n\n<color=#cccccc>{desc}</color>";
            }
            _modalDesc.text = desc;

            RefreshModalStats();

            _detailModal.SetActive(true);
            _detailModal.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Reads the current vault count and inventory count for the inspected entry, writes the
        /// counts line and enables only the buttons that can act. Take buttons need a stored count
        /// above zero, and deposit buttons need at least one in the inventory.
        /// </summary>
        private void RefreshModalStats()
        {
            if (_inspectedEntry == null || _currentVault == null) return;

            int inShrine = _currentVault.GetTrophyCount(_inspectedEntry.PrefabName);
            int inInv = GetPlayerTrophyCount(_inspectedEntry.PrefabName);

            _modalCounts.text = $"Stored in Shrine: <color=#ffea66><b>x{inShrine}</b></color>   •   In Your Inventory: <color=#88ccff><b>x{inInv}</b></color>";

            _modalTake1Btn.interactable = inShrine > 0;

            if (_inspectedEntry.IsBossSummon && _inspectedEntry.RequiredSummonCount > 1)
            {
                if (_modalTakeStackText != null)
                {
                    // Shows how much one summon click will actually take. For example, 2 stored
                    // with 3 required reads "Take 2 (Summon)".
                    _modalTakeStackText.text = $"Take {Mathf.Min(inShrine, _inspectedEntry.RequiredSummonCount)} (Summon)";
                }
            }
            else
            {
                if (_modalTakeStackText != null)
                {
                    _modalTakeStackText.text = "Take Stack";
                }
            }
            _modalTakeStackBtn.interactable = inShrine > 0;

            _modalDeposit1Btn.interactable = inInv > 0;
            _modalDepositAllBtn.interactable = inInv > 0;
        }

        /// <summary>
        /// Hides the modal and clears the inspected entry, which also stops Update's timer from
        /// refreshing the modal.
        /// </summary>
        private void CloseDetailModal()
        {
            if (_detailModal != null)
            {
                _detailModal.SetActive(false);
            }
            _inspectedEntry = null;
        }

        /// <summary>
        /// Moves up to the requested amount from the vault into the player's inventory. Only the
        /// number that actually arrived is withdrawn from the vault, and a message reports the
        /// result or a full inventory.
        /// </summary>
        private void OnModalTake(int amount)
        {
            if (_inspectedEntry == null || _currentVault == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || _inspectedEntry.Drop == null) return;

            int inShrine = _currentVault.GetTrophyCount(_inspectedEntry.PrefabName);
            if (inShrine <= 0) return;

            int amountToTake = amount;
            // Resolves the requested amount. A summon entry needing more than one gets exactly
            // RequiredSummonCount. The 9999 sentinel becomes the item's max stack size, or 20 when
            // that data is missing, and never less than 1. Any other amount passes through
            // unchanged.
            if (_inspectedEntry.IsBossSummon && _inspectedEntry.RequiredSummonCount > 1 && amount > 1)
            {
                amountToTake = _inspectedEntry.RequiredSummonCount;
            }
            else if (amount >= 9999)
            {
                int maxSize = _inspectedEntry.Drop.m_itemData?.m_shared?.m_maxStackSize ?? 20;
                amountToTake = maxSize > 1 ? maxSize : 1;
            }

            // Clamped to the stored count. For example, a max stack of 50 with 30 stored gives 30.
            int actualToTake = Mathf.Min(inShrine, amountToTake);
            int taken = 0;
            int itemMaxStackSize = _inspectedEntry.Drop.m_itemData?.m_shared?.m_maxStackSize ?? 1;

            // Items with a max stack of 1 or less are added one at a time and the loop stops at
            // the first failed add. When the shared data is missing this default is 1, so a
            // sentinel that resolved to 20 is also added one by one.
            if (itemMaxStackSize <= 1)
            {
                for (int i = 0; i < actualToTake; i++)
                {
                    if (player.GetInventory().AddItem(_inspectedEntry.Drop.gameObject, 1))
                    {
                        taken++;
                    }
                    else break;
                }
            }
            else
            {
                // For stackable items the whole amount is added in one call. If the call reports
                // failure, the change in the player's counted total is used as the number taken.
                int before = GetPlayerTrophyCount(_inspectedEntry.PrefabName);
                if (player.GetInventory().AddItem(_inspectedEntry.Drop.gameObject, actualToTake))
                {
                    taken = actualToTake;
                }
                else
                {
                    int after = GetPlayerTrophyCount(_inspectedEntry.PrefabName);
                    taken = after - before;
                }
            }

            if (taken > 0)
            {
                // Withdrawal happens after the inventory insert and uses the measured count, so
                // the vault is reduced only by what the player received.
                _currentVault.WithdrawTrophy(_inspectedEntry.PrefabName, taken);
                UpdateSlotCounts();
                RefreshModalStats();
                player.Message(MessageHud.MessageType.Center, $"Took {taken}x {_inspectedEntry.LocalizedName}");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "Inventory is full!");
            }
        }

        /// <summary>
        /// Moves up to the requested amount from the player's inventory into the vault. Items are
        /// removed first, and only the removed count is deposited. It does nothing when the player
        /// holds none.
        /// </summary>
        private void OnModalDeposit(int amount)
        {
            if (_inspectedEntry == null || _currentVault == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            int inInv = GetPlayerTrophyCount(_inspectedEntry.PrefabName);
            if (inInv <= 0) return;

            // Clamped to what the player holds. For example, Deposit All (999) with 7 held removes
            // 7.
            int actualToRemove = Mathf.Min(inInv, amount);
            int removed = RemoveTrophiesFromInventory(player, _inspectedEntry.PrefabName, actualToRemove);

            if (removed > 0)
            {
                _currentVault.DepositTrophy(_inspectedEntry.PrefabName, removed);
                UpdateSlotCounts();
                RefreshModalStats();
                player.Message(MessageHud.MessageType.Center, $"Stored {removed}x {_inspectedEntry.LocalizedName}");
            }
        }

        // --- Inventory helpers ---

        private int GetPlayerTrophyCount(string canonicalPrefab)
        {
            // Sums the stack sizes of every inventory item whose drop prefab, passed through
            // TrophyDatabase.GetCanonicalPrefab, equals canonicalPrefab ignoring case. It returns
            // 0 without a player or inventory.
            Player player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == null) return 0;

            int count = 0;
            var items = player.GetInventory().GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string prefab = TrophyDatabase.GetCanonicalPrefab(item.m_dropPrefab.name);
                if (string.Equals(prefab, canonicalPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        /// <summary>
        /// Removes up to amountToRemove matching items across as many stacks as needed, and returns
        /// how many it removed. It returns 0 for a missing player or inventory, or for a zero or
        /// negative amount.
        /// </summary>
        private int RemoveTrophiesFromInventory(Player player, string canonicalPrefab, int amountToRemove)
        {
            if (player == null || player.GetInventory() == null || amountToRemove <= 0) return 0;

            int remainingToRemove = amountToRemove;
            // Iterates a snapshot copy, so removing items from the inventory does not change the
            // collection being enumerated.
            var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string prefab = TrophyDatabase.GetCanonicalPrefab(item.m_dropPrefab.name);

                if (string.Equals(prefab, canonicalPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the smaller of the stack size and what is still owed. For example,
                    // stacks of 3 and 5 with 6 requested remove 3 then 3, and the method returns
                    // 6.
                    int removeFromStack = Mathf.Min(remainingToRemove, item.m_stack);
                    player.GetInventory().RemoveItem(item, removeFromStack);
                    remainingToRemove -= removeFromStack;
                    if (remainingToRemove <= 0) break;
                }
            }

            return amountToRemove - remainingToRemove;
        }

        /// <summary>
        /// Footer button handler. Every inventory stack that is a trophy, or is a boss summon item,
        /// is deposited whole under its canonical prefab name and removed. It then reports the item
        /// and stack totals and refreshes the counts and any open modal.
        /// </summary>
        private void DepositAllPlayerTrophies()
        {
            if (_currentVault == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == null) return;

            Inventory inv = player.GetInventory();
            // Iterates a copy of the item list, because each matching stack is removed from the
            // inventory inside the loop.
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());

            int totalDeposited = 0;
            int stacksDeposited = 0;

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_dropPrefab == null || item.m_shared == null) continue;
                string prefabName = item.m_dropPrefab.name;
                
                // An item counts as a trophy by its item type or by a drop prefab name starting
                // with "Trophy". Boss summon items are matched separately through TrophyDatabase.
                bool isTrophy = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy || prefabName.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase);
                bool isBossItem = TrophyDatabase.IsBossSummonItem(prefabName);

                if (!isTrophy && !isBossItem) continue;

                string canonical = TrophyDatabase.GetCanonicalPrefab(prefabName);
                int amount = item.m_stack;
                
                // The vault is credited with the full stack before the stack is removed from the
                // inventory.
                _currentVault.DepositTrophy(canonical, amount);
                inv.RemoveItem(item);
                
                totalDeposited += amount;
                stacksDeposited++;
            }

            if (totalDeposited > 0)
            {
                player.Message(MessageHud.MessageType.Center, $"Deposited {totalDeposited} trophies & tributes ({stacksDeposited} stacks) into Shrine!");
                UpdateSlotCounts();
                if (_detailModal != null && _detailModal.activeSelf)
                {
                    RefreshModalStats();
                }
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "No trophies or boss offerings in your inventory to deposit.");
            }
        }

        /// <summary>
        /// Uses the font of the inventory GUI's container-name label when that label is available,
        /// otherwise TextMeshPro's default font asset.
        /// </summary>
        private static TMP_FontAsset GetValheimFont()
        {
            if (InventoryGui.instance != null && InventoryGui.instance.m_containerName != null)
            {
                return InventoryGui.instance.m_containerName.font;
            }
            return TMP_Settings.defaultFontAsset;
        }
    }
}
