// Stand-in for the VPN service's API, the server that commands the VPN nodes, so that EvroLin can be run
// and tested on this machine. It serves /api/<action> over HTTP on a loopback address and keeps real
// state in memory: the accounts and nodes of its data file, the devices registered at sign-in, the
// tokens, and each device's last connected node; given a state file, it keeps the devices and tokens
// there across restarts. It commands no node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EvroLinStubs {
 public sealed class ApiServer {
  sealed class Refusal : Exception { public readonly int Status; public Refusal(int status,string message):base(message){ Status=status; } }
  readonly JavaScriptSerializer json=new JavaScriptSerializer();
  readonly HttpListener listener=new HttpListener();
  readonly List<Dictionary<string,object>> accounts, nodes;
  readonly Dictionary<string,string> serverKeys=new Dictionary<string,string>();
  // Devices by account and public key, and for each token the device that it signed in.
  readonly Dictionary<string,Dictionary<string,object>> devices=new Dictionary<string,Dictionary<string,object>>();
  readonly Dictionary<string,string> tokens=new Dictionary<string,string>();
  readonly string stateFile;

  static int Main(string[] args){
   if(args.Length<3){ Console.Error.WriteLine("usage: ApiServer.exe ADDRESS PORT DATA.json [STATE.json]"); return 2; }
   new ApiServer(args[0],int.Parse(args[1]),args[2],args.Length>3?args[3]:null).Start();
   Console.WriteLine("Stand-in VPN service API on http://"+args[0]+":"+args[1]+"/api/");
   Thread.Sleep(Timeout.Infinite); return 0;
  }
  public ApiServer(string address,int port,string dataFile,string stateFile){
   this.stateFile=stateFile;
   if(stateFile!=null && File.Exists(stateFile)){
    var state=json.Deserialize<Dictionary<string,Dictionary<string,object>>>(File.ReadAllText(stateFile));
    foreach(var device in state["devices"]) devices[device.Key]=(Dictionary<string,object>)device.Value;
    foreach(var token in state["tokens"]) tokens[token.Key]=(string)token.Value;
   }
   var data=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(dataFile));
   accounts=((ArrayList)data["accounts"]).Cast<Dictionary<string,object>>().ToList();
   nodes=((ArrayList)data["nodes"]).Cast<Dictionary<string,object>>().ToList();
   foreach(var node in nodes) serverKeys[(string)node["id"]]=Random(32);
   listener.Prefixes.Add("http://"+address+":"+port+"/api/");
  }
  public void Start(){ listener.Start(); new Thread(Serve){ IsBackground=true }.Start(); }
  static string Random(int bytes){ var value=new byte[bytes]; using(var random=RandomNumberGenerator.Create()) random.GetBytes(value); return Convert.ToBase64String(value); }
  static bool Flag(Dictionary<string,object> d,string key){ return d.ContainsKey(key) && true.Equals(d[key]); }
  static long Number(Dictionary<string,object> d,string key){ return d.ContainsKey(key) ? Convert.ToInt64(d[key],CultureInfo.InvariantCulture) : 0; }
  static bool Exhausted(Dictionary<string,object> account){ return account.ContainsKey("limit_bytes") && Number(account,"used_bytes")>=Number(account,"limit_bytes"); }

  void Serve(){
   while(listener.IsListening){
    HttpListenerContext context; try{ context=listener.GetContext(); }catch(HttpListenerException){ return; }
    int status=200; object reply;
    try{
     var body=json.Deserialize<Dictionary<string,object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string,object>();
     string header=context.Request.Headers["Authorization"] ?? "";
     string action=context.Request.Url.AbsolutePath.Substring("/api/".Length);
     reply=Answer(action,body,header.StartsWith("Bearer ",StringComparison.Ordinal)?header.Substring(7):"");
     // Only login, connect and logout change the devices and tokens; the account polls leave the file alone.
     if(stateFile!=null && action!="account") File.WriteAllText(stateFile,json.Serialize(new Dictionary<string,object>{{"devices",devices},{"tokens",tokens}}));
    }
    catch(Refusal refusal){ status=refusal.Status; reply=new Dictionary<string,object>{{"error",refusal.Message}}; }
    catch(Exception ex){ status=400; reply=new Dictionary<string,object>{{"error","Bad request: "+ex.Message}}; }
    var bytes=Encoding.UTF8.GetBytes(json.Serialize(reply));
    context.Response.StatusCode=status; context.Response.ContentType="application/json"; context.Response.ContentLength64=bytes.Length;
    context.Response.OutputStream.Write(bytes,0,bytes.Length); context.Response.Close();
   }
  }
  Dictionary<string,object> Answer(string action,Dictionary<string,object> body,string token){
   if(action=="login"){
    var account=accounts.FirstOrDefault(a=>string.Equals((string)a["username"],body["username"] as string,StringComparison.OrdinalIgnoreCase) && (string)a["password"]==body["password"] as string);
    if(account==null) throw new Refusal(401,"Wrong username or password.");
    string publicKey=body["public_key"] as string ?? "";
    if(publicKey.Length!=44 || Convert.FromBase64String(publicKey).Length!=32) throw new Refusal(400,"Invalid public key.");
    // One device per account and key: its id and address are given once and kept.
    string name=(string)account["username"], id=name+"|"+publicKey;
    if(!devices.ContainsKey(id)){ int n=devices.Count+2; devices[id]=new Dictionary<string,object>{{"id","device-"+(n-1)},{"address","10.0."+n/256+"."+n%256+"/32"},{"username",name},{"node",""},{"connected",false}}; }
    string newToken=Random(24).Replace('+','-').Replace('/','_');
    tokens[newToken]=id;
    return new Dictionary<string,object>{{"token",newToken},{"username",name}};
   }
   if(!tokens.ContainsKey(token)) throw new Refusal(401,"Unknown or expired token.");
   var device=devices[tokens[token]];
   var owner=accounts.First(a=>(string)a["username"]==(string)device["username"]);
   if(action=="account"){
    var now=DateTime.UtcNow;
    var reply=new Dictionary<string,object>{
     {"nodes",nodes.Select(n=>new Dictionary<string,object>{{"id",n["id"]},{"name",n["name"]},{"region",n["region"]},{"online",n["online"]}}).ToList()},
     {"used_bytes",Number(owner,"used_bytes")},{"resets_at",new DateTime(now.Year,now.Month,1).AddMonths(1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},
     {"exhausted",Exhausted(owner)},{"device_revoked",Flag(owner,"device_revoked")},{"device_connected",device["connected"]},{"device_node_id",device["node"]}};
    if(owner.ContainsKey("limit_bytes")) reply["limit_bytes"]=Number(owner,"limit_bytes");
    return reply;
   }
   if(action=="connect"){
    var node=nodes.FirstOrDefault(n=>(string)n["id"]==body["node"] as string);
    if(node==null) throw new Refusal(404,"Unknown location.");
    if(!Flag(node,"online")) throw new Refusal(409,"This location is offline.");
    if(Exhausted(owner)) throw new Refusal(403,"Monthly data allowance reached.");
    if(Flag(owner,"device_revoked")) throw new Refusal(403,"This device has been revoked.");
    device["name"]=body["name"]; device["node"]=node["id"]; device["connected"]=true;
    return new Dictionary<string,object>{{"id",device["id"]},{"address",device["address"]},{"endpoint",node["endpoint"]},{"server_public_key",serverKeys[(string)node["id"]]}};
   }
   if(action=="logout"){ tokens.Remove(token); return new Dictionary<string,object>(); }
   throw new Refusal(404,"Unknown action.");
  }
 }
}
