using System;
using System.IO;
using Newtonsoft.Json;

namespace ZuluStorage
{
    /// <summary>
    /// What the PBX link keeps between runs.
    /// </summary>
    public class SavedState
    {
        public int LastPing { get; set; }

        public static int DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (int)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    /// <summary>
    /// The saved state in a JSON file whose path the creator gives; a missing file reads as a new
    /// state.
    /// </summary>
    public class StateStorage
    {
        private readonly string _FileName;

        public StateStorage(string fileName)
        {
            _FileName = fileName;
            State = new SavedState();
        }

        public SavedState State { get; private set; }

        public void Read()
        {
            State = File.Exists(_FileName) ? JsonConvert.DeserializeObject<SavedState>(File.ReadAllText(_FileName)) ?? new SavedState() : new SavedState();
        }

        public void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_FileName)));
            File.WriteAllText(_FileName, JsonConvert.SerializeObject(State));
        }
    }
}
