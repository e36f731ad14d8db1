/*
 * Immutable progress snapshots for the updater window, each holding a percentage, Persian status
 * and detail text, and whether the bar is indeterminate. Named factories fix one snapshot per
 * stage, with percentages rising from 5 while preparing to 100 on completion, so callers report a
 * stage by name rather than by numbers. FromCheckpoint turns a checkpoint the update has just
 * reached into the snapshot for the step that follows it.
 */
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// IsIndeterminate defaults to false, so only factories that pass it explicitly show an
/// indeterminate bar.
/// </summary>
internal sealed record UpdaterProgressUpdate(
    int Percentage,
    string StatusText,
    string DetailText,
    bool IsIndeterminate = false)
{
    public static UpdaterProgressUpdate Preparing()
        => new(
            5,
            "در حال آماده‌سازی به‌روزرسانی",
            "اعتبارسنجی درخواست نصب و آماده‌سازی محیط امن در حال انجام است.");

    public static UpdaterProgressUpdate WaitingForApplicationExit()
        => new(
            12,
            "در انتظار بسته‌شدن کامل برنامه",
            "برای جلوگیری از آسیب به فایل‌ها، منتظر پایان کامل برنامه اصلی هستیم.",
            IsIndeterminate: true);

    public static UpdaterProgressUpdate WaitingForDependentProcessesExit()
        => new(
            18,
            "در حال بستن پردازش‌های وابسته",
            "پایان امن پردازش‌های پس‌زمینه و WebView2 پیش از جایگزینی فایل‌ها کنترل می‌شود.",
            IsIndeterminate: true);

    public static UpdaterProgressUpdate Recovering()
        => new(
            22,
            "در حال بررسی وضعیت نصب قبلی",
            "وضعیت نسخه فعلی و امکان بازیابی امن بررسی می‌شود.",
            IsIndeterminate: true);

    public static UpdaterProgressUpdate VerifyingPackage()
        => new(
            30,
            "در حال اعتبارسنجی بسته",
            "صحت و کامل‌بودن فایل به‌روزرسانی دوباره کنترل می‌شود.",
            IsIndeterminate: true);

    /// <summary>
    /// Uses the same 72 percent as the PackageExtracted snapshot; attempt and maximumAttempts are
    /// only interpolated into the detail text and are not checked.
    /// </summary>
    public static UpdaterProgressUpdate WaitingForDirectoryRelease(
        int attempt,
        int maximumAttempts)
        => new(
            72,
            "در انتظار آزاد شدن فایل‌های برنامه",
            "ویندوز هنوز یکی از فایل‌های نصب را درگیر نگه داشته است. " +
                $"تلاش امن {attempt} از {maximumAttempts} در حال انجام است؛ لطفاً این پنجره را نبندید.",
            IsIndeterminate: true);

    /// <summary>
    /// Each reached checkpoint maps to the text of the next step: PackageVerified gives 42 and
    /// extraction, PackageExtracted gives 72 and the only determinate bar here, BackupCreated gives
    /// 88 and NewVersionActivated gives 96. Any undefined enum value falls back to Preparing at 5.
    /// </summary>
    public static UpdaterProgressUpdate FromCheckpoint(PortableUpdateCheckpoint checkpoint)
        => checkpoint switch
        {
            PortableUpdateCheckpoint.PackageVerified => new(
                42,
                "در حال استخراج نسخه جدید",
                "فایل‌های نسخه جدید در یک مسیر موقت و محافظت‌شده آماده می‌شوند.",
                IsIndeterminate: true),
            PortableUpdateCheckpoint.PackageExtracted => new(
                72,
                "در حال ایجاد نسخه پشتیبان",
                "نسخه فعلی برای بازیابی احتمالی محفوظ نگه داشته می‌شود."),
            PortableUpdateCheckpoint.BackupCreated => new(
                88,
                "در حال فعال‌سازی نسخه جدید",
                "فایل‌های تأییدشده در حال جایگزینی هستند.",
                IsIndeterminate: true),
            PortableUpdateCheckpoint.NewVersionActivated => new(
                96,
                "در حال نهایی‌سازی نصب",
                "آخرین کنترل‌ها و ثبت نتیجه به‌روزرسانی انجام می‌شود.",
                IsIndeterminate: true),
            _ => Preparing(),
        };

    public static UpdaterProgressUpdate Completed()
        => new(
            100,
            "به‌روزرسانی با موفقیت انجام شد",
            "نسخه جدید آماده استفاده است. این پنجره را ببندید و برنامه را دوباره اجرا کنید.");
}
