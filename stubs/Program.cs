// Stand-ins for the three outside servers that this machine can't have: the allaBex member
// platform (HTTP), the drarenex loyalty server (TCP) and the obbevan ERP's SQL Server (TDS).
// One program starts all three on the ports that src/Web.config points at, seeded from seed.json.
using System.Text;
using System.Text.Json.Nodes;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

new AllabexStub(seed["allaBex"], 18081).Start();
new DrarenexStub(seed["drarenex"], 18082).Start();
new SqlServerStub(new ErpDatabase(seed["obbevan"], Path.Combine(AppContext.BaseDirectory, "sql")), 11433).Start();
Console.WriteLine("stand-ins ready: allaBex 18081, drarenex 18082, SQL Server 11433");
Thread.Sleep(Timeout.Infinite);
