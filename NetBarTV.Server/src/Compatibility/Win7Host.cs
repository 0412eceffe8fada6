/*
 * Exposes builder, routing and result types shaped like ASP.NET Core minimal APIs, but serves them
 * with HttpListener. WebApplicationBuilder collects configuration, URLs, logging and services, and
 * Build hands it to WebApplication. WebApplication.RunAsync turns the URLs into listener prefixes,
 * accepts requests and runs each one on the thread pool, through the middleware, into Dispatch.
 * Dispatch matches registered routes by method and path template and writes their JsonResult;
 * unmatched GET and HEAD requests fall through to static files under wwwroot, with byte-range
 * support. HttpRequest reads bodies as JSON or multipart form data under a size cap.
 */
using System;using System.Collections.Generic;using System.IO;using System.Threading;using System.Threading.Tasks;using System.Collections.Concurrent;using System.Collections.Specialized;using System.Net;using System.Runtime.CompilerServices;using System.Text;using System.Text.Encodings.Web;using System.Text.Json;using System.Text.RegularExpressions;using NetBarTV.Server.Services;
namespace NetBarTV.Server.Compatibility;
/// <summary>
/// Holds one object per exact type, so AddSingleton overwrites any earlier registration of the same
/// T. GetRequiredService throws KeyNotFoundException through the dictionary indexer when T was
/// never added. Lookup uses typeof(T), so a value registered under a derived type is not found by
/// its base type.
/// </summary>
internal sealed class ServiceRegistry{readonly Dictionary<Type,object> objects=new();public JsonOptions Json{get;}=new();public void AddSingleton<T>(T value)where T:class{objects[typeof(T)]=value;}public void ConfigureHttpJsonOptions(Action<JsonOptions>configure){configure(Json);}public T GetRequiredService<T>(){return(T)objects[typeof(T)];}}
/// <summary>
/// Limits returns this same object, so options.Limits.MaxRequestBodySize writes to this instance.
/// </summary>
internal sealed class KestrelOptions{public KestrelOptions Limits=>this;public long? MaxRequestBodySize{get;set;}}
/// <summary>
/// UseUrls keeps the array as given, and RunAsync later turns each entry into a listener prefix.
/// ConfigureKestrel runs its callback on a fresh KestrelOptions that is not stored, so values set
/// there do not reach the listener.
/// </summary>
internal sealed class HostOptions{public string[] Urls{get;private set;}=Array.Empty<string>();public void ConfigureKestrel(Action<KestrelOptions> action){action(new KestrelOptions());}public void UseUrls(string[] urls){Urls=urls;}}internal sealed class LogOptions{public bool SingleLine{get;set;}public string? TimestampFormat{get;set;}}
/// <summary>
/// The logging setup calls are accepted and ignored, and LogInformation writes straight to the
/// console. Each {…} placeholder is replaced in order by the next argument, with null becoming
/// empty and extra placeholders becoming "?". For example, "Port {P} on {H}" with the single value
/// 80 prints "Port 80 on ?".
/// </summary>
internal sealed class Logger{public void ClearProviders(){}public void AddSimpleConsole(Action<LogOptions> action){action(new LogOptions());}public void SetMinimumLevel(LogLevel level){}public void LogInformation(string message,params object[] values){var i=0;Console.WriteLine(Regex.Replace(message,@"\{[^}]+\}",_=>i<values.Length?Convert.ToString(values[i++])??"":"?"));}}
/// <summary>
/// Build passes the builder itself, so the application reads URLs, services and the logger from it
/// at run time.
/// </summary>
internal sealed class WebApplicationBuilder{public IConfiguration Configuration{get;}public HostOptions WebHost{get;}=new();public Logger Logging{get;}=new();public ServiceRegistry Services{get;}=new();public WebApplicationBuilder(string[] args){Configuration=new Configuration(args);}public WebApplication Build(){return new WebApplication(this);}}
/// <summary>
/// RunAsync cancels Started right after the listener starts, so callbacks registered on
/// ApplicationStarted run once requests can be accepted.
/// </summary>
internal sealed class Lifetime{public CancellationTokenSource Started{get;}=new();public CancellationToken ApplicationStarted{get=>Started.Token;}}
/// <summary>
/// Serializes with the value's runtime type, so the members of anonymous or derived objects are
/// written. Status, content type and ContentLength64 are set before the body is written, because
/// HttpListener sends headers with the first write.
/// </summary>
internal sealed class JsonResult:IResult{readonly object data;readonly int status;public JsonResult(object value,int code){data=value;status=code;}public async Task Write(HttpContext context,JsonSerializerOptions options){var bytes=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data,data.GetType(),options));context.Raw.Response.StatusCode=status;context.Raw.Response.ContentType="application/json; charset=utf-8";context.Raw.Response.ContentLength64=bytes.Length;await context.Raw.Response.OutputStream.WriteAsync(bytes,0,bytes.Length);}}
/// <summary>
/// Every helper wraps the value in a JsonResult; only the status code differs.
/// </summary>
internal static class Results{public static IResult Ok(object value){return new JsonResult(value,200);}public static IResult BadRequest(object value){return new JsonResult(value,400);}public static IResult NotFound(object value){return new JsonResult(value,404);}public static IResult Json(object value,int statusCode=200){return new JsonResult(value,statusCode);}}
internal static class HttpMethods{public static bool IsOptions(string method){return method=="OPTIONS";}}
/// <summary>
/// The default limit is 104857600 + 2097152 = 106954752 bytes (100 MiB plus 2 MiB), the same cap
/// that ReadBody enforces.
/// </summary>
internal sealed class BadHttpRequestException:IOException{public BadHttpRequestException(string message):base(message){}}internal sealed class BodyFeature:IHttpMaxRequestBodySizeFeature{public long? MaxRequestBodySize{get;set;}=104857600+2097152;public bool IsReadOnly=>false;}
/// <summary>
/// Get&lt;T&gt; returns the single BodyFeature when T is a type it implements, such as
/// IHttpMaxRequestBodySizeFeature, and null for any other T.
/// </summary>
internal sealed class Features{readonly BodyFeature feature=new();public T Get<T>()where T:class{return feature as T;}}
/// <summary>
/// RequestAborted is the linked token from RunAsync. It fires on shutdown and, for the upload path,
/// after the 60-second limit.
/// </summary>
internal sealed class HttpContext{internal readonly HttpListenerContext Raw;public HttpRequest Request{get;}public CancellationToken RequestAborted{get;}public Features Features{get;}=new();
public HttpContext(HttpListenerContext raw,CancellationToken token,JsonSerializerOptions options){Raw=raw;Request=new(raw.Request,options);RequestAborted=token;}
public HttpListenerResponse Response=>Raw.Response;}
internal sealed class FormCollection:IFormCollection{public IReadOnlyList<IFormFile> Files{get;}public FormCollection(List<IFormFile> files){Files=files;}}
/// <summary>
/// Refers to a slice of the whole multipart body array instead of copying it, so Length is the
/// slice size and CopyToAsync writes only that slice.
/// </summary>
internal sealed class FormFile:IFormFile{readonly byte[] body;readonly int offset;readonly int count;public string FileName{get;}public long Length=>count;
public FormFile(string name,byte[] bytes,int start,int length){FileName=name;body=bytes;offset=start;count=length;}
public Task CopyToAsync(Stream destination,CancellationToken token){return destination.WriteAsync(body,offset,count,token);}}
internal sealed class HttpRequest{readonly HttpListenerRequest raw;readonly JsonSerializerOptions options;
public HttpRequest(HttpListenerRequest request,JsonSerializerOptions json){raw=request;options=json;}
public string Method=>raw.HttpMethod;public NameValueCollection Headers=>raw.Headers;
/// <summary>
/// HttpListener reports -1 for ContentLength64 when the length is unknown, and that maps to null
/// here.
/// </summary>
public long? ContentLength=>raw.ContentLength64>=0?raw.ContentLength64:null;
/// <summary>
/// Only multipart/form-data counts. The prefix is compared case-insensitively, so a trailing
/// boundary parameter does not matter.
/// </summary>
public bool HasFormContentType=>raw.ContentType!=null&&raw.ContentType.StartsWith("multipart/form-data",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// The declared length is checked first, so an oversized request is rejected before anything is
/// read. The running total is checked again for each 64 KiB chunk, because chunked bodies carry no
/// length. A body of exactly 106954752 bytes is accepted; one more byte throws.
/// </summary>
async Task<byte[]> ReadBody(CancellationToken token){if(raw.ContentLength64>104857600+2097152)throw new BadHttpRequestException("请求体超过102MB");using var output=new MemoryStream();var buffer=new byte[65536];int n;while((n=await raw.InputStream.ReadAsync(buffer,0,buffer.Length,token))>0){if(output.Length+n>104857600+2097152)throw new BadHttpRequestException("请求体超过102MB");output.Write(buffer,0,n);}return output.ToArray();}
/// <summary>
/// Reads the capped body fully, then deserializes it with the same options used for responses.
/// </summary>
public async Task<T?> ReadFromJsonAsync<T>(CancellationToken token){return JsonSerializer.Deserialize<T>(await ReadBody(token),options);}
/// <summary>
/// The boundary comes from a quoted or bare boundary= parameter. One over 200 characters or
/// containing CR or LF is rejected before any body is read. The body must open with "--boundary";
/// later boundaries are searched as CRLF plus that marker, so a part may contain the bare marker
/// text without ending early.
/// </summary>
public async Task<IFormCollection> ReadFormAsync(CancellationToken token){var boundaryMatch=Regex.Match(raw.ContentType??"",@"(?:^|;)\s*boundary=(?:""([^""]+)""|([^;\s]+))",RegexOptions.IgnoreCase);var boundary=boundaryMatch.Groups[1].Success?boundaryMatch.Groups[1].Value:boundaryMatch.Groups[2].Value;if(!boundaryMatch.Success||boundary.Length>200||boundary.Contains("\r")||boundary.Contains("\n"))throw new InvalidDataException("Multipart boundary无效");var data=await ReadBody(token);var start=Encoding.ASCII.GetBytes("--"+boundary);var next=Encoding.ASCII.GetBytes("\r\n--"+boundary);var separator=new byte[]{13,10,13,10};var index=0;var files=new List<IFormFile>();if(!At(data,0,start))throw new InvalidDataException("Multipart起始边界无效");
// Each pass expects a boundary at index, stops at a closing "--", requires CRLF, reads headers up
// to CRLFCRLF (at most 16384 bytes), and takes content up to the next CRLF boundary. With boundary
// B and "--B\r\nH\r\n\r\nXYZ\r\n--B--", index goes 0→3→5, headers end at 6, and content spans 10
// to 13 ("XYZ"). Index then becomes 15, and "--" ends the loop. Parts without a filename are
// skipped, and filename* must be utf-8'lang'value. Collection stops once two files are held.
while(index<data.Length){if(!At(data,index,start))throw new InvalidDataException("Multipart边界无效");index+=start.Length;if(index+1<data.Length&&data[index]==45&&data[index+1]==45)break;if(index+1>=data.Length||data[index]!=13||data[index+1]!=10)throw new InvalidDataException("Multipart分隔无效");index+=2;var headerEnd=Find(data,separator,index);if(headerEnd<0||headerEnd-index>16384)throw new InvalidDataException("Multipart头过长或不完整");var headerText=Encoding.UTF8.GetString(data,index,headerEnd-index);index=headerEnd+4;var contentEnd=Find(data,next,index);if(contentEnd<0)throw new InvalidDataException("Multipart内容不完整");var encodedFileName=Regex.Match(headerText,@"\bfilename\*=(?:""([^""]*)""|([^;\r\n]+))",RegexOptions.IgnoreCase);var plainFileName=Regex.Match(headerText,@"\bfilename=(?:""([^""]*)""|([^;\r\n]+))",RegexOptions.IgnoreCase);if(encodedFileName.Success||plainFileName.Success){string fileName;if(encodedFileName.Success){var parts=(encodedFileName.Groups[1].Success?encodedFileName.Groups[1].Value:encodedFileName.Groups[2].Value).Trim().Split(new[]{'\''},3);if(parts.Length!=3||!parts[0].Equals("utf-8",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Multipart filename*编码不受支持");fileName=Uri.UnescapeDataString(parts[2]);}else fileName=(plainFileName.Groups[1].Success?plainFileName.Groups[1].Value:plainFileName.Groups[2].Value).Trim();files.Add(new FormFile(fileName,data,index,contentEnd-index));if(files.Count>1)break;}index=contentEnd+2;}return new FormCollection(files);}
/// <summary>
/// Returns false instead of throwing when start is negative or the pattern would run past the end.
/// </summary>
static bool At(byte[] data,int start,byte[] pattern){if(start<0||start+pattern.Length>data.Length)return false;for(int i=0;i<pattern.Length;i++)if(data[start+i]!=pattern[i])return false;return true;}
/// <summary>
/// Returns the first offset where the whole pattern matches, or -1. Testing the first byte before
/// calling At skips most positions cheaply.
/// </summary>
static int Find(byte[] data,byte[] pattern,int start){for(int i=start;i<=data.Length-pattern.Length;i++)if(data[i]==pattern[0]&&At(data,i,pattern))return i;return -1;}}
internal sealed class RouteRegistration{public void DisableAntiforgery(){}}
/// <summary>
/// Routes are kept in registration order as (method, path template, handler) tuples, and Dispatch
/// takes the first match.
/// </summary>
internal sealed class WebApplication{readonly WebApplicationBuilder builder;readonly List<Tuple<string,string,Func<HttpContext,string,Task<IResult>>>> routes=new();Func<HttpContext,Func<Task>,Task>? middleware;
public Lifetime Lifetime{get;}=new();public ServiceRegistry Services=>builder.Services;public Logger Logger=>builder.Logging;public string[] Urls=>builder.WebHost.Urls;
public WebApplication(WebApplicationBuilder value){builder=value;}public static WebApplicationBuilder CreateBuilder(string[] args){return new WebApplicationBuilder(args);}
/// <summary>
/// Only one middleware is kept, so a later call replaces the earlier handler. It receives the
/// context and a callback that runs Dispatch.
/// </summary>
public void Use(Func<HttpContext,Func<Task>,Task> handler){middleware=handler;}
public void UseDefaultFiles(){}public void UseStaticFiles(){}
/// <summary>
/// Every mapped handler is adapted to one shape that takes the context and the captured id,
/// ignoring whichever of the two it does not need.
/// </summary>
RouteRegistration Add(string method,string path,Func<HttpContext,string,Task<IResult>> action){routes.Add(Tuple.Create(method,path,action));return new RouteRegistration();}
/// <summary>
/// MachineRegistry is fetched from Services on every request, so it must be registered before the
/// first request arrives.
/// </summary>
public RouteRegistration MapGet(string path,Func<MachineRegistry,IResult> action){return Add("GET",path,(c,id)=>Task.FromResult(action(Services.GetRequiredService<MachineRegistry>())));}
public RouteRegistration MapGet(string path,Func<string,MachineRegistry,IResult> action){return Add("GET",path,(c,id)=>Task.FromResult(action(id,Services.GetRequiredService<MachineRegistry>())));}
public RouteRegistration MapGet(string path,Func<HttpContext,MachineRegistry,IResult> action){return Add("GET",path,(c,id)=>Task.FromResult(action(c,Services.GetRequiredService<MachineRegistry>())));}
public RouteRegistration MapPost(string path,Func<HttpContext,MachineRegistry,Task<IResult>> action){return Add("POST",path,(c,id)=>action(c,Services.GetRequiredService<MachineRegistry>()));}
public RouteRegistration MapPost(string path,Func<HttpContext,Task<IResult>> action){return Add("POST",path,(c,id)=>action(c));}
public async Task RunAsync(){
using var listener=new HttpListener();using var stop=new CancellationTokenSource();foreach(var url in Urls){var uri=new Uri(url.Replace("http://*:","http://0.0.0.0:").Replace("http://+:","http://0.0.0.0:"));listener.Prefixes.Add(uri.Scheme+"://"+(uri.Host=="0.0.0.0"?"+":uri.Host=="::"?"+":uri.Host)+":"+uri.Port+"/");}
// Setting Cancel keeps the process alive so the finally blocks run. Stopping the listener wakes
// GetContextAsync, which then throws HttpListenerException (ObjectDisposedException under Mono).
ConsoleCancelEventHandler cancel=(_,args)=>{args.Cancel=true;stop.Cancel();listener.Stop();};Console.CancelKeyPress+=cancel;var slots=new SemaphoreSlim(16);var upload=new SemaphoreSlim(1);
// Up to 16 requests run at once, and only one upload at a time. The loop waits for a free slot
// before accepting again, so a 17th request stays accepted but unserved until a slot frees. If
// shutdown cancels that wait, the pending response is aborted.
try{listener.Start();Lifetime.Started.Cancel();while(!stop.IsCancellationRequested){HttpListenerContext incoming;try{incoming=await listener.GetContextAsync();}
catch(Exception ex)when(ex is HttpListenerException||ex is ObjectDisposedException){if(stop.IsCancellationRequested)return;throw;}try{await slots.WaitAsync(stop.Token);}catch(OperationCanceledException){try{incoming.Response.Abort();}catch{}return;}_=Task.Run(async()=>{var admitted=false;var linked=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);try{if(incoming.Request.Url.AbsolutePath=="/api/v1/admin/videos"){linked.CancelAfter(TimeSpan.FromSeconds(60));await upload.WaitAsync(linked.Token);admitted=true;}
// Cancellation, from shutdown or from the 60-second upload limit, closes the request stream and
// aborts the response, which unblocks any read or write in progress. That limit starts before the
// upload gate is awaited, so it covers queueing plus handling. The later 408 or 500 is best
// effort, because headers may already be sent.
var registration=linked.Token.Register(()=>{try{incoming.Request.InputStream.Close();incoming.Response.Abort();}catch{}});try{var context=new HttpContext(incoming,linked.Token,Services.Json.SerializerOptions);Func<Task> terminal=()=>Dispatch(context);if(middleware!=null)await middleware(context,terminal);else await terminal();}
finally{registration.Dispose();}}
catch(OperationCanceledException){try{incoming.Response.StatusCode=408;}catch{}}catch(Exception ex){Console.Error.WriteLine("请求失败："+ex.GetType().Name);try{incoming.Response.StatusCode=500;}catch{}}
finally{if(admitted)upload.Release();try{incoming.Response.Close();}catch{}slots.Release();if(linked!=null)linked.Dispose();}});}}
finally{Console.CancelKeyPress-=cancel;listener.Stop();}}
/// <summary>
/// The path, with trailing slashes removed, is compared against each route in order, and HEAD also
/// matches GET routes. {machineId} becomes a one-segment capture matched case-insensitively and
/// percent-decoded: template /m/{machineId} with path /m/PC%2001/ yields id "PC 01". Routes without
/// the placeholder get an empty id.
/// </summary>
async Task Dispatch(HttpContext context){
var path=context.Raw.Request.Url.AbsolutePath.TrimEnd('/');foreach(var route in routes){if(context.Request.Method!=route.Item1&&!(context.Request.Method=="HEAD"&&route.Item1=="GET"))continue;
var pattern="^"+Regex.Escape(route.Item2).Replace(@"\{machineId}","([^/]+)").Replace(@"\{machineId\}","([^/]+)")+"$";var match=Regex.Match(path,pattern,RegexOptions.IgnoreCase);
if(match.Success){var id=match.Groups.Count>1?Uri.UnescapeDataString(match.Groups[1].Value):"";var result=await route.Item3(context,id);await result.Write(context,Services.Json.SerializerOptions);return;}}
if(context.Request.Method!="GET"&&context.Request.Method!="HEAD"){context.Response.StatusCode=404;return;}
await Static(context);}
static async Task Static(HttpContext context){
// An empty path after trimming, as for "/", serves index.html. Other directory paths fail the
// File.Exists check below and get 404.
var root=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"wwwroot"));var relative=Uri.UnescapeDataString(context.Raw.Request.Url.AbsolutePath).TrimStart('/');if(relative.Length==0)relative="index.html";
// GetFullPath throws on malformed paths, which answers 400. It also collapses ".." segments, so
// the prefix check that follows sees the real target.
string target;try{target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));}catch{context.Response.StatusCode=400;return;}
// Requiring root plus a separator, not just root, stops a sibling folder such as wwwroot2 from
// passing the prefix test.
if(!target.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(target)){context.Response.StatusCode=404;return;}
// Walks from the file up to, but not including, root. Any symbolic link or junction on the way
// answers 403, so files reached through a link are not served.
for(var item=target;item!=null&&item!=root;item=Path.GetDirectoryName(item)){if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0){context.Response.StatusCode=403;return;}}
// Extensions outside this table get 404 rather than a generic content type.
var types=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{".html","text/html; charset=utf-8"},{".css","text/css; charset=utf-8"},{".js","text/javascript; charset=utf-8"},{".json","application/json"},{".png","image/png"},{".jpg","image/jpeg"},{".jpeg","image/jpeg"},{".svg","image/svg+xml"},{".mp4","video/mp4"},{".txt","text/plain; charset=utf-8"},{".ico","image/x-icon"}};string type;if(!types.TryGetValue(Path.GetExtension(target),out type)){context.Response.StatusCode=404;return;}
// Only a single bytes=first-last or bytes=-suffix range is accepted. For a 1000-byte file,
// "bytes=-200" gives 800 to 999, "bytes=100-" gives 100 to 999, and "bytes=100-5000" clamps the
// end to 999. A start at or past the length, an end before the start, a zero suffix, several
// ranges, or any range on an empty file is invalid.
using var stream=File.OpenRead(target);long start=0;long end=stream.Length-1;var rangeHeader=context.Request.Headers["Range"];context.Response.Headers["Accept-Ranges"]="bytes";context.Response.ContentType=type;if(rangeHeader!=null){var match=Regex.Match(rangeHeader,@"^bytes=(\d*)-(\d*)$");long value;bool valid=match.Success&&stream.Length>0;if(valid&&match.Groups[1].Value.Length==0){valid=long.TryParse(match.Groups[2].Value,out value)&&value>0;if(valid)start=Math.Max(0,stream.Length-value);}else if(valid){valid=long.TryParse(match.Groups[1].Value,out value)&&value<stream.Length;if(valid){start=value;if(match.Groups[2].Value.Length>0){valid=long.TryParse(match.Groups[2].Value,out value)&&value>=start;if(valid)end=Math.Min(value,end);}}}
if(!valid){context.Response.StatusCode=416;context.Response.Headers["Content-Range"]="bytes */"+stream.Length;return;}
// Without Range the status stays 200 and the whole file is sent; an empty file gets length 0
// because end is -1. HEAD stops after the headers.
context.Response.StatusCode=206;context.Response.Headers["Content-Range"]="bytes "+start+"-"+end+"/"+stream.Length;}context.Response.ContentLength64=Math.Max(0,end-start+1);if(context.Request.Method=="HEAD")return;
// Copies the chosen range in 64 KiB chunks and stops early if the file yields fewer bytes than
// expected. RequestAborted cancels the copy on shutdown or timeout.
stream.Position=start;var buffer=new byte[65536];long remaining=Math.Max(0,end-start+1);while(remaining>0){var amount=await stream.ReadAsync(buffer,0,(int)Math.Min(buffer.Length,remaining),context.RequestAborted);if(amount==0)break;await context.Raw.Response.OutputStream.WriteAsync(buffer,0,amount,context.RequestAborted);remaining-=amount;}}}
/// <summary>
/// Only the length check returns early. After that, every byte is compared even past a mismatch,
/// with differences accumulated by OR, so timing does not depend on where the arrays differ.
/// </summary>
internal static class CryptographicOperations{public static bool FixedTimeEquals(byte[] a,byte[] b){if(a.Length!=b.Length)return false;var diff=0;for(int i=0;i<a.Length;i++)diff|=a[i]^b[i];return diff==0;}}
/// <summary>
/// True only for values that are neither NaN nor positive or negative infinity.
/// </summary>
internal static class Win7Numbers{public static bool IsFinite(double value){return!double.IsNaN(value)&&!double.IsInfinity(value);}}
