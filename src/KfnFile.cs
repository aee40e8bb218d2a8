using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Трек KaraFun (.kfn): заголовок, каталог файлов (с шифрованием AES-128-ECB) и Song.ini с текстом
public class KfnFile
{
    // Строка текста: слоги и время начала каждого (в секундах)
    public class Line
    {
        public readonly List<(string text, float time)> syllables = new List<(string text, float time)>();
        public float Start => syllables[0].time;
    }

    private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    public string Title = "";
    public string Artist = "";
    public readonly List<string> AudioFiles = new List<string>();
    public readonly List<Line> Lines = new List<Line>();

    public KfnFile(byte[] data, bool allTextEffects)
    {
        var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "KFNB")
            throw new InvalidDataException("Это не файл KFN");

        // Заголовок: поля до метки ENDH
        byte[] key = null;
        while (true)
        {
            string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            byte type = reader.ReadByte();
            byte[] value = type == 2 ? reader.ReadBytes(reader.ReadInt32()) : BitConverter.GetBytes(reader.ReadInt32());
            if (tag == "ENDH") break;
            if (tag == "TITL") Title = Encoding.UTF8.GetString(value);
            if (tag == "ARTS") Artist = Encoding.UTF8.GetString(value);
            if (tag == "FLID") key = value;
        }

        // Каталог: смещения считаются от конца каталога
        int count = reader.ReadInt32();
        var entries = new List<(string name, int length, int offset, int stored, bool encrypted)>();
        for (int i = 0; i < count; i++)
        {
            string name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            reader.ReadInt32(); // тип файла
            int length = reader.ReadInt32();
            int offset = reader.ReadInt32();
            int stored = reader.ReadInt32();
            bool encrypted = (reader.ReadInt32() & 1) == 1;
            entries.Add((name, length, offset, stored, encrypted));
        }

        long dataStart = reader.BaseStream.Position;
        foreach (var e in entries)
        {
            byte[] bytes = new byte[e.stored];
            Array.Copy(data, dataStart + e.offset, bytes, 0, e.stored);
            if (e.encrypted)
            {
                using var aes = Aes.Create();
                aes.Key = key ?? throw new InvalidDataException("Нет ключа FLID для зашифрованного файла");
                bytes = aes.DecryptEcb(bytes, PaddingMode.None);
            }
            _files[e.name] = bytes.Take(e.length).ToArray();
        }

        if (!_files.TryGetValue("Song.ini", out var ini))
            throw new InvalidDataException("В файле KFN нет Song.ini");
        ReadSongIni(Encoding.UTF8.GetString(ini).TrimStart('\uFEFF'), allTextEffects);
    }

    public byte[] Read(string name) => _files.TryGetValue(name, out var bytes) ? bytes : null;

    private void ReadSongIni(string text, bool allTextEffects)
    {
        var sections = new List<(string name, Dictionary<string, string> values)>();
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("["))
                sections.Add((line.Trim('[', ']'), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
            else if (sections.Count > 0 && line.Contains('='))
                sections[^1].values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        }

        var general = sections.FirstOrDefault(s => s.name == "General").values ?? new Dictionary<string, string>();
        if (general.TryGetValue("Title", out var title) && title != "") Title = title;
        if (general.TryGetValue("Artist", out var artist) && artist != "") Artist = artist;

        // Звук: сначала файл из Source, затем дорожки [MP3Music]
        if (general.TryGetValue("Source", out var source))
            AudioFiles.Add(source.Split(',').Last());
        var music = sections.FirstOrDefault(s => s.name == "MP3Music").values;
        if (music != null)
        {
            foreach (var track in Numbered(music, "Track"))
            {
                string file = track.Split(',')[0];
                if (file != "" && !AudioFiles.Contains(file, StringComparer.OrdinalIgnoreCase)) AudioFiles.Add(file);
            }
        }

        // Текстовые эффекты (ID=1): первый или все
        var effects = sections.Where(s => s.name.StartsWith("Eff") && s.values.TryGetValue("ID", out var id) && id == "1").ToList();
        foreach (var effect in allTextEffects ? effects : effects.Take(1))
            Lines.AddRange(ReadEffect(effect.values));
        Lines.Sort((a, b) => a.Start.CompareTo(b.Start));
    }

    // Времена SyncN идут по порядку по всем непустым строкам TextN, по одному на слог
    private static List<Line> ReadEffect(Dictionary<string, string> effect)
    {
        var times = new Queue<float>(Numbered(effect, "Sync")
            .SelectMany(s => s.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Select(t => int.Parse(t.Trim()) / 100f));
        var lines = new List<Line>();
        foreach (var text in Numbered(effect, "Text").Where(t => t.Trim() != ""))
        {
            var line = new Line();
            foreach (var syllable in SplitSyllables(text))
            {
                if (times.Count == 0) break;
                line.syllables.Add((syllable, times.Dequeue()));
            }
            if (line.syllables.Count > 0) lines.Add(line);
        }
        return lines;
    }

    // Слоги разделены «/» и пробелами; пробел остаётся в конце слога
    public static List<string> SplitSyllables(string text)
    {
        return Regex.Matches(text.Trim(), @"[^/ ]+ *").Select(m => m.Value).ToList();
    }

    private static IEnumerable<string> Numbered(Dictionary<string, string> values, string prefix)
    {
        return values.Where(v => Regex.IsMatch(v.Key, "^" + prefix + @"\d+$", RegexOptions.IgnoreCase))
            .OrderBy(v => int.Parse(v.Key.Substring(prefix.Length)))
            .Select(v => v.Value);
    }
}
