/*
 * Holds the help window's display state: it loads the Updater topic in fa-IR from the provider,
 * shows the document's title, summary and reading time, and filters sections by the search text.
 * Loading, error and no-result flags combine into derived visibility properties. Each setter
 * raises notifications for those derived properties whenever its own value changes. LoadAsync must
 * run before the window shows anything useful. Until it finishes, only the placeholder title and
 * summary appear, and a failure replaces all content with a single error message.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BusinessAutomationPro.ApplicationLayer.Help;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Owns Updater help content state without adding navigation, installation,
/// rollback, or trust responsibilities to the elevated workflow surface.
/// </summary>
internal sealed class UpdaterHelpWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Passed as the topic and culture on every provider load.
    /// </summary>
    internal const string TopicKey = "Updater";
    internal const string CultureName = "fa-IR";

    private readonly IHelpContentProvider _contentProvider;
    private HelpDocument? _document;
    private bool _hasError;
    private bool _hasNoResults;
    private IReadOnlyList<HelpSection> _sections = Array.Empty<HelpSection>();
    private string _title = "راهنمای نصب به‌روزرسانی";
    private string _summary = "در حال آماده‌سازی راهنمای نصب امن برنامه…";
    private string _estimatedReadText = string.Empty;
    private string _searchText = string.Empty;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Starts as true so the view shows a loading state before LoadAsync runs.
    /// </summary>
    private bool _isLoading = true;

    public UpdaterHelpWindowViewModel(IHelpContentProvider contentProvider)
    {
        _contentProvider = contentProvider
            ?? throw new ArgumentNullException(nameof(contentProvider));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title
    {
        get => _title;
        private set => SetField(ref _title, value);
    }

    public string Summary
    {
        get => _summary;
        private set => SetField(ref _summary, value);
    }

    public string EstimatedReadText
    {
        get => _estimatedReadText;
        private set => SetField(ref _estimatedReadText, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string. The filter reruns only when the text really
            // changes, and ShowPrerequisites is raised because it depends on whether the search is
            // blank.
            if (SetField(ref _searchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(ShowPrerequisites));
                ApplySearch();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Returns a new empty list while no document is loaded, so bindings never see null.
    /// </summary>
    public IReadOnlyList<string> Prerequisites =>
        _document?.Prerequisites ?? new List<string>();

    public IReadOnlyList<HelpSection> Sections
    {
        get => _sections;
        private set => SetField(ref _sections, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Each flag setter raises the derived properties that read it, because those computed
            // properties have no setters to raise them.
            if (SetField(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(HasContent));
                OnPropertyChanged(nameof(IsResultsVisible));
                OnPropertyChanged(nameof(ShowPrerequisites));
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        private set
        {
            if (SetField(ref _hasError, value))
            {
                OnPropertyChanged(nameof(HasContent));
                OnPropertyChanged(nameof(IsResultsVisible));
                OnPropertyChanged(nameof(ShowPrerequisites));
            }
        }
    }

    public bool HasNoResults
    {
        get => _hasNoResults;
        private set
        {
            if (SetField(ref _hasNoResults, value))
            {
                OnPropertyChanged(nameof(IsResultsVisible));
                OnPropertyChanged(nameof(ShowPrerequisites));
            }
        }
    }

    /// <summary>
    /// Needs a non-null document as well as both flags being clear, so content shows only after a
    /// successful load.
    /// </summary>
    public bool HasContent =>
        !IsLoading && !HasError && _document is not null;

    public bool IsResultsVisible => HasContent && !HasNoResults;

    public bool ShowPrerequisites =>
        IsResultsVisible && string.IsNullOrWhiteSpace(SearchText);

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        HasError = false;
        HasNoResults = false;
        StatusMessage = string.Empty;

        HelpContentResult result = await _contentProvider.LoadAsync(
                TopicKey,
                CultureName,
                cancellationToken)
            .ConfigureAwait(true);

        // A failed result or a missing document is treated as an error. A blank user message from
        // the provider is replaced by a built-in Persian one.
        if (!result.IsSuccess || result.Document is null)
        {
            ShowError(string.IsNullOrWhiteSpace(result.UserMessage)
                ? "راهنمای نصب در این نسخه قابل خواندن نیست."
                : result.UserMessage);
            return;
        }

        // The document is stored before IsLoading becomes false, so HasContent is already true
        // when its notification fires.
        _document = result.Document;
        Title = _document.Title;
        Summary = _document.Summary;
        EstimatedReadText = $"زمان تقریبی مطالعه: {_document.EstimatedReadMinutes} دقیقه";
        OnPropertyChanged(nameof(Prerequisites));
        IsLoading = false;
        // Applies any search text typed during the load to the newly loaded sections.
        ApplySearch();
    }

    public void ShowUnexpectedError()
    {
        ShowError("خواندن راهنمای نصب ممکن نشد. این خطا روی ادامهٔ به‌روزرسانی اثری ندارد؛ پس از پایان عملیات، نصب برنامه را بررسی کنید.");
    }

    /// <summary>
    /// The document is cleared before HasError is set, so every derived property reads false when
    /// notifications are raised. Prerequisites is raised by hand because it has no setter.
    /// </summary>
    private void ShowError(string message)
    {
        _document = null;
        Sections = Array.Empty<HelpSection>();
        StatusMessage = message;
        HasNoResults = false;
        IsLoading = false;
        HasError = true;
        OnPropertyChanged(nameof(Prerequisites));
    }

    private void ApplySearch()
    {
        // With no document, StatusMessage is left as is, so an error message stays visible.
        if (_document is null)
        {
            Sections = Array.Empty<HelpSection>();
            HasNoResults = false;
            return;
        }

        Sections = HelpSearchEngine.Filter(_document, SearchText);
        // An empty filter result sets HasNoResults and shows a hint suggesting shorter search
        // words. Any match clears the message.
        HasNoResults = Sections.Count == 0;
        StatusMessage = HasNoResults
            ? "برای این عبارت نتیجه‌ای پیدا نشد. واژهٔ کوتاه‌تری مثل «بازیابی»، «لغو» یا «خطا» بنویسید."
            : string.Empty;
    }

    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // Returns false for an unchanged value, so callers raise dependent notifications and rerun
        // the search only on a real change. CallerMemberName supplies the property name.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
