using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System;
using System.IO;
using System.Linq;

namespace Capturix.Common.Format;

public sealed class CpxFile
{
    public const string Extension = ".cpx";
    private const string IndexEntry = "index.json";
    private const string MetadataEntry = "metadata.json";
    private const string ThumbnailEntry = "thumbnail.png";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public CpxMetadata Metadata { get; set; } = new();
    public CpxPage Page { get; set; } = new();
    public byte[] ImagePng { get; set; } = Array.Empty<byte>();
    public byte[]? ThumbnailPng { get; set; }

    public static bool IsCpx(string path)
        => Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    public static CpxFile Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var index = ReadJson<CpxIndex>(zip, IndexEntry);
        if (index.Version > CpxIndex.CurrentVersion)
            throw new InvalidDataException(
                $"Este documento se creó con una versión más nueva de Capturix (formato {index.Version}). Actualiza Capturix para abrirlo.");
        if (index.Pages.Count == 0)
            throw new InvalidDataException("El documento no tiene páginas.");

        var page = ReadJson<CpxPage>(zip, index.Pages[0]);
        return new CpxFile
        {
            Metadata = zip.GetEntry(MetadataEntry) is null ? new CpxMetadata() : ReadJson<CpxMetadata>(zip, MetadataEntry),
            Page = page,
            ImagePng = ReadBytes(zip, page.ImageEntryName) ?? throw new InvalidDataException($"Falta la imagen {page.ImageEntryName}."),
            ThumbnailPng = ReadBytes(zip, ThumbnailEntry)
        };
    }

    public static byte[]? ReadThumbnail(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return ReadBytes(zip, ThumbnailEntry);
    }

    public void Write(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);

        // Guardar a un temporal y reemplazar al final: un fallo a mitad no deja
        // un archivo corrupto sobre el archivo bueno anterior.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = File.Create(temp))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                int version = Page.Annotations.Any(a => a is StampDto)
                    ? CpxIndex.FirstVersionWithStamps : 1;
                WriteJson(zip, IndexEntry, new CpxIndex { Version = version, Pages = { Page.JsonEntryName } });
                WriteJson(zip, MetadataEntry, Metadata);
                WriteJson(zip, Page.JsonEntryName, Page);
                WriteBytes(zip, Page.ImageEntryName, ImagePng, CompressionLevel.NoCompression);
                if (ThumbnailPng is not null)
                    WriteBytes(zip, ThumbnailEntry, ThumbnailPng, CompressionLevel.NoCompression);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static T ReadJson<T>(ZipArchive zip, string name)
    {
        using var stream = (zip.GetEntry(name) ?? throw new InvalidDataException($"Falta {name} en el documento."))
            .Open();
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException($"{name} está vacío.");
    }

    private static byte[]? ReadBytes(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static void WriteJson<T>(ZipArchive zip, string name, T value)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(stream, value, Json);
    }

    private static void WriteBytes(ZipArchive zip, string name, byte[] data, CompressionLevel level)
    {
        using var stream = zip.CreateEntry(name, level).Open();
        stream.Write(data);
    }
}

/// <summary>index.json — lista ordenada de páginas (preparado para múltiples páginas).</summary>
public sealed class CpxIndex
{
    public const int CurrentVersion = 2;
    public const int FirstVersionWithStamps = 2;
    public int Version { get; set; } = CurrentVersion;
    public List<string> Pages { get; set; } = new();
}

/// <summary>metadata.json — datos de la captura y organización básica.</summary>
public sealed class CpxMetadata
{
    public DateTime CaptureDate { get; set; } = DateTime.Now;
    public string Source { get; set; } = "";
    public List<string> Tags { get; set; } = new();
}

public sealed class CpxPage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
    public int Width { get; set; }
    public int Height { get; set; }
    public int NextStepNumber { get; set; } = 1;
    public List<AnnotationDto> Annotations { get; set; } = new();

    [JsonIgnore] public string JsonEntryName => $"{Id}.json";
    [JsonIgnore] public string ImageEntryName => $"{Id}.png";
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LineDto), "line")]
[JsonDerivedType(typeof(ArrowDto), "arrow")]
[JsonDerivedType(typeof(RectangleDto), "rectangle")]
[JsonDerivedType(typeof(EllipseDto), "ellipse")]
[JsonDerivedType(typeof(HighlightDto), "highlight")]
[JsonDerivedType(typeof(PixelateDto), "pixelate")]
[JsonDerivedType(typeof(StepDto), "step")]
[JsonDerivedType(typeof(TextDto), "text")]
[JsonDerivedType(typeof(PenDto), "pen")]
[JsonDerivedType(typeof(StampDto), "stamp")]
public abstract class AnnotationDto
{
    public string Color { get; set; } = "#FFE81E1E";
    public double Thickness { get; set; } = 4;
}

public abstract class TwoPointDto : AnnotationDto
{
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
}

public sealed class LineDto : TwoPointDto { }
public sealed class ArrowDto : TwoPointDto { }
public sealed class RectangleDto : TwoPointDto { }
public sealed class EllipseDto : TwoPointDto { }
public sealed class HighlightDto : TwoPointDto { }
public sealed class PixelateDto : TwoPointDto { }
public sealed class StampDto : TwoPointDto { public string Emoji { get; set; } = ""; }
public sealed class StepDto : AnnotationDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public int Number { get; set; }
}
public sealed class TextDto : AnnotationDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public string Text { get; set; } = "";
}
public sealed class PenDto : AnnotationDto
{
    public List<double> Points { get; set; } = new();
}
