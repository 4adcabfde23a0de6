using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace home_file_manager;

/// <summary>
/// A template of the shell's New menu, registered under HKEY_CLASSES_ROOT\.ext\ShellNew or
/// HKEY_CLASSES_ROOT\.ext\ProgID\ShellNew.
/// </summary>
public class ShellNewItem
{
    /// <summary>
    /// The ShellNew value names, in the order the shell prefers them.
    /// </summary>
    private static readonly string[] _kinds = { "FileName", "NullFile", "Data", "Command" };

    /// <summary>
    /// The ShellNew value that defines the template: "FileName", "NullFile", "Data" or "Command".
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// The extension with its leading dot, e.g. ".docx".
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// The file type's display name, from its ProgID.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// For Kind "FileName" the full path of the template file, or null when the file is not found;
    /// for the other kinds the registry value as stored.
    /// </summary>
    public object? Data { get; }

    private ShellNewItem(string kind, string extension, string name, object? data)
    {
        Kind = kind;
        Extension = extension;
        Name = name;
        Data = data;
    }

    public static IEnumerable<ShellNewItem> Load()
    {
        var items = new List<ShellNewItem>();
        var root = Registry.ClassesRoot;
        foreach (var extension in root.GetSubKeyNames().Where(name => name.StartsWith(".")))
        {
            using var extensionKey = root.OpenSubKey(extension);
            var progId = extensionKey?.GetValue(null) as string;
            using var shellNewKey = (string.IsNullOrEmpty(progId) ? null : extensionKey!.OpenSubKey(progId + "\\ShellNew"))
                ?? extensionKey?.OpenSubKey("ShellNew");
            var kind = _kinds.FirstOrDefault(name => shellNewKey?.GetValue(name) != null);
            if (kind == null)
            {
                continue;
            }
            var data = shellNewKey!.GetValue(kind);
            if (kind == "FileName")
            {
                data = FindTemplate((string)data!);
            }
            using var progIdKey = string.IsNullOrEmpty(progId) ? null : root.OpenSubKey(progId);
            var name = progIdKey?.GetValue(null) as string;
            items.Add(new ShellNewItem(kind, extension, string.IsNullOrEmpty(name) ? extension : name!, data));
        }
        return items;
    }

    /// <summary>
    /// A bare template name is looked up where the shell keeps templates: the user's and the common
    /// Templates folders, then Windows\ShellNew.
    /// </summary>
    private static string? FindTemplate(string fileName)
    {
        var file = Environment.ExpandEnvironmentVariables(fileName);
        if (Path.IsPathRooted(file))
        {
            return File.Exists(file) ? file : null;
        }
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Templates),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonTemplates),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ShellNew"),
        };
        return folders.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists);
    }
}
