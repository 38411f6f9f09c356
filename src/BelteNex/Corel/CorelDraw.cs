/*
 * Immutable records pass data between steps: file paths with placement and size in inches, export
 * parts, and an approval result; the preview record deletes its two files when disposed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using System.Drawing.Printing;
using WeCantSpell.Hunspell;
using IoPath = System.IO.Path;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Timer = System.Windows.Forms.Timer;

namespace BelteNex.Corel;

internal sealed record AiFabricSource(string ApiKey, string OriginalFile, string ResultFile, double LeftX, double BottomY, double WidthInches, double HeightInches, double ExtraInches);

internal sealed record ImageOptimizationPreview(string BeforeFile, string AfterFile, double LeftX, double BottomY, double WidthInches, double HeightInches) : IDisposable
{
    /// <summary>
    /// Each file is deleted in its own try block, so a failure on the before file still lets the
    /// after file be removed. Every exception is swallowed, so disposing again, or after the files
    /// are already gone, does nothing.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (File.Exists(BeforeFile))
            {
                File.Delete(BeforeFile);
            }
        }
        catch
        {
        }

        try
        {
            if (File.Exists(AfterFile))
            {
                File.Delete(AfterFile);
            }
        }
        catch
        {
        }
    }
}

internal sealed record PanelizedExportPart(int Index, string Label, object Range);

internal sealed record ExecutionResult(bool Approved, string ExportedFile)
{
    /// <summary>
    /// This is a shared instance with Approved false and no exported file. Record value equality
    /// makes any ExecutionResult(false, null) equal to it.
    /// </summary>
    public static readonly ExecutionResult Canceled = new(false, null);
}
