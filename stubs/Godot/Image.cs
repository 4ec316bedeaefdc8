// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: Image (real pixels in R8, Rgb8 or Rgba8, saved as PNG), the textures
// that hold one (Texture2D, ImageTexture, ViewportTexture), and the small PNG writer.
using System.Buffers.Binary;
using System.IO.Compression;

namespace Godot;

/// <summary>A picture in memory: width, height, a pixel format and the bytes, row by row.</summary>
public class Image : Resource
{
    /// <summary>Pixel formats (those the stand-in supports, with the engine's values).</summary>
    public enum Format : long
    {
        /// <summary>One byte a pixel: red (the host's palette indices).</summary>
        R8 = 2,
        /// <summary>Three bytes a pixel: red, green, blue.</summary>
        Rgb8 = 4,
        /// <summary>Four bytes a pixel: red, green, blue, alpha.</summary>
        Rgba8 = 5,
    }

    private int _width;
    private int _height;
    private Format _format = Format.Rgba8;
    private byte[] _data = System.Array.Empty<byte>();

    /// <summary>An image of zero bytes.</summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, new byte[width * height * BytesPerPixel(format)]);
        return image;
    }

    /// <summary>An image of the given bytes (width × height × bytes per pixel of them).</summary>
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, data);
        return image;
    }

    /// <summary>Replaces the whole image with a copy of the given bytes; a wrong length leaves it unchanged (with an error).</summary>
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        int size = width * height * BytesPerPixel(format);
        if (width <= 0 || height <= 0 || data.Length != size)
        {
            GD.PushError($"Expected Image data size of {width}x{height} in format {format} ({size} bytes), got {data.Length} bytes.");
            return;
        }
        _width = width;
        _height = height;
        _format = format;
        _data = (byte[])data.Clone();
    }

    /// <summary>Width in pixels.</summary>
    public int GetWidth() => _width;

    /// <summary>Height in pixels.</summary>
    public int GetHeight() => _height;

    /// <summary>The pixel format.</summary>
    public Format GetFormat() => _format;

    /// <summary>A copy of the bytes.</summary>
    public byte[] GetData() => (byte[])_data.Clone();

    /// <summary>Sets one pixel; each channel is stored as channel × 255, cut to 0-255 (R8 keeps red only).</summary>
    public void SetPixel(int x, int y, Color color)
    {
        if (!Inside(x, y)) return;
        int bpp = BytesPerPixel(_format);
        int at = (y * _width + x) * bpp;
        _data[at] = Byte(color.R);
        if (bpp >= 3)
        {
            _data[at + 1] = Byte(color.G);
            _data[at + 2] = Byte(color.B);
        }
        if (bpp == 4) _data[at + 3] = Byte(color.A);
    }

    /// <summary>One pixel's colour (R8 gives (r, 0, 0, 1); Rgb8 alpha 1).</summary>
    public Color GetPixel(int x, int y)
    {
        if (!Inside(x, y)) return default;
        int bpp = BytesPerPixel(_format);
        int at = (y * _width + x) * bpp;
        return bpp switch
        {
            1 => new Color(_data[at] / 255f, 0, 0, 1),
            3 => new Color(_data[at] / 255f, _data[at + 1] / 255f, _data[at + 2] / 255f, 1),
            _ => new Color(_data[at] / 255f, _data[at + 1] / 255f, _data[at + 2] / 255f, _data[at + 3] / 255f),
        };
    }

    /// <summary>Sets every pixel to <paramref name="color"/>.</summary>
    public void Fill(Color color)
    {
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
                SetPixel(x, y, color);
    }

    /// <summary>Mirrors the image left to right.</summary>
    public void FlipX()
    {
        int bpp = BytesPerPixel(_format);
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width / 2; x++)
                Swap((y * _width + x) * bpp, (y * _width + _width - 1 - x) * bpp, bpp);
    }

    /// <summary>Mirrors the image top to bottom.</summary>
    public void FlipY()
    {
        int row = _width * BytesPerPixel(_format);
        for (int y = 0; y < _height / 2; y++) Swap(y * row, (_height - 1 - y) * row, row);
    }

    /// <summary>Converts the pixels to another format through their colours (R8 to Rgba8 gives (r, 0, 0, 255)).</summary>
    public void Convert(Format format)
    {
        if (format == _format) return;
        Image converted = CreateEmpty(_width, _height, false, format);
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
                converted.SetPixel(x, y, GetPixel(x, y));
        _format = format;
        _data = converted._data;
    }

    /// <summary>Writes the image as a PNG file (res:// and user:// paths allowed): Rgb8 and Rgba8 as they
    /// are, R8 as RGB (its red channel, as the engine saves it).</summary>
    public Error SavePng(string path)
    {
        Image source = this;
        if (_format == Format.R8)
        {
            source = Copy();
            source.Convert(Format.Rgb8);
        }
        try
        {
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), Png.Encode(source._width, source._height, BytesPerPixel(source._format), source._data));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"Can't save PNG at path: '{path}': {e.Message}");
            return Error.FileCantWrite;
        }
    }

    /// <summary>A deep copy.</summary>
    internal Image Copy() => CreateFromData(_width, _height, false, _format, _data);

    private static int BytesPerPixel(Format format) => format switch
    {
        Format.R8 => 1,
        Format.Rgb8 => 3,
        Format.Rgba8 => 4,
        _ => throw new NotSupportedException($"Image format {format} is not in the stand-in."),
    };

    private static byte Byte(float channel) => (byte)Math.Clamp(channel * 255.0, 0, 255);

    private bool Inside(int x, int y)
    {
        if (x >= 0 && y >= 0 && x < _width && y < _height) return true;
        GD.PushError($"Pixel ({x}, {y}) is outside the {_width}x{_height} image.");
        return false;
    }

    private void Swap(int a, int b, int count)
    {
        for (int i = 0; i < count; i++) (_data[a + i], _data[b + i]) = (_data[b + i], _data[a + i]);
    }
}

/// <summary>A texture: something drawable.</summary>
public class Texture : Resource
{
}

/// <summary>A 2D texture: a size and an image.</summary>
public abstract class Texture2D : Texture
{
    /// <summary>Width in pixels.</summary>
    public abstract int GetWidth();

    /// <summary>Height in pixels.</summary>
    public abstract int GetHeight();

    /// <summary>A new copy of the texture's image.</summary>
    public abstract Image GetImage();
}

/// <summary>A texture holding a copy of an image.</summary>
public class ImageTexture : Texture2D
{
    private Image _image = null!;

    /// <summary>A texture of a copy of <paramref name="image"/>.</summary>
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image.Copy() };

    /// <summary>Replaces the texture's image with a copy of <paramref name="image"/>.</summary>
    public void Update(Image image) => _image = image.Copy();

    /// <inheritdoc/>
    public override int GetWidth() => _image.GetWidth();

    /// <inheritdoc/>
    public override int GetHeight() => _image.GetHeight();

    /// <inheritdoc/>
    public override Image GetImage() => _image.Copy();
}

/// <summary>The picture of a viewport. Nothing is rendered in the stand-in: the image is opaque black,
/// of the viewport's size.</summary>
public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    /// <inheritdoc/>
    public override int GetWidth() => _viewport.PictureSize.X;

    /// <inheritdoc/>
    public override int GetHeight() => _viewport.PictureSize.Y;

    /// <inheritdoc/>
    public override Image GetImage()
    {
        Image image = Image.CreateEmpty(Math.Max(1, GetWidth()), Math.Max(1, GetHeight()), false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 1));
        return image;
    }
}

/// <summary>A minimal PNG writer: 8-bit RGB or RGBA, no filtering, one zlib stream.</summary>
internal static class Png
{
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>The PNG file of a picture of <paramref name="channels"/> (3 or 4) bytes a pixel.</summary>
    public static byte[] Encode(int width, int height, int channels, byte[] pixels)
    {
        using var file = new MemoryStream();
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;                              // bits per channel
        header[9] = (byte)(channels == 4 ? 6 : 2);  // colour type: RGBA or RGB
        WriteChunk(file, "IHDR", header);

        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            int row = width * channels;
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0);                  // filter: none
                zlib.Write(pixels, y * row, row);
            }
        }
        WriteChunk(file, "IDAT", packed.ToArray());
        WriteChunk(file, "IEND", System.Array.Empty<byte>());
        return file.ToArray();
    }

    private static void WriteChunk(Stream file, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        file.Write(word);
        byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        file.Write(typeBytes);
        file.Write(data);
        uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        file.Write(word);
    }

    private static uint Crc(uint crc, byte[] bytes)
    {
        foreach (byte b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
