// Stands in for the Windows runtime's OCR (Windows.Media.Ocr, Windows.Globalization): recognition
// runs Debian's tesseract (`tesseract <image> stdout -l <lang>`) and returns its non-empty lines.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;

        public string DisplayName => new CultureInfo(LanguageTag).DisplayName;
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        // Tesseract's data-file names for the languages the stand-in knows.
        static readonly Dictionary<string, string> TesseractLanguages = new(StringComparer.OrdinalIgnoreCase) { ["pt"] = "por", ["en"] = "eng" };

        readonly string _tesseractLanguage;

        OcrEngine(Language language, string tesseractLanguage)
        {
            RecognizerLanguage = language;
            _tesseractLanguage = tesseractLanguage;
        }

        public Language RecognizerLanguage { get; }

        /// <summary>
        /// Only the part of the tag before the first hyphen is looked up, and only pt and en give
        /// an engine; Windows gives one for any installed OCR language.
        /// </summary>
        public static OcrEngine? TryCreateFromLanguage(Language language)
            => TesseractLanguages.TryGetValue(language.LanguageTag.Split('-')[0], out var code) ? new OcrEngine(language, code) : null;

        public static OcrEngine? TryCreateFromUserProfileLanguages()
            => CultureInfo.CurrentUICulture.Name.Length == 0 ? null : TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));

        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var start = new ProcessStartInfo("tesseract", $"\"{bitmap.SourcePath}\" stdout -l {_tesseractLanguage}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            var text = await output;
            var message = await error;
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("tesseract: " + message.Trim());
            // Lines carry only their text, without the words and bounding boxes Windows returns.
            var lines = text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Select(line => new OcrLine(line)).ToArray();
            return new OcrResult(lines);
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(string text) => Text = text;

        public string Text { get; }
    }
}
