/*
 * Downloads poster images and caches them on disk, one file per address, named by the SHA-256 hex
 * of the address string. A cache hit returns the stored bytes with no request. Otherwise redirects
 * are followed by hand, so the saved session cookie goes only to HTTPS requests for the site's own
 * host at each hop. Bodies are capped at 24 MiB and written atomically, and the folder is then
 * pruned.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace PelleNor.Services;
public sealed class SitePosterCache:IDisposable
{
    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly ISessionStore _cookie;
    public SitePosterCache()
    {
        // Automatic cookies and redirects are off, so ReadAsync decides each hop's Cookie header
        // itself.
        _http=new(new HttpClientHandler{UseCookies=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20)};
        _directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelleNor","SitePosters");
        _cookie=new WindowsCredentialStore("PelleNor/SiteCookie");
    }
    public async Task<byte[]> ReadAsync(string address,CancellationToken token)
    {
        var uri=new Uri(address);if(uri.Scheme is not ("http" or "https"))throw new InvalidOperationException("无效海报地址。");
        string file=Path.Combine(_directory,Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(address)))+".image");
        if(File.Exists(file))return await File.ReadAllBytesAsync(file,token);
        var current=uri;int redirects=0;
        // At most six requests are made: the original plus five followed redirects. A sixth
        // redirect leaves the loop and reaches the too-many-redirects exception.
        while(redirects++<6)
        {
            using(var request=new HttpRequestMessage(HttpMethod.Get,current))
            {
                request.Headers.UserAgent.ParseAdd("PelleNor/0.7.2");request.Headers.Referrer=new("https://obvirel.me/");
                if(current.Scheme=="https"&&current.Host.Equals("obvirel.me",StringComparison.OrdinalIgnoreCase))
                {
                    string? jar=_cookie.Read();
                    if(!string.IsNullOrEmpty(jar))request.Headers.TryAddWithoutValidation("Cookie",jar);
                }
                using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
                int status=(int)response.StatusCode;
                // A relative Location resolves against the current address. A 3xx with no Location
                // falls through to EnsureSuccessStatusCode, which throws.
                if(status is >=300 and <400&&response.Headers.Location!=null){current=new(current,response.Headers.Location);if(current.Scheme is not ("http" or "https"))throw new HttpRequestException("无效海报跳转。");continue;}
                response.EnsureSuccessStatusCode();
                // 25,165,824 bytes is 24 MiB. The declared length is checked first, and the check
                // inside the loop covers bodies that omit or understate it.
                if(response.Content.Headers.ContentLength>25165824)throw new HttpRequestException("海报文件过大。");
                using var source=await response.Content.ReadAsStreamAsync(token);using var result=new MemoryStream();byte[] buffer=new byte[81920];int read;
                while((read=await source.ReadAsync(buffer,token))>0)
                {
                    if(result.Length+read>25165824)throw new HttpRequestException("海报文件过大。");
                    await result.WriteAsync(buffer.AsMemory(0,read),token);
                }
                byte[] bytes=result.ToArray();
                // Writing to a uniquely named temporary file and then moving it over the target
                // keeps a partial write from ever sitting under the cache name. Parallel downloads
                // of one address also don't collide.
                Directory.CreateDirectory(_directory);string temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
                await File.WriteAllBytesAsync(temporary,bytes,token);File.Move(temporary,file,true);
                // Keep only the 1,000 most recent posters.
                foreach(var info in new DirectoryInfo(_directory).GetFiles("*.image").OrderByDescending(f=>f.LastWriteTimeUtc).Skip(1000))info.Delete();
                return bytes;
            }
        }
        throw new HttpRequestException("海报跳转过多。");
    }
    /// <summary>
    /// Remove recomputes the same hashed file name as ReadAsync. Clear deletes the whole cache
    /// folder.
    /// </summary>
    public void Remove(string address){string file=Path.Combine(_directory,Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(address)))+".image");if(File.Exists(file))File.Delete(file);}public void Clear(){if(Directory.Exists(_directory))Directory.Delete(_directory,true);}
    public void Dispose()=>_http.Dispose();
}
