using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrareZa.UI
{
    // One catalogue slot of the Trophy Vault window: the parts TrophyVaultUI builds, binds and counts.
    public class TrophySlotUI
    {
        public GameObject Root;
        public Image Background;
        public Outline Outline;
        public Image Icon;
        public TextMeshProUGUI NameText;
        public TextMeshProUGUI BiomeText;
        public TextMeshProUGUI DescText;
        public TextMeshProUGUI CountText;
        public Button Button;
        /// <summary>
        /// Entry stays null until BindSlot assigns it. UpdateSlotCounts and OnSlotClicked skip
        /// slots without one.
        /// </summary>
        public TrophyEntry Entry;
    }
}
