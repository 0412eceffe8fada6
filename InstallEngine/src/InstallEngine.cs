/*
 * Installs, upgrades, rolls back or uninstalls one role's program directory from a hash-checked
 * ZIP, driven by the arguments to Main. An install builds the new tree in a sibling staging
 * directory, writes a JSON receipt of per-file hashes into it, then swaps it in with directory
 * moves, keeping the old tree as a sibling backup. Rollback and uninstall read that receipt back
 * and delete only files whose hash still matches it. Every path is first checked by Safe, and file
 * loops call Budget so a long run stops partway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public static class InstallEngine {
  const string Marker = ".netbartv-install.json";
  static JavaScriptSerializer J = new JavaScriptSerializer();
  /// <summary>
  /// Started when the class initialises, so the 45-second limit in Budget covers the whole run
  /// rather than one step.
  /// </summary>
  static Stopwatch Clock = Stopwatch.StartNew();
  /// <summary>
  /// Files maps each payload-relative path to its lowercase hex SHA-256; Previous names the backup
  /// directory only after an upgrade.
  /// </summary>
  public class Receipt { public string Role; public string Version; public string Previous; public Dictionary<string,string> Files; }
  static void Budget() { if (Clock.Elapsed.TotalSeconds > 45) throw new TimeoutException("文件事务超过45秒，停止操作。"); }
  static void Safe(string p) {
    // The path is normalised first, so relative input is judged by where it really resolves.
    p = Path.GetFullPath(p); if (p.StartsWith("\\\\") || p.Length > 248) throw new IOException("不支持网络或超过248字符的安装路径：" + p.Length);
    // Walks from the path up through every ancestor and refuses if any existing one is a reparse
    // point.
    for (string c=p; c!=null; c=Path.GetDirectoryName(c)) if ((File.Exists(c) || Directory.Exists(c)) && (File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) throw new IOException("路径含链接，拒绝操作。");
  }
  static string Child(string root, string rel) {
    // Rejects empty, rooted, drive-qualified and any path with a ".." segment before combining.
    if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel) || rel.Contains(":") || Array.IndexOf(rel.Replace('\\','/').Split('/'),"..")>=0) throw new IOException("清单路径无效。");
    // With root C:\App and rel "bin\a.dll" the result C:\App\bin\a.dll passes; the trailing
    // backslash stops C:\AppX from matching C:\App.
    string c=Path.GetFullPath(Path.Combine(root,rel)); if (!c.StartsWith(root.TrimEnd('\\')+"\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("路径越界。"); Safe(c); return c;
  }
  static string Hash(string p) { using (var s=File.OpenRead(p)) using (var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// These user-data paths are written on install only when absent, are not re-hashed after
  /// writing, and are kept on uninstall.
  /// </summary>
  static bool Data(string r) { r=r.Replace('\\','/').ToLowerInvariant(); return r=="app/appsettings.json"||r=="app/agent.config.json"||r=="app/game-mapping.json"||r=="app/wwwroot/site.config.js"||r=="app/wwwroot/stations.js"||r.StartsWith("app/wwwroot/assets/highlights/")||r.StartsWith("profile/")||r.StartsWith("logs/"); }
  /// <summary>
  /// Copies without overwriting, so a name clash in the destination throws.
  /// </summary>
  static void CopyTree(string src,string dst) { Safe(src); Directory.CreateDirectory(dst); foreach(var f in Directory.GetFiles(src)) { Budget(); Safe(f); File.Copy(f,Path.Combine(dst,Path.GetFileName(f)),false); } foreach(var d in Directory.GetDirectories(src)) CopyTree(d,Path.Combine(dst,Path.GetFileName(d))); }
  static Receipt Read(string target,string role) {
     Safe(target); string m=Path.Combine(target,Marker); if(!File.Exists(m)) throw new IOException("现有目录不是本安装器管理的目录；ZIP旧版请先保留原目录，选择新目录安装。");
     var r=J.Deserialize<Receipt>(File.ReadAllText(m)); if(r==null||r.Role!=role||r.Files==null) throw new IOException("安装身份与当前端不匹配。"); foreach(var k in r.Files.Keys) Child(target,k); return r;
  }
  static void NotRunning(string target,Receipt old) {
    // Opening an .exe or .dll with FileShare.None throws if any process holds it open, which
    // aborts the action.
    foreach(var k in old.Files.Keys) { string p=Child(target,k); if(File.Exists(p)&&(p.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||p.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))) using(new FileStream(p,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){} }
  }
  static void EraseOwnedStage(string p) { Safe(p); if(!Path.GetFileName(p).StartsWith(".netbartv-stage-")) throw new IOException("拒绝删除非本次暂存目录。"); Directory.Delete(p,true); }
  static List<string> Directories(string root) { var r=new List<string>(); foreach(var d in Directory.GetDirectories(root)) { Safe(d); r.Add(d); r.AddRange(Directories(d)); } return r; }
  public static int Main(string[] a) {
    try {
      if(a.Length<3) throw new ArgumentException("参数不足。");
      string action=a[0], role=a[1], target=Path.GetFullPath(a[2]).TrimEnd('\\');
      if(role!="Server"&&role!="Console"&&role!="Agent") throw new ArgumentException("无效端类型。");
      Safe(target); if(Path.GetPathRoot(target).TrimEnd('\\')==target) throw new IOException("不能安装到磁盘根目录。");
      if(action=="rollback") {
        var old=Read(target,role); NotRunning(target,old);
        if(!string.IsNullOrEmpty(old.Previous)) {
          string prev=Path.GetFullPath(old.Previous); Safe(prev);
          // Only a sibling named like the backups made by install is accepted.
          if(Path.GetDirectoryName(prev)!=Path.GetDirectoryName(target)||!prev.StartsWith(target+".previous-",StringComparison.OrdinalIgnoreCase)) throw new IOException("回退来源身份无效。");
          var prevReceipt=Read(prev,role); string stage=Path.Combine(Path.GetDirectoryName(target),".netbartv-stage-"+Guid.NewGuid().ToString("N").Substring(0,12));
          // If moving the backup in fails, the current tree is moved back so the target path is
          // not left empty.
          Directory.Move(target,stage); try { Directory.Move(prev,target); } catch { Directory.Move(stage,target); throw; }
          // The walk runs Safe on every subdirectory, so a reparse point throws before the
          // recursive delete starts.
          Directories(stage); EraseOwnedStage(stage); Console.WriteLine("已恢复升级前目录。"); return 0;
        }
        // Without a backup this was a first install, so only files unchanged since it are removed.
        foreach(var kv in old.Files) { Budget(); string p=Child(target,kv.Key); if(File.Exists(p)&&Hash(p)==kv.Value) File.Delete(p); }
        // Longest paths come first, so children are emptied and removed before their parents are
        // tested.
        File.Delete(Path.Combine(target,Marker)); var dirs=Directories(target); dirs.Sort((x,y)=>y.Length.CompareTo(x.Length)); foreach(string d in dirs) if (Directory.GetFileSystemEntries(d).Length==0) Directory.Delete(d);
        if(Directory.GetFileSystemEntries(target).Length==0) Directory.Delete(target);
        Console.WriteLine("已移除本轮首次部署的未修改文件；未知文件保留。"); return 0;
      }
      if(action=="uninstall") {
        var old=Read(target,role); NotRunning(target,old);
        // The marker file is not in Files, so it stays and the directory can still be read by a
        // later call.
        foreach(var kv in old.Files) { Budget(); string p=Child(target,kv.Key); if(!Data(kv.Key)&&File.Exists(p)&&Hash(p)==kv.Value) File.Delete(p); }
        var dirs=Directories(target); dirs.Sort((x,y)=>y.Length.CompareTo(x.Length)); foreach(string d in dirs) if (Directory.GetFileSystemEntries(d).Length==0) Directory.Delete(d);
        Console.WriteLine("程序清单清理完成；配置、日志、作品和修改过的文件保留在："+target); return 0;
      }
      // Install needs exactly six arguments: action, role, target, zip, payload hash and version.
      if(action!="install"||a.Length!=6) throw new ArgumentException("安装参数无效。");
      string zip=a[3], payloadHash=a[4], version=a[5]; if(Hash(zip)!=payloadHash) throw new IOException("安装负载SHA256不符。");
      Receipt previous=null; if(Directory.Exists(target)) { previous=Read(target,role); NotRunning(target,previous); }
      string parent=Path.GetDirectoryName(target); Safe(parent); Directory.CreateDirectory(parent);
      // Both names sit beside the target so the moves stay on one volume and rollback's sibling
      // check accepts the backup.
      string stageDir=Path.Combine(parent,".netbartv-stage-"+Guid.NewGuid().ToString("N").Substring(0,12)), backup=target+".previous-"+Guid.NewGuid().ToString("N").Substring(0,12);
      bool moved=false, committed=false;
      try {
        // Copying the old tree first carries over data and unknown files; payload entries then
        // overlay it.
        Directory.CreateDirectory(stageDir); if(previous!=null) CopyTree(target,stageDir);
        // Hashes come from the in-memory bytes, so a data file that already exists still gets a
        // receipt entry.
        var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); using (var archive=ZipFile.OpenRead(zip)) foreach(var e in archive.Entries) { Budget(); if(e.FullName.EndsWith("/")) continue; string rel=e.FullName.Replace('/','\\'); if(files.ContainsKey(rel)) throw new IOException("负载路径重复。"); string dest=Child(stageDir,rel); Directory.CreateDirectory(Path.GetDirectoryName(dest)); using(Stream s=e.Open()) using(MemoryStream ms=new MemoryStream()) { s.CopyTo(ms); byte[] data=ms.ToArray(); using(var h=SHA256.Create()) files[rel]=BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant(); if(!Data(rel)||!File.Exists(dest)) File.WriteAllBytes(dest,data); } }
        // The payload must carry component.txt naming the same role.
        string roleInPayload=File.ReadAllText(Path.Combine(stageDir,"component.txt")).Trim(); if(roleInPayload!=role) throw new IOException("安装负载端类型不匹配。");
        foreach(var kv in files) if(!Data(kv.Key)&&Hash(Child(stageDir,kv.Key))!=kv.Value) throw new IOException("写入后完整性不符。");
        var receipt=new Receipt{Role=role,Version=version,Previous=previous==null?null:backup,Files=files}; File.WriteAllText(Path.Combine(stageDir,Marker),J.Serialize(receipt));
        // moved tells the finally block whether a backup has to be put back.
        if(previous!=null) { Directory.Move(target,backup); moved=true; }
        Directory.Move(stageDir,target); committed=true; Console.WriteLine("事务提交完成。"+(moved?"升级前完整备份保留在："+backup:"首次安装。")); return 0;
      } finally { if(!committed) { if(moved&&!Directory.Exists(target)) Directory.Move(backup,target); if(Directory.Exists(stageDir)) EraseOwnedStage(stageDir); } }
    } catch(Exception e) { Console.Error.WriteLine("操作失败（未停止任何进程）："+e.GetType().Name+": "+e.Message); return 2; }
  }
}
