/*
 * Holds the updater window's bindable state and moves it from in-progress to a terminal outcome.
 * Apply copies each progress snapshot into the properties until IsTerminal is set, and
 * CompleteSuccessfully and CompleteWithFailure then fix the final title, text and flags. Property
 * setters notify only on real changes, and StatusAnnouncement, which is computed, is raised by
 * hand whenever its inputs change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BusinessAutomationPro.Updater;

internal sealed class UpdaterWindowViewModel : INotifyPropertyChanged
{
    private string _windowTitle = "به‌روزرسانی Business Automation Pro";
    private string _statusText = "در حال شروع به‌روزرسانی";
    private string _detailText =
        "لطفاً تا پایان عملیات، برنامه یا رایانه را خاموش نکنید.";
    /// <summary>
    /// Empty until a failure is reported; StatusAnnouncement appends the code only when this value
    /// is non-blank.
    /// </summary>
    private string _failureCode = string.Empty;
    private int _progressPercentage;
    private bool _isIndeterminate = true;
    private bool _isTerminal;
    private bool _isSuccess;
    private bool _hasFailed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string WindowTitle
    {
        get => _windowTitle;
        private set => SetField(ref _windowTitle, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string DetailText
    {
        get => _detailText;
        private set => SetField(ref _detailText, value);
    }

    public string FailureCode
    {
        get => _failureCode;
        private set => SetField(ref _failureCode, value);
    }

    /// <summary>
    /// Computed from StatusText, DetailText and FailureCode, so it has no setter of its own and
    /// never raises PropertyChanged through SetField.
    /// </summary>
    public string StatusAnnouncement
    {
        get =>
            string.IsNullOrWhiteSpace(FailureCode)
                ? StatusText + ". " + DetailText
                : $"{StatusText}. {DetailText} کد خطا: {FailureCode}";
    }

    public int ProgressPercentage
    {
        get => _progressPercentage;
        private set => SetField(ref _progressPercentage, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => SetField(ref _isIndeterminate, value);
    }

    public bool IsTerminal
    {
        get => _isTerminal;
        private set => SetField(ref _isTerminal, value);
    }

    public bool IsSuccess
    {
        get => _isSuccess;
        private set => SetField(ref _isSuccess, value);
    }

    public bool HasFailed
    {
        get => _hasFailed;
        private set => SetField(ref _hasFailed, value);
    }

    public void Apply(UpdaterProgressUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Once terminal, every further snapshot is ignored, so a late report cannot overwrite the
        // final outcome.
        if (IsTerminal)
            return;

        // Out-of-range percentages are clamped, so 120 becomes 100 and -5 becomes 0.
        ProgressPercentage = Math.Clamp(update.Percentage, 0, 100);
        StatusText = update.StatusText;
        DetailText = update.DetailText;
        IsIndeterminate = update.IsIndeterminate;
        // StatusText and DetailText changed above, so the computed announcement must be raised
        // explicitly.
        OnPropertyChanged(nameof(StatusAnnouncement));
    }

    public void CompleteSuccessfully()
    {
        // Apply runs before IsTerminal is set, with IsTerminal set last; in the reverse order the
        // guard would skip the completed snapshot and leave the bar at its last percentage.
        Apply(UpdaterProgressUpdate.Completed());

        WindowTitle = "به‌روزرسانی انجام شد";
        // Already false after the Completed snapshot, so SetField raises nothing here.
        IsIndeterminate = false;
        IsSuccess = true;
        HasFailed = false;
        IsTerminal = true;
    }

    /// <summary>
    /// Bypasses Apply and leaves ProgressPercentage at its last reported value; it does not check
    /// IsTerminal, so a later call replaces an earlier outcome.
    /// </summary>
    public void CompleteWithFailure(
        UpdaterExitCode exitCode,
        string? failureCode = null)
    {
        WindowTitle = "به‌روزرسانی انجام نشد";
        StatusText = "نصب نسخه جدید کامل نشد";
        DetailText = GetFailureMessage(exitCode, failureCode);
        // A blank failure code falls back to the exit code's enum name, for example ApplyFailed;
        // an integer outside the enum would show as its number.
        FailureCode = string.IsNullOrWhiteSpace(failureCode)
            ? exitCode.ToString()
            : failureCode;
        // Raised after FailureCode is set, so the announcement includes the code.
        OnPropertyChanged(nameof(StatusAnnouncement));
        IsIndeterminate = false;
        IsSuccess = false;
        HasFailed = true;
        IsTerminal = true;
    }

    /// <summary>
    /// Specific failure codes are checked first and override the exit code's message; otherwise the
    /// exit code picks the text, and Success, UnhandledFailure and any undefined value share the
    /// default message. Matching is ordinal, and a null failureCode matches none of them.
    /// </summary>
    private static string GetFailureMessage(
        UpdaterExitCode exitCode,
        string? failureCode)
    {
        if (string.Equals(
            failureCode,
            "UPD-APPLY-LEGACY-FONT-REGISTRATION",
            StringComparison.Ordinal))
        {
            return
                "نسخه نصبی قبلی، فونت‌های برنامه را از داخل پوشه نصب در ویندوز ثبت کرده است و سرویس فونت ویندوز آن فایل‌ها را قفل نگه می‌دارد. " +
                "برای مهاجرت یک‌باره، نسخه نصبی جدید Advanced Installer را نصب و ویندوز را یک‌بار راه‌اندازی مجدد کنید؛ " +
                "پس از آن به‌روزرسانی‌های ZIP بدون این قفل انجام می‌شوند. نسخه فعلی شما تغییری نکرده است.";
        }

        if (failureCode is "UPD-APPLY-DIRECTORY-LOCKED"
            or "UPD-RECOVERY-DIRECTORY-LOCKED")
        {
            return
                "پس از چندین تلاش کنترل‌شده، ویندوز هنوز اجازه آزادسازی امن پوشه نصب را نداده است. " +
                "ممکن است یک پردازش سیستمی، ابزار پشتیبان‌گیری یا نرم‌افزار امنیتی فایل‌ها را درگیر نگه داشته باشد. " +
                "رایانه را یک‌بار راه‌اندازی مجدد کنید و پیش از بازکردن برنامه، به‌روزرسانی را دوباره انجام دهید. " +
                "نسخه فعلی شما بدون تغییر باقی مانده است.";
        }

        if (string.Equals(failureCode, "UPD-APPLY-PROCESS-INSPECTION", StringComparison.Ordinal))
        {
            return
                "کنترل امن پردازش‌های وابسته در این سیستم کامل نشد؛ برای جلوگیری از آسیب به نصب، هیچ فایلی جایگزین نشد. " +
                "رایانه را راه‌اندازی مجدد و دوباره تلاش کنید.";
        }

        return exitCode switch
        {
            UpdaterExitCode.InvalidArguments =>
                "درخواست اجرای به‌روزرسانی معتبر نبود. برنامه را دوباره اجرا و فرایند به‌روزرسانی را تکرار کنید.",
            UpdaterExitCode.NotElevated =>
                "دسترسی Administrator برای نصب نسخه جدید فراهم نشد.",
            UpdaterExitCode.HandoffRejected =>
                "اطلاعات امنیتی درخواست به‌روزرسانی تأیید نشد و نصب برای حفاظت از برنامه متوقف شد.",
            UpdaterExitCode.PackageRejected =>
                "فایل به‌روزرسانی ناقص یا نامعتبر بود و هیچ تغییری اعمال نشد.",
            UpdaterExitCode.BootstrapFailed =>
                "محیط امن نصب آماده نشد. برنامه را دوباره اجرا و فرایند را تکرار کنید.",
            UpdaterExitCode.ParentExitTimedOut =>
                "برنامه اصلی در زمان مقرر بسته نشد؛ پس از بستن کامل آن دوباره تلاش کنید.",
            UpdaterExitCode.DependentProcessesTimedOut =>
                "یک یا چند پردازش پس‌زمینه یا WebView2 در زمان امن بسته نشدند؛ هیچ فایلی جایگزین نشد. رایانه را راه‌اندازی مجدد کنید و پیش از بازکردن برنامه، به‌روزرسانی را دوباره انجام دهید.",
            UpdaterExitCode.ApplyFailed =>
                "جایگزینی فایل‌ها کامل نشد و تلاش بازیابی انجام شد. کد خطا را نگه دارید و راهنمای بازیابی را بررسی کنید.",
            _ =>
                "یک خطای پیش‌بینی‌نشده رخ داد. برنامه را دوباره اجرا کنید و در صورت تکرار، کد خطا را گزارش دهید."
        };
    }

    /// <summary>
    /// Assigns and notifies only when the value differs under the type's default equality;
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private void SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }
}
