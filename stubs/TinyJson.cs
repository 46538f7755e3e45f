// Stand-in for the TinyJson JSON writer pram's trace output calls; System.Text.Json does the work.
using System.Text.Json;

namespace TinyJson
{
    public static class JSONWriter
    {
        public static string ToJson(object value) => JsonSerializer.Serialize(value);
    }
}
