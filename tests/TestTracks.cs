using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Vocalise.Tests
{
    // Тестовые треки: тихий MP3 и файл KFN, собранный по его формату.
    public static class TestTracks
    {
        /// <summary>
        /// Source names song.mp3 and MP3Music names backing.mp3, matching the two audio files that
        /// Kfn packs.
        /// </summary>
        public const string SongIni = "[General]\nTitle=Song\nArtist=Band\nSource=1,I,song.mp3\n" +
                                      "[MP3Music]\nNumTracks=1\nTrack0=backing.mp3,0\n" +
                                      "[Eff1]\nID=51\n" +
                                      "[Eff2]\nID=1\nText1=Hel/lo world\nText2=\nText3=Sec/ond line\nSync1=50,70,90\nSync2=120,140,160\n" +
                                      "[Eff3]\nID=1\nText1=Zwei/te\nSync1=30,40\n";

        // Кадры MPEG-1 Layer III без звука: 128 кбит/с, 44,1 кГц, моно, по 1152 сэмпла.
        public static byte[] Mp3(float seconds)
        {
            var frame = new byte[417];
            frame[0] = 0xFF;
            frame[1] = 0xFB;
            frame[2] = 0x90;
            frame[3] = 0xC0;
            // 1 s → ceil(44100 / 1152) = ceil(38.28) = 39 frames. All frames share one buffer.
            int frames = (int)Math.Ceiling(seconds * 44100 / 1152);
            return Enumerable.Repeat(frame, frames).SelectMany(f => f).ToArray();
        }

        // Заголовок PNG с размером картинки.
        public static string Png(string path, int width, int height)
        {
            // 33 bytes reach the end of the IHDR chunk. The rest of the header stays zero.
            var bytes = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
            // Width at offset 16 and height at 20, big-endian as PNG requires.
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(width)).CopyTo(bytes, 16);
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(height)).CopyTo(bytes, 20);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // Ролик MP4: атомы ftyp и moov/mvhd с длительностью (timescale 1000).
        public static string Mp4(string path, float seconds)
        {
            var mvhd = new byte[108];
            // Box size 108 and type mvhd. With version 0, the timescale sits at 20 and the
            // duration at 24.
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(108)).CopyTo(mvhd, 0);
            Encoding.ASCII.GetBytes("mvhd").CopyTo(mvhd, 4);
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(1000)).CopyTo(mvhd, 20);
            // 1 s → 1000 units at timescale 1000.
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((int)(seconds * 1000))).CopyTo(mvhd, 24);
            // moov size 116 = 8-byte header + 108-byte mvhd.
            var moov = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(116)).Concat(Encoding.ASCII.GetBytes("moov")).Concat(mvhd);
            // Size 16: header, brand isom, and a zero minor version.
            var ftyp = new byte[] { 0, 0, 0, 16 }.Concat(Encoding.ASCII.GetBytes("ftypisom")).Concat(new byte[4]);
            File.WriteAllBytes(path, ftyp.Concat(moov).ToArray());
            return path;
        }

        public static string Kfn(string path, float seconds = 2f, byte[] key = null, string songIni = SongIni)
        {
            var files = new List<(string name, int type, byte[] data)>
            {
                ("Song.ini", 1, Encoding.UTF8.GetBytes(songIni)),
                ("song.mp3", 2, Mp3(seconds)),
                ("backing.mp3", 2, Mp3(seconds)),
            };
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            writer.Write(Encoding.ASCII.GetBytes("KFNB"));
            // Header field: tag, type byte 2, length, then value. BinaryWriter writes lengths
            // little-endian.
            void Field(string tag, byte[] value)
            {
                writer.Write(Encoding.ASCII.GetBytes(tag));
                writer.Write((byte)2);
                writer.Write(value.Length);
                writer.Write(value);
            }
            Field("TITL", Encoding.UTF8.GetBytes("Header title"));
            // A key adds a FLID field and turns on encryption of every file.
            if (key != null) Field("FLID", key);
            writer.Write(Encoding.ASCII.GetBytes("ENDH"));
            writer.Write((byte)1);
            writer.Write(-1);

            // Stored data may be longer than the original because of padding, so the directory
            // keeps both lengths.
            var stored = files.Select(f => key == null ? f.data : Encrypt(f.data, key)).ToList();
            writer.Write(files.Count);
            int offset = 0;
            for (int i = 0; i < files.Count; i++)
            {
                var name = Encoding.UTF8.GetBytes(files[i].name);
                writer.Write(name.Length);
                writer.Write(name);
                writer.Write(files[i].type);
                writer.Write(files[i].data.Length);
                // Offsets count from the start of the data block and follow stored lengths. The
                // data is written in the same order below.
                writer.Write(offset);
                writer.Write(stored[i].Length);
                // 1 marks the entry as encrypted.
                writer.Write(key == null ? 0 : 1);
                offset += stored[i].Length;
            }
            foreach (var s in stored) writer.Write(s);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, output.ToArray());
            return path;
        }

        private static byte[] Encrypt(byte[] data, byte[] key)
        {
            using var aes = Aes.Create();
            // Aes rejects a key that is not 16, 24 or 32 bytes long.
            aes.Key = key;
            // Rounded up to whole 16-byte blocks: 16263 bytes become 16272.
            var padded = new byte[(data.Length + 15) / 16 * 16];
            data.CopyTo(padded, 0);
            return aes.EncryptEcb(padded, PaddingMode.None);
        }
    }
}
