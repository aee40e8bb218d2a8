/*
 * Opens the text of the attached TextMeshPro component as a URL when that text is clicked, and
 * ignores the click when the text is null or empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class ClickTMPToOpenURL : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!string.IsNullOrEmpty(_text.text))
        {
            Application.OpenURL(_text.text);
        }
    }
}
