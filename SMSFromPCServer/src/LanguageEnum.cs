namespace SMSFromPC_Server
{
    /// <summary>
    /// The languages of the settings dialog, named as they are shown there; App.SetLanguage maps
    /// each to its culture.
    /// </summary>
    public enum LanguageEnum
    {
        English,
        עברית
    }
}
