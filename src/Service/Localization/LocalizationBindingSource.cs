/*
 * Exposes localized strings to XAML indexer bindings. It looks up the ILocalizationService lazily
 * from the running App's service provider and re-raises that service's language changes as an
 * indexer change.
 */
using Avalonia;
using System.ComponentModel;

namespace Spine.Service.Localization;

public class LocalizationBindingSource : INotifyPropertyChanged
{
    private ILocalizationService? _localizationService;

    public LocalizationBindingSource()
    {
        TryInitializeService();
    }
    
    public string this[string key]
    {
        get
        {
            // The lookup is retried on every read until it succeeds, because the App's services
            // may not exist yet when this object is constructed.
            TryInitializeService();
            
            if (_localizationService == null)
            {
                return key; 
            }
            
            return _localizationService.GetString(key);
        }
    }

    private void TryInitializeService()
    {
        if (_localizationService != null) return;

        // Any exception leaves the service unset, so a later read tries again.
        try
        {
            if (Application.Current is App app && app.Services != null)
            {
                if (app.Services.GetService(typeof(ILocalizationService)) is ILocalizationService service)
                {
                    _localizationService = service;
                    _localizationService.LanguageChanged += OnLanguageChanged;
                }
            }
        }
        catch
        {
        }
    }

    private void OnLanguageChanged()
    {
        // "Item" (the indexer's name) is what Avalonia's indexer bindings listen for.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
