using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// The hard links of this user, kept as JSON under the application-data folder.
    /// </summary>
    public static class HardLinkManager
    {
        private static readonly string _FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALDEZA", "LanteTro", "HardLinks.json");

        /// <summary>
        /// One collection for the life of the process; Load refills it.
        /// </summary>
        public static ObservableCollection<HardLink> Links { get; } = new ObservableCollection<HardLink>();

        /// <summary>
        /// A missing file gives an empty list.
        /// </summary>
        public static void Load()
        {
            var links = File.Exists(_FilePath)
                ? JsonConvert.DeserializeObject<List<HardLink>>(File.ReadAllText(_FilePath))
                : null;
            Links.Clear();
            foreach (var link in links ?? new List<HardLink>())
            {
                Links.Add(link);
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_FilePath));
            File.WriteAllText(_FilePath, JsonConvert.SerializeObject(Links, Formatting.Indented));
        }
    }
}
