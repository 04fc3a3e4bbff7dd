namespace Uncover
{
    /// <summary>
    /// The game's Save Data Limit pref, in megabytes; a negative value means no cap.
    /// </summary>
    public static class SaveDataLimit
    {
        private const long BytesPerMegabyte = 1024L * 1024L;

        /// <summary>The cap in bytes, or -1 when there is none.</summary>
        public static long GetLimitFromPref()
        {
            int megabytes = GamePrefs.GetInt(EnumGamePrefs.SaveDataLimit);
            return megabytes < 0 ? -1L : megabytes * BytesPerMegabyte;
        }

        /// <summary>Takes bytes; any negative value turns the cap off. The pref is saved at once.</summary>
        public static void SetLimitToPref(long _bytes)
        {
            GamePrefs.Set(EnumGamePrefs.SaveDataLimit, _bytes < 0 ? -1 : (int)(_bytes / BytesPerMegabyte));
            GamePrefs.Save();
        }
    }
}
