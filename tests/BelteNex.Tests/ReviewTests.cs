/*
 * Runs the spelling and visual OCR reviews end to end. Documents are built with the interop
 * Application, and MainForm's private RunSpellingReviewAsync is invoked by reflection on TestUi's
 * STA thread. A WinForms timer catches each dialog the review opens, records its title and answers
 * it through the test's callback. The static constructor sets process-wide state, the data folder
 * and the working directory, before any test in the class runs. The remaining tests call
 * SpellingReviewService and VisualOcrService directly, checking reported words, suggestions, the
 * personal dictionary file, and the OCR result for a rendered image and for a non-image file.
 */
using System.Drawing.Imaging;
using System.Reflection;
using BelteNex.Corel;
using BelteNex.Review;
using BelteNex.UI;
using Xunit;
using Cdr = global::Corel.Interop.VGCore;

// Test classes set process-wide state (XDG_DATA_HOME, the working directory) and run WinForms
// modal loops, so they run one after another.

namespace BelteNex.Tests;

/// <summary>
/// Spelling review (Debian's pt_BR dictionary copied beside the assembly) and the visual OCR review
/// through the Windows-runtime stand-in (tesseract). The personal dictionary lives under a
/// temporary XDG_DATA_HOME, which Mono's LocalApplicationData follows; the working directory is
/// out/, where CorelInterop finds the CorelDRAW stand-in's layout.
/// </summary>
public sealed class ReviewTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    /// <summary>
    /// One folder per test run, shared by every test in the class, so the personal dictionary
    /// carries over from test to test.
    /// </summary>
    static readonly string DataHome = Path.Combine(Path.GetTempPath(), "beltenex-review-" + Guid.NewGuid().ToString("N"));

    static ReviewTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Two folders above the test output directory.
        Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
    }

    /// <summary>
    /// Evaluated on each access, so it follows the XDG_DATA_HOME set in the static constructor.
    /// </summary>
    static string PersonalDictionary => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex", "dicionario-personalizado.txt");

    [Fact]
    public void Finish_review_lists_the_misspelt_word_and_passes_it_once_added_to_the_dictionary()
    {
        var app = new Cdr.Application();
        var layer = app.CreateDocument().ActiveLayer;
        // Only "FAXA" should be reported; the number, the dash and the correctly spelt words
        // should not.
        layer.CreateArtisticText(1, 3, "PEDIDO: 123 — FAXA PROMOCIONAL");
        layer.CreateArtisticText(1, 1, "FAIXA");
        List<string[]> rows = [];
        // The callback reads every row of the review's list, selects FAXA, clicks the
        // add-to-dictionary button, then answers OK, and the review must return true.
        Assert.True(RunReview(app, form =>
        {
            var list = Descendants(form).OfType<ListView>().Single();
            // Each row is its subitem texts: the word, the suggestions joined by ", ", and the
            // kind of source.
            rows = list.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToList();
            list.Items.Cast<ListViewItem>().First(item => item.Text == "FAXA").Selected = true;
            Descendants(form).OfType<Button>().Single(button => button.Text == "Adicionar ao dicionário").PerformClick();
            return DialogResult.OK;
        }, out _));
        var faxa = Assert.Single(rows, row => row[0] == "FAXA");
        Assert.Contains("FACA", faxa[1].Split([", "], StringSplitOptions.None));
        Assert.Equal("Texto editável", faxa[2]);
        Assert.DoesNotContain(rows, row => row[0] is "PEDIDO" or "PROMOCIONAL" or "FAIXA");
        Assert.Contains("FAXA", File.ReadAllLines(PersonalDictionary));

        // Now that FAXA is in the dictionary, no dialog opens, the callback is never used, and the
        // review passes.
        Assert.True(RunReview(app, _ => DialogResult.Cancel, out var shown));
        Assert.Empty(shown);
    }

    [Fact]
    public void Cancel_in_the_review_and_No_to_an_empty_OCR_stop_the_finish()
    {
        var app = new Cdr.Application();
        app.CreateDocument().ActiveLayer.CreateArtisticText(1, 1, "PROMOÇÃO VENDESSE");
        // Cancelling the one review dialog makes the review return false, with no further dialog
        // after it.
        Assert.False(RunReview(app, _ => DialogResult.Cancel, out var shown));
        Assert.Equal(["Revisão ortográfica"], shown);

        var blank = new Cdr.Application();
        // A shape with no text yields no OCR lines; answering No to the resulting message box also
        // returns false.
        blank.CreateDocument().ActiveLayer.CreateRectangle2(0, 0, 4, 2);
        Assert.False(RunReview(blank, _ => DialogResult.No, out shown));
        Assert.Equal(["Nenhum texto visual reconhecido"], shown);
    }

    [Fact]
    public void Only_unknown_words_of_three_letters_or_more_are_reported_once_per_shape()
    {
        var review = new SpellingReviewService();
        // Shape 1 holds both "FAXA" and "faxa" but yields one issue, in its first spelling; shape
        // 2's "faxa" is reported separately. "xz" has fewer than three letters. Issues come back
        // ordered by shape.
        var issues = review.Check([
            new CorelTextItem(1, "CNPJ 12.345/0001-99 www.loja.com.br PIX xz PROMOÇÃO Vende-se FAXA faxa"),
            new CorelTextItem(2, "faxa"),
            new CorelTextItem(3, "VENDESSE este lona")]);
        // "vendesse" is a word (a form of vender); only the context rule reports it.
        Assert.Equal([(1, "FAXA"), (2, "faxa"), (3, "VENDESSE"), (3, "este lona")], issues.Select(issue => (issue.ShapeIndex, issue.Word)));
        Assert.Equal(["VENDE-SE (quando for anúncio)"], issues[2].Suggestions);
        Assert.Equal(["ESTA lona"], issues[3].Suggestions);
        // The misspelt word in shape 1 carries between one and five suggestions.
        Assert.InRange(issues[0].Suggestions.Count, 1, 5);
    }

    [Fact]
    public void Personal_dictionary_words_pass_for_every_case_and_are_stored_once()
    {
        var review = new SpellingReviewService();
        review.AddToDictionary("Beltexa");
        review.AddToDictionary("BELTEXA");
        Assert.Empty(review.Check([new CorelTextItem(1, "beltexa")]));
        // A fresh service, which must read the file, also accepts the uppercase form.
        Assert.Empty(new SpellingReviewService().Check([new CorelTextItem(1, "BELTEXA")]));
        Assert.Single(File.ReadAllLines(PersonalDictionary), word => word.Equals("beltexa", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Visual_OCR_returns_the_lines_of_an_image_and_reports_an_unreadable_file()
    {
        var image = Path.Combine(Path.GetTempPath(), $"beltenex-ocr-{Guid.NewGuid():N}.png");
        // A 1400 × 420 white image with two lines of 64-pixel bold text at y 60 and y 240, saved
        // as PNG.
        using (var bitmap = new Bitmap(1400, 420))
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 64, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("FAIXA PROMOCIONAL", font, Brushes.Black, 40, 60);
            graphics.DrawString("PEDIDO 123", font, Brushes.Black, 40, 240);
            bitmap.Save(image, ImageFormat.Png);
        }
        try
        {
            var result = await new VisualOcrService().RecognizeAsync(image);
            Assert.True(result.Available);
            Assert.Equal(["FAIXA PROMOCIONAL", "PEDIDO 123"], result.Lines);

            // The same path now holds plain text, so recognition must fail with Available false
            // and the fixed message.
            File.WriteAllText(image, "não é uma imagem");
            var failed = await new VisualOcrService().RecognizeAsync(image);
            Assert.False(failed.Available);
            Assert.Equal("Não foi possível reconhecer os textos da imagem ou das curvas.", failed.Message);
        }
        finally { File.Delete(image); }
    }

    /// <summary>
    /// Runs MainForm's review on a stand-in document; each dialog it opens (the review form, a
    /// message box) is recorded by title and answered with <paramref name="answer"/>.
    /// </summary>
    bool RunReview(Cdr.Application app, Func<Form, DialogResult> answer, out List<string> shown)
    {
        // Forms already answered are kept here, so each dialog is recorded and answered only once.
        var dialogs = new List<Form>();
        var titles = new List<string>();
        var passed = false;
        using var client = server.CreateClient();
        TestUi.Run(() =>
        {
            using var main = new MainForm(new CorelService(app), client, ["review.spelling", "visual.faixa"], "EMPRESA");
            // Mono's WindowsFormsSynchronizationContext posts only to the first thread that made a
            // control, so the review's awaits continue through a queue drained by the loop below.
            var queue = new TestUi.PostQueue();
            // Installed after MainForm is built, so this is the context current when the review
            // starts awaiting.
            SynchronizationContext.SetSynchronizationContext(queue);
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // Each tick picks up any visible form other than the main one that has not been
                // seen yet.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != main && form.Visible && !dialogs.Contains(form)).ToList())
                {
                    dialogs.Add(dialog);
                    titles.Add(dialog.Text);
                    // Setting DialogResult on a form shown modally closes it with that answer.
                    dialog.DialogResult = answer(dialog);
                }
            };
            timer.Start();
            // Invoked by reflection because the method is private; its Task<bool> is polled below
            // instead of awaited.
            var task = (Task<bool>)typeof(MainForm).GetMethod("RunSpellingReviewAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null)!;
            var until = DateTime.UtcNow.AddSeconds(40);
            // Each pass runs the queued continuations, then window messages, which lets the timer
            // and modal loops run. The loop stops when the task completes or 40 seconds pass.
            while (!task.IsCompleted && DateTime.UtcNow < until) { queue.Drain(); Application.DoEvents(); Thread.Sleep(20); }
            if (!task.IsCompleted) throw new TimeoutException("Review still running; dialogs: " + string.Join(", ", titles));
            // The task is already complete here; a faulted review rethrows through Result as
            // AggregateException.
            passed = task.Result;
        });
        // The out value is assigned only after Run has returned from the STA thread.
        shown = titles;
        return passed;
    }

    /// <summary>
    /// Depth-first pre-order walk of all nested controls.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
