/*
 * Tests loading the updater help guide through JsonFileHelpContentProvider and showing it in
 * UpdaterHelpWindowViewModel. It also tests the audit lines that UpdaterHelpLogger writes. Each
 * test gets a temporary root that holds audit.log. Tests of the shipped guide read the HelpContent
 * folder next to the test assembly. The refusal tests write a single fa-IR/updater.help.json under
 * the temporary root. CreateProvider and LoadAsync connect provider, logger and audit log the same
 * way every time, so the last audit line can be checked after each load.
 */
using BusinessAutomationPro.ApplicationLayer.Help;
using BusinessAutomationPro.Infrastructure.Help;

namespace BusinessAutomationPro.Updater.Tests;

public sealed class HelpTests : IDisposable
{
    private const string Valid =
        "{'schemaVersion':1,'topicKey':'Updater','title':'T','sections':[{'type':'tip','paragraphs':['p']}]}";

    private static readonly string ShippedContent = Path.Combine(AppContext.BaseDirectory, "HelpContent");
    private readonly string _root = Directory.CreateTempSubdirectory("bap-help-").FullName;
    private readonly UpdaterAuditLog _audit;

    public HelpTests()
    {
        // Set in the constructor because AuditPath depends on _root, which the field initializer
        // has already filled.
        _audit = new UpdaterAuditLog(AuditPath, TimeProvider.System);
    }

    private string AuditPath => Path.Combine(_root, "audit.log");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task LoadsShippedGuide()
    {
        UpdaterHelpWindowViewModel viewModel = await LoadAsync(ShippedContent);

        Assert.True(viewModel.IsResultsVisible);
        // These strings come from the shipped guide, so editing the guide's title or summary
        // breaks this test.
        Assert.Equal("راهنمای به‌روزرسانی برنامه", viewModel.Title);
        Assert.StartsWith("مراحل نصب نسخهٔ جدید", viewModel.Summary);
        Assert.NotEmpty(viewModel.Sections);
        Assert.NotEmpty(viewModel.Prerequisites);
        // A successful load leaves a Success status as the last audit line.
        Assert.EndsWith("UPD-HELP-CONTENT-STATUS Success", File.ReadLines(AuditPath).Last());
    }

    [Theory]
    [InlineData("باز\u064aاب\u064a", "بازیابی")] // Arabic yeh
    [InlineData("\u0643د خطا", "کد خطا")] // Arabic kaf
    [InlineData("باز\u200cکردن", "باز کردن")] // zero-width non-joiner where the guide has a space
    [InlineData("تا\u0626ید", "تأیید")] // yeh with hamza where the guide has alef with hamza
    [InlineData("نسخ\u06c0 پشتیبان", "نسخهٔ پشتیبان")] // heh with yeh above, one character
    public async Task SearchFindsPersianWordTypedDifferently(string typed, string persian)
    {
        // Searching first with the guide's own spelling records the expected sections. The variant
        // spelling must then give the same paragraphs and item titles in the same order.
        UpdaterHelpWindowViewModel viewModel = await LoadAsync(ShippedContent);
        viewModel.SearchText = persian;
        IReadOnlyList<HelpSection> expected = viewModel.Sections;

        viewModel.SearchText = typed;

        Assert.False(viewModel.HasNoResults);
        Assert.NotEmpty(expected);
        Assert.Equal(
            expected.SelectMany(s => s.Paragraphs.Concat(s.Items.Select(item => item.Title))),
            viewModel.Sections.SelectMany(s => s.Paragraphs.Concat(s.Items.Select(item => item.Title))));
    }

    [Fact]
    public async Task SearchWithoutMatchShowsHint()
    {
        UpdaterHelpWindowViewModel viewModel = await LoadAsync(ShippedContent);

        // This term appears nowhere in the guide, so the search finds nothing.
        viewModel.SearchText = "zqxw";

        Assert.True(viewModel.HasNoResults);
        Assert.False(viewModel.IsResultsVisible);
        Assert.Empty(viewModel.Sections);
        // The no-results message suggests a term to try.
        Assert.Contains("«بازیابی»", viewModel.StatusMessage);
    }

    [Fact]
    public async Task MissingFileShowsProviderMessage()
    {
        // The temporary root has no fa-IR folder, so the provider reports Missing. The view model
        // must show exactly the provider's user message.
        HelpContentResult direct = await CreateProvider(_root, 1048576).LoadAsync("Updater", "fa-IR");

        UpdaterHelpWindowViewModel viewModel = await LoadAsync(_root);

        Assert.Equal(HelpContentStatus.Missing, direct.Status);
        Assert.True(viewModel.HasError);
        Assert.False(viewModel.HasContent);
        Assert.Equal(direct.UserMessage, viewModel.StatusMessage);
    }

    [Fact]
    public async Task CancellationPropagates()
    {
        // An already-cancelled token must surface as a cancellation exception rather than as a
        // status.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => CreateProvider(ShippedContent, 1048576).LoadAsync("Updater", "fa-IR", new CancellationToken(true)));
    }

    // json null puts a folder where the file belongs, which cannot be read as a file.
    [Theory]
    [InlineData("../Updater", "fa-IR", Valid, 4096, HelpContentStatus.InvalidTopicKey)]
    [InlineData("Updater", "fa", Valid, 4096, HelpContentStatus.InvalidTopicKey)]
    [InlineData("Updater", "fa-IR", "", 4096, HelpContentStatus.Empty)]
    [InlineData("Updater", "fa-IR", Valid, 16, HelpContentStatus.TooLarge)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':", 4096, HelpContentStatus.InvalidJson)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':2,'topicKey':'Updater','title':'T','sections':[{'type':'tip'}]}", 4096, HelpContentStatus.UnsupportedSchema)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':1,'topicKey':'Updater','title':'T','sections':[{'type':'video'}]}", 4096, HelpContentStatus.UnsupportedSectionType)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':1,'topicKey':'Other','title':'T','sections':[{'type':'tip'}]}", 4096, HelpContentStatus.InvalidContent)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':1,'topicKey':'Updater','title':' ','sections':[{'type':'tip'}]}", 4096, HelpContentStatus.InvalidContent)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':1,'topicKey':'Updater','title':'T','sections':[]}", 4096, HelpContentStatus.InvalidContent)]
    [InlineData("Updater", "fa-IR", "{'schemaVersion':1,'topicKey':'Updater','title':'T','sections':[{'type':'tip','items':[null]}]}", 4096, HelpContentStatus.InvalidContent)]
    [InlineData("Updater", "fa-IR", null, 4096, HelpContentStatus.Unavailable)]
    public async Task ProviderRefusesBadContent(
        string topicKey,
        string cultureName,
        string? json,
        long maximumBytes,
        HelpContentStatus expected)
    {
        // This is the file the provider reads for topic Updater and culture fa-IR. The
        // "../Updater" and "fa" rows are refused before it is read.
        string path = Path.Combine(_root, "fa-IR", "updater.help.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (json is null)
        {
            // A directory at the file's path produces Unavailable.
            Directory.CreateDirectory(path);
        }
        else
        {
            File.WriteAllText(path, json.Replace('\'', '"'));
        }

        // A limit of 16 bytes is smaller than Valid, which produces the TooLarge row.
        HelpContentResult result = await CreateProvider(_root, maximumBytes).LoadAsync(topicKey, cultureName);

        Assert.Equal(expected, result.Status);
        // Every refusal returns no document, a non-blank user message and an audit line ending in
        // its status.
        Assert.Null(result.Document);
        Assert.False(string.IsNullOrWhiteSpace(result.UserMessage));
        Assert.EndsWith($"UPD-HELP-CONTENT-STATUS {expected}", File.ReadLines(AuditPath).Last());
    }

    [Fact]
    public void HelpLoggerKeepsOnlyStatusAndExceptionType()
    {
        var logger = new UpdaterHelpLogger(_audit);

        // The logger keeps only a status it can parse. A message without "status=" becomes
        // Unavailable, and an error keeps only the exception type name. The /secret path never
        // reaches the file.
        logger.Info("Help content load status=Missing; path=/secret/updater.help.json");
        logger.Info("read /secret/updater.help.json");
        logger.Error("read /secret/updater.help.json", new IOException("/secret/updater.help.json"));

        Assert.Equal(
            ["UPD-HELP-CONTENT-STATUS Missing", "UPD-HELP-CONTENT-STATUS Unavailable", "UPD-HELP-CONTENT-FAILED IOException"],
            File.ReadLines(AuditPath).Select(line => line[(line.IndexOf(' ') + 1)..]));
    }

    /// <summary>
    /// Callers pass 1048576 bytes (1 MiB) as the normal limit, or smaller limits to force TooLarge.
    /// </summary>
    private JsonFileHelpContentProvider CreateProvider(string contentRoot, long maximumBytes)
        => new(contentRoot, new UpdaterHelpLogger(_audit), maximumBytes);

    private async Task<UpdaterHelpWindowViewModel> LoadAsync(string contentRoot)
    {
        var viewModel = new UpdaterHelpWindowViewModel(CreateProvider(contentRoot, 1048576));
        // Awaiting the load means the view model's properties are filled before the assertions
        // read them.
        await viewModel.LoadAsync(CancellationToken.None);
        return viewModel;
    }
}
