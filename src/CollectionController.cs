using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Коллекции треков и плейлист
public class CollectionController : MonoBehaviour
{
    public SQL.Playlist _currentCollection;
    public List<(string Name, string Path, string Teamname)> _allTracksPlaylist = new List<(string Name, string Path, string Teamname)>();
    public ListView _listViewPlaylist;

    private void Awake()
    {
        ApplicationData.collectionController = this;
    }

    public void ShowPlaylist()
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public List<string> FindAllKfnFiles(string path)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
        return new List<string>();
    }

    public void OnDragDrop(List<string> files, Vector3 position)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void AddTrackToFavourite(string name, string path, VisualElement element)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void AddToPlaylist(string name, string path, string created)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void AddToOrder(string name, string path, string teamName)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void RemoveTrackFromPlaylist(string name, string path, int index)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void LoadLocalCollection()
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void LoadFavouriteCollection()
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }

    public void UpdateViewFromExternalCollections(string name)
    {
        // Заполняется в issue 4 (Collections and the playlists database)
    }
}
