/*
 * Caches string tunables fetched from the server and reads them as ints. A missing key or a value
 * that is not an integer gives the caller's default, and a failed refresh keeps the previous set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

// Tunables the server hands out as strings, such as item_max_count_<item>.
public static class RemoteStrings
{
    private static Dictionary<string, string> values = new Dictionary<string, string>();

    public static int GetInt(string key, int defaultValue)
    {
        return values.TryGetValue(key, out var raw) && int.TryParse(raw, out int parsed) ? parsed : defaultValue;
    }

    public static async Task RefreshAsync()
    {
        var fetched = await SupabaseClient.GetRemoteStringsAsync();
        if (fetched != null) values = fetched;
    }
}
