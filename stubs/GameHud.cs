// Stand-in for the host game's HUD, terminal and menu classes (not the real game): just enough for the plug-in to build and run outside the game.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public bool setUnderwaterFilter;
    public TextMeshProUGUI spectatingPlayerText, spectatorTipText, holdButtonToEndGameEarlyText, holdButtonToEndGameEarlyVotesText;
    public Image holdButtonToEndGameEarlyMeter;
    float holdButtonToEndGameEarlyHoldTime;
    void Awake() { Instance = this; }
    public void Update() { }
    public void DisplaySpectatorVoteTip() { }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => Debug.Log("Tip: " + headerText + ": " + bodyText);
}
public class Terminal : NetworkBehaviour {}
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
