// Working replacement for the LocalizationManager helper library: Load reads the plug-in's
// translation files ("<language>.yml" lines "key: text" next to the plug-in, or under
// Translations/) for English, and adds their words to the game's Localization. None ship today.
using System.IO;
using System.Linq;
using System.Reflection;

namespace LocalizationManager
{
    public static class Localizer
    {
        public static void Load()
        {
            string folder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? "";
            var files = new[] { folder, Path.Combine(folder, "Translations") }
                .Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "English.yml"));
            foreach (string file in files)
                foreach (string line in File.ReadAllLines(file))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || line.TrimStart().StartsWith("#")) continue;
                    Localization.instance.AddWord(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"'));
                }
        }
    }
}
