/*
 * Publishes the assigned Text in ApplicationData on Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class StringInfo : MonoBehaviour
{
    [SerializeField] Text text;

    void Start()
    {
        ApplicationData.StringInfo = text;
    }
}
