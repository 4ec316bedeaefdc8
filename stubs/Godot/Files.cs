// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: paths and files on the real file system (ProjectSettings.GlobalizePath
// with res:// and user:// mapped to folders, FileAccess, DirAccess, ConfigFile in the engine's text form).
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>
/// The project's paths. res:// is <see cref="ResRoot"/> (the project folder) and user:// is
/// <see cref="UserRoot"/> (the user data folder); the runner may set both before the host starts.
/// </summary>
public static class ProjectSettings
{
    /// <summary>The folder res:// stands for. Default: the current directory.</summary>
    public static string ResRoot { get; set; } = Directory.GetCurrentDirectory();

    /// <summary>The folder user:// stands for (made when first used). Default: $XDG_DATA_HOME/sf2host-standin,
    /// else $HOME/.local/share/sf2host-standin.</summary>
    public static string UserRoot { get; set; } = DefaultUserRoot();

    /// <summary>The file system path of a res:// or user:// path; any other path is returned as it is.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Join(ResRoot, path["res://".Length..]);
        if (!path.StartsWith("user://", StringComparison.Ordinal)) return path;
        Directory.CreateDirectory(UserRoot);
        return Join(UserRoot, path["user://".Length..]);
    }

    private static string Join(string root, string rest) => rest.Length == 0 ? root : Path.Join(root, rest);

    private static string DefaultUserRoot()
    {
        string? data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data))
            data = Path.Join(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
        return Path.Join(data, "sf2host-standin");
    }
}

/// <summary>An open file.</summary>
public class FileAccess : RefCounted
{
    /// <summary>How a file is opened.</summary>
    [Flags]
    public enum ModeFlags : long
    {
        /// <summary>Reading an existing file.</summary>
        Read = 1,
        /// <summary>Writing a new or emptied file.</summary>
        Write = 2,
    }

    private static Error _openError;
    private readonly FileStream _stream;

    private FileAccess(FileStream stream) => _stream = stream;

    /// <summary>Opens a file (res://, user:// or a file system path); null on failure, see <see cref="GetOpenError"/>.</summary>
    public static FileAccess? Open(string path, ModeFlags flags)
    {
        string file = ProjectSettings.GlobalizePath(path);
        try
        {
            FileStream stream = flags == ModeFlags.Read
                ? new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(file, FileMode.Create, System.IO.FileAccess.Write);
            _openError = Error.Ok;
            return new FileAccess(stream);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            _openError = flags == ModeFlags.Read ? Error.FileNotFound : Error.FileCantOpen;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _openError = Error.FileCantOpen;
        }
        return null;
    }

    /// <summary>The result of the last <see cref="Open"/>.</summary>
    public static Error GetOpenError() => _openError;

    /// <summary>True when the file exists.</summary>
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>The file's length in bytes.</summary>
    public ulong GetLength() => (ulong)_stream.Length;

    /// <summary>Reads up to <paramref name="length"/> bytes from the current position.</summary>
    public byte[] GetBuffer(long length)
    {
        var buffer = new byte[Math.Max(0, Math.Min(length, _stream.Length - _stream.Position))];
        _stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>Writes the bytes at the current position.</summary>
    public bool StoreBuffer(byte[] buffer)
    {
        _stream.Write(buffer);
        return true;
    }

    /// <summary>Closes the file.</summary>
    protected override void Dispose(bool disposing)
    {
        _stream.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Folders.</summary>
public class DirAccess : RefCounted
{
    /// <summary>Makes a folder and any missing parents.</summary>
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.CantOpen;
        }
    }
}

/// <summary>
/// Sections of key/value pairs, saved and loaded in the engine's text form:
/// <c>[section]</c>, a blank line, then <c>key=value</c> lines, strings in double quotes (with \" and \\
/// escaped), numbers and true/false bare; sections are separated by a blank line.
/// </summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    /// <summary>Sets a value; an empty Variant erases the key (and an emptied section).</summary>
    public void SetValue(string section, string key, Variant value)
    {
        if (value.Obj is null)
        {
            if (_sections.TryGetValue(section, out var keys) && keys.Remove(key) && keys.Count == 0) _sections.Remove(section);
            return;
        }
        if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new();
        values[key] = value;
    }

    /// <summary>The value, or <paramref name="default"/> when there is none.</summary>
    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_sections.TryGetValue(section, out var values) && values.TryGetValue(key, out Variant value)) return value;
        if (@default.Obj is null) GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    /// <summary>True when the section has the key.</summary>
    public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var values) && values.ContainsKey(key);

    /// <summary>Writes every section to a file.</summary>
    public Error Save(string path)
    {
        var text = new StringBuilder();
        bool first = true;
        foreach (var (section, values) in _sections)
        {
            if (!first) text.Append('\n');
            first = false;
            if (section.Length > 0) text.Append('[').Append(section.Replace("]", "\\]")).Append("]\n\n");
            foreach (var (key, value) in values) text.Append(key).Append('=').Append(Write(value)).Append('\n');
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString(), new UTF8Encoding(false));
            return Error.Ok;
        }
        catch (Exception e) when (e is DirectoryNotFoundException or UnauthorizedAccessException)
        {
            return Error.FileCantOpen;
        }
        catch (IOException)
        {
            return Error.FileCantWrite;
        }
    }

    /// <summary>Replaces the contents with a file's; <see cref="Error.FileNotFound"/> when there is none.</summary>
    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        string text;
        try
        {
            text = File.ReadAllText(file);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return Error.FileNotFound;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantOpen;
        }
        _sections.Clear();
        try
        {
            Parse(text);
            return Error.Ok;
        }
        catch (FormatException e)
        {
            GD.PushError($"ConfigFile parse error at {path}: {e.Message}.");
            return Error.ParseError;
        }
    }

    private static string Write(Variant value) => value.Obj switch
    {
        string s => Quote(s),
        StringName s => "&" + Quote(s),
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Variant.FloatText(d),
        _ => Quote(value.AsString()),
    };

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private void Parse(string text)
    {
        string section = "";
        int at = 0;
        while (at < text.Length)
        {
            char c = text[at];
            if (char.IsWhiteSpace(c))
            {
                at++;
                continue;
            }
            if (c is ';' or '#')
            {
                at = LineEnd(text, at);
                continue;
            }
            if (c == '[')
            {
                int close = text.IndexOf(']', at);
                if (close < 0) throw new FormatException("unclosed section name");
                section = text[(at + 1)..close].Replace("\\]", "]");
                at = close + 1;
                continue;
            }
            string key;
            if (c == '"')
            {
                key = ReadString(text, ref at);
                at = text.IndexOf('=', at);
            }
            else
            {
                int equals = text.IndexOf('=', at);
                if (equals < 0 || equals > LineEnd(text, at)) throw new FormatException($"no '=' after key at {at}");
                key = text[at..equals].Trim();
                at = equals;
            }
            if (at < 0) throw new FormatException("no '=' after key");
            at++;
            while (at < text.Length && text[at] is ' ' or '\t') at++;
            if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new();
            values[key] = ReadValue(text, ref at);
        }
    }

    private static Variant ReadValue(string text, ref int at)
    {
        if (at < text.Length && text[at] == '"') return ReadString(text, ref at);
        if (at + 1 < text.Length && text[at] == '&' && text[at + 1] == '"')
        {
            at++;
            return new StringName(ReadString(text, ref at));
        }
        int end = LineEnd(text, at);
        string token = text[at..end].Trim();
        at = end;
        if (token is "true" or "false") return token == "true";
        if (token == "null") return default;
        if (long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole)) return whole;
        if (token is "inf" or "-inf" or "nan")
            return token == "inf" ? double.PositiveInfinity : token == "-inf" ? double.NegativeInfinity : double.NaN;
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
        return token;
    }

    private static string ReadString(string text, ref int at)
    {
        var value = new StringBuilder();
        at++;
        while (at < text.Length && text[at] != '"')
        {
            char c = text[at++];
            if (c != '\\' || at >= text.Length)
            {
                value.Append(c);
                continue;
            }
            char escaped = text[at++];
            switch (escaped)
            {
                case 'n': value.Append('\n'); break;
                case 't': value.Append('\t'); break;
                case 'r': value.Append('\r'); break;
                case 'b': value.Append('\b'); break;
                case 'f': value.Append('\f'); break;
                case 'u' when at + 4 <= text.Length:
                    value.Append((char)int.Parse(text.AsSpan(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    at += 4;
                    break;
                default: value.Append(escaped); break;
            }
        }
        if (at >= text.Length) throw new FormatException("unclosed string");
        at++;
        return value.ToString();
    }

    private static int LineEnd(string text, int at)
    {
        int end = text.IndexOf('\n', at);
        return end < 0 ? text.Length : end;
    }
}
