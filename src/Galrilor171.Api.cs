/*
 * Wraps the service's web API calls: reads go through Network175.Read with a delay callback and a
 * retry logger, while writes run once and first invalidate manifestBatch108. Downloads and remote
 * node lookups build on these helpers, so both read paths share the same retry and logging route.
 */
using System;
using System.Collections.Generic;
using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Text;
using System.IO; using System.Linq; using System.Net.Http; using System.Runtime.InteropServices;
using System.IO.Compression; using System.Security.Cryptography; using System.Text;
using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http.Headers;
using DokanNet;
[assembly: System.Reflection.AssemblyVersion("182.3.66.0")]
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
/// <summary>
/// Any non-GET call invalidates manifestBatch108 before sending, so cached batch data is dropped
/// even if the write then fails; only GET requests are wrapped for retry.
/// </summary>
public async Task<Dictionary<string, object>> Api(string path, string method="GET", object data=null, bool auth=true){ if(method != "GET") manifestBatch108.Invalidate(); if(method=="GET") return await Network175.Read(async()=>{using(HttpResponseMessage r=await Request(path,method,data,auth)) return Obj(json.DeserializeObject(await r.Content.ReadAsStringAsync()));},i=>Task.Delay(i),(e,i)=>LogRetry(path,method,e,i)); using(HttpResponseMessage res=await Request(path,method,data,auth)) return Obj(json.DeserializeObject(await res.Content.ReadAsStringAsync()));}
/// <summary>
/// The lambda returns true only to fit Network175.Read's value-returning signature, and each retry
/// reruns the whole DownloadOnce175.
/// </summary>
public async Task DownloadOnce(string id, long version, string path, string sha, long size) { await Network175.Read(async () => { await DownloadOnce175(id, version, path, sha, size); return true; }, i => Task.Delay(i), (e, i) => LogRetry(path, "DOWNLOAD-CHUNK", e, i)); }
/// <summary>
/// The id is escaped as a single path segment, and the parsed JSON is passed to the dictionary
/// overload of RemoteNode175.
/// </summary>
async Task<ArchiveNode173> RemoteNode175(string id){var j=await Api("/api/v1/files/"+Uri.EscapeDataString(id)+"/", "GET",null,true);return RemoteNode175(j);}
}
