using System.Runtime.CompilerServices;

namespace HandballMeasurement.App;

/// <summary>The DPI mode that Program.cs asks for; Mono's Windows Forms has no such setting.</summary>
public enum HighDpiMode
{
    PerMonitorV2,
}

/// <summary>Members that the App's files call and net48's Windows Forms lacks.</summary>
public static class WindowsFormsExtensions
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>Gives false: the mode is not applied on this runtime.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox textBox)
    {
        /// <summary>Kept per box; Mono's TextBox draws no placeholder.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
            set
            {
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value);
            }
        }
    }
}
