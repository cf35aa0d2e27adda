namespace VirtualV1
{
    /// <summary>
    /// An object whose settings OptionsForm can reload and save.
    /// </summary>
    public interface ILoadSave
    {
        void Load();
        void Save();
    }
}
