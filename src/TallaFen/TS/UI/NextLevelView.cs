/*
 * Drives one map row in the end-of-game map vote. Awake does three things: it caches the row image
 * and its starting color, builds a fixed set of five vote checkmarks, and wires the vote button.
 * Setup fills in the name, index, preview and vote count. SetVoteCount, SetVotingLocked and
 * ApplyWinnerHighlight update the row later. A click is routed to an EndGameResultsPanel by map
 * index when one is known, otherwise by map name. A row marked as a template is hidden, and its
 * Setup, locking, highlighting and click handling all return early.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class NextLevelView : MonoBehaviour
    {
        /// <summary>Подсветка победившего ряда в голосовании (UI панели).</summary>
        private static readonly Color WinnerRowColor = new Color(1f, 172f / 255f, 90f / 255f, 175f / 255f);

        public GameObject localPlayerVoteIndicator;
        public Image previewImage;
        public Text levelName;
        public Transform votesContainer;
        public Transform checkmarkTemplate;
        [Tooltip("Кнопка «выбрать эту карту»")]
        public Button voteButton;

        private string _mapName;
        private string _serverMapName;
        /// <summary>
        /// Holds one entry per checkmark instance: that instance's first child, which is the
        /// "filled" mark. The entry is null when the instance has no children, so that positions
        /// stay aligned with the checkmarks.
        /// </summary>
        private readonly List<GameObject> _checkmarkFillObjects = new List<GameObject>();
        private bool _isTemplate;
        /// <summary>
        /// The value -1 means the index is unknown, and OnVoteClicked then votes by name instead.
        /// </summary>
        private int _mapIndex = -1;
        private Image _rowImage;
        private Color _defaultRowImageColor = Color.white;

        public string MapName => _mapName;
        public string ServerMapName => _serverMapName;
        public int MapIndex => _mapIndex;

        private void Awake()
        {
            // The row background is this object's Image, or the preview image when there is none.
            // Its color at Awake becomes the default that ApplyWinnerHighlight(false) restores.
            _rowImage = GetComponent<Image>();
            if (_rowImage == null && previewImage != null)
            {
                _rowImage = previewImage;
            }
            if (_rowImage != null)
            {
                _defaultRowImageColor = _rowImage.color;
            }
            // The slots are built before any Setup call, so SetVoteCount always has a list to
            // index.
            BuildCheckmarks();

            // Настраиваем кнопку
            if (voteButton == null)
            {
                // The button falls back first to one on this object, then to the first one among
                // the children, including inactive ones. The listener is added only here, once per
                // Awake.
                voteButton = GetComponent<Button>();
            }
            if (voteButton == null)
            {
                voteButton = GetComponentInChildren<Button>(true);
            }
            if (voteButton != null) voteButton.onClick.AddListener(OnVoteClicked);
        }

        public void SetAsTemplate(bool isTemplate)
        {
            _isTemplate = isTemplate;
            // Template rows are deactivated and their button is hidden and disabled. The
            // local-vote indicator is cleared in both cases.
            gameObject.SetActive(!isTemplate);

            if (voteButton != null)
            {
                voteButton.gameObject.SetActive(!isTemplate);
                voteButton.interactable = !isTemplate;
            }
            if (localPlayerVoteIndicator != null)
            {
                localPlayerVoteIndicator.SetActive(false);
            }
        }

        private void BuildCheckmarks()
        {
            _checkmarkFillObjects.Clear();
            if (votesContainer == null || checkmarkTemplate == null) return;

            // The template is kept in the container but hidden. Every other child is destroyed so
            // that a rebuild does not stack up old checkmarks.
            checkmarkTemplate.gameObject.SetActive(false);

            for (int i = votesContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = votesContainer.GetChild(i);
                if (child == checkmarkTemplate) continue;
                Destroy(child.gameObject);
            }

            // The number of slots is fixed, so any vote count above five shows as five filled
            // marks.
            const int maxVotes = 5;
            for (int i = 0; i < maxVotes; i++)
            {
                Transform instance = Instantiate(checkmarkTemplate, votesContainer);
                instance.gameObject.SetActive(true);

                GameObject filled = null;
                if (instance.childCount > 0)
                {
                    filled = instance.GetChild(0).gameObject;
                }
                _checkmarkFillObjects.Add(filled);
                if (filled != null) filled.SetActive(false);
            }
        }

        /// <summary>
        /// mapIndex — индекс карты, -1 если неизвестен.
        /// serverMapName — каноническое имя карты; если null/пусто — используется mapName (подпись в UI).
        /// </summary>
        public void Setup(string mapName, int mapIndex, Sprite preview, int voteCount, bool isLocalChoice, string serverMapName = null)
        {
            if (_isTemplate) return;

            _mapName = mapName;
            _serverMapName = string.IsNullOrEmpty(serverMapName) ? mapName : serverMapName;
            _mapIndex = mapIndex;
            if (voteButton != null)
            {
                voteButton.gameObject.SetActive(true);
                voteButton.interactable = true;
            }

            if (levelName != null)
                levelName.text = mapName ?? "";

            // A null preview leaves the sprite that is already there instead of clearing it.
            if (previewImage != null && preview != null)
                previewImage.sprite = preview;

            SetVoteCount(voteCount);

            if (localPlayerVoteIndicator != null)
            {
                localPlayerVoteIndicator.SetActive(isLocalChoice);
            }
        }

        public void SetVoteCount(int count)
        {
            // Example: a count of 7 with five slots is clamped to 5, so all marks are filled; a
            // count of -2 is clamped to 0, so none are.
            int clamped = Mathf.Clamp(count, 0, _checkmarkFillObjects.Count);
            for (int i = 0; i < _checkmarkFillObjects.Count; i++)
            {
                if (_checkmarkFillObjects[i] != null)
                    _checkmarkFillObjects[i].SetActive(i < clamped);
            }
        }

        /// <summary>Блокирует или разблокирует голосование за эту карту.</summary>
        public void SetVotingLocked(bool locked)
        {
            if (_isTemplate) return;
            if (voteButton != null)
            {
                voteButton.interactable = !locked;
            }
        }

        /// <summary>Победитель — оранжевый фон ряда; остальные — цвет по умолчанию.</summary>
        public void ApplyWinnerHighlight(bool isWinner)
        {
            if (_isTemplate) return;
            // Re-fetches this object's own Image if nothing is cached. Without one the call does
            // nothing.
            if (_rowImage == null) _rowImage = GetComponent<Image>();
            if (_rowImage == null) return;

            _rowImage.color = isWinner ? WinnerRowColor : _defaultRowImageColor;
        }

        private void OnVoteClicked()
        {
            // An empty name means Setup has not yet given this row a map, so the click is ignored.
            if (_isTemplate || string.IsNullOrEmpty(_mapName)) return;

            // Prefers the nearest parent panel and falls back to any panel in the scene. If
            // neither exists, the click has no effect.
            EndGameResultsPanel panel = GetComponentInParent<EndGameResultsPanel>();
            if (panel == null)
            {
                panel = Object.FindAnyObjectByType<EndGameResultsPanel>();
            }

            if (_mapIndex >= 0)
            {
                if (panel != null)
                    panel.CastMapVoteByIndex(_mapIndex);
            }
            else
            {
                panel?.CastMapVote(_mapName);
            }
        }
    }
}
