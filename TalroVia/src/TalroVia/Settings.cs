namespace TalroVia
{
    /// <summary>
    /// Stored as settings.json in the app data folder; restored at start, saved on each reading.
    /// </summary>
    public class Settings
    {
        public string portname = "";
        public string devicetype = "";
    }
}
