using System.Collections;
using TMPro;
using UnityEngine;

// Shows a message on a panel for a while: the panel is shown with the text, then hidden after ms milliseconds.
public class MessagePopup
{
    public IEnumerator ShowMessage(GameObject panel, string text, float ms)
    {
        panel.SetActive(true);
        TMP_Text label = panel.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
            label.text = text;
        yield return new WaitForSeconds(ms / 1000f);
        panel.SetActive(false);
    }

    // The same message under the name SolveController calls.
    public IEnumerator displayInfoWithTypingEffect(GameObject panel, string text, float ms) => ShowMessage(panel, text, ms);
}
