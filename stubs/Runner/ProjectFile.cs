// The engine's part of the stand-in build: a reader of the project.godot settings the runner needs
// (the [input] map, the [display] size and the [autoload] list). It is not the engine's parser.
using System.Globalization;
using System.Text.RegularExpressions;
using Godot;

namespace SF2.Runner;

/// <summary>The sections of a project.godot file: each key with its value as written.</summary>
public sealed partial class ProjectFile
{
    private readonly Dictionary<string, List<(string Key, string Value)>> _sections = new();

    /// <summary>Reads a project file; a value that opens a bracket goes on until it is closed.</summary>
    public static ProjectFile Read(string path)
    {
        var project = new ProjectFile();
        List<(string Key, string Value)>? section = null;
        string? key = null;
        string value = "";
        foreach (string line in File.ReadLines(path))
        {
            if (key is not null)
            {
                value += "\n" + line;
            }
            else if (line.Length == 0 || line[0] == ';')
            {
                continue;
            }
            else if (line[0] == '[')
            {
                string name = line.Trim().Trim('[', ']');
                if (!project._sections.TryGetValue(name, out section)) project._sections[name] = section = new();
                continue;
            }
            else if (line.IndexOf('=') is > 0 and var equals)
            {
                key = line[..equals].Trim();
                value = line[(equals + 1)..];
            }
            else
            {
                continue;
            }
            if (Depth(value) > 0) continue;
            section?.Add((key, value.Trim()));
            key = null;
        }
        return project;
    }

    /// <summary>The entries of a section (none when it is missing).</summary>
    public IReadOnlyList<(string Key, string Value)> Section(string name) =>
        _sections.TryGetValue(name, out var section) ? section : [];

    /// <summary>The autoloads in their order: the node's name and its script's path.</summary>
    public IEnumerable<(string Name, string Script)> Autoloads =>
        Section("autoload").Select(entry => (entry.Key, entry.Value.Trim('"').TrimStart('*')));

    /// <summary>The picture size (the viewport) and the window size (the override, else the viewport).</summary>
    public (Vector2I Picture, Vector2I Window) DisplaySize()
    {
        int Setting(string key, int otherwise) =>
            Section("display").FirstOrDefault(entry => entry.Key == "window/size/" + key).Value is { } text
                ? int.Parse(text, CultureInfo.InvariantCulture) : otherwise;
        var picture = new Vector2I(Setting("viewport_width", 1152), Setting("viewport_height", 648));
        return (picture, new Vector2I(Setting("window_width_override", picture.X), Setting("window_height_override", picture.Y)));
    }

    /// <summary>Adds every [input] action with its deadzone and its key, pad button and pad axis events.</summary>
    public void FillInputMap()
    {
        foreach ((string action, string value) in Section("input"))
        {
            Match deadzone = Deadzone().Match(value);
            InputMap.AddAction(action, deadzone.Success ? float.Parse(deadzone.Groups[1].Value, CultureInfo.InvariantCulture) : 0.5f);
            foreach (Match entry in EventObject().Matches(value))
            {
                Dictionary<string, string> fields = Field().Matches(entry.Groups[2].Value)
                    .ToDictionary(field => field.Groups[1].Value, field => field.Groups[2].Value.Trim());
                long Number(string name) => fields.TryGetValue(name, out string? text) ? long.Parse(text, CultureInfo.InvariantCulture) : 0;
                InputEvent? mapped = entry.Groups[1].Value switch
                {
                    "InputEventKey" => new InputEventKey { Keycode = (Key)Number("keycode"), PhysicalKeycode = (Key)Number("physical_keycode") },
                    "InputEventJoypadButton" => new InputEventJoypadButton { ButtonIndex = (JoyButton)Number("button_index") },
                    "InputEventJoypadMotion" => new InputEventJoypadMotion
                    {
                        Axis = (JoyAxis)Number("axis"),
                        AxisValue = float.Parse(fields.GetValueOrDefault("axis_value", "0"), CultureInfo.InvariantCulture),
                    },
                    _ => null,
                };
                if (mapped is null) continue;
                mapped.Device = (int)Number("device");
                InputMap.ActionAddEvent(action, mapped);
            }
        }
    }

    /// <summary>How many brackets a value leaves open, outside its strings.</summary>
    private static int Depth(string value)
    {
        int depth = 0;
        bool quoted = false;
        foreach (char c in value)
        {
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is '{' or '[' or '(') depth++;
            else if (!quoted && c is '}' or ']' or ')') depth--;
        }
        return depth;
    }

    [GeneratedRegex("\"deadzone\":\\s*([0-9.]+)")]
    private static partial Regex Deadzone();

    [GeneratedRegex("Object\\((\\w+),([^)]*)\\)")]
    private static partial Regex EventObject();

    [GeneratedRegex("\"(\\w+)\":([^,]*)")]
    private static partial Regex Field();
}
