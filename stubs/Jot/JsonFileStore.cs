// Stand-in for the Jot library (not served by the package registry): the store that keeps
// each tracked object's property values as one JSON file per object id.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Jot.Storage
{
    /// <summary>Reads and writes the saved property values of one tracked object, by id.</summary>
    public interface IStore
    {
        /// <summary>The saved values for the id, or null when nothing was saved yet.</summary>
        IDictionary<string, object> GetData(string id);

        void SetData(string id, IDictionary<string, object> values);
    }

    /// <summary>Keeps each object's values in FOLDER/ID.json.</summary>
    public class JsonFileStore : IStore
    {
        public string FolderPath { get; }

        public JsonFileStore(string folder)
        {
            FolderPath = folder;
        }

        public IDictionary<string, object> GetData(string id)
        {
            string path = GetPath(id);
            if (!File.Exists(path))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path));
        }

        public void SetData(string id, IDictionary<string, object> values)
        {
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(GetPath(id), JsonConvert.SerializeObject(values, Formatting.Indented));
        }

        private string GetPath(string id)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                id = id.Replace(c, '_');
            }

            return Path.Combine(FolderPath, id + ".json");
        }
    }
}
