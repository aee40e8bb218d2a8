using System;
using System.Collections;
using System.Collections.Generic;
using B83.Win32;
using UnityEngine;

public class DragDropReceiver : MonoBehaviour
{
    [SerializeField] private CollectionController collectionController;

    private IEnumerator Start()
    {
        // Files dropped before this delay ends reach no handler, since the subscription comes
        // after it.
        yield return new WaitForSeconds(0.2f);
        NKStudio.UDragAndDrop.Initialize();
        NKStudio.UDragAndDrop.OnDragAndDropFilesPath += MacDragger;
    }
    
    private void MacDragger(List<string> path)
    {
        // Unity's mouse origin is bottom-left; flipping y gives a top-left origin. With a height
        // of 1080, mouse y 100 becomes 980.
        var aPos = new POINT((int)Input.mousePosition.x, Screen.height - (int)Input.mousePosition.y);
        
        OnFiles(path, aPos);
    }

    void OnEnable()
    {
    }

    void OnDisable()
    {
    }


    private void OnFiles(List<string> aFiles, POINT aPos)
    {
        // do something with the dropped file names. aPos will contain the 
        // mouse position within the window where the files has been dropped.
        try
        {
            collectionController.OnDragDrop(aFiles, new Vector3(aPos.x, aPos.y, 0));
        }
        catch (Exception e)
        {
            Debug.LogError("Drag&Drop Error: " + e.Message);
        }
    }

    void OnDestroy()
    {
        // turn it off - we leave our app, no longer enable dropping
        NKStudio.UDragAndDrop.OnDragAndDropFilesPath -= MacDragger;
    }
}
