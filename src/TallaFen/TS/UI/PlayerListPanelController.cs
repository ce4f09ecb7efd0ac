/*
 * Shows the blue and red team rosters as two scrollable lists built from template item views. In
 * Awake each team's content transform is wrapped in a masked, vertical-only ScrollRect viewport,
 * or an already wrapped one with the expected name is reused. Refresh reads
 * MultiplayerTeams.PlayersPerTeam, binds one item per player, hides the spare items and sizes each
 * content area to fit its visible items. Refresh runs on enable and then at most every half second
 * of unscaled time. The item pools grow but never shrink; surplus views are cleared and
 * deactivated, not destroyed.
 */
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PlayerListPanelController : MonoBehaviour
    {
        [SerializeField] private RectTransform blueTeamContent;
        [SerializeField] private RectTransform redTeamContent;
        [SerializeField] private TeamPlayerItemView blueTeamTemplate;
        [SerializeField] private TeamPlayerItemView redTeamTemplate;

        /// <summary>
        /// Pooled views per team: index 0 is the scene template itself, and later entries are
        /// clones parented under that team's content.
        /// </summary>
        private readonly List<TeamPlayerItemView> blueItems = new List<TeamPlayerItemView>();
        private readonly List<TeamPlayerItemView> redItems = new List<TeamPlayerItemView>();
        /// <summary>
        /// Unscaled time before which Update skips refreshing; it starts at zero, so the first
        /// Update refreshes at once.
        /// </summary>
        private float nextRefreshTime;
        /// <summary>
        /// Set in Awake; null when the matching content is missing or is not a RectTransform, and
        /// ResizeContentToItems then skips that team.
        /// </summary>
        private RectTransform blueViewport;
        private RectTransform redViewport;

        private void Awake()
        {
            blueViewport = EnsureVerticalScroll(blueTeamContent, "BlueTeamScrollViewport");
            redViewport = EnsureVerticalScroll(redTeamContent, "RedTeamScrollViewport");
        }

        private void OnEnable()
        {
            Refresh();
        }

        private void Update()
        {
            // Unscaled time keeps the half-second polling going even while Time.timeScale is zero.
            if (Time.unscaledTime < nextRefreshTime)
                return;

            nextRefreshTime = Time.unscaledTime + 0.5f;
            Refresh();
        }

        public void Refresh()
        {
            RefreshTeam(MultiplayerTeams.Team.blue, blueTeamContent, blueTeamTemplate, blueItems);
            RefreshTeam(MultiplayerTeams.Team.red, redTeamContent, redTeamTemplate, redItems);
            // Resizing comes after both teams are bound because it counts the items that are
            // active at that moment.
            ResizeContentToItems(blueTeamContent, blueViewport, blueItems);
            ResizeContentToItems(redTeamContent, redViewport, redItems);
        }

        private RectTransform EnsureVerticalScroll(Transform contentTransform, string viewportName)
        {
            if (contentTransform == null)
                return null;

            RectTransform content = contentTransform as RectTransform;
            if (content == null)
                return null;

            // Reuse only happens when the parent has exactly this name and a ScrollRect, so
            // running again on an already wrapped hierarchy does not nest a second viewport.
            RectTransform existingViewport = content.parent as RectTransform;
            if (existingViewport != null && existingViewport.name == viewportName && existingViewport.GetComponent<ScrollRect>() != null)
            {
                ScrollRect existingScrollRect = existingViewport.GetComponent<ScrollRect>();
                existingScrollRect.viewport = existingViewport;
                existingScrollRect.content = content;
                return existingViewport;
            }

            // The new viewport takes the content's old slot, with the same parent, sibling index
            // and rect values, so the surrounding layout does not shift.
            Transform parent = content.parent;
            int siblingIndex = content.GetSiblingIndex();

            GameObject viewportObject = new GameObject(viewportName, typeof(RectTransform));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(parent, false);
            viewport.SetSiblingIndex(siblingIndex);

            viewport.anchorMin = content.anchorMin;
            viewport.anchorMax = content.anchorMax;
            viewport.pivot = content.pivot;
            viewport.anchoredPosition = content.anchoredPosition;
            viewport.sizeDelta = content.sizeDelta;
            viewport.localScale = content.localScale;

            // worldPositionStays is false, so the old local values carry over and are then reset
            // to pin the content to the viewport's top centre, from where it grows downward.
            content.SetParent(viewport, false);

            content.anchorMin = new Vector2(0.5f, 1f);
            content.anchorMax = new Vector2(0.5f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Width starts at zero around the centre anchor; ResizeContentToItems later sets the
            // real width from the viewport rect.
            content.sizeDelta = new Vector2(0f, viewport.rect.height);

            // The mask clips any items that scroll outside the viewport rect.
            if (viewport.GetComponent<RectMask2D>() == null)
                viewportObject.AddComponent<RectMask2D>();

            ScrollRect scrollRect = viewport.GetComponent<ScrollRect>();
            if (scrollRect == null)
                scrollRect = viewportObject.AddComponent<ScrollRect>();

            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.scrollSensitivity = 24f;

            return viewport;
        }

        private void ResizeContentToItems(RectTransform content, RectTransform viewport, IReadOnlyList<TeamPlayerItemView> items)
        {
            if (content == null || viewport == null)
                return;

            // Only items that are themselves active count, which matches what RefreshTeam left
            // visible.
            int activeItems = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].gameObject.activeSelf)
                    activeItems++;
            }

            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            // Without a GridLayoutGroup the height stays at the viewport height, so the content
            // never scrolls.
            float height = viewport.rect.height;

            if (grid != null)
            {
                height = grid.padding.top + grid.padding.bottom;

                int columns = 1;
                // Example: FixedRowCount with constraintCount 2 and 5 items gives columns =
                // ceil(5/2) = 3 and rows = ceil(5/3) = 2; with cell height 80, spacing 10 and
                // padding 5 + 5 the height is 10 + 160 + 10 = 180. A flexible constraint uses one
                // column.
                if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                    columns = Mathf.Max(1, grid.constraintCount);
                else if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
                    columns = Mathf.Max(1, Mathf.CeilToInt(activeItems / (float)Mathf.Max(1, grid.constraintCount)));

                int rowCount = Mathf.CeilToInt(activeItems / (float)Mathf.Max(1, columns));
                height += rowCount * grid.cellSize.y + Mathf.Max(0, rowCount - 1) * grid.spacing.y;
            }

            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, viewport.rect.width);
            // The content is never shorter than the viewport, even when a team has few or no
            // players.
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(viewport.rect.height, height));
        }

        private void RefreshTeam(
            MultiplayerTeams.Team team,
            Transform content,
            TeamPlayerItemView template,
            List<TeamPlayerItemView> items)
        {
            if (content == null || template == null)
                return;

            // A missing dictionary or missing team entry is treated as an empty team, so every
            // item ends up hidden.
            List<MultiplayerPlayer> players = null;
            if (MultiplayerTeams.PlayersPerTeam != null)
                MultiplayerTeams.PlayersPerTeam.TryGetValue(team, out players);

            if (players == null)
                players = new List<MultiplayerPlayer>();

            // The template is seeded as the first pooled item, so it shows the first player
            // instead of staying a hidden master copy.
            if (items.Count == 0)
                items.Add(template);

            while (items.Count < players.Count)
            {
                // The template may be inactive after an empty refresh, and a clone copies that
                // state, so each clone is activated explicitly.
                TeamPlayerItemView item = Instantiate(template, content);
                item.gameObject.SetActive(true);
                items.Add(item);
            }

            for (int i = 0; i < items.Count; i++)
            {
                if (i < players.Count)
                {
                    items[i].gameObject.SetActive(true);
                    items[i].Bind(players[i]);
                }
                else
                {
                    items[i].Clear();
                    items[i].gameObject.SetActive(false);
                }
            }

            // With no players the template ends up cleared and inactive.
            if (players.Count == 0)
            {
                template.Clear();
                template.gameObject.SetActive(false);
            }
        }
    }
}
