/*
 * Stores a new remote PIN in the JSON config file under WriteLock and keeps every other key
 * already in the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BmcHelper;

internal static partial class HelperConfig
{
    // Widget's SET_REMOTE_PIN: store the pin, keep the other keys; the next Reload picks it up
    public static void UpdatePin(string pin)
    {
        lock (WriteLock)
        {
            try
            {
                string path = ConfigPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A missing file, or one whose top-level value is not a JSON object, starts from
                // an empty object. Text that fails to parse throws into the catch, which leaves
                // the file as it was.
                var root = (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null) ?? new JsonObject();
                root["pin"] = pin;
                File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                Log.Write("Remote PIN updated");
            }
            catch (Exception e)
            {
                Log.Write("Config save error: " + e.Message);
            }
        }
    }
}
