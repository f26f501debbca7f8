/*
 * Defines plain data holders for IFC inspection, merge results, model offsets and update metadata,
 * a disposable set of open file streams, and a loopback HTTP server for a browser-based viewer.
 * The server's Start picks a random high port, a background loop accepts requests and hands each
 * to the thread pool, and Handle routes it. Handle serves the preview model, per-index source
 * models or static files under the viewer root. The model and source paths come from SetModel and
 * SetSources, which can be called at any time. Each model response is sent only if the opened
 * file's fingerprint equals the identity supplied with its path, otherwise 409.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace IFCMerge {
  internal sealed class IfcInfo { public string Path, Schema, Units, Geo; public int Entities; }
  internal sealed class MergeResult { public string Output, Schema, Units; public int Files; public long Entities; public List<string> Sources = new List<string>(); }

  internal sealed class ModelTransform
  {
    public double X=0,Y=0,Z=0,Rx=0,Ry=0,Rz=0;
    /// <summary>
    /// Each component counts as zero when its magnitude is below 1e-9, so tiny floating-point
    /// residue still reads as no transform.
    /// </summary>
    public bool IsIdentity { get { return Math.Abs(X)<1e-9&&Math.Abs(Y)<1e-9&&Math.Abs(Z)<1e-9&&Math.Abs(Rx)<1e-9&&Math.Abs(Ry)<1e-9&&Math.Abs(Rz)<1e-9; } }
    public ModelTransform Clone() { return new ModelTransform{X=X,Y=Y,Z=Z,Rx=Rx,Ry=Ry,Rz=Rz}; }
    /// <summary>
    /// Invariant culture keeps the decimal point as '.', and values are shown to at most three
    /// decimals.
    /// </summary>
    public override string ToString() { return string.Format(CultureInfo.InvariantCulture,"Offset ({0:0.###}, {1:0.###}, {2:0.###}) m  Rotation ({3:0.###}°, {4:0.###}°, {5:0.###}°)",X,Y,Z,Rx,Ry,Rz); }
  }

  internal sealed class MergeSourceLockSet : IDisposable
  {
    private readonly List<FileStream> streams;
    /// <summary>
    /// A null list becomes an empty one so Dispose never has to check for null.
    /// </summary>
    public MergeSourceLockSet(List<FileStream> streams){ this.streams=streams ?? new List<FileStream>(); }
    /// <summary>
    /// Each stream's failure is swallowed so the rest still close; clearing the list makes a second
    /// Dispose do nothing.
    /// </summary>
    public void Dispose(){ foreach(FileStream fs in streams) { try{ fs.Dispose(); }catch{} } streams.Clear(); }
  }

  // Local read-only viewer endpoint for the viewer and its preview model.
  // The HTTP listener binds to loopback only.
  internal sealed class LocalViewerServer : IDisposable
  {
    /// <summary>
    /// The listener is not readonly because Start swaps in a fresh instance after a failed bind,
    /// since a closed HttpListener cannot be started again.
    /// </summary>
    private readonly string viewerRoot; private HttpListener listener=new HttpListener(); private Thread thread; private volatile bool running;
    private readonly string accessToken = Guid.NewGuid().ToString("N");
    public int Port { get; private set; }
    public string AccessToken { get { return accessToken; } }
    private volatile string currentModelPath;
    private volatile string currentModelIdentity;
    /// <summary>
    /// These arrays are replaced whole rather than edited, so a request reads one consistent array
    /// reference; paths and identities are still read separately and matched by index.
    /// </summary>
    private volatile string[] currentSourceModels=new string[0];
    private volatile string[] currentSourceIdentities=new string[0];
    public LocalViewerServer(string viewerRoot){ this.viewerRoot=viewerRoot; }
    public string BaseUrl { get { return "http://127.0.0.1:"+Port+"/"; } }
    // Serves one preview snapshot, identified by its fingerprint.
    public void SetModel(string path,string identity)
    {
      currentModelPath=path;
      currentModelIdentity=identity;
    }
    // Serves source files only while a combined preview is open; constrained to current preview sources.
    public void SetSources(IEnumerable<string> paths,IEnumerable<string> identities)
    {
      currentSourceModels=paths==null?new string[0]:paths.ToArray();
      currentSourceIdentities=identities==null?new string[0]:identities.ToArray();
    }
    // Fingerprint the exact handle served to WebIFC.  This prevents a same-size path swap between
    // the UI request and HTTP response from being labelled with the wrong validated snapshot.
    static string ComputeSourceIdentityForOpenStream(string path,FileStream fs)
    {
      // Rewinding first makes the hash cover the whole file whatever position the stream had.
      fs.Position=0;
      string digest;
      using(SHA256 sha=SHA256.Create())
      {
        byte[] buf=new byte[1<<20]; int read;
        while((read=fs.Read(buf,0,buf.Length))>0) sha.TransformBlock(buf,0,read,null,0);
        sha.TransformFinalBlock(new byte[0],0,0);
        digest=BitConverter.ToString(sha.Hash).Replace("-",string.Empty).ToLowerInvariant();
      }
      // The identity binds path and content: the lowercased full path plus newline plus the
      // 64-char content hash is hashed again, and the first 12 bytes give a 24-char hex string.
      string canonical=Path.GetFullPath(path??string.Empty).Trim().ToLowerInvariant();
      using(SHA256 sha=SHA256.Create())
      {
        byte[] messageDigest=sha.ComputeHash(Encoding.UTF8.GetBytes(canonical+"\n"+digest));
        StringBuilder sb=new StringBuilder(24);
        for(int i=0;i<12;i++) sb.Append(messageDigest[i].ToString("x2",CultureInfo.InvariantCulture));
        // Rewinding again lets the caller copy the full file to the response after hashing.
        fs.Position=0;
        return sb.ToString();
      }
    }
    static bool VerifyOpenStreamIdentity(string path,string expectedIdentity,FileStream fs)
    {
      // A missing or blank expected identity always fails, so a path without a matching identity
      // is never served.
      if(string.IsNullOrWhiteSpace(expectedIdentity)) return false;
      return string.Equals(ComputeSourceIdentityForOpenStream(path,fs),expectedIdentity,StringComparison.Ordinal);
    }
    public void Start()
    {
      if(running)return;
      Exception last=null;
      // Up to 32 random ports are tried; each failure discards the listener and builds a new one.
      for(int attempt=0; attempt<32; attempt++)
      {
        int candidate=NextLoopbackPort();
        try
        {
          listener.Prefixes.Clear();
          listener.Prefixes.Add("http://127.0.0.1:"+candidate+"/");
          listener.Start();
          Port=candidate; last=null; break;
        }
        catch(Exception ex)
        { last=ex; try{ if(listener.IsListening) listener.Stop(); listener.Close(); }catch{} listener=new HttpListener(); }
      }
      // After 32 failed binds the last bind error is attached as the inner exception.
      if(!listener.IsListening) throw new Exception("The local IFC viewer could not bind a secure loopback port.",last);
      running=true;
      thread=new Thread(Loop); thread.IsBackground=true; thread.Start();
    }
    private void Loop()
    {
      while(running){
        try{
          // GetContext blocks; Dispose clears running and stops the listener, making this throw so
          // the loop exits, while errors during normal running are ignored and accepting
          // continues.
          HttpListenerContext ctx=listener.GetContext();
          ThreadPool.QueueUserWorkItem(delegate{ Handle(ctx); });
        }catch{ if(!running) break; }
      }
    }
    private void Handle(HttpListenerContext ctx)
    {
      try
      {
        ctx.Response.Headers["X-Content-Type-Options"]="nosniff";
        ctx.Response.Headers["X-Frame-Options"]="DENY";
        ctx.Response.Headers["Referrer-Policy"]="no-referrer";
        ctx.Response.Headers["Cross-Origin-Resource-Policy"]="same-origin";
        ctx.Response.Headers["Permissions-Policy"]="camera=(), microphone=(), geolocation=(), payment=()";
        ctx.Response.Headers["Cache-Control"]="no-store, no-cache, must-revalidate";
        ctx.Response.Headers["Pragma"]="no-cache";
        ctx.Response.Headers["Content-Security-Policy"]="default-src 'self'; script-src 'self' 'unsafe-inline' 'wasm-unsafe-eval'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; connect-src 'self'; worker-src 'self' blob:; object-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
        // Only GET is allowed; other methods get 405 with an Allow header.
        if(!string.Equals(ctx.Request.HttpMethod,"GET",StringComparison.OrdinalIgnoreCase))
        {
          ctx.Response.StatusCode=405; ctx.Response.Headers["Allow"]="GET"; ctx.Response.Close(); return;
        }
        string rel=ctx.Request.Url.AbsolutePath ?? "/";
        if(rel=="/model.ifc")
        {
          // The model and source endpoints require the per-instance token in the query parameter
          // k; a mismatch gives 403.
          if(!string.Equals(ctx.Request.QueryString["k"],accessToken,StringComparison.Ordinal)) { ctx.Response.StatusCode=403; ctx.Response.Close(); return; }
          string modelPath=currentModelPath;
          if(string.IsNullOrWhiteSpace(modelPath)||!File.Exists(modelPath)) { ctx.Response.StatusCode=404; ctx.Response.Close(); return; }
          ctx.Response.ContentType="application/octet-stream";
          using(FileStream src=new FileStream(modelPath,FileMode.Open,FileAccess.Read,FileShare.Read))
          {
            // A file changed or replaced since its identity was recorded gets 409 instead of
            // content.
            if(!VerifyOpenStreamIdentity(modelPath,currentModelIdentity,src)) { ctx.Response.StatusCode=409; ctx.Response.Close(); return; }
            ctx.Response.ContentLength64=src.Length; src.CopyTo(ctx.Response.OutputStream);
          }
          ctx.Response.OutputStream.Close(); return;
        }
        // Source-model endpoints exist only while a combined viewer session is open.
        // They expose no directory listing and map only to files selected for that session.
        Match sourceMatch=Regex.Match(rel,@"^/source(\d+)\.ifc$",RegexOptions.IgnoreCase);
        if(sourceMatch.Success)
        {
          if(!string.Equals(ctx.Request.QueryString["k"],accessToken,StringComparison.Ordinal)) { ctx.Response.StatusCode=403; ctx.Response.Close(); return; }
          // Digits too long for an int fail parsing and give 400; for example /source2.ifc yields
          // index 2.
          int sourceIndex; if(!int.TryParse(sourceMatch.Groups[1].Value,out sourceIndex)) { ctx.Response.StatusCode=400; ctx.Response.Close(); return; }
          string[] sources=currentSourceModels ?? new string[0];
          if(sourceIndex<0||sourceIndex>=sources.Length||string.IsNullOrWhiteSpace(sources[sourceIndex])||!File.Exists(sources[sourceIndex]))
          { ctx.Response.StatusCode=404; ctx.Response.Close(); return; }
          string sourcePath=sources[sourceIndex];
          string[] sourceIdentities=currentSourceIdentities ?? new string[0];
          // If the identities array is shorter than the paths array, the expected identity is null
          // and verification returns 409.
          string expectedSourceIdentity=sourceIndex<sourceIdentities.Length?sourceIdentities[sourceIndex]:null;
          ctx.Response.ContentType="application/octet-stream";
          using(FileStream src=new FileStream(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read))
          {
            if(!VerifyOpenStreamIdentity(sourcePath,expectedSourceIdentity,src)) { ctx.Response.StatusCode=409; ctx.Response.Close(); return; }
            ctx.Response.ContentLength64=src.Length; src.CopyTo(ctx.Response.OutputStream);
          }
          ctx.Response.OutputStream.Close(); return;
        }
        // The bare root maps to index.html.
        if(rel == "/") rel = "/index.html";
        string relative = Uri.UnescapeDataString(rel.TrimStart('/'))
                        .Replace('/', Path.DirectorySeparatorChar);
        // The check runs after unescaping, so an encoded %2e%2e is also rejected.
        if(relative.Contains("..")) { ctx.Response.StatusCode=403; ctx.Response.Close(); return; }
        string path = Path.GetFullPath(Path.Combine(viewerRoot, relative));
        // The trailing separator stops a sibling directory sharing the root's name prefix from
        // passing the StartsWith test.
        string root = Path.GetFullPath(viewerRoot)
                               + Path.DirectorySeparatorChar;
        if(!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) { ctx.Response.StatusCode=404; ctx.Response.Close(); return; }
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if(ext==".html") ctx.Response.ContentType="text/html; charset=utf-8";
        else if(ext==".js") ctx.Response.ContentType="text/javascript; charset=utf-8";
        else if(ext==".wasm") ctx.Response.ContentType="application/wasm";
        else if(ext==".css") ctx.Response.ContentType="text/css; charset=utf-8";
        else ctx.Response.ContentType="application/octet-stream";
        using(FileStream src=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
        { ctx.Response.ContentLength64=src.Length; src.CopyTo(ctx.Response.OutputStream); }
        ctx.Response.OutputStream.Close();
      }
      catch{ try{ ctx.Response.StatusCode=500; ctx.Response.Close(); }catch{} }
    }
    private static int NextLoopbackPort()
    {
      byte[] value=new byte[2]; using(RandomNumberGenerator rng=RandomNumberGenerator.Create()) rng.GetBytes(value);
      int number=(value[0] | (value[1]<<8));
      // Two random bytes give 0 to 65535; 65536 is exactly 4 × 16384, so the modulo spreads evenly
      // and the port lands in 49152 to 65535, for example 65535 % 16384 = 16383 gives 65535.
      return 49152 + (number % (65535-49152+1));
    }
    /// <summary>
    /// running is cleared before stopping so the loop treats the resulting GetContext exception as
    /// shutdown.
    /// </summary>
    public void Dispose(){ running=false; try{ listener.Stop(); }catch{} try{ listener.Close(); }catch{} }
  }

  internal sealed class UpdateInfo { public string Version; public string DownloadUrl; public string Notes; public string Sha256; public string Signature; }
}
