using Shop;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

/// <summary>
/// A new SQLite file for each test, with the example's tables, and a client that sends requests
/// through the example's web configuration in memory.
/// </summary>
public abstract class ShopTest : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    protected readonly HttpConfiguration Config = new HttpConfiguration();
    protected readonly HttpClient Client;

    protected ShopTest()
    {
        Directory.CreateDirectory(folder);
        AppDomain.CurrentDomain.SetData("DataDirectory", folder);
        using (var db = new ShopContext())
        {
            db.CreateTables();
        }
        WebApiConfig.Register(Config);
        Client = new HttpClient(new HttpServer(Config)) { BaseAddress = new Uri("http://localhost/api/") };
    }

    protected static async Task<T> Read<T>(Task<HttpResponseMessage> response)
    {
        return await (await response).Content.ReadAsAsync<T>();
    }

    public void Dispose()
    {
        Client.Dispose();
        Directory.Delete(folder, true);
    }
}
