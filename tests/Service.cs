/*
 * Posts a request to a named service method as a POS would, and reads the JSON answer. Small
 * extensions pull out the code, the first data row and decimal fields, and Unique builds random
 * identifiers of a fixed length.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// The tests post to the service that test.sh starts, as a POS does; they share the stand-ins' state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Service
{
    /// <summary>
    /// The trailing slash makes each method name append to the path instead of replacing its last
    /// segment.
    /// </summary>
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8091/MemberService.asmx/") };

    public static JsonNode Post(string method, object body, string contentType = "application/json")
    {
        // The body stays JSON even when contentType says form data.
        var content = new StringContent(body == null ? "" : JsonSerializer.Serialize(body), Encoding.UTF8, contentType);
        // Blocks on the call and parses the whole reply, so a reply that is not JSON throws here.
        return JsonNode.Parse(Http.PostAsync(method, content).Result.Content.ReadAsStringAsync().Result);
    }

    public static string Code(this JsonNode answer) => (string)answer["code"];
    /// <summary>
    /// Throws if data is missing or empty.
    /// </summary>
    public static JsonNode Row(this JsonNode answer) => answer["data"][0];
    /// <summary>
    /// Invariant culture keeps "." as the decimal point on any machine.
    /// </summary>
    public static decimal Num(this JsonNode node, string key) => decimal.Parse((string)node[key], CultureInfo.InvariantCulture);
    /// <summary>
    /// The random number is zero-padded to 19 digits and cut to fill the length, so length minus
    /// the prefix must be between 0 and 19: Unique("PT", 20) gives "PT" plus 18 digits.
    /// </summary>
    public static string Unique(string prefix, int length) => prefix + Random.Shared.NextInt64(0, long.MaxValue).ToString("D19").Substring(0, length - prefix.Length);
}
