using System.Globalization;
using System.Reflection;
using System.Resources;

namespace EventLogConsolidator.LocalizationManager
{
    public interface ITranslationProvider
    {
        object Translate(string key);
    }

    /// <summary>
    /// Looks keys up in a .resx resource of an assembly, for the current UI culture.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            _resourceManager = new ResourceManager(baseName, assembly);
        }

        public object Translate(string key)
        {
            return _resourceManager.GetObject(key, CultureInfo.CurrentUICulture);
        }
    }

    /// <summary>
    /// The application's one translation source.
    /// </summary>
    public class TranslationManager
    {
        private static readonly TranslationManager _instance = new TranslationManager();

        public static TranslationManager Instance
        {
            get { return _instance; }
        }

        public ITranslationProvider TranslationProvider { get; set; }
    }
}
