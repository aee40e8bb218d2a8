/*
 * On a click, finds the TMP link under the pointer in this object's text component and opens its
 * link ID with Application.OpenURL; clicks outside links do nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TMP_LinkOpener : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text text;
    void Awake()
    {
        text = GetComponent<TMP_Text>();
    }


    public void OnPointerClick(PointerEventData eventData)
    {
        int index = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, eventData.pressEventCamera);
        if (index != -1)
        {
            var linkInfo = text.textInfo.linkInfo[index];
            Application.OpenURL(linkInfo.GetLinkID());
        }
    }
}
