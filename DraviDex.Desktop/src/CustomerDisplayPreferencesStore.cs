/*
 * Persists customer display and amount display settings as XML at a fixed path. Load never throws:
 * a missing, unreadable or malformed file yields fresh defaults. Save writes a .tmp file beside
 * the target and then swaps it in, and ToAmountDisplaySettings turns the stored values into
 * runtime settings, repairing invalid ones.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DraviDex.Hardware.Displays;

namespace DraviDex.Desktop;

public sealed class CustomerDisplayPreferences
{
    public CustomerDisplayMode DisplayMode { get; set; }
    public bool AutoOpen { get; set; } = true;
    public string MonitorDeviceName { get; set; } = string.Empty;

    public bool AmountDisplayEnabled { get; set; }
    public string AmountDisplayPortName { get; set; } = string.Empty;
    public int AmountDisplayBaudRate { get; set; } = 9600;
    public AmountDisplayProtocol AmountDisplayProtocol { get; set; }
    public string AmountDisplayTemplate { get; set; } = "{amount}";

    /// <summary>
    /// A baud rate of zero or less becomes 9600 and a blank template becomes {amount}, so gaps in a
    /// loaded file never reach the display settings.
    /// </summary>
    public AmountDisplaySettings ToAmountDisplaySettings()
    {
        return new AmountDisplaySettings
        {
            Enabled = AmountDisplayEnabled,
            PortName = AmountDisplayPortName ?? string.Empty,
            BaudRate = AmountDisplayBaudRate <= 0 ? 9600 : AmountDisplayBaudRate,
            Protocol = AmountDisplayProtocol,
            Template = string.IsNullOrWhiteSpace(AmountDisplayTemplate)
                ? "{amount}"
                : AmountDisplayTemplate,
        };
    }
}

public sealed class CustomerDisplayPreferencesStore
{
    private readonly string _path;

    public CustomerDisplayPreferencesStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Customer display settings path is required.", nameof(path));
        _path = path;
    }

    public CustomerDisplayPreferences Load()
    {
        try
        {
            if (!File.Exists(_path)) return new CustomerDisplayPreferences();
            var serializer = new XmlSerializer(typeof(CustomerDisplayPreferences));
            using var stream = File.OpenRead(_path);
            return serializer.Deserialize(stream) as CustomerDisplayPreferences
                   ?? new CustomerDisplayPreferences();
        }
        catch
        {
            return new CustomerDisplayPreferences();
        }
    }

    public void Save(CustomerDisplayPreferences preferences)
    {
        if (preferences == null) throw new ArgumentNullException(nameof(preferences));
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        var temp = _path + ".tmp";
        var serializer = new XmlSerializer(typeof(CustomerDisplayPreferences));
        using (var stream = File.Create(temp))
            serializer.Serialize(stream, preferences);

        // File.Replace needs an existing destination, hence the Move branch for the first save; if
        // serialization throws, the existing file is left as it was and the .tmp file stays until
        // the next save recreates it.
        if (File.Exists(_path)) File.Replace(temp, _path, null);
        else File.Move(temp, _path);
    }
}
