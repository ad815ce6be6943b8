/*
 * The two interface languages. UiLanguageStore saves them as "zh" and "ug".
 */
namespace DraviDex.Desktop
{
    public enum UiLanguage
    {
        Chinese,
        Uyghur
    }
}
