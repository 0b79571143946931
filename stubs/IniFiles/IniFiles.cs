// Stand-in for the plug-in's outside INI helper (IniFiles), which no registry here serves: the members
// the plug-in calls, handing on to the ini-parser package. Every call reads the file again, and every
// write saves it at once (UTF-8), one call at a time as with the system's INI calls. Only '#' starts a
// comment, so a value may hold ';' (cookies do).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

/// <summary>
/// Reads go through Load, which parses the whole file or gives empty data when the file is missing;
/// writes load, change one key or section and call Save while holding one static lock shared by
/// every instance; ReadInteger and ReadBool return their default when the text does not parse.
/// </summary>
public class IniFiles
{
    private static readonly object fileLock = new object();
    private readonly string fileName;
    private readonly FileIniDataParser parser = new FileIniDataParser();

    public IniFiles(string fileName)
    {
        this.fileName = fileName;
        parser.Parser.Configuration.CommentString = "#";
        parser.Parser.Configuration.AllowDuplicateKeys = true;
        parser.Parser.Configuration.OverrideDuplicateKeys = true;
        parser.Parser.Configuration.AllowDuplicateSections = true;
        parser.Parser.Configuration.SkipInvalidLines = true;
    }

    private IniData Load()
    {
        lock (fileLock)
            return File.Exists(fileName) ? parser.ReadFile(fileName, Encoding.UTF8) : new IniData();
    }

    public string ReadString(string section, string ident, string defaultValue)
    {
        IniData data = Load();
        return data.Sections.ContainsSection(section) && data[section].ContainsKey(ident) ? data[section][ident] : defaultValue;
    }

    public int ReadInteger(string section, string ident, int defaultValue)
    {
        return int.TryParse(ReadString(section, ident, ""), out int value) ? value : defaultValue;
    }

    public bool ReadBool(string section, string ident, bool defaultValue)
    {
        string value = ReadString(section, ident, "").Trim();
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return defaultValue;
    }

    public void ReadSectionValues(string section, NameValueCollection values)
    {
        values.Clear();
        IniData data = Load();
        if (!data.Sections.ContainsSection(section)) return;
        foreach (KeyData key in data[section])
            values.Add(key.KeyName, key.Value);
    }

    public void WriteString(string section, string ident, string value)
    {
        lock (fileLock)
        {
            IniData data = Load();
            if (!data.Sections.ContainsSection(section)) data.Sections.AddSection(section);
            data[section][ident] = value ?? "";
            Save(data);
        }
    }

    public void WriteInteger(string section, string ident, int value)
    {
        WriteString(section, ident, value.ToString());
    }

    public void WriteBool(string section, string ident, bool value)
    {
        WriteString(section, ident, value ? "1" : "0");
    }

    public void EraseSection(string section)
    {
        lock (fileLock)
        {
            IniData data = Load();
            data.Sections.RemoveSection(section);
            Save(data);
        }
    }

    private void Save(IniData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
        parser.WriteFile(fileName, data, new UTF8Encoding(false));
    }
}
