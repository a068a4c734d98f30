// Stand-in for MiniJSON's Json.Deserialize: handed on to the JsonFx stand-in's parser (System.Text.Json),
// with MiniJSON's typing: Dictionary<string, object>, List<object>, long and double.
namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            return JsonFx.Json.JsonReader.Parse(json, true);
        }
    }
}
