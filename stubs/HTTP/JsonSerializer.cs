// Stand-in for the HTTP library's JsonSerializer: Encode is handed on to the JsonFx stand-in's writer (System.Text.Json).
namespace HTTP
{
    public static class JsonSerializer
    {
        public static string Encode(object value)
        {
            return JsonFx.Json.JsonWriter.Serialize(value);
        }
    }
}
