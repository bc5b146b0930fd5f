namespace RenriMex.NativeKit
{
    /// <summary>
    /// What a load hands one save entry: whether the save held it, its data and the version it
    /// was written at.
    /// </summary>
    public sealed class SaveLoad
    {
        public bool Existed { get; }
        public string Data { get; }
        public int Version { get; }

        public SaveLoad(bool existed, string data, int version)
        {
            Existed = existed;
            Data = data;
            Version = version;
        }
    }
}
