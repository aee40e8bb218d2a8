using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

// Коллекции треков и плейлист
public class CollectionController : MonoBehaviour
{
    private const string LocalName = "Tracks";
    private const string FavouritesName = "Favourites";

    /// <summary>
    /// Starts as the local collection; other views replace it.
    /// </summary>
    public SQL.Playlist _currentCollection;
    /// <summary>
    /// Teamname is null for plain playlist entries and set for orders; the label shows it in
    /// brackets.
    /// </summary>
    public List<(string Name, string Path, string Teamname)> _allTracksPlaylist = new List<(string Name, string Path, string Teamname)>();
    public ListView _listViewPlaylist;

    private SQL.Playlist _localCollection;
    private SQL.Playlist _favouriteCollection;

    private void Awake()
    {
        ApplicationData.collectionController = this;
        _localCollection = new SQL.Playlist(LocalName);
        _favouriteCollection = new SQL.Playlist(FavouritesName);
        _currentCollection = _localCollection;
    }

    private async void Start()
    {
        _listViewPlaylist = InitUIToolkit.Instance.playlistList;
        // Both lists are shown empty at once, before the database loads finish.
        ShowPlaylist();
        ShowCollection();

        // Локальная коллекция, избранное и все сохранённые коллекции из базы
        _localCollection.list = await LoadTracks(LocalName);
        _favouriteCollection.list = await LoadTracks(FavouritesName);
        var infos = await SQL.PlaylistsInfo.GetAllPlaylistsInfo();
        foreach (var info in infos)
        {
            // Exact, case-sensitive name match. A collection already in the global list is not
            // loaded again.
            if (ApplicationData.globalKaraokeLists.Any(p => p.playlistInfo.Name == info.Name))
                continue;
            ApplicationData.globalKaraokeLists.Add(new SQL.Playlist(info, await LoadTracks(info.Name)));
        }

        // Shown again now that the tracks are loaded.
        ShowCollection();
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
    }

    private static async UniTask<List<(string name, string path, string created)>> LoadTracks(string tableName)
    {
        // The table is created before reading, so the read has a table to query.
        await SQL.PlaylistStatic.CreateTable(tableName);
        return await SQL.PlaylistStatic.GetTracksAsync(tableName);
    }

    public List<string> FindAllKfnFiles(string path)
    {
        return ApplicationData.FindAllExtFiles(path, "kfn");
    }

    // Брошенные на окно файлы .kfn и файлы .kfn из брошенных папок попадают в локальную коллекцию
    public async void OnDragDrop(List<string> files, Vector3 position)
    {
        // Dropped folders are searched recursively. Only existing .kfn files (any case) are kept,
        // and paths already in the local collection are skipped. Distinct drops a file dropped
        // together with its own folder.
        var paths = files.SelectMany(f => Directory.Exists(f) ? FindAllKfnFiles(f) : new List<string> { f })
            .Where(f => Path.GetExtension(f).Equals(".kfn", StringComparison.OrdinalIgnoreCase) && File.Exists(f))
            .Where(f => _localCollection.list.All(t => t.path != f))
            .Distinct()
            .ToList();
        if (paths.Count == 0)
            return;

        // Memory and the view change first; the database write follows.
        _localCollection.AddTracks(paths);
        ShowCollection();
        ApplicationData.StringInfo.text = $"Добавлено треков: {paths.Count}";
        await SQL.PlaylistStatic.AddTracks(LocalName, paths);
    }

    public async void AddTrackToFavourite(string name, string path, VisualElement element)
    {
        // A path already in favourites is ignored.
        if (_favouriteCollection.list.Any(t => t.path == path))
            return;

        // Favourites added here have no creation date.
        _favouriteCollection.list.Add((name, path, null));
        ShowCollection();
        ApplicationData.StringInfo.text = $"{name} добавлен в избранное";
        await SQL.PlaylistStatic.AddTracks(FavouritesName, name, path);
    }

    public void LoadLocalCollection()
    {
        _currentCollection = _localCollection;
        ShowCollection();
    }

    public void LoadFavouriteCollection()
    {
        _currentCollection = _favouriteCollection;
        ShowCollection();
    }

    public void UpdateViewFromExternalCollections(string name)
    {
        var collection = ApplicationData.globalKaraokeLists.FirstOrDefault(p => p.playlistInfo.Name == name);
        // An unknown name leaves the current collection as it was.
        if (collection == null)
        {
            ApplicationData.StringInfo.text = $"Коллекция {name} не найдена";
            return;
        }

        _currentCollection = collection;
        ShowCollection();
    }

    // Список текущей коллекции (с фильтром поиска): строка хранит (путь, название, индекс, дата создания)
    private void ShowCollection()
    {
        var listView = InitUIToolkit.Instance.collectionList;
        listView.makeItem = () => new Label();
        listView.bindItem = (element, i) =>
        {
            // The cast requires the items source, set by FilterCollection, to hold (name, path,
            // created) tuples. The index i is the position in that source.
            var track = ((string name, string path, string created))listView.itemsSource[i];
            ((Label)element).text = track.name;
            element.userData = (track.path, track.name, i, track.created);
        };
        InitUIToolkit.Instance.FilterCollection();
    }

    public void AddToPlaylist(string name, string path, string created)
    {
        // The created value is not kept; a null team marks a plain playlist entry.
        _allTracksPlaylist.Add((name, path, null));
        ShowPlaylist();
    }

    public void AddToOrder(string name, string path, string teamName)
    {
        _allTracksPlaylist.Add((name, path, teamName));
        ShowPlaylist();
    }

    public void RemoveTrackFromPlaylist(string name, string path, int index)
    {
        // An index out of range is ignored. Only the index picks the entry; name and path play no
        // part.
        if (index < 0 || index >= _allTracksPlaylist.Count)
            return;

        _allTracksPlaylist.RemoveAt(index);
        ShowPlaylist();
    }

    // Плейлист: строка хранит (путь, название, индекс, команда)
    public void ShowPlaylist()
    {
        // The live list is the source, so every change must be followed by Rebuild.
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        _listViewPlaylist.makeItem = () => new Label();
        _listViewPlaylist.bindItem = (element, i) =>
        {
            var track = _allTracksPlaylist[i];
            ((Label)element).text = string.IsNullOrEmpty(track.Teamname) ? track.Name : $"{track.Name} ({track.Teamname})";
            // The index is the position in _allTracksPlaylist, which RemoveTrackFromPlaylist
            // expects.
            element.userData = (track.Path, track.Name, i, track.Teamname);
        };
        _listViewPlaylist.Rebuild();
    }
}
