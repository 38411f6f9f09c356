/*
 * Immutable records for a package manifest and the files it lists, each given by path, size and
 * SHA-256 hash.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record PackageManifest(
    int Schema,
    string Product,
    string Channel,
    string Version,
    int CorelMajor,
    List<PackageFile> Files);
internal sealed record PackageFile(string Path, long Size, string Sha256);
