// Stand-in for the ProperSave mod (its own assembly, ProperSave): saving gathers every handler's data
// and writes it to a file; loading reads it back, starts the run again with the same players and
// hands the file to every OnLoadingEnded handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RoR2;

namespace ProperSave
{
    public class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;
        private Dictionary<string, JsonElement> moddedData = new Dictionary<string, JsonElement>();

        public T TryGetModdedData<T>(string key)
        {
            JsonElement value;
            return moddedData.TryGetValue(key, out value) ? value.Deserialize<T>() : default(T);
        }

        /// <summary>Stand-in only: the host saves the run to a file.</summary>
        public static void Save(string path)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (OnGatherSaveData != null)
            {
                OnGatherSaveData(data);
            }
            File.WriteAllText(path, JsonSerializer.Serialize(data));
        }

        internal static SaveFile Read(string path)
        {
            SaveFile file = new SaveFile();
            file.moddedData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            return file;
        }
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;

        /// <summary>Stand-in only: the host loads a saved run; the current one, if any, ends first.</summary>
        public static void Load(string path)
        {
            SaveFile file = SaveFile.Read(path);
            Session.StartRun();
            if (OnLoadingEnded != null)
            {
                OnLoadingEnded(file);
            }
        }
    }
}
