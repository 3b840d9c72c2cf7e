/*
 * xUnit builds one instance, passes it to each test class's constructor and disposes it after the
 * collection. Repo, found by walking up from the test assembly, is the root of every path used.
 * Get and Post funnel into Send, which resolves relative paths against the site and returns the
 * status and body even for error codes. Sql, Scalar and Rows funnel into Exec, which opens a fresh
 * connection for each call. It uses a connection string read from src/Web.config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Starts the stand-ins and the site with scripts/start.sh on a fresh run folder, once for every test of the "site" collection.
[CollectionDefinition("site")]
public class SiteFixture : ICollectionFixture<SiteFixture>, IDisposable
{
    public readonly string Repo;
    public readonly string RunDir = Path.Combine(Path.GetTempPath(), "nature-tests-run");
    public readonly CookieContainer Cookies = new CookieContainer(); // signed in as admin

    public SiteFixture()
    {
        // Climbs parent folders until one contains scripts/start.sh; that folder becomes Repo.
        Repo = Path.GetDirectoryName(typeof(SiteFixture).Assembly.Location);
        while (!File.Exists(Path.Combine(Repo, "scripts", "start.sh")))
        {
            Repo = Path.GetDirectoryName(Repo);
        }
        // stop.sh runs first, then the folder is removed, so start.sh begins on an empty run
        // folder.
        Bash("stop.sh");
        if (Directory.Exists(RunDir))
        {
            Directory.Delete(RunDir, true);
        }
        Bash("start.sh");
        // The response is ignored; only the cookie it leaves in Cookies matters.
        Get("http://127.0.0.1:8090/signin.aspx?name=admin"); // the administrator of stubs/NatureDB-admin.sql
    }

    public void Dispose()
    {
        Bash("stop.sh");
    }

    // Restarts the stand-ins and the site on the same run folder: the data stays, the site's caches start empty.
    public void Restart()
    {
        Bash("start.sh");
        // Pooled connections opened before the restart are dropped, so the next Exec opens a new
        // one instead of reusing an old one.
        SqlConnection.ClearAllPools();
    }

    void Bash(string script)
    {
        // The script path and the run folder are both quoted so spaces survive; the run folder is
        // the script's only argument.
        ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "scripts", script) + "\" \"" + RunDir + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (Process p = Process.Start(info))
        {
            string err = p.StandardError.ReadToEndAsync().Result;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A non-zero exit throws with both streams' text, failing the fixture and with it
            // every test of the collection.
            if (p.ExitCode != 0)
            {
                throw new Exception(script + " failed: " + output + err);
            }
        }
    }

    // path is a site path such as "/plugin/update.aspx?action=x" (the site on :8080) or a whole URL.
    // cookies: a class's own sign-in; null uses the shared Cookies.
    public (int Status, string Body) Get(string path, CookieContainer cookies = null)
    {
        return Send("GET", path, null, null, cookies);
    }

    public (int Status, string Body) Post(string path, IDictionary<string, string> form)
    {
        string body = string.Join("&", form.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));
        return Send("POST", path, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(body), null);
    }

    public (int Status, string Body) Post(string path, byte[] body, string contentType, CookieContainer cookies = null)
    {
        return Send("POST", path, contentType, body, cookies);
    }

    (int, string) Send(string method, string path, string contentType, byte[] body, CookieContainer cookies)
    {
        // Paths starting with http are used as given, which is how the sign-in page is reached;
        // anything else is appended to the site's base address.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : "http://127.0.0.1:8080" + path);
        request.Method = method;
        // A null jar means the shared admin sign-in, so calls without cookies act as the
        // administrator.
        request.CookieContainer = cookies ?? Cookies;
        // 600000 ms is ten minutes, for both the request and each stream read or write.
        request.Timeout = request.ReadWriteTimeout = 600000;
        if (body != null)
        {
            request.ContentType = contentType;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
        }
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex) when (ex.Response != null)
        {
            response = (HttpWebResponse)ex.Response;
        }
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return ((int)response.StatusCode, reader.ReadToEnd());
        }
    }

    public string ConnectionString(string name)
    {
        // Takes the first add element whose name matches; First throws when none does.
        return XDocument.Load(Path.Combine(Repo, "src", "Web.config")).Descendants("add")
            .First(a => (string)a.Attribute("name") == name).Attribute("connectionString").Value;
    }

    public int Sql(string sql, params (string Name, object Value)[] ps)
    {
        return Exec("NatureDB", sql, ps, c => c.ExecuteNonQuery());
    }

    public object Scalar(string sql, params (string Name, object Value)[] ps)
    {
        return Exec("NatureDB", sql, ps, c => c.ExecuteScalar());
    }

    public DataTable Rows(string sql, params (string Name, object Value)[] ps)
    {
        return Exec("NatureDB", sql, ps, c =>
        {
            DataTable table = new DataTable();
            using (SqlDataReader reader = c.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        });
    }

    // db is a connection string name of src/Web.config: NatureDB or NatureBanks.
    public T Exec<T>(string db, string sql, (string Name, object Value)[] ps, Func<SqlCommand, T> run)
    {
        using (SqlConnection conn = new SqlConnection(ConnectionString(db)))
        using (SqlCommand cmd = new SqlCommand(sql, conn))
        {
            foreach ((string Name, object Value) p in ps)
            {
                // Names get exactly one leading @, so callers may pass "id" or "@id"; a null value
                // is sent as DBNull.
                cmd.Parameters.AddWithValue("@" + p.Name.TrimStart('@'), p.Value ?? DBNull.Value);
            }
            conn.Open();
            // run executes while the connection is open and must finish reading before returning,
            // which is why Rows loads a DataTable rather than handing back the reader.
            return run(cmd);
        }
    }
}
